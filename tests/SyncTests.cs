/*
 * Covers play queues that the device builds from containers, queues that play from synced files
 * through the device's own listener, and server tracks that have a synced copy. The constructor
 * puts the app in the foreground, points the sync location at the Sync folder in the test output
 * and calls Host.Mark. The last test uses the client and item classes directly against the sample
 * server, checking leaf resolution, seeded shuffling and the accessibility of synced items.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ValralioNet;
using Xunit;

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// Play queues built on the device and music synced to it.
    /// </summary>
    public class SyncTests : IClassFixture<SampleServer>
    {
        /// <summary>
        /// A serialized string array naming two containers, album 10's children and artist 1's
        /// children, inserted before the Originating element to build a multi-selected queue.
        /// </summary>
        private const string MultiSelected = "<MultiSelectedItems xmlns:a=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\"><a:string>/library/metadata/10/children</a:string><a:string>/library/metadata/1/children</a:string></MultiSelectedItems>";
        private readonly SampleServer server;

        public SyncTests(SampleServer server)
        {
            this.server = server;
            Host.Send("AppStateChanged", "True");
            Host.Send("SyncLocationChanged", Path.Combine(AppContext.BaseDirectory, "Sync"));
            Host.Mark();
        }

        [Fact]
        public void LocalPlayQueueIsBuiltFromContainersAndPlays()
        {
            // The replaced text ends with "<", so only an element whose whole value is that key
            // changes. The track played first must then be /library/metadata/102.
            var artist = server.Example("local.xml", "/library/metadata/101<", "/library/metadata/102<");
            Assert.Equal("True", Host.Send("InitialPlaylistSetup", artist).Last()["ReceivedPlaylist"]);
            Host.Send("PlaylistPlay", artist);
            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
            Assert.Equal("/library/metadata/102", AudioPlayerController.Current.CurrentTrack.Tag);

            // Adding the MultiSelected and Shuffle flags together with the selected containers
            // must still be processed without an error.
            var shuffled = server.Example("local.xml", "<Flags>LocalPlayQueue", "<Flags>LocalPlayQueue MultiSelected Shuffle", "<Originating", MultiSelected + "<Originating");
            Assert.Equal("True", Host.Send("PlaylistChange", shuffled).Last()["ReceivedPlaylist"]);
            Assert.Null(Host.WaitFor("ErrorProcessPlaylistFailed", seconds: 1));

            // A container of size 0, and an empty container path, must each make processing the
            // playlist fail.
            File.WriteAllText(Path.Combine(server.Library, "empty"), "<MediaContainer size=\"0\" />");
            Host.Send("PlaylistChange", server.Example("local.xml", "/library/metadata/1/children", "/empty"));
            Assert.NotNull(Host.WaitFor("ErrorProcessPlaylistFailed"));
            Host.Mark();
            Host.Send("PlaylistChange", server.Example("local.xml", "/library/metadata/1/children", ""));
            Assert.NotNull(Host.WaitFor("ErrorProcessPlaylistFailed"));
        }

        [Fact]
        public void SyncedQueuePlaysFromTheDevicesListenerAndItsFiles()
        {
            // The synced definition's listener port is replaced with a free local port. Playback
            // must then use the file 101.mp3 in the Sync folder.
            var synced = File.ReadAllText("synced.xml").Replace(":32499/", $":{SampleServer.FreePort()}/");
            Assert.Equal("True", Host.Send("InitialPlaylistSetup", synced).Last()["ReceivedPlaylist"]);
            Host.Send("PlaylistPlay", synced);

            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Sync", "music", "101.mp3"), AudioPlayerController.Current.CurrentTrack.SourceFile.Path);
        }

        [Fact]
        public void ServerTracksWithACompleteSyncedCopyPlayFromTheirFile()
        {
            // Preferences.Current is shared, so the preference is reset in finally even if an
            // assert fails.
            Preferences.Current.SyncPreferSyncedContentForPlayback = true;
            try
            {
                var definition = server.Queue(20);
                Host.Send("InitialPlaylistSetup", definition);
                Host.Send("PlaylistPlay", definition);
                Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
                // Track 20001 (part 101) has a complete synced copy and plays from that file.
                // Track 20002 does not, so it has no source file and plays from a universal
                // transcode URL with a session.
                Assert.EndsWith("101.mp3", AudioPlayerController.Current.CurrentTrack.SourceFile.Path);

                Host.Send("SkipNext");
                Assert.True(SpinWait.SpinUntil(() => AudioPlayerController.Current.CurrentTrack.Tag == "20002", 10000));
                Assert.Null(AudioPlayerController.Current.CurrentTrack.SourceFile);
                Assert.Contains("universal/start?part=%2Flibrary%2Fparts%2F102%2Ffile.flac&session", AudioPlayerController.Current.CurrentTrack.Source.ToString());
            }
            finally
            {
                Preferences.Current.SyncPreferSyncedContentForPlayback = false;
            }
        }

        [Fact]
        public void ShuffleLeafExpansionAndAccessibilityRules()
        {
            var sample = new ValralioServer { Name = "Sample" };
            sample.Connections.Add(new ValralioConnection(new Uri($"http://127.0.0.1:{server.Port}/")));
            // The connection is refreshed before the client is built from the server.
            sample.RefreshActiveConnectionAsync(true, CancellationToken.None).Wait();
            var client = ValralioClient.FromDevice(sample, Timeouts.ClientDefault);

            var artist = client.GetContainerAsync("/library/metadata/1/children", CancellationToken.None).Result;
            // Resolving the artist's children down to leaf items must give the three track titles
            // in this order.
            var tracks = new LeafItemResolver().ResolveAsync(artist).Result.Children.Select(i => i.GetTitle()).ToList();
            Assert.Equal(new[] { "Morning Tide", "Long Road", "Silent Coda" }, tracks);

            string Shuffled(int seed)
            {
                var album = client.GetContainerAsync("/library/metadata/10/children", CancellationToken.None).Result;
                album.ShuffleLocalPlayQueueChildren(seed);
                return string.Join(",", album.Children.Select(i => i.GetTitle()));
            }
            // The same seed gives the same order, and the sorted titles match, so shuffling only
            // reorders the album's tracks.
            Assert.Equal(Shuffled(7), Shuffled(7));
            Assert.Equal(tracks.OrderBy(t => t), Shuffled(7).Split(',').OrderBy(t => t));

            // Item 101 has a complete synced copy, which is accessible. For item 102 the lookup
            // returns an inaccessible item when the argument is true and null when it is false.
            var synced = new ValralioItem(client, XElement.Parse("<Track ratingKey=\"101\" />")).GetLocallySyncedItemAsync(true).Result;
            var incomplete = new ValralioItem(client, XElement.Parse("<Track ratingKey=\"102\" />"));
            Assert.True(synced.IsAccessible && synced.IsLocallySyncedItem());
            Assert.False(incomplete.GetLocallySyncedItemAsync(true).Result.IsAccessible);
            Assert.Null(incomplete.GetLocallySyncedItemAsync(false).Result);
        }
    }
}

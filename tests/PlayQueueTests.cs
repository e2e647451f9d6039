using System.IO;
using System.Linq;
using ValralioNet;
using Xunit;

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// Loading and playing a server's play queue, through the audio task and the media server
    /// stand-in. Each test plays a queue of its own, as the task is shared.
    /// </summary>
    public class PlayQueueTests : IClassFixture<SampleServer>
    {
        private readonly SampleServer server;

        public PlayQueueTests(SampleServer server)
        {
            this.server = server;
            Host.Send("AppStateChanged", "True");
            Host.Mark();
        }

        [Fact]
        public void InitialPlaylistSetupAndPlaylistChangeLoadTheServerQueue()
        {
            // The last reply to the message carries the ReceivedPlaylist flag.
            Assert.Equal("True", Host.Send("InitialPlaylistSetup", server.Queue(2)).Last()["ReceivedPlaylist"]);
            var controls = Host.Player.SystemMediaTransportControls;
            // The display string holds the media type, the title, the artist and a 256 by 256
            // thumbnail URL on this server's port with the token. The queue starts at its first
            // track, so Next is enabled and Previous is not.
            Assert.Equal($"Music \"Morning Tide\" \"The Sample Band\" http://127.0.0.1:{server.Port}/photo/:/transcode?width=256&height=256&url=%2Flibrary%2Fmetadata%2F10%2Fthumb&X-Valralio-Token=sample-token", controls.DisplayUpdater.Display);
            Assert.True(controls.IsNextEnabled);
            Assert.False(controls.IsPreviousEnabled);

            // Queue 3 at track 2 has the current tag 3002, a middle track, so both Next and
            // Previous are enabled and the title is "Long Road".
            var second = server.Queue(3, track: 2);
            Assert.Equal("True", Host.Send("PlaylistChange", second).Last()["ReceivedPlaylist"]);
            Host.Send("PlaylistPlay", second);
            Assert.True(controls.IsNextEnabled && controls.IsPreviousEnabled);
            Assert.Contains("\"Long Road\"", controls.DisplayUpdater.Display);
        }

        [Fact]
        public void PlaylistPlayPlaysTheCurrentTrack()
        {
            var definition = server.Queue(4);
            Host.Send("InitialPlaylistSetup", definition);
            var replies = Host.Send("PlaylistPlay", definition);

            // 4001 is queue 4's first item, because Queue builds tags as the queue id, "00" and
            // the track number.
            Assert.Contains(replies, m => m.TryGetValue("CurrentTrack", out var xml) && ((string) xml).Contains("<PlayQueueItemId>4001</PlayQueueItemId><Tag>4001</Tag>"));
            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
            Assert.Equal(4001, Preferences.Current.MusicPlayQueueSelectedItemId);
            // The first track is fetched directly from its file, and the queue is then requested
            // centred on item 4001.
            Assert.Contains("Media server: GET /library/parts/101/file.mp3?X-Valralio-Token=sample-token", Host.Output);
            Assert.Contains("Media server: GET /playQueues/4?center=4001&includeRelated=0", Host.Output);
        }

        [Fact]
        public void DefinitionWithOnlyTheServerIdFindsItInTheSavedState()
        {
            // With the saved server state in place, a definition that names only the server id can
            // be resolved. A one-second wait that returns null means no error was reported.
            Directory.CreateDirectory(Path.Combine(Host.Device, "LocalState"));
            File.WriteAllText(Path.Combine(Host.Device, "LocalState", "ServerManagerState.xml"), server.Example("ServerManagerState.xml"));

            Assert.Equal("True", Host.Send("PlaylistChange", server.Example("playlist-by-id.xml")).Last()["ReceivedPlaylist"]);
            Assert.Null(Host.WaitFor("ErrorProcessPlaylistFailed", seconds: 1));
        }

        [Fact]
        public void ServerDecisionsChooseTheTranscoderAfterOneRetryOrFail()
        {
            // In this copy of queue 5, track 3's part is replaced by a file that does not exist.
            // Track 2 (5002) is the FLAC part 102, for which the log must show a direct-play
            // decision, then a decision without direct play, then the start of a universal
            // transcode.
            var definition = server.Queue(5, track: 2, "parts/103/file.mp3", "parts/104/missing.mp3");
            Host.Send("InitialPlaylistSetup", definition);

            Host.Send("PlaylistPlay", definition);
            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
            var requests = Host.Output.Split('\n').Where(l => l.Contains("part=%2Flibrary%2Fparts%2F102%2Ffile.flac")).ToList();
            Assert.Contains(requests, l => l.Contains("decision?part=%2Flibrary%2Fparts%2F102%2Ffile.flac&directPlay=1"));
            Assert.Contains(requests, l => l.Contains("decision?part=%2Flibrary%2Fparts%2F102%2Ffile.flac&directPlay=0"));
            Assert.Contains(requests, l => l.Contains("GET /music/:/transcode/universal/start?part=%2Flibrary%2Fparts%2F102%2Ffile.flac"));

            // Changing the current tag to 5003 selects the track whose file is missing, so
            // creating that track is reported as failed.
            Host.Send("PlaylistPlay", definition.Replace("<CurrentTrackTag>5002", "<CurrentTrackTag>5003"));
            Assert.NotNull(Host.WaitFor("ErrorCreateTrackFailed"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("<ValralioAudioPlayerAgentPlaylistDefinition")]
        [InlineData("<ValralioAudioPlayerAgentPlaylistDefinition xmlns=\"http://schemas.datacontract.org/2004/07/ValralioNet\"><ServerId>unknown</ServerId></ValralioAudioPlayerAgentPlaylistDefinition>")]
        public void UnreadablePlaylistOrUnknownServerIsReported(string definition)
        {
            // An empty definition, a truncated element and an unknown server id each still get a
            // reply with the ReceivedPlaylist key before the error is reported.
            Assert.Contains(Host.Send("PlaylistChange", definition), m => m.ContainsKey("ReceivedPlaylist"));
            Assert.NotNull(Host.WaitFor("ErrorProcessPlaylistFailed"));
        }

        [Fact]
        public void ServerThatDoesNotAnswerIsReported()
        {
            // A server stopped before setup makes fetching the play queue fail. A server stopped
            // after setup but before play leads to the network connection error, for which the
            // test waits up to 20 seconds.
            using var stopped = new SampleServer();
            stopped.Stop();
            Host.Send("InitialPlaylistSetup", stopped.Example("playlist.xml"));
            Assert.NotNull(Host.WaitFor("ErrorFailedGettingPlayQueue"));

            using var stopping = new SampleServer();
            var definition = stopping.Queue(6);
            Host.Send("InitialPlaylistSetup", definition);
            stopping.Stop();
            Host.Send("PlaylistPlay", definition);
            Assert.NotNull(Host.WaitFor("ErrorCheckNetworkConnectionFailed", seconds: 20));
        }
    }
}

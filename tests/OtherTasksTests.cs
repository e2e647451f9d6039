/*
 * Runs the camera upload, live tile and voice command background tasks against a sample server
 * that all the tests in this class share, and checks what each task leaves behind: uploaded files
 * in the server library, lines in Host.Output, or the track that AudioPlayerController.Current is
 * playing. Each test starts its task through Run, which waits for the task instance to signal
 * completion. Before each test the constructor writes the sample saved server state into the
 * device's LocalState folder, so every task starts with the same known server.
 */
using System;
using System.IO;
using System.Threading;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Xunit;

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// The camera upload, live tile and voice command tasks, each run as the host runs it.
    /// </summary>
    public class OtherTasksTests : IClassFixture<SampleServer>
    {
        private readonly SampleServer server;

        public OtherTasksTests(SampleServer server)
        {
            this.server = server;
            // xUnit creates a new instance of this class for each test, so the saved state is
            // written again before every test, while the server fixture stays the same.
            Directory.CreateDirectory(Path.Combine(Host.Device, "LocalState"));
            File.WriteAllText(Path.Combine(Host.Device, "LocalState", "ServerManagerState.xml"), server.Example("ServerManagerState.xml"));
        }

        [Fact]
        public void CameraUploadSendsEachNewPictureOnce()
        {
            var cameraRoll = Path.Combine(Host.Device, "Pictures", "Camera Roll");
            var uploads = Path.Combine(server.Library, "uploads");
            Directory.CreateDirectory(cameraRoll);
            File.WriteAllText(Path.Combine(cameraRoll, "first.jpg"), "first picture");
            // The pause gives the two pictures different write times.
            Thread.Sleep(20);
            File.WriteAllText(Path.Combine(cameraRoll, "second.jpg"), "second picture");

            Run(new CameraUploadTaskRunner());
            Assert.Equal("second picture", File.ReadAllText(Path.Combine(uploads, "second.jpg")));
            // The first run uploads both pictures, so the uploads folder holds exactly two files.
            Assert.Equal(2, Directory.GetFiles(uploads).Length);

            // Once uploads is deleted, a second run with no new pictures must not create the
            // folder again, which shows that pictures already sent are not sent again.
            Directory.Delete(uploads, true);
            Run(new CameraUploadTaskRunner());
            Assert.False(Directory.Exists(uploads));

            File.WriteAllText(Path.Combine(cameraRoll, "third.jpg"), "third picture");
            Run(new CameraUploadTaskRunner());
            // Only the newly written picture is sent, so the folder holds just third.jpg.
            Assert.Equal(Path.Combine(uploads, "third.jpg"), Assert.Single(Directory.GetFiles(uploads)));
        }

        [Fact]
        public void LiveTileShowsTheRecentlyAddedItemsAndKeepsThemWhenTheServerFails()
        {
            Run(new LiveTileTaskRunner());
            // The expected tile markup writes each & in the thumbnail URL as &amp; because the URL
            // sits inside XML.
            Assert.Contains($"<image id=\"1\" src=\"http://127.0.0.1:{server.Port}/photo/:/transcode?width=150&amp;height=150&amp;url=%2Flibrary%2Fmetadata%2F10%2Fthumb&amp;X-Valralio-Token=sample-token\" /><text id=\"1\">First Light</text>", Host.Output);
            Assert.Contains("<text id=\"1\">The Sample Band</text>", Host.Output);

            // The server is started again before the asserts, so a failing assert still leaves the
            // shared server running. Only output written after `before` is checked: it must report
            // the failed fetch and contain no new "Tile: " line.
            server.Stop();
            var before = Host.Output.Length;
            Run(new LiveTileTaskRunner());
            server.Start();
            Assert.Contains("getting recently added items", Host.Output.Substring(before));
            Assert.DoesNotContain("Tile: ", Host.Output.Substring(before));
        }

        [Fact]
        public void VoiceCommandsSkipTheTrackOrFail()
        {
            // Queue 30 gets item ids 30001, 30002 and so on, so "nextTrack" should move playback
            // to the track tagged 30002.
            var definition = server.Queue(30);
            Host.Send("InitialPlaylistSetup", definition);
            Host.Send("PlaylistPlay", definition);

            Run(new VoiceCommandTaskRunner(), new AppServiceTriggerDetails("nextTrack"));
            // The track changes asynchronously, so the test polls for up to 10 seconds.
            Assert.True(SpinWait.SpinUntil(() => AudioPlayerController.Current.CurrentTrack?.Tag == "30002", 10000));
            Assert.Contains("Voice: success: \"Playing the next track\"", Host.Output);

            Run(new VoiceCommandTaskRunner(), new AppServiceTriggerDetails("dance"));
            Assert.Contains("Voice: failure: \"Sorry, I can't do that\"", Host.Output);
        }

        private static void Run(IBackgroundTask runner, object triggerDetails = null)
        {
            // The trigger details, or null, go to the task through the instance, and the run
            // counts as failed if Completed is not set within 30 seconds.
            var instance = new HostedBackgroundTaskInstance(triggerDetails);
            runner.Run(instance);
            Assert.True(instance.Completed.Wait(TimeSpan.FromSeconds(30)));
        }
    }
}

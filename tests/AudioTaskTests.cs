/*
 * Exercises the audio background task from the host's side. The first five tests share the one
 * task that Host starts on first use: they send it foreground messages through
 * BackgroundMediaPlayer and check the replies and the state of its attached player and transport
 * controls. The last test runs the example host as a separate process with a device folder of its
 * own. The task, its player and the log of received messages are shared, and tests run one at a
 * time, so a test that changes the app state restores it before it ends.
 */
using System.IO;
using System.Linq;
using Valralio.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Media;
using Xunit;

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// The audio task's start and its answers to the foreground, through the runner as the host
    /// starts it.
    /// </summary>
    public class AudioTaskTests
    {
        [Fact]
        public void StartsOnceAndEnablesTheTransportControls()
        {
            // Reading Host.Player first starts the shared task, so the Run below is a second
            // start; the test expects the same player to stay attached and the controls to be
            // enabled.
            var player = Host.Player;
            new AudioPlayerTaskRunner().Run(new HostedBackgroundTaskInstance());

            Assert.Same(player, AudioPlayerBackgroundTask.AttachedMediaPlayer);
            var controls = player.SystemMediaTransportControls;
            Assert.True(controls.IsEnabled && controls.IsPlayEnabled && controls.IsPauseEnabled);
            // Single means that the reply carrying the ping's id was the first message the task
            // sent after the ping.
            Assert.Single(Host.Send("TestConnectionToBackground"));
        }

        [Fact]
        public void PingIsAnsweredWithItsIdEvenWhileSuspended()
        {
            // The app is marked suspended first; the finally sets it back to True because later
            // tests use the same task.
            Host.Send("AppStateChanged", "False");
            try
            {
                var reply = Assert.Single(Host.Send("TestConnectionToBackground"));
                // The reply's PingResponse is compared with HasPlaylist as text, for example
                // "False" when the controller has no playlist.
                Assert.Equal(AudioPlayerController.Current.HasPlaylist.ToString(), reply["PingResponse"]);
            }
            finally
            {
                Host.Send("AppStateChanged", "True");
            }
        }

        [Fact]
        public void AppStateSwitchesWhatReachesTheForeground()
        {
            var controls = Host.Player.SystemMediaTransportControls;
            // Switching the app state is itself answered, with a single acknowledgement.
            Assert.Contains("MessageAcknowledged", Assert.Single(Host.Send("AppStateChanged", "False")).Keys);
            // Mark makes WaitFor skip earlier messages, such as a SystemTrayButtonPressed left
            // over from another test.
            Host.Mark();
            controls.PressButton(SystemMediaTransportControlsButton.Pause);
            // While the app state is False the press must not reach the foreground; a one-second
            // wait that finds nothing returns null.
            Assert.Null(Host.WaitFor("SystemTrayButtonPressed", seconds: 1));

            Host.Send("AppStateChanged", "True");
            Host.Mark();
            controls.PressButton(SystemMediaTransportControlsButton.Pause);
            // After the switch back, the same press must arrive with the text Pause within
            // WaitFor's default ten seconds.
            Assert.NotNull(Host.WaitFor("SystemTrayButtonPressed", "Pause"));
        }

        [Fact]
        public void MediaControlsUpdateShowsTheInfoAndClearEmptiesIt()
        {
            // controls.xml is read from the working directory. The expected text follows the
            // stub's Update format: the type Music, the quoted title, the quoted artist, then the
            // thumbnail URI.
            Host.Send("MediaControlsUpdate", File.ReadAllText("controls.xml"));
            var controls = Host.Player.SystemMediaTransportControls;
            Assert.Equal("Music \"Morning Tide\" \"The Sample Band\" http://127.0.0.1:32400/library/metadata/10/thumb", controls.DisplayUpdater.Display);
            Assert.Equal(MediaPlaybackStatus.Paused, controls.PlaybackStatus);
            Assert.Equal(MediaPlaybackAutoRepeatMode.List, controls.AutoRepeatMode);
            Assert.True(controls.IsEnabled && controls.IsNextEnabled && controls.IsStopEnabled);
            Assert.False(controls.IsPreviousEnabled || controls.IsRewindEnabled || controls.IsFastForwardEnabled);

            // An empty Display is what the stub's Update gives once the type is Unknown.
            Host.Send("MediaControlsClear");
            Assert.False(controls.IsEnabled);
            Assert.Equal(string.Empty, controls.DisplayUpdater.Display);
        }

        [Fact]
        public void UnknownCodeIsTracedAndAcknowledged()
        {
            // An unknown code still gets an acknowledgement. The assertion text must appear in
            // Host.Output, which collects everything written to the console's output and error
            // streams.
            var reply = Assert.Single(Host.Send("Dance", "now"));
            Assert.Contains("MessageAcknowledged", reply.Keys);
            Assert.Contains("Assertion failed: 'Dance' is an unknown value", Host.Output);
        }

        [Fact]
        public void CancelSavesThePositionCompletesTheDeferralAndShutsThePlayerDown()
        {
            // A subfolder of its own keeps this run's settings.txt apart from the one that the
            // shared task uses.
            var device = Path.Combine(Host.Device, "cancel");
            // The lines go to the example host's standard input in order. Its standard output,
            // followed by its standard error, comes back as one string.
            var printed = Host.RunExample(device, "Valralio.Tasks.AudioPlayerTaskRunner", "TestConnectionToBackground", "!state", "!cancel", "!state");

            Assert.Contains("Controls: enabled", printed);
            Assert.Contains("Cancelled: Abort", printed);
            // After the cancel, the second state line must show the player Closed at zero,
            // followed at once by the controls line showing them disabled.
            Assert.Contains("State: Closed at 00:00:00\nControls: disabled", printed);
            // The saved position appears in the stub's tab-separated settings format: the key, the
            // TypeCode name Int64 and the value 0 in the invariant culture.
            Assert.Contains("MusicPlayQueueSelectedItemProgress\tInt64\t0", File.ReadAllText(Path.Combine(device, "settings.txt")));
        }
    }
}

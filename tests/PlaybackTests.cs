/*
 * Plays queues through the shared audio task and drives it with skips, end of media, transport
 * button presses, session termination and failing sources, then checks the current track, player
 * state, saved progress and log output. Most tests start playback through Play, which sends setup
 * and play, waits for the Playing state and calls Host.Mark around the play. WaitForTrack matches
 * the serialized track identifier that the task sends. The last theory tests the playlist's next
 * and previous rules directly, without the host.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ValralioNet;
using Windows.Media;
using Windows.Media.Playback;
using Xunit;

namespace Valralio.Tasks.Tests
{
    /// <summary>
    /// Playback control once a queue plays: skips, the end of a track, the transport buttons, a
    /// restarted session and failing media.
    /// </summary>
    public class PlaybackTests : IClassFixture<SampleServer>
    {
        private readonly SampleServer server;

        public PlaybackTests(SampleServer server)
        {
            this.server = server;
            Host.Send("AppStateChanged", "True");
        }

        [Fact]
        public void SkipsPlayTheNextAndPreviousTrackAndPauseAtTheEnd()
        {
            // Queue 10 starts at 10001, so SkipNext moves to 10002 and SkipPrevious moves back to
            // 10001.
            Play(server.Queue(10));
            Host.Send("SkipNext");
            Assert.NotNull(WaitForTrack("10002"));
            Host.Send("SkipPrevious");
            Assert.NotNull(WaitForTrack("10001"));

            // Queue 11 starts at its third and last track, with part 103 replaced by part 101.
            // Skipping past the end pauses playback and leaves 11003 as the current track.
            Play(server.Queue(11, track: 3, "parts/103/file.mp3", "parts/101/file.mp3"));
            Host.Send("SkipNext");
            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Paused"));
            Assert.Equal("11003", AudioPlayerController.Current.CurrentTrack.Tag);
        }

        [Fact]
        public void EndOfTrackPlaysTheNextTrackAndThePositionIsSavedWhilePlaying()
        {
            Play(server.Queue(12));
            Host.Mark();
            // EndMedia ends the current track, which should start 12002 and leave the transport
            // controls showing Playing.
            Host.Player.EndMedia();
            Assert.NotNull(WaitForTrack("12002"));
            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
            Assert.Equal(MediaPlaybackStatus.Playing, Host.Player.SystemMediaTransportControls.PlaybackStatus);

            // After 2.5 seconds of play, the saved progress must fall between 1 and 4 seconds. The
            // range allows for timing slack.
            Thread.Sleep(2500);
            Assert.InRange(Preferences.Current.MusicPlayQueueSelectedItemProgress.TotalSeconds, 1, 4);
        }

        [Fact]
        public void ButtonsAreHandledOnlyWhileTheAppIsSuspended()
        {
            Play(server.Queue(13));
            var controls = Host.Player.SystemMediaTransportControls;
            // The constructor put the app in the foreground, so a Next press is only passed on as
            // SystemTrayButtonPressed, and half a second later the track has not changed.
            controls.PressButton(SystemMediaTransportControlsButton.Next);
            Assert.NotNull(Host.WaitFor("SystemTrayButtonPressed", "Next"));
            Thread.Sleep(500);
            Assert.Equal("13001", AudioPlayerController.Current.CurrentTrack.Tag);

            // Once the app is reported as in the background, the task handles Pause, Play, Next
            // and Previous itself, each within 5 seconds.
            Host.Send("AppStateChanged", "False");
            controls.PressButton(SystemMediaTransportControlsButton.Pause);
            Assert.True(SpinWait.SpinUntil(() => Host.Player.CurrentState == MediaPlayerState.Paused, 5000));
            controls.PressButton(SystemMediaTransportControlsButton.Play);
            Assert.True(SpinWait.SpinUntil(() => Host.Player.CurrentState == MediaPlayerState.Playing, 5000));
            controls.PressButton(SystemMediaTransportControlsButton.Next);
            Assert.True(SpinWait.SpinUntil(() => AudioPlayerController.Current.CurrentTrack.Tag == "13002", 5000));
            controls.PressButton(SystemMediaTransportControlsButton.Previous);
            Assert.True(SpinWait.SpinUntil(() => AudioPlayerController.Current.CurrentTrack.Tag == "13001", 5000));
        }

        [Fact]
        public void PlayButtonStartsTheQueueWhenNoTrackHasPlayed()
        {
            var device = Path.Combine(Host.Device, "play-button");
            Directory.CreateDirectory(device);
            File.WriteAllText(Path.Combine(device, "playlist.xml"), server.Example("playlist.xml"));

            // A separate device folder runs the example host with a script: set up from the file,
            // send the app to the background, press Play, print the state and cancel. The printed
            // state must show playing and the first track's title.
            var printed = Host.RunExample(device, "Valralio.Tasks.AudioPlayerTaskRunner", $"InitialPlaylistSetup @{device}/playlist.xml", "AppStateChanged False", "!button Play", "!state", "!cancel");
            Assert.Contains("State: Playing at 00:00:05", printed);
            Assert.Contains("Morning Tide", printed);
        }

        [Fact]
        public void SessionTerminatedReloadsTheTrackAtItsPosition()
        {
            Play(server.Queue(14));
            // Before the session ends, the position is moved to 30 seconds and the GET requests
            // for part 101 are counted. The reload must request the file exactly once more and
            // resume between 30 and 34 seconds.
            Host.Player.Position = System.TimeSpan.FromSeconds(30);
            var requests = Host.Output.Split('\n').Count(l => l.Contains("GET /library/parts/101/file.mp3"));

            Assert.Contains(Host.Send("SessionTerminated"), m => m.TryGetValue("CurrentTrack", out var xml) && ((string) xml).Contains("<Tag>14001</Tag>"));
            Assert.True(SpinWait.SpinUntil(() => Host.Player.CurrentState == MediaPlayerState.Playing, 5000));
            Assert.InRange(Host.Player.Position.TotalSeconds, 30, 34);
            Assert.Equal(requests + 1, Host.Output.Split('\n').Count(l => l.Contains("GET /library/parts/101/file.mp3")));
        }

        [Fact]
        public void FailedMediaSkipsOnceThenIsReportedAndAbortedMediaIsIgnored()
        {
            // Track 2's part is replaced by part 103 in this copy. The test expects playback to
            // end on 15003, the log to count two failures in a row, and MediaFailed to be
            // reported.
            Host.Send("InitialPlaylistSetup", server.Queue(15, track: 2, "parts/102/file.flac", "parts/103/file.mp3"));
            Host.Mark();
            Host.Send("PlaylistPlay", server.Queue(15, track: 2, "parts/102/file.flac", "parts/103/file.mp3"));
            Assert.NotNull(Host.WaitFor("MediaFailed"));
            Assert.Equal("15003", AudioPlayerController.Current.CurrentTrack.Tag);
            Assert.Contains("BMP Media Failed (2 in a row)", Host.Output);

            var before = Host.Output.Length;
            // A source that is set and then cleared at once must not log a media failure within
            // the next half second.
            Host.Player.SetUriSource(new System.Uri($"http://127.0.0.1:{server.Port}/library/parts/101/file.mp3"));
            Host.Player.SetUriSource(null);
            Thread.Sleep(500);
            Assert.DoesNotContain("BMP Media Failed", Host.Output.Substring(before));
        }

        /// <summary>
        /// The playlist holds tracks 1, 2 and 3. With None there is no next after 3 and no previous
        /// before 1. With One, next repeats the same track unless forced, when it moves to 3. With
        /// All, next after 3 wraps to 1 and previous before 1 wraps to 3.
        /// </summary>
        [Theory]
        [InlineData(RepeatType.None, "3", false, null, "2")]
        [InlineData(RepeatType.One, "2", false, "2", "1")]
        [InlineData(RepeatType.One, "2", true, "3", "1")]
        [InlineData(RepeatType.All, "3", false, "1", "2")]
        [InlineData(RepeatType.All, "1", false, "2", "3")]
        [InlineData(RepeatType.None, "1", false, "2", null)]
        public void RepeatRulesChooseTheNextAndPreviousTrack(RepeatType repeat, string tag, bool force, string next, string previous)
        {
            var playlist = new ValralioAudioPlayerAgentPlaylist(new ValralioAudioPlayerAgentPlaylistDefinition { RepeatType = repeat });
            playlist.Playlist.AddRange(new[] { "1", "2", "3" }.Select(t => new ValralioAudioTrack { Tag = t }));

            Assert.Equal(next, playlist.GetNextTrack(tag, force)?.Tag);
            Assert.Equal(previous, playlist.GetPreviousTrack(tag)?.Tag);
        }

        private static void Play(string definition)
        {
            Host.Send("InitialPlaylistSetup", definition);
            Host.Mark();
            Host.Send("PlaylistPlay", definition);
            // Playback counts as started only once the Playing state arrives, between the two
            // Host.Mark calls.
            Assert.NotNull(Host.WaitFor("CurrentStateChanged", "Playing"));
            Host.Mark();
        }

        private static object WaitForTrack(string tag)
        {
            // The task serializes a track as a TrackIdentifierImpl in which PlayQueueItemId and
            // Tag are both the tag.
            return Host.WaitFor("CurrentTrack", $"<TrackIdentifierImpl xmlns=\"http://schemas.datacontract.org/2004/07/Valralio.Tasks\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><PlayQueueItemId>{tag}</PlayQueueItemId><Tag>{tag}</Tag></TrackIdentifierImpl>");
        }
    }
}

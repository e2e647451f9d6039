/*
 * Runs the background audio side of the app on the shared BackgroundMediaPlayer. RunTaskAsync
 * hooks the player's events, the foreground's messages and the transport buttons, then signals
 * backgroundTaskStarted, which cancellation and the Play button check before touching the player.
 * Each event goes through a wrapper that catches and logs, then into an async handler that usually
 * calls AudioPlayerController. Messages both ways are ValueSets holding a code and its text, plus
 * an optional "MessageId" that the receiver must answer exactly once. While a track plays, a timer
 * kept in playbackDisposable saves the position to Preferences, and timesFailed limits how often a
 * failed track is retried.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Windows.Foundation.Collections;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage.Streams;

using Valralio.Library;
using Valralio.ViewModels;

using ValralioNet;


namespace Valralio.Tasks
{
  internal partial class AudioPlayerBackgroundTask : BackgroundTask
  {
    //--------------------------------------------------------------------------------
    // Public API
    //

    public static MediaPlayer AttachedMediaPlayer => attachedMediaPlayer;

    /// <summary>
    /// Sends one code/text pair to the foreground. While the app is not Active, the message is
    /// dropped unless force is set or a messageId is given. For example, ("CurrentStateChanged",
    /// "Playing") is dropped while suspended, but a reply carrying an id is still sent.
    /// </summary>
    public static void TrySendMessageToForeground(string code, string text, string messageId = null, bool force = false)
    {
      // A message with an id always goes out, because the foreground is waiting for that id.
      if (Preferences.Current.AppState != AppState.Active && !force && messageId == null)
      {
        // Asserts that a message coded "TestConnectionToBackground" never reaches the dropped
        // path.
        Invariant.Assert(code != "TestConnectionToBackground");
        ValralioTrace.Verbose("[{0}] - Not sending message to foreground, since app is suspended: ({1}, {2})", nameof(AudioPlayerBackgroundTask), code, text);
        return;
      }

      // The id travels as a second key, "MessageId". OnMessageReceivedFromForegroundAsync skips
      // that key when it dispatches codes.
      var message = new ValueSet { { code, text } };
      if (messageId != null) message.Add("MessageId", messageId);
      var messageText = message.ToTraceString();

      ValralioTrace.Debug("[{0}] - Sending message to foreground: {1}", nameof(AudioPlayerBackgroundTask), messageText);

      // A failed send is only logged, so callers never learn that the message was lost.
      try
      {
        BackgroundMediaPlayer.SendMessageToForeground(message);
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - {1} calling SendMessageToForeground{2}: {3}", nameof(AudioPlayerBackgroundTask), ex.GetInnerExceptionChainText(), messageText, ex.Message);
      }
    }

    //--------------------------------------------------------------------------------
    // Internal API
    //

    public static void UpdateTransportControls(SystemMediaTransportControlsInfo info)
    {
      // Rebuilds the whole transport display from info. Any exception, including one from
      // ToAutoRepeatMode, is logged and swallowed.
      try
      {
        ValralioTrace.Debug("[{0}] - Updating transport controls", typeof (AudioPlayerBackgroundTask).Name);

        var stc = BackgroundMediaPlayer.Current.SystemMediaTransportControls;
        if (stc == null) return;

        var updater = stc.DisplayUpdater;
        // Clears and commits first, so no property from the previous item stays on the display,
        // such as the music artist when video follows.
        updater.ClearAll();
        updater.Update();

        // A null Thumbnail URI clears the thumbnail instead of keeping the old one.
        updater.Thumbnail = info.Thumbnail != null ? RandomAccessStreamReference.CreateFromUri(info.Thumbnail) : null;
        updater.Type = info.MediaType;

        stc.IsEnabled = true;
        stc.PlaybackStatus = info.Status;
        stc.AutoRepeatMode = ToAutoRepeatMode(info.RepeatState);
        stc.IsPreviousEnabled = info.IsPreviousEnabled;
        stc.IsNextEnabled = info.IsNextEnabled;
        stc.IsRewindEnabled = info.IsStepBackwardEnabled;
        stc.IsFastForwardEnabled = info.IsStepForwardEnabled;
        stc.IsStopEnabled = info.IsStopEnabled;

        // Null title or subtitle becomes empty, so the display shows blank fields rather than
        // stale ones.
        var title = info.Title ?? string.Empty;
        var subtitle = info.Subtitle ?? string.Empty;

        // Music has no subtitle field, so the subtitle is shown as the artist.
        switch (info.MediaType)
        {
          case MediaPlaybackType.Music:
            var music = updater.MusicProperties;
            music.Title = title;
            music.Artist = subtitle;
            break;
          case MediaPlaybackType.Video:
            var video = updater.VideoProperties;
            video.Title = title;
            video.Subtitle = subtitle;
            break;
          case MediaPlaybackType.Image:
            var image = updater.ImageProperties;
            image.Title = title;
            image.Subtitle = subtitle;
            break;
          default:
            // Any other media type only asserts. The update below still commits, with the title
            // left empty.
            Invariant.Assert(false, "We don't support this type.");
            break;
        }

        // This second Update commits the new values written after the clear.
        updater.Update();
        ValralioTrace.Debug("[{0}] - Updated DisplayUpdater: {1} - {2} - {3} - {4}", nameof(AudioPlayerBackgroundTask), stc.IsEnabled ? "Enabled" : "Disabled", info.Status, info.MediaType, title);
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - {1} updating transport controls: {2}", typeof (AudioPlayerBackgroundTask).Name, ex.GetInnerExceptionChainText(), ex.Message);
      }
    }

    //--------------------------------------------------------------------------------
    // Protected API
    //

    protected override string                  Name                              => EntryPoint;
    /// <summary>
    /// Name reuses this entry point string.
    /// </summary>
    protected override string                  EntryPoint                        => "Valralio.Tasks.AudioPlayerBackgroundTaskRunner";
    protected override LogIdentifier           LogIdentifier                     => LogIdentifier.AudioPlayerBackgroundTaskRunner;
    protected override bool                    ReadServerManagerStateDuringInitialization => false;
    protected override bool                    IsTaskLongRunning                 => true;

    /// <summary>
    /// Attaches the shared player and hooks its events, the foreground's messages and the
    /// transport buttons. The task runs on after this returns.
    /// </summary>
    protected override Task RunTaskAsync(Windows.ApplicationModel.Background.IBackgroundTaskInstance taskInstance)
    {
      // Stores the player for the static AttachedMediaPlayer before any handler can fire.
      var player = BackgroundMediaPlayer.Current;
      attachedMediaPlayer = player;
      player.CurrentStateChanged += BackgroundMediaPlayer_CurrentStateChanged;
      player.MediaEnded += BackgroundMediaPlayer_MediaEnded;
      player.MediaFailed += BackgroundMediaPlayer_MediaFailed;
      player.MediaOpened += BackgroundMediaPlayer_MediaOpened;
      BackgroundMediaPlayer.MessageReceivedFromForeground += BackgroundMediaPlayer_MessageReceivedFromForeground;

      // The controls are kept in a field, and Play and Pause are enabled so the system shows those
      // buttons from the start.
      systemTrayControls = player.SystemMediaTransportControls;
      systemTrayControls.ButtonPressed += SystemTrayControls_ButtonPressed;
      systemTrayControls.IsEnabled = true;
      systemTrayControls.IsPlayEnabled = true;
      systemTrayControls.IsPauseEnabled = true;

      // Set last, so a waiter knows that every handler above is already attached.
      backgroundTaskStarted.Set();
      ValralioTrace.Info("[{0}] - Started", GetType().Name);
      return Task.CompletedTask;
    }

    protected override void Register(Windows.ApplicationModel.Background.BackgroundTaskBuilder builder)
    {
      // Don't watch Application Suspend/Resume in the Background Task.
    }

    /// <summary>
    /// Saves the position, cancels through the base class, and then shuts the player down, in that
    /// order. Each player call has its own try so a failure does not skip the later steps.
    /// </summary>
    protected override async Task OnCanceledAsync(Windows.ApplicationModel.Background.IBackgroundTaskInstance sender, Windows.ApplicationModel.Background.BackgroundTaskCancellationReason reason)
    {
      // This might be our last chance to grab the current position.

      if (IsInitialized && backgroundTaskStarted.WaitOne(0))
      {
        try
        {
          Preferences.Current.MusicPlayQueueSelectedItemProgress = BackgroundMediaPlayer.Current.Position;
        }
        catch (Exception ex)
        {
          ValralioTrace.Error("[{0}] - {1} getting position: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
        }
      }

      // Runs between saving the position and Shutdown, so the player is still alive when the
      // position is read.
      await base.OnCanceledAsync(sender, reason).ConfigureAwait(false);

      try
      {
        BackgroundMediaPlayer.Shutdown();
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - {1} shutting down BackgroundMediaPlayer: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
      }
    }

    //--------------------------------------------------------------------------------
    // Private API
    //

    private const int OperationAbortedHResult = unchecked((int) 0x80004004);

    /// <summary>
    /// Set once at the end of RunTaskAsync and never reset in this class.
    /// </summary>
    private readonly ManualResetEvent backgroundTaskStarted = new ManualResetEvent(false);

    /// <summary>
    /// Static so the static AttachedMediaPlayer property can return it; it holds whichever player
    /// the latest RunTaskAsync attached.
    /// </summary>
    private static MediaPlayer attachedMediaPlayer;
    /// <summary>
    /// Holds the current progress timer. It is replaced on each Playing state and disposed when
    /// media ends or fails.
    /// </summary>
    private IDisposable playbackDisposable;
    private SystemMediaTransportControls systemTrayControls;
    /// <summary>
    /// Counts media failures. Only a PlaylistPlay message resets it, not a track that plays
    /// successfully.
    /// </summary>
    private int timesFailed;

    /// <summary>
    /// Event wrapper: any exception from OnCurrentStateChanged is logged with its stack trace and
    /// not rethrown.
    /// </summary>
    private void BackgroundMediaPlayer_CurrentStateChanged(MediaPlayer sender, object args)
    {
      try
      {
        OnCurrentStateChanged(sender);
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - OnCurrentStateChanged threw {1}: {2}{3}{4}", nameof(AudioPlayerBackgroundTask), ex.GetInnerExceptionChainText(), ex.Message, Environment.NewLine, ex.StackTrace);
      }
    }

    /// <summary>
    /// Shows the state on the transport controls and tells the foreground; while playing, the
    /// position is saved to Preferences every second.
    /// </summary>
    private void OnCurrentStateChanged(MediaPlayer sender)
    {
      var state = sender.CurrentState;
      ValralioTrace.Debug("[{0}] - Player state is now {1}", GetType().Name, state);

      UpdateTransportControlPlaybackStatus(state);
      TrySendMessageToForeground("CurrentStateChanged", state.ToString());
      // Runs on every state change, so a position waiting in the controller is applied as soon as
      // the player can take it.
      AudioPlayerController.Current.TrySetPendingPosition();

      if (state == MediaPlayerState.Playing)
      {
        // Disposes the previous timer first, so only one timer writes the position at a time.
        playbackDisposable?.Dispose();
        // The first tick comes after 1000 ms, then one every 1000 ms. The callback runs on a
        // thread-pool thread and reads the captured sender's Position.
        playbackDisposable = new Timer(_ => Preferences.Current.MusicPlayQueueSelectedItemProgress = sender.Position, null, 1000, 1000);
      }
    }

    /// <summary>
    /// An exception escaping an async void handler would be rethrown with no caller to catch it, so
    /// all of them are caught and logged here.
    /// </summary>
    private async void BackgroundMediaPlayer_MediaEnded(MediaPlayer sender, object args)
    {
      try
      {
        await OnMediaEndedAsync().ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - OnMediaEndedAsync threw {1}: {2}{3}{4}", nameof(AudioPlayerBackgroundTask), ex.GetInnerExceptionChainText(), ex.Message, Environment.NewLine, ex.StackTrace);
      }
    }

    /// <summary>
    /// On failure: stop tracking progress, ignore aborts, retry the next track once if the server
    /// is reachable, and otherwise tell the foreground.
    /// </summary>
    private async void BackgroundMediaPlayer_MediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
      // When the current media fails, the old playbackDisposable will keep flailing away monitoring progress, so we need to cut the cord.
      using (playbackDisposable)
        playbackDisposable = null;

      // Once the task is cancelled, nothing is retried or reported.
      var token = BackgroundTaskCancellationToken;
      if (token.IsCancellationRequested)
        return;

      // Aborted playback isn't a real failure, so don't retry it.
      if (args.Error == MediaPlayerError.Aborted || args.ExtendedErrorCode.HResult == OperationAbortedHResult)
        return;

      // Counts only real failures. First failure: timesFailed = 1 < 2, so the next track is tried.
      // Second failure: 2 is not < 2, so this goes straight to the MediaFailed message.
      ++timesFailed;
      ValralioTrace.Error("[{0}] - BMP Media Failed ({1} in a row) {2}: {3} (0x{4:X8})", nameof(AudioPlayerBackgroundTask), timesFailed, args.Error, args.ErrorMessage, args.ExtendedErrorCode.HResult);
      AudioPlayerController.Current.LastNetworkType = NetworkType.Unknown;

      if (timesFailed < 2)
      {
        ValralioTrace.Debug("[{0}] - Checking network, then attempting to play the next track because this one failed.", nameof(AudioPlayerBackgroundTask));

        try
        {
          // Waits for the server, observing the task's cancellation token.
          var connected = await AudioPlayerController.Current.WaitForServerConnectionAsync(cancellationToken: token);
          if (connected)
          {
            try
            {
              // A cancelled skip is swallowed, and the return below still skips the MediaFailed
              // message.
              await AudioPlayerController.Current.PlayNextTrackAsync(true, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) {}

            return;
          }

          // We're not connected.
          TrySendMessageToForeground(nameof(I18N.ErrorCheckNetworkConnectionFailed), "Unable to connect to the server");
          // A lost connection is reported as a network error instead of MediaFailed.
          return;
        }
        catch (Exception ex)
        {
          // Any other error during the retry is logged and falls through to the MediaFailed
          // message.
          CrashReportHelper.LogException(ex);
        }
      }

      // If we get here, just give up and make sure we let the user know.
      TrySendMessageToForeground("MediaFailed", $"{args.Error}: {args.ErrorMessage} {args.ExtendedErrorCode}");
    }

    /// <summary>
    /// Applies any pending position once media opens, then pauses and plays. Play runs whatever the
    /// previous state was, so opening media always ends in playback.
    /// </summary>
    private void BackgroundMediaPlayer_MediaOpened(MediaPlayer sender, object args)
    {
      ValralioTrace.Verbose("[{0}] - MediaOpened", nameof(AudioPlayerBackgroundTask));
      AudioPlayerController.Current.TrySetPendingPosition();

      // Pause then resume after MediaOpened.
      sender.Pause();
      sender.Play();
    }

    /// <summary>
    /// Wrapper: logs any exception from message handling so it cannot escape the async void
    /// handler.
    /// </summary>
    private async void BackgroundMediaPlayer_MessageReceivedFromForeground(object sender, MediaPlayerDataReceivedEventArgs args)
    {
      try
      {
        await OnMessageReceivedFromForegroundAsync(args).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - OnMessageReceivedFromForegroundAsync threw {1}: {2}{3}{4}", nameof(AudioPlayerBackgroundTask), ex.GetInnerExceptionChainText(), ex.Message, Environment.NewLine, ex.StackTrace);
      }
    }

    /// <summary>
    /// Wrapper: logs any exception from button handling, including the Play timeout thrown below.
    /// </summary>
    private async void SystemTrayControls_ButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
    {
      try
      {
        await OnButtonPressedAsync(sender, args).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - OnButtonPressedAsync threw {1}: {2}{3}{4}", nameof(AudioPlayerBackgroundTask), ex.GetInnerExceptionChainText(), ex.Message, Environment.NewLine, ex.StackTrace);
      }
    }

    /// <summary>
    /// Forwards each button press to the foreground, and acts on it here only when the app is not
    /// Active.
    /// </summary>
    private async Task OnButtonPressedAsync(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
    {
      ValralioTrace.Info("[{0}] - System tray button pressed: {1}", nameof(AudioPlayerBackgroundTask), args.Button);

      var token = BackgroundTaskCancellationToken;
      if (token.IsCancellationRequested)
      {
        ValralioTrace.Verbose("[{0}] - Ignoring ButtonPressed event because the background task has been cancelled/completed", nameof(AudioPlayerBackgroundTask));
        return;
      }

      // Always send it to the foreground app, which handles it when it is active.
      TrySendMessageToForeground("SystemTrayButtonPressed", args.Button.ToString());

      // When the app is not Active, the forward above was dropped by TrySendMessageToForeground,
      // since it has no id and no force. That is why the press is handled here.
      if (Preferences.Current.AppState == AppState.Active)
      {
        ValralioTrace.Verbose("[{0}] - Send the message to the foreground app. Not handling it in the background task therefore", nameof(AudioPlayerBackgroundTask));
        return;
      }

      ValralioTrace.Verbose("[{0}] - Handling the {1} button press in the background task since the foreground app is inactive", nameof(AudioPlayerBackgroundTask), args.Button);

      var player = BackgroundMediaPlayer.Current;
      var audioPlayerController = AudioPlayerController.Current;

      // Buttons not listed, such as Rewind or FastForward, do nothing here.
      switch (args.Button)
      {
        case SystemMediaTransportControlsButton.Play:
          // Waits up to 5000 ms for RunTaskAsync to finish. If it doesn't, the exception reaches
          // the wrapper and is logged.
          if (!backgroundTaskStarted.WaitOne(5000))
            throw new ValralioException("Background Task didn't initialize in time");

          // With no current track, the controller picks one to play. A paused track resumes. Any
          // other state is left alone.
          if (audioPlayerController.CurrentTrack == null)
            await audioPlayerController.PlayTrackAsync(cancellationToken: token).ConfigureAwait(false);
          else if (player.CurrentState == MediaPlayerState.Paused)
            player.Play();
          break;

        case SystemMediaTransportControlsButton.Pause:
        case SystemMediaTransportControlsButton.Stop:
          // Stop is treated as Pause. Only COMException is caught here; any other exception
          // reaches the wrapper.
          try
          {
            // Too many inexplicable Access violation errors, best effort here for now.
            if (audioPlayerController.CurrentTrack != null && player.CanPause)
              player.Pause();
          }
          catch (COMException ex)
          {
            ValralioTrace.Error("[{0}] - {1} pausing BMP: {2}", nameof(AudioPlayerBackgroundTask), ex.GetInnerExceptionChainText(), ex.Message);
          }
          break;

        case SystemMediaTransportControlsButton.Next:
          await audioPlayerController.PlayNextTrackAsync(true, token).ConfigureAwait(false);
          break;

        case SystemMediaTransportControlsButton.Previous:
          await audioPlayerController.PlayPreviousTrackAsync(token).ConfigureAwait(false);
          break;
      }
    }

    /// <summary>
    /// Stops the progress timer and hands off to the controller for the next track, passing false
    /// where a user skip or a retry passes true.
    /// </summary>
    private Task OnMediaEndedAsync()
    {
      ValralioTrace.Debug("[{0}] - OnMediaEndedAsync", nameof(AudioPlayerBackgroundTask));

      using (playbackDisposable)
        playbackDisposable = null;

      return AudioPlayerController.Current.PlayNextTrackAsync(false, BackgroundTaskCancellationToken);
    }

    /// <summary>
    /// Dispatches each key of one foreground message. A case that replies with the id sets
    /// messageId to null. Any id still set at the end gets a MessageAcknowledged, so the sender
    /// always hears back once, unless an exception aborts the loop first.
    /// </summary>
    private async Task OnMessageReceivedFromForegroundAsync(MediaPlayerDataReceivedEventArgs args)
    {
      var token = BackgroundTaskCancellationToken;
      string messageId = null;
      // A MessageId that is not a string becomes null, so it is never acknowledged.
      if (args.Data.TryGetValue("MessageId", out object messageIdValue))
        messageId = messageIdValue as string;

      ValralioTrace.Info("[{0}] - Message received from foreground: {1}", nameof(AudioPlayerBackgroundTask), args.Data.ToTraceString());

      foreach (KeyValuePair<string, object> kvp in args.Data)
      {
        var code = kvp.Key;
        if (code == "MessageId") continue;

        switch (code)
        {
          case nameof(NonLocalizedText.TestConnectionToBackground):
            // force is true, so the ping is answered even while the app is suspended.
            TrySendMessageToForeground("PingResponse", AudioPlayerController.Current.HasPlaylist.ToString(), messageId, true);

            messageId = null; // Already handled!
            break;

          case nameof(NonLocalizedText.InitialPlaylistSetup):
          case nameof(NonLocalizedText.PlaylistChange):
            bool success = await AudioPlayerController.Current.ProcessNewPlaylistDefinitionAsync(code, kvp.Value.ToString(), token).ConfigureAwait(false);

            // The reply carries the id and HasPlaylist and is sent whether or not processing
            // succeeded. A failure adds a separate error message without the id.
            TrySendMessageToForeground("ReceivedPlaylist", AudioPlayerController.Current.HasPlaylist.ToString(), messageId, true);
            messageId = null; // Already handled!

            if (!success)
            {
              TrySendMessageToForeground(nameof(I18N.ErrorProcessPlaylistFailed), "Unable to read playlist from foreground application");
              break;
            }

            break;

          case nameof(NonLocalizedText.PlaylistPlay):
            var hasPlaylist = AudioPlayerController.Current.HasPlaylist;
            var playlistXml = kvp.Value.ToString();

            // A new play request resets the failure count, so its first failure gets a retry
            // again.
            timesFailed = 0;

            // If a playlist is already loaded, the XML is not reprocessed. It is parsed below only
            // to find the track to start.
            if (!hasPlaylist)
            {
              var success2 = await AudioPlayerController.Current.ProcessNewPlaylistDefinitionAsync(code, playlistXml, token).ConfigureAwait(false);
              if (!success2)
              {
                TrySendMessageToForeground(nameof(I18N.ErrorProcessPlaylistFailed), "Unable to read playlist from foreground application", messageId);
                messageId = null; // Already handled!
                break;
              }

              TrySendMessageToForeground("ReceivedPlaylist", AudioPlayerController.Current.HasPlaylist.ToString(), messageId, true);
              messageId = null; // Already handled!
            }

            ValralioMetricsClient.Current.ReportClickAsync("play", "system", "music").LogExceptionIfFaulted(542);

            // The same XML is parsed again just to read CurrentTrackTag, and the controller's
            // FindTrack turns that tag into the track to start.
            var definition   = playlistXml.FromXml<ValralioAudioPlayerAgentPlaylistDefinition>();
            var currentTrack = AudioPlayerController.Current.FindTrack(definition.CurrentTrackTag);

            await AudioPlayerController.Current.PlayTrackAsync(cancellationToken: token, trackToPlay: currentTrack).ConfigureAwait(false);

            break;

          case nameof(NonLocalizedText.SessionTerminated):
            // The id is handed to the controller, which is then responsible for any reply.
            await AudioPlayerController.Current.OnSessionTerminatedAsync(messageId).ConfigureAwait(false);

            messageId = null; // Already handled!
            break;

          case nameof(NonLocalizedText.SkipNext):
            ValralioMetricsClient.Current.ReportClickAsync("skipnext", "system", "music").LogExceptionIfFaulted(554);
            await AudioPlayerController.Current.PlayNextTrackAsync(true, token).ConfigureAwait(false);

            break;

          case nameof(NonLocalizedText.SkipPrevious):
            ValralioMetricsClient.Current.ReportClickAsync("skipprevious", "system", "music").LogExceptionIfFaulted(559);
            await AudioPlayerController.Current.PlayPreviousTrackAsync(token).ConfigureAwait(false);
            break;

          case nameof(NonLocalizedText.MediaControlsUpdate):
            // The value is XML for SystemMediaTransportControlsInfo and is applied in full by
            // UpdateTransportControls.
            var info = kvp.Value.ToString().FromXml<SystemMediaTransportControlsInfo>();
            UpdateTransportControls(info);
            break;

          case nameof(NonLocalizedText.MediaControlsClear):
            ClearTransportControls();
            break;

          case nameof(NonLocalizedText.AppStateChanged):
            // bool.Parse accepts only "True" or "False" in any letter case. Any other value throws
            // into the wrapper, and the message is not acknowledged.
            var isActive = bool.Parse(kvp.Value.ToString());
            Preferences.Current.AppState = isActive ? AppState.Active : AppState.Suspended;

            // The new AppState immediately changes which later messages TrySendMessageToForeground
            // drops. The controller's return value says whether it already used the id.
            if (isActive && AudioPlayerController.Current.SendCurrentTrackToForeground(messageId))
              messageId = null; // Already handled!

            break;

          case nameof(NonLocalizedText.SyncLocationChanged):
            // Forwarded to SyncStorage only while NeedsInitialization is true; otherwise the code
            // is ignored but still acknowledged.
            if (NeedsInitialization)
              await SyncStorage.Current.NotifySyncLocationChangedExternallyAsync(kvp.Value?.ToString()).ConfigureAwait(false);

            break;

          default:
            // An unknown code only asserts, and the remaining keys are still processed.
            Invariant.Assert(false, $"'{kvp.Key}' is an unknown value");
            break;
        }
      }

      // Sends the single acknowledgement for an id that no case consumed.
      if (messageId != null) TrySendMessageToForeground(nameof(NonLocalizedText.MessageAcknowledged), null, messageId);
    }

    /// <summary>
    /// Disables the controls and commits an empty display. Unlike UpdateTransportControls, there is
    /// no null check or try, so errors reach the message wrapper.
    /// </summary>
    private static void ClearTransportControls()
    {
      var stc = BackgroundMediaPlayer.Current.SystemMediaTransportControls;
      stc.IsEnabled = false;

      var updater = stc.DisplayUpdater;
      updater.ClearAll();
      updater.Update();
    }

    /// <summary>
    /// Unknown is treated as None, One maps to repeating the track, and All maps to repeating the
    /// list.
    /// </summary>
    private static MediaPlaybackAutoRepeatMode ToAutoRepeatMode(RepeatType repeatType)
    {
      switch (repeatType)
      {
        case RepeatType.None:
        case RepeatType.Unknown:
          return MediaPlaybackAutoRepeatMode.None;
        case RepeatType.One:
          return MediaPlaybackAutoRepeatMode.Track;
        case RepeatType.All:
          return MediaPlaybackAutoRepeatMode.List;
      }

      // Any value outside the four listed throws. UpdateTransportControls catches and logs that
      // exception.
      throw new ArgumentOutOfRangeException(nameof(repeatType), repeatType, null);
    }

    /// <summary>
    /// Changes only PlaybackStatus and leaves the rest of the display as it was. Errors are logged,
    /// not thrown.
    /// </summary>
    private static void UpdateTransportControlPlaybackStatus(MediaPlayerState state)
    {
      try
      {
        ValralioTrace.Debug("[{0}] - Updating transport control playback status", typeof (AudioPlayerBackgroundTask).Name);

        var stc = BackgroundMediaPlayer.Current.SystemMediaTransportControls;
        if (stc != null)
          stc.PlaybackStatus = state.ToMediaPlaybackStatus();
      }
      catch (Exception ex)
      {
        ValralioTrace.Error("[{0}] - {1} updating transport controls: {2}", typeof (AudioPlayerBackgroundTask).Name, ex.GetInnerExceptionChainText(), ex.Message);
      }
    }
  }
}

/*
 * Runs background audio playback: it parses a serialized playlist definition, finds and connects
 * to the server it names, builds the playlist's tracks, and loads tracks into
 * BackgroundMediaPlayer. A definition must be processed first, because the playlist field set by
 * ProcessNewPlaylistDefinitionAsync or CreateAndSetPlaylistFromLocalPlayQueueAsync is read by the
 * playback, navigation and server-wait methods. Server play queues are fetched by
 * UpdatePlayQueueAsync, either once at initial setup (recorded in setInitialPlayQueueTask) or
 * through cancellablePlayQueueUpdateOperation after waiting for that first fetch. Local play
 * queues are built from containers instead. PlayTrackAsync sets the player source with AutoPlay
 * off and stores a seek target that TrySetPendingPosition applies later. Connection checks compare
 * LastNetworkType with the current network type and retest the server when they differ.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Playback;
using ValralioNet;
using Valralio.Foundation;
using Windows.Media;
using Windows.Networking.Connectivity;
using Windows.Storage;

namespace Valralio.Tasks
{
    /// <summary>
    /// Holds one playlist at a time and the TrackImpl loaded into the player, and shares both
    /// across playback, navigation and foreground messaging.
    /// </summary>
    class AudioPlayerController
    {
        /// <summary>
        /// Shared instance created at type initialization; the constructor is public, so each extra
        /// instance would subscribe its own network handler.
        /// </summary>
        public static readonly AudioPlayerController Current = new AudioPlayerController();

        /// <summary>
        /// Square 256 by 256 size requested for transport-control artwork in
        /// UpdateSystemTransportControl.
        /// </summary>
        static readonly MediaResolution ThumbnailResolution = new MediaResolution()
        {
            X = 256,
            Y = 256,
        };

        /// <summary>
        /// Runs every play-queue refresh after the initial one; the token it hands to each delegate
        /// is linked with the caller's token, so either side can cancel UpdatePlayQueueAsync.
        /// </summary>
        readonly CancellableAsyncOperation cancellablePlayQueueUpdateOperation;

        /// <summary>
        /// The callback always answers Allowed, so this engine is never told to refuse network use
        /// when tracks are built.
        /// </summary>
        readonly PartPlaybackQualityDecisionEngine qualityDecisionEngine;

        /// <summary>
        /// Starts completed so refreshes that await it go ahead at once, until an initial setup
        /// replaces it with its own fetch task.
        /// </summary>
        Task setInitialPlayQueueTask = Task.CompletedTask;

        /// <summary>
        /// Seek target that PlayTrackAsync saves before the new source is open;
        /// TrySetPendingPosition applies and clears it once the player is playing or paused.
        /// </summary>
        TimeSpan? pendingSetPosition;

        /// <summary>
        /// Swapped as a whole via Interlocked.Exchange and null until a definition is processed;
        /// FindTrack and WaitForServerConnectionAsync without a server read it without a null
        /// check.
        /// </summary>
        ValralioAudioPlayerAgentPlaylist playlist;

        public AudioPlayerController()
        {
            qualityDecisionEngine = new PartPlaybackQualityDecisionEngine((behavior) => Task.FromResult(NetworkUsageOptIn.Allowed));

            // Seeds the type so the first CheckServerConnectionAsync on an unchanged network can
            // take its fast path.
            LastNetworkType = NetworkBehaviorManager.GetConnectionType();

            // Any status change resets LastNetworkType to None, which makes the next connection
            // check refresh the server's connections.
            NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
            cancellablePlayQueueUpdateOperation = new CancellableAsyncOperation();
        }

        /// <summary>
        /// Matches tags by ordinal string equality and returns null when none matches; requires a
        /// playlist to be set.
        /// </summary>
        public ValralioAudioTrack? FindTrack(string tag)
        {
            return playlist.Playlist.FirstOrDefault(t => string.Equals(t.Tag, tag));
        }

        public TrackImpl? CurrentTrack { get; private set; }

        /// <summary>
        /// CheckServerConnectionAsync compares this with the current type; setting None forces its
        /// next call to test the server.
        /// </summary>
        public NetworkType LastNetworkType { get; set; }

        public bool HasPlaylist => playlist != null;

        /// <summary>
        /// Returns true when the definition parsed, a server was found and the tracks loaded, and
        /// also when the update was cancelled inside the try; returns false on parse failure, a
        /// missing server, an unusable local queue or any other error. The code
        /// "InitialPlaylistSetup" runs the first server fetch and records its task; other codes
        /// wait for that task before running their own refresh.
        /// </summary>
        public async Task<bool> ProcessNewPlaylistDefinitionAsync(string code, string playlistDefinitionXml, CancellationToken cancellationToken)
        {
            // A result that is not a definition falls through to the error logging in the else
            // branch.
            if (XmlSerialization.FromXml<ValralioAudioPlayerAgentPlaylistDefinition>(playlistDefinitionXml) is ValralioAudioPlayerAgentPlaylistDefinition playlistDefinition)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Fills in the server when the definition lacks one and chooses a connection; only
                // a missing server makes this false.
                if (await EnsureActiveServerConnectionAsync(playlistDefinition, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ValralioTrace.Verbose("[{0}] - Read new playlist definition. Current track: {1}, starting at {2} - {3} - using connection {4} from server {5}",
                        GetType().Name,
                        playlistDefinition.CurrentTrackTag,
                        playlistDefinition.PlayProgress,
                        playlistDefinition.Flags,
#pragma warning disable CS0618 // Type or member is obsolete
                        playlistDefinition.Server.ActiveConnection?.Address,
#pragma warning restore CS0618 // Type or member is obsolete
                        playlistDefinition.Server.Name);

                    // The new playlist is published to the field only after its tracks load on the
                    // server path, so playback keeps using the old one meanwhile.
                    var newPlaylist = new ValralioAudioPlayerAgentPlaylist(playlistDefinition);
                    // Makes this definition's server the primary one before any request goes out
                    // through the client below.
                    ValralioServerManager.Current.SetPrimaryServer(playlistDefinition.Server, PrimaryServerChangedEvent.PrimaryServerChangeReason.Startup, "restoring server from playlist definition");

                    // One client for the definition's server, used by whichever load path follows.
                    var client = ValralioClient.FromDevice(playlistDefinition.Server, Timeouts.ClientDefault);
                    // Local play queues are built from containers and publish the playlist
                    // themselves, skipping the setInitialPlayQueueTask handling.
                    if (playlistDefinition.IsLocalPlayQueue)
                    {
                        if (await CreateAndSetPlaylistFromLocalPlayQueueAsync(playlistDefinition, newPlaylist, client, cancellationToken).ConfigureAwait(false))
                        {
                            if (code == "InitialPlaylistSetup")
                            {
                                UpdateSystemTransportControlWithCurrentTrack(newPlaylist);
                            }

                            return true;
                        }

                        return false;
                    }

                    try
                    {
                        if (code == "InitialPlaylistSetup")
                        {
                            // Running the fetch as its own task lets it be stored and awaited by
                            // later calls; a token already cancelled leaves the task cancelled,
                            // which the catch below absorbs.
                            var task = Task.Run(async () =>
                            {
                                await UpdatePlayQueueAsync(client, newPlaylist, null, false, cancellationToken).ConfigureAwait(false);
                                UpdateSystemTransportControlWithCurrentTrack(newPlaylist);
                            }, cancellationToken);
                            // Stored before awaiting so a concurrent refresh, here or in
                            // PlayTrackAsync, waits for this first fetch instead of overlapping
                            // it.
                            Interlocked.Exchange(ref setInitialPlayQueueTask, task);

                            await task.ConfigureAwait(false);
                        }
                        else
                        {
                            // Waits for any initial fetch in progress; if that task failed or was
                            // cancelled, its exception is rethrown here and handled by the catches
                            // below.
                            await setInitialPlayQueueTask;

                            await cancellablePlayQueueUpdateOperation.RunAsync(async ct =>
                            {
                                using (var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationToken))
                                {
                                    await UpdatePlayQueueAsync(client, newPlaylist, null, false, linkedCancellationTokenSource.Token).ConfigureAwait(false);
                                }
                            }).ConfigureAwait(false);
                        }

                        // UpdatePlayQueueAsync returns normally after a fetch error or empty
                        // response, so the new playlist is published even then, with whatever
                        // tracks it already had.
                        Interlocked.Exchange(ref playlist, newPlaylist);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including one rethrown from the initial fetch task,
                        // makes the method report false without publishing.
                        ValralioTrace.Error("[{0}] - {1} updating PlayQueue: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                        return false;
                    }

                    // Cancellation also arrives here and reports true, but leaves the previous
                    // playlist in the field.
                    return true;
                }
            }
            else
            {
                // Empty input is logged without echoing it; any other unparsable text is logged in
                // full.
                if (string.IsNullOrEmpty(playlistDefinitionXml))
                {
                    ValralioTrace.Error("[{0}] - Unable to deserialize empty playlist definition", GetType().Name);
                }
                else
                {
                    ValralioTrace.Error("[{0}] - Unable to deserialize playlist:{1}{2}", GetType().Name, Environment.NewLine, playlistDefinitionXml);
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless a position is pending and the player is playing or paused, so the
        /// target waits for a later call; once in those states it is applied or dropped and always
        /// cleared, even if setting it threw.
        /// </summary>
        public void TrySetPendingPosition()
        {
            if (pendingSetPosition.HasValue)
            {
                var playerState = BackgroundMediaPlayer.Current.CurrentState;
                if (playerState == MediaPlayerState.Playing || playerState == MediaPlayerState.Paused)
                {
                    try
                    {
                        var timeDelta = pendingSetPosition.Value - BackgroundMediaPlayer.Current.Position;

                        // Sometimes Position reports some huge negative or positive numbers, and we don't want to try setting those
                        timeDelta = timeDelta.Duration();

                        // Seeks only when the gap exceeds 3 seconds; for example a target of 1:00
                        // against a position of 0:58 gives 2 seconds and is skipped, while 1:00
                        // against 0:10 gives 50 seconds and seeks.
                        if (timeDelta.TotalSeconds > 3)
                        {
                            BackgroundMediaPlayer.Current.Position = pendingSetPosition.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        ValralioTrace.Error("[{0}] - {1} setting pending position: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                    }

                    pendingSetPosition = null;
                }
            }
        }

        /// <summary>
        /// Makes up to 10 checks, waiting 0, 100, 200 and so on up to 900 ms before each, about 4.5
        /// seconds of delay in all, and stops at the first success. Cancellation is logged and
        /// returns false, because the loop only continues while the last check failed.
        /// </summary>
        public async Task<bool> WaitForServerConnectionAsync(ValralioServer? server = null, CancellationToken cancellationToken = new CancellationToken())
        {
            if (server is null)
            {
                // With no server given, the current playlist's server is used, so a playlist must
                // already be set.
                server = playlist.Definition.Server;
            }

            ValralioTrace.Debug("[{0}] - Checking for server connectivity...", GetType().Name);

            var hasConnection = false;

            try
            {
                for (var attempt = 0; !hasConnection && attempt < 10; ++attempt)
                {
                    await Task.Delay(attempt * 100, cancellationToken).ConfigureAwait(false);

                    hasConnection = await CheckServerConnectionAsync(server, cancellationToken).ConfigureAwait(false);

                    ValralioTrace.Debug("[{0}] - {1} network test on attempt #{2}.", GetType().Name, hasConnection ? "Passed" : "Failed", 1 + attempt);
                }
            }
            catch (OperationCanceledException)
            {
                ValralioTrace.Verbose("[{0}] - Operation canceled while waiting for server connection", GetType().Name);
            }

            return hasConnection;
        }

        /// <summary>
        /// Reloads the current track at the player's present position. Clearing CurrentTrack makes
        /// PlayTrackAsync skip its resume shortcut and build a fresh source. First throws if the
        /// current tag is no longer in the playlist.
        /// </summary>
        public async Task OnSessionTerminatedAsync(string? messageId)
        {
            Invariant.Assert(CurrentTrack != null);

            var track = playlist.Playlist.First(t => t.Tag == this.CurrentTrack.Tag);

            ValralioTrace.Debug("[{0}] - Trying to restart playback of {1} after session was terminated by server.", GetType().Name, track.Title);

            BackgroundMediaPlayer.Current.Pause();
            CurrentTrack = null;
            // The position argument is read before PlayTrackAsync clears the source, so it holds
            // where playback stopped and becomes the pending seek target.
            await PlayTrackAsync(messageId, BackgroundMediaPlayer.Current.Position, track).ConfigureAwait(true);

            // Needed because PlayTrackAsync turns AutoPlay off and does not start playback itself.
            BackgroundMediaPlayer.Current.Play();
        }

        /// <summary>
        /// Returns false without sending when no track is loaded. Otherwise sends the track
        /// identity as XML with the caller's message ID, then the player state without one; a
        /// failure reading or sending the state is ignored.
        /// </summary>
        public bool SendCurrentTrackToForeground(string? messageId)
        {
            if (CurrentTrack == null)
            {
                return false;
            }

            var info = new TrackIdentifierImpl { PlayQueueItemId = CurrentTrack.PlayQueueItemId, Tag = CurrentTrack.Tag, };
            var xml = XmlSerialization.ToXml(info);

            AudioPlayerBackgroundTask.TrySendMessageToForeground("CurrentTrack", xml, messageId, false);

            try
            {
                AudioPlayerBackgroundTask.TrySendMessageToForeground("CurrentStateChanged", BackgroundMediaPlayer.Current.CurrentState.ToString(), null, false);
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Resetting rather than reading the new type guarantees a mismatch on the next
        /// CheckServerConnectionAsync, so it refreshes connections.
        /// </summary>
        void OnNetworkStatusChanged(object sender)
        {
            LastNetworkType = NetworkType.None;
        }

        /// <summary>
        /// With no loaded track it starts from the first track; otherwise the playlist picks the
        /// track after the current tag, with force passed through. No next track pauses the player
        /// instead of loading anything.
        /// </summary>
        internal async Task PlayNextTrackAsync(bool force, CancellationToken cancellationToken)
        {
            var player = BackgroundMediaPlayer.Current;

            ValralioTrace.Verbose("[{0}] - PlayNextTrack {1}", GetType().Name, force ? "force" : string.Empty);

            if (playlist?.Playlist == null)
            {
                ValralioTrace.Verbose("[{0}] - Playlist is null, exiting", GetType().Name);
                return;
            }

            var track = CurrentTrack == null ? playlist.Playlist.FirstOrDefault() : playlist.GetNextTrack(CurrentTrack.Tag, force);

            if (track != null)
            {
                // An explicit zero keeps the definition's saved play progress from being applied
                // on a track change.
                await PlayTrackAsync(trackToPlay: track, position: TimeSpan.Zero, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            else
            {
                player.Pause();
            }
        }

        /// <summary>
        /// Requires CurrentTrack to be set. A null from GetPreviousTrack is passed on, and
        /// PlayTrackAsync then falls back to the definition's current track tag.
        /// </summary>
        internal async Task PlayPreviousTrackAsync(CancellationToken cancellationToken)
        {
            ValralioTrace.Verbose("[{0}] - PlayPreviousTrack", GetType().Name);

            if (playlist?.Playlist == null)
            {
                return;
            }

            var track = playlist.GetPreviousTrack(CurrentTrack.Tag);
            await PlayTrackAsync(trackToPlay: track, position: TimeSpan.Zero, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads trackToPlay, or the definition's current track when it is null, into the
        /// background player. Problems are sent to the foreground as messages rather than thrown,
        /// and any unhandled exception ends in the outer catch as ErrorGeneralFailure. The order
        /// is: validate, update transport controls, resume if the same track is loaded, clear the
        /// source, check the server for non-synced items, build the track, pick a start position,
        /// set the source, publish CurrentTrack, save preferences, then refresh the server queue
        /// around the item.
        /// </summary>
        internal async Task PlayTrackAsync(string? messageId = null, TimeSpan? position = null, ValralioAudioTrack? trackToPlay = null, CancellationToken cancellationToken = new CancellationToken())
        {
            try
            {
                // The field is read once so the checks and track lookup below use one playlist
                // even if the field is swapped meanwhile.
                var agentPlaylist = playlist;
                if (agentPlaylist == null)
                {
                    ValralioTrace.Warning("[{0}] - PlayTrackAsync with null playlist definition", GetType().Name);
                    return;
                }

                if (agentPlaylist.Playlist == null)
                {
                    ValralioTrace.Error("[{0}] - PlayTrackAsync with null track list", GetType().Name);
                    AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorTrackMissingFromPlaylist", "Unable to play track due to an invalid playlist", messageId, false);
                    return;
                }

                // The fallback covers the first play after a definition loads, when no track is
                // named.
                var track = trackToPlay ?? agentPlaylist.Playlist.FirstOrDefault(t => string.Equals(t.Tag, agentPlaylist.Definition.CurrentTrackTag));
                if (track == null)
                {
                    ValralioTrace.Error("[{0}] - PlayTrackAsync with null track list", GetType().Name);
                    AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorTrackMissingFromPlaylist", "Unable to play track due to an invalid playlist", messageId, false);
                    return;
                }

                var player = BackgroundMediaPlayer.Current;
                var existingTrack = CurrentTrack;

                ValralioTrace.Debug("[{0}] - Current track is {1}", GetType().Name, existingTrack == null ? "null" : string.Format("{0} - {1}", CurrentTrack.Artist, CurrentTrack.Title));

                // Updated before any network or source work, so the controls show the requested
                // track even if loading then fails.
                UpdateSystemTransportControl(playlist, track);

                // The same tag as the loaded track only resumes; the source is rebuilt only if the
                // player ends up Closed.
                if (existingTrack != null && existingTrack.Tag == track.Tag)
                {
                    ValralioTrace.Debug("[{0}] - Playing current track", GetType().Name);
                    try
                    {
                        player.Play();
                    }
                    catch (Exception ex)
                    {
                        ValralioTrace.Error("[{0}] - {1} in PlayTrackAsync attempting to play: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                    }

                    var state = player.CurrentState;

                    ValralioTrace.Debug("[{0}] - Player is now in state {1}", GetType().Name, state);

                    if (state != MediaPlayerState.Closed)
                    {
                        return;
                    }
                }

                // Drops the previous source before the possibly slow connection wait and track
                // creation.
                player.SetUriSource(null);

                ValralioTrace.Debug("[{0}] - Checking network connection", GetType().Name);

                // Locally synced items skip the server connectivity check entirely.
                if (!track.Item.IsLocallySyncedItem())
                {
                    if (!await WaitForServerConnectionAsync(cancellationToken: cancellationToken))
                    {
                        AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorCheckNetworkConnectionFailed", "Unable to connect to the server", messageId, false);
                        return;
                    }
                }

                ValralioTrace.Debug("[{0}] - Creating new track", GetType().Name);

                TrackImpl newTrack;
                try
                {
                    // A null result or a media decision error both end here with
                    // ErrorCreateTrackFailed, sent without the caller's message ID.
                    newTrack = await TrackImpl.FromValralioAudioTrackAsync(track, qualityDecisionEngine);
                    if (newTrack == null)
                    {
                        ValralioTrace.Error("[{0}] - Unable to create new track", GetType().Name);
                        AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorCreateTrackFailed", "Unable to create audio track", null, false);
                        return;
                    }
                }
                catch (ValralioServerMediaDecisionErrorException ex)
                {
                    ValralioTrace.Error("[{0}] - {1} creating new track: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                    AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorCreateTrackFailed", ex.Message, null, false);
                    return;
                }

                // A cancellation here is caught by the outer handler and reported as
                // ErrorGeneralFailure.
                cancellationToken.ThrowIfCancellationRequested();

                // Saved play progress applies only when no position was given and no track was
                // loaded; for example a definition saved at 2:30 resumes at 2:30 on first load,
                // while PlayNextTrackAsync passes zero and starts at 0:00.
                if (!position.HasValue &&
                    existingTrack == null &&
                    agentPlaylist.Definition.PlayProgress != TimeSpan.Zero)
                {
                    ValralioTrace.Debug("[{0}] - Using {1} play progress from playlist", GetType().Name, agentPlaylist.Definition.PlayProgress);
                    position = agentPlaylist.Definition.PlayProgress;
                }

                // The report is not awaited, so playback setup does not wait on it.
                ValralioMetricsClient.Current.ReportPlaybackItemStartAsync(track.Item.Media.First(), position, "nowplaying", null).LogExceptionIfFaulted(401);

                ValralioTrace.Debug("[{0}] - Setting new track {1} - {2}", GetType().Name, newTrack.Artist, newTrack.Title);

                try
                {
                    // The seek is deferred to TrySetPendingPosition because the new source is not
                    // open yet, and AutoPlay off keeps the player from starting first; a null
                    // position also clears a target left from an earlier track.
                    pendingSetPosition = position;
                    player.AutoPlay = false;
                    // A synced file source takes precedence over a URI; with neither, the method
                    // returns with no foreground message and CurrentTrack unchanged.
                    if (newTrack.SourceFile is not null)
                    {
                        player.SetFileSource(newTrack.SourceFile);
                    }
                    else
                    {
                        if (newTrack.Source is null)
                        {
                            ValralioTrace.Error("[{0}] - This track has neither a source file or URI", GetType().Name);
                            return;
                        }
                        else
                        {
                            player.SetUriSource(newTrack.Source);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ValralioTrace.Error("[{0}] - {1} setting player track, aborting playback: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                    AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorSetUriSourceFailed", string.Format("Media Player failed: {0}", ex.Message), null, false);
                    return;
                }

                ValralioTrace.Debug("[{0}] - Playing track {1} / {2} at {3} from {4}", GetType().Name, newTrack.Artist, newTrack.Title, player.Position, newTrack.Source);

                // Set only after the source was accepted, so every earlier return leaves the
                // previous CurrentTrack in place.
                CurrentTrack = newTrack;

                SendCurrentTrackToForeground(messageId);

                // Saves the queue item ID, null when the item has none, and the start position,
                // zero when none was given.
                Preferences.Current.MusicPlayQueueSelectedItemId = track.Item.Get<int?>("playQueueItemID");
                Preferences.Current.MusicPlayQueueSelectedItemProgress = position ?? TimeSpan.Zero;

                int? centeredItemId = track.Item.Get<int?>("playQueueItemID");

                // Only server play queues are refreshed, centred on the item just started and
                // after any initial fetch; failures are logged and leave the loaded track playing.
                if (centeredItemId.HasValue && !agentPlaylist.Definition.IsLocalPlayQueue)
                {
                    var client = ValralioClient.FromDevice(agentPlaylist.Definition.Server, Timeouts.ClientDefault);

                    try
                    {
                        await setInitialPlayQueueTask;

                        await cancellablePlayQueueUpdateOperation.RunAsync(async ct =>
                        {
                            using (var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationToken))
                            {
                                await UpdatePlayQueueAsync(client, agentPlaylist, centeredItemId, false, linkedCancellationTokenSource.Token);
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        ValralioTrace.Error("[{0}] - {1} updating PlayQueue: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                    }
                }

                // Runs a full garbage collection after each load that gets this far.
                GC.Collect();
            }
            catch (Exception ex)
            {
                ValralioTrace.Error("[{0}] - {1} playing track: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorGeneralFailure", string.Format("Media Player failed: {0}", ex.Message), null, false);
            }
        }

        /// <summary>
        /// Status is always Closed here. Previous and next are enabled only when the playlist has a
        /// neighbour of the given tag, with next looked up without force. The thumbnail is
        /// requested at 256 pixels square with thumb, art and banner as candidate attributes.
        /// </summary>
        static void UpdateSystemTransportControl(ValralioAudioPlayerAgentPlaylist agentPlaylist, ValralioAudioTrack track)
        {
            var info = new SystemMediaTransportControlsInfo
            {
                MediaType = MediaPlaybackType.Music,
                Status = MediaPlaybackStatus.Closed,
                Title = track.Title,
                Subtitle = track.Artist,
#pragma warning disable CS0618 // Type or member is obsolete
                Thumbnail = track.Item.GetPhotoTranscodeUri(ThumbnailResolution, new[] { "thumb", "art", "banner" }),
#pragma warning restore CS0618 // Type or member is obsolete
                IsPreviousEnabled = agentPlaylist.GetPreviousTrack(track.Tag) != null,
                IsNextEnabled = agentPlaylist.GetNextTrack(track.Tag, false) != null,
                RepeatState = agentPlaylist.Definition.RepeatType,
            };

            AudioPlayerBackgroundTask.UpdateTransportControls(info);
        }

        /// <summary>
        /// Does nothing when the definition's current tag matches no track.
        /// </summary>
        static void UpdateSystemTransportControlWithCurrentTrack(ValralioAudioPlayerAgentPlaylist playlist)
        {
            var track = playlist.Playlist.Find(t => t.Tag == playlist.Definition.CurrentTrackTag);
            if (track != null)
            {
                UpdateSystemTransportControl(playlist, track);
            }
        }

        /// <summary>
        /// Fast path: an unchanged network type plus an active connection with connectivity returns
        /// true without testing. Otherwise the server's connections are refreshed and the result is
        /// whether an available active connection exists. For example, after a status change resets
        /// the type to None, the comparison fails and a refresh always runs.
        /// </summary>
        async Task<bool> CheckServerConnectionAsync(ValralioServer server, CancellationToken cancellationToken)
        {
            var networkType = NetworkBehaviorManager.GetConnectionType();

            ValralioTrace.Debug("[{0}] - Network type is {1}", GetType().Name, networkType);

            if (LastNetworkType == networkType)
            {
                var activeConnection = server.ActiveConnection;
                if (activeConnection != null && activeConnection.HasConnectivity())
                {
                    return true;
                }

                ValralioTrace.Debug("[{0}] - Active connection has no connectivity", GetType().Name);
            }
            else
            {
                ValralioTrace.Debug("[{0}] - Network type changed from {1} to {2}", GetType().Name, LastNetworkType, networkType);
            }

            ValralioTrace.Debug("[{0}] - Testing connections on server {1}", GetType().Name, server.Name);

            await server.RefreshActiveConnectionAsync(true, cancellationToken).AwaitAndIgnoreCancellation().ConfigureAwait(false);

            // Recorded whatever the refresh found, so the next check on the same network first
            // tries the active connection's connectivity.
            LastNetworkType = networkType;

            if (server.ActiveConnection == null || !server.ActiveConnection.IsAvailable)
            {
                ValralioTrace.Warning("[{0}] - Server {1} has no available connections after testing", GetType().Name, server.Name);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds tracks either from all multi-selected containers or from the single originating
        /// container, resolving non-media children to leaf items and shuffling when the definition
        /// requires it. The result is published to the field at once. Returns false for a missing
        /// container address, no items or a ValralioException; other exceptions propagate to the
        /// caller.
        /// </summary>
        async Task<bool> CreateAndSetPlaylistFromLocalPlayQueueAsync(
            ValralioAudioPlayerAgentPlaylistDefinition playlistDefinition, 
            ValralioAudioPlayerAgentPlaylist playlist, 
            ValralioClient client, 
            CancellationToken cancellationToken)
        {
            var playQueueContainer = default(ValralioContainer);

            try
            {
                if (playlistDefinition.IsMultiSelectedPQ)
                {
                    // First make the single virtual playQueue container that can hold all the music containers

                    playQueueContainer = new ValralioContainer(client, string.Empty, playlistDefinition.MultiSelectedItems.Count)
                    {
                        IsArtificial = true,
                    };

                    // Go through each 'fake' container item selection and add them into the playQueue container

                    foreach (var item in playlistDefinition.MultiSelectedItems)
                    {
                        // Containers without children add nothing; otherwise children are appended
                        // in the order of MultiSelectedItems.
                        var container = await client.GetContainerAsync(item, cancellationToken);
                        if (container.Children != null && container.Children.Any())
                        {
                            playQueueContainer.Children.AddRange(container.Children);
                        }
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(playlistDefinition.OriginatingContainerAddress))
                    {
                        ValralioTrace.Error("[{0}] - The local PlayQueue contained no container path", GetType().Name);
                        return false;
                    }

                    // Track PlayQueue is referencing the singular container in which tracks only refer to album and maybe other atoms of a music collection
                    playQueueContainer = await client.GetContainerAsync(playlistDefinition.OriginatingContainerAddress, cancellationToken);
                }

                // When no child is a media item, the container is replaced by its resolved leaf
                // items.
                if (!playQueueContainer.Children.Any(c => c.IsMediaItem))
                {
                    playQueueContainer = await new LeafItemResolver().ResolveAsync(playQueueContainer).ConfigureAwait(false);
                }

                playQueueContainer.IsLibraryContainer = false;

                if (playQueueContainer.Children != null && playQueueContainer.Children.Any())
                {
                    if (playlistDefinition.MustShuffle)
                    {
                        // Shuffling happens before tracks are built, so track order follows the
                        // shuffled children.
                        playQueueContainer.ShuffleLocalPlayQueueChildren(playlistDefinition.ShuffleSeed);
                    }

                    playlist.Playlist = new List<ValralioAudioTrack>();
                    // Each track keeps its container item and takes its tag from that item.
                    playlist.Playlist.AddRange(playQueueContainer.Children.Select(i => new ValralioAudioTrack { Item = i, Tag = i.GetAudioTag() }));

                    // The parameter shadows the field, hence this.playlist for the publish step.
                    Interlocked.Exchange(ref this.playlist, playlist);
                }
                else
                {
                    ValralioTrace.Error("[{0}] - The local PlayQueue contained no items", GetType().Name);
                    return false;
                }
            }
            catch (ValralioException ex)
            {
                ValralioTrace.Error("[{0}] - {1} resolving local items: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                return false;
            }

            // Reached only after the playlist was published, so the controls reflect the
            // definition's current track when it is in the list.
            var track = playlist.Playlist.Find(t => t.Tag == playlist.Definition.CurrentTrackTag);

            if (track != null)
            {
                UpdateSystemTransportControl(playlist, track);
            }

            return true;
        }

        /// <summary>
        /// Returns false only when no server can be found; an unreachable server still returns true
        /// after waiting for a connection. When the definition lacks a server, the server manager
        /// is initialized from stored state, null if unavailable or unreadable, and the server is
        /// looked up by ID. A connection for the recorded URI is reused, or created with any access
        /// token the server holds and added.
        /// </summary>
        async Task<bool> EnsureActiveServerConnectionAsync(ValralioAudioPlayerAgentPlaylistDefinition playlistDefinition, CancellationToken cancellationToken)
        {
            if (playlistDefinition.Server == null)
            {
                var serverManagerState = await ReadServerManagerStateAsync().ConfigureAwait(false);
                ValralioServerManager.Initialize(serverManagerState, false, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                playlistDefinition.Server = ValralioServerManager.Current.FindServer(playlistDefinition.ServerId, true);
            }

            var server = playlistDefinition.Server;
            if (server == null)
            {
                ValralioTrace.Error("[{0}] - Unable to find server with ID #{1}", GetType().Name, playlistDefinition.ServerId);
                return false;
            }

            var connection = server.GetConnectionForAddress(playlistDefinition.MostRecentActiveConnectionUri);
            if (connection == null)
            {
                connection = new ValralioConnection(playlistDefinition.MostRecentActiveConnectionUri)
                {
                    AccessToken = server.GetAnyAccessToken(),
                };

                server.AddOrReplaceConnection(connection);
            }

            if (playlistDefinition.MostRecentActiveConnectionUri.IsLocalhost())
            {
                HttpListener.Current.OverrideDefaultPort(playlistDefinition.MostRecentActiveConnectionUri.Port);
            }

            // Tests the connection once if it is not already available; if it still is not, it is
            // dropped and the wait below takes over.
            if (!connection.IsAvailable)
            {
                await connection.TryTestConnectionAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (!connection.IsAvailable)
            {
                connection = null;
            }

            if (connection == null)
            {
                ValralioTrace.Error("[{0}] - Unable to find last active connection to server {1}", GetType().Name, server.Name);

                // Resetting the type makes the first attempt in WaitForServerConnectionAsync
                // refresh the server's connections; the wait's result is ignored and the method
                // still returns true.
                LastNetworkType = NetworkType.None;

                await WaitForServerConnectionAsync(playlistDefinition.Server, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // A connection that passed its test becomes the server's active one without a
                // broader wait.
                playlistDefinition.Server.TrySetActiveConnection(connection);
            }

            return true;
        }

        /// <summary>
        /// Returns null when no stored state is available or reading it throws, logging the error
        /// in the latter case.
        /// </summary>
        async Task<ValralioServerManagerState?> ReadServerManagerStateAsync()
        {
            if (await ServerManagerState.Current.IsAvailableAsync().ConfigureAwait(false))
            {
                try
                {
                    return await ServerManagerState.Current.ReadAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ValralioTrace.Error("[{0}] - {1} reading server manager state: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces updatedPlaylist's tracks with the server's queue window. Fetch errors, empty
        /// responses and cancellation leave the existing tracks untouched.
        /// </summary>
        async Task UpdatePlayQueueAsync(ValralioClient client, ValralioAudioPlayerAgentPlaylist updatedPlaylist, int? centeredItemId, bool includeRelated, CancellationToken cancellationToken)
        {
            var playQueue = new PlayQueueClient(client);
            ValralioContainer? newQueueContainer;

            try
            {
                newQueueContainer = await playQueue.GetPlayQueueAsync(
                    updatedPlaylist.Definition.PlayQueueId,
                    centeredItemId,
                    includeRelated,
                    cancellationToken);

                // Cancellation is thrown to the caller rather than treated as a fetch error, since
                // only ValralioException is caught below.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (ValralioException ex)
            {
                ValralioTrace.Error("[{0}] - {1} scrolling PQ window: {2}. Existing Playlist {3}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message, updatedPlaylist.Playlist == null ? " is null" : string.Format(" has {0} tracks", updatedPlaylist.Playlist.Count));

                // The foreground is told only when there are no tracks to fall back on; with
                // tracks loaded the error is just logged.
                if (updatedPlaylist.Playlist == null || !updatedPlaylist.Playlist.Any())
                {
                    AudioPlayerBackgroundTask.TrySendMessageToForeground("ErrorFailedGettingPlayQueue", "Failed fetching the PlayQueue from the server", null, false);
                }

                return;
            }

            // An empty window also leaves the current tracks untouched.
            if (newQueueContainer == null || !newQueueContainer.Children.Any())
            {
                return;
            }

            ValralioTrace.Info($"[{GetType().Name}] - Scrolled PQ window. Received queue with {newQueueContainer.Children.Count} items");

            // Filled into a new list that replaces the tracks only at the end, so a failed fetch or
            // an update cancelled by a newer one never empties the playlist.
            var tracks = new List<ValralioAudioTrack>();

            var preferSyncedContentForPlayback = Preferences.Current.SyncPreferSyncedContentForPlayback;
            var localTrackCount = 0;

            foreach (var item in newQueueContainer.Children)
            {
                // Checked per item because each synced lookup is awaited; cancelling here discards
                // the partial list.
                cancellationToken.ThrowIfCancellationRequested();

                ValralioItem? localTrack = null;

                // A synced copy replaces the server item only if accessible, while the tag still
                // comes from the server item so tag lookups stay consistent with the queue.
                if (preferSyncedContentForPlayback)
                {
                    var syncedItem = await item.GetLocallySyncedItemAsync(true);
                    if (syncedItem != null)
                    {
                        if (syncedItem.IsAccessible)
                        {
                            localTrack = syncedItem;

                            ++localTrackCount;
                        }
                        else
                        {
                            ValralioTrace.Warning("[{0}] - Not using locally synced media for {1} because not all parts have been transferred", GetType().Name, syncedItem.GetTitle());
                        }
                    }
                }

                var track = new ValralioAudioTrack
                {
                    Item = localTrack ?? item,
                    Tag = item.GetAudioTag(),
                };

                tracks.Add(track);
            }

            // The finished list replaces the tracks in a single assignment.
            updatedPlaylist.Playlist = tracks;

            ValralioTrace.Debug("[{0}] - PreferSyncedContentForPlayback is {1}. {2} of {3} tracks playing from locally synced media", GetType().Name, preferSyncedContentForPlayback, localTrackCount, newQueueContainer.Children.Count);
        }
    }
}

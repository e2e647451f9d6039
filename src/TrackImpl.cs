/*
 * Builds a serializable track for playback from a library audio track. A media decision engine
 * picks the media, a quality engine picks the quality for its first part, and the server's media
 * decision is then checked. A non-fatal server rejection restarts the choice once, feeding that
 * rejection back in. Synced items then resolve to a local file, and other items resolve to a
 * server address. Any unusable step yields null instead of a track.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using ValralioNet;
using System.Runtime.Serialization;

namespace Valralio.Tasks
{
    [DataContract(IsReference = true)]
    internal sealed partial class TrackImpl
    {
        #region Constructors

        /// <summary>
        /// SourceFile has no DataMember attribute, so it is dropped when the track is serialized; a
        /// deserialized copy of a synced track keeps only its null Source.
        /// </summary>
        public TrackImpl(Uri source, string title, string artist, string album, string tag, string playQueueItemId, StorageFile sourceFile)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            Tag = tag;
            PlayQueueItemId = playQueueItemId;
            SourceFile = sourceFile;
        }

        #endregion
        #region Properties

        [DataMember] public Uri Source { get; private set; }
        [DataMember] public string Title { get; private set; }
        [DataMember] public string Artist { get; private set; }
        [DataMember] public string Album { get; private set; }
        [DataMember] public string Tag { get; private set; }
        [DataMember] public string PlayQueueItemId { get; private set; }

        /// <summary>
        /// The synced file to play instead of Source; null for media from a server.
        /// </summary>
        public StorageFile SourceFile { get; private set; }

        #endregion
        #region Public Methods

        /// <summary>
        /// Returns null when media choice, quality choice or source lookup fails; a server media
        /// decision error that cannot be retried is rethrown to the caller.
        /// </summary>
        internal static async Task<TrackImpl> FromValralioAudioTrackAsync(ValralioAudioTrack track, PartPlaybackQualityDecisionEngine qualityDecisionEngine)
        {
            var item = track.Item;
            var isLocallySyncedItem = item.IsLocallySyncedItem();

            // Synced items force the synced media; other items use the default decision, with the
            // user preference telling the engine whether synced copies are favoured.
            var requestedMediaDecision =
                isLocallySyncedItem ? ForceMediaDecision.ForceSyncedMedia : ForceMediaDecision.Default;
            var decisionEngine = new MediaDecisionEngine(item)
            {
                ForceMediaDecision = requestedMediaDecision,
                IsSyncedItemPreferred = Preferences.Current.SyncPreferSyncedContentForPlayback
            };

            ValralioTrace.Debug("[Track] - MDE choosing media");

            // Null on the first pass; a non-fatal server error stores its decision here, which is
            // handed to ChooseMediaAsync on the next pass and stops any further retry.
            ServerMediaDecision serverMediaDecision = null;
            Uri mediaSource = null;
            StorageFile syncedFile = null;

            // The loop ends by break for synced items, by a non-null server address, or by
            // returning null.
            while (mediaSource == null)
            {
                MediaChoice mediaChoice;
                try
                {
                    mediaChoice = await decisionEngine.ChooseMediaAsync(serverMediaDecision);
                    // Any ValralioException from choosing the media or checking access ends the
                    // method with null rather than propagating.
                    mediaChoice.ThrowIfInaccessible();
                }
                catch (ValralioException ex)
                {
                    ValralioTrace.Warning("[Track] - MDE threw {0}: {1}", ex.GetInnerExceptionChainText(), ex.Message);
                    return null;
                }

                // Only the first part is used; First throws if the choice holds no parts.
                var part = mediaChoice.Parts.First();
                var qualityDecision = await qualityDecisionEngine.ChooseQualityAsync(part);
                if (qualityDecision == null)
                {
                    ValralioTrace.Warning("[Track] - ChooseQualityAsync failed");
                    return null;
                }

                // A new session id on each pass is shared by the server check and the later source
                // request.
                var sessionId = SessionIdProvider.Current.CreateNewSessionId();

                try
                {
                    await qualityDecision.CheckServerMediaDecisionAsync(part.Part, sessionId);
                }
                catch (ValralioServerMediaDecisionErrorException ex)
                {
                    // Example: a non-fatal error on the first pass stores its decision and
                    // restarts the loop; a fatal error, or any error once a decision is stored, is
                    // rethrown.
                    if (!ex.IsFatal && serverMediaDecision == null)
                    {
                        serverMediaDecision = ex.MediaDecision;
                        continue;
                    }

                    throw;
                }

                ValralioTrace.Debug("[Track] - MDE choosing media source");

                if (isLocallySyncedItem)
                {
                    var source = await qualityDecision.GetMediaSourceAndClientAsync();

                    // Item1 of the returned pair is read as a local path and resolved through sync
                    // storage; the other element is unused here.
                    var localPath = source.Item1.OriginalString;
                    syncedFile = await SyncStorage.Current.GetLocalFileAsync(localPath)
                        .ConfigureAwait(false);

                    if (syncedFile == null)
                    {
                        ValralioTrace.Warning("[Track] - TryGetLocalFileAsync({0}) failed", localPath);
                        return null;
                    }

                    // Leaves the loop with mediaSource still null, so the built track's Source is
                    // null and SourceFile carries the media.
                    break;
                }
                else
                {
                    mediaSource = await qualityDecision.GetMediaSourceAsync(sessionId).ConfigureAwait(false);

                    if (mediaSource == null)
                    {
                        ValralioTrace.Warning("[Track] - GetMediaSourceAsync failed");
                        return null;
                    }
                }
            }

            ValralioTrace.Debug("[Track] - Using address {0} for media from {1}", mediaSource,
                isLocallySyncedItem ? "local sync storage" : "a server");

            // Album comes from the item's parentTitle field and PlayQueueItemId from its
            // playQueueItemID field.
            return new TrackImpl(mediaSource, track.Title, track.Artist, item.Get("parentTitle"), track.Tag,
                item.Get("playQueueItemID"), syncedFile);
        }

        #endregion
    }
}

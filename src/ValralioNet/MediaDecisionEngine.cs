/*
 * ChooseMediaAsync filters or reorders the item's media by sync state, takes the first one, and
 * gives every part of it the same direct-play flag. MediaChoice holds that pick, and
 * ThrowIfInaccessible rejects it when there is no media, there are no parts, or a part can't be
 * reached. ServerMediaDecision carries what the server allows for a part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValralioNet
{
    /// <summary>
    /// Picks the media of an item and how its parts are played: directly, unless a previous
    /// server decision refused that; synced media always directly.
    /// </summary>
    public sealed class MediaDecisionEngine
    {
        private readonly ValralioItem item;

        public MediaDecisionEngine(ValralioItem item)
        {
            this.item = item;
        }

        public ForceMediaDecision ForceMediaDecision { get; set; }

        /// <summary>
        /// Of several media, one whose parts are all in sync storage comes first.
        /// </summary>
        public bool IsSyncedItemPreferred { get; set; }

        public Task<MediaChoice> ChooseMediaAsync(ServerMediaDecision previousDecision)
        {
            var forceSynced = ForceMediaDecision == ForceMediaDecision.ForceSyncedMedia;
            IEnumerable<ValralioMedia> media = item.Media;
            // Forcing synced media keeps only media whose parts all have a File, which can leave
            // none and give a null Media. Preferring synced media sorts those whose parts are all
            // IsSynced first and keeps the rest in their order.
            if (forceSynced)
                media = media.Where(m => m.Parts.All(p => p.File != null));
            else if (IsSyncedItemPreferred)
                media = media.OrderByDescending(m => m.Parts.All(p => p.IsSynced));

            // Example: with no force and a previous decision where CanDirectPlay is false, every
            // part is marked for transcoding; with a null previous decision, parts play directly.
            var directPlay = forceSynced || previousDecision == null || previousDecision.CanDirectPlay;
            return Task.FromResult(new MediaChoice(media.FirstOrDefault(), directPlay));
        }
    }

    public sealed class MediaChoice
    {
        internal MediaChoice(ValralioMedia media, bool directPlay)
        {
            Media = media;
            // With no media, Parts is an empty list rather than null, so ThrowIfInaccessible can
            // check its Count.
            Parts = media?.Parts.Select(p => new MediaPartChoice(p, directPlay)).ToList() ?? new List<MediaPartChoice>();
        }

        public ValralioMedia Media { get; }
        public List<MediaPartChoice> Parts { get; }

        public void ThrowIfInaccessible()
        {
            if (Media == null || Parts.Count == 0)
                throw new ValralioException("The item has no playable media");
            // Only the first inaccessible part is reported, by its key.
            var inaccessible = Parts.FirstOrDefault(p => !p.Part.IsAccessible);
            if (inaccessible != null)
                throw new ValralioException($"The part {inaccessible.Part.Key} is not accessible");
        }
    }

    public sealed class MediaPartChoice
    {
        internal MediaPartChoice(ValralioPart part, bool directPlay)
        {
            Part = part;
            DirectPlay = directPlay;
        }

        public ValralioPart Part { get; }
        public bool DirectPlay { get; }
    }

    /// <summary>
    /// What the server allows for a part.
    /// </summary>
    public sealed class ServerMediaDecision
    {
        public ServerMediaDecision(bool canDirectPlay, bool canTranscode)
        {
            CanDirectPlay = canDirectPlay;
            CanTranscode = canTranscode;
        }

        public bool CanDirectPlay { get; }
        public bool CanTranscode { get; }
    }
}

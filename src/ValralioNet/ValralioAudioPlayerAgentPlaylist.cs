using System.Collections.Generic;
using System.Linq;

namespace ValralioNet
{
    public sealed class ValralioAudioPlayerAgentPlaylist
    {
        public ValralioAudioPlayerAgentPlaylist(ValralioAudioPlayerAgentPlaylistDefinition definition)
        {
            Definition = definition;
        }

        public ValralioAudioPlayerAgentPlaylistDefinition Definition { get; }

        public List<ValralioAudioTrack> Playlist { get; set; } = new List<ValralioAudioTrack>();

        /// <summary>
        /// With RepeatType One, unless forced, the same track; past the end, the first track with
        /// RepeatType All, else null.
        /// </summary>
        public ValralioAudioTrack GetNextTrack(string tag, bool force)
        {
            var index = Playlist.FindIndex(t => t.Tag == tag);
            if (Definition.RepeatType == RepeatType.One && !force && index >= 0)
                return Playlist[index];
            if (index + 1 < Playlist.Count)
                return Playlist[index + 1];
            return Definition.RepeatType == RepeatType.All ? Playlist.FirstOrDefault() : null;
        }

        /// <summary>
        /// Before the first track, the last one with RepeatType All, else null.
        /// </summary>
        public ValralioAudioTrack GetPreviousTrack(string tag)
        {
            var index = Playlist.FindIndex(t => t.Tag == tag);
            if (index > 0)
                return Playlist[index - 1];
            return Definition.RepeatType == RepeatType.All ? Playlist.LastOrDefault() : null;
        }
    }

    public sealed class ValralioAudioTrack
    {
        public ValralioItem Item { get; set; }
        public string Tag { get; set; }
        public string Title => Item.Get("title");
        public string Artist => Item.Get("grandparentTitle");
    }
}

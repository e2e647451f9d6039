/*
 * Maps a media player's state onto the MediaPlaybackStatus enumeration, folding several player
 * states into the smaller set of playback statuses.
 */
using Windows.Media;
using Windows.Media.Playback;

namespace Valralio.Tasks
{
    internal static class MediaPlayerStatusExtensions
    {
        #region Public Methods

        public static MediaPlaybackStatus ToMediaPlaybackStatus(this MediaPlayerState state)
        {
            switch (state)
            {
                case MediaPlayerState.Closed:
                    return MediaPlaybackStatus.Closed;
                case MediaPlayerState.Opening:
                    return MediaPlaybackStatus.Changing;
                case MediaPlayerState.Buffering:
                // Buffering is reported as Paused because the status enumeration has no buffering
                // value.
                case MediaPlayerState.Paused:
                    return MediaPlaybackStatus.Paused;
                case MediaPlayerState.Playing:
                    return MediaPlaybackStatus.Playing;
                case MediaPlayerState.Stopped:
                    return MediaPlaybackStatus.Stopped;
            }

            // Any state not matched above, such as an undefined enum value, falls back to Closed.
            return MediaPlaybackStatus.Closed;
        }

        #endregion
    }
}

// Stand-in for the Windows runtime: Windows.Media, the system media transport controls. Nothing is
// displayed; Update() commits what a real display would show into Display, and the host presses
// buttons with PressButton.
using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media
{
    public enum MediaPlaybackType
    {
        Unknown,
        Music,
        Video,
        Image,
    }

    public enum MediaPlaybackStatus
    {
        Closed,
        Changing,
        Stopped,
        Playing,
        Paused,
    }

    public enum MediaPlaybackAutoRepeatMode
    {
        None,
        Track,
        List,
    }

    /// <summary>
    /// Only five buttons are defined here, so no other button can be pressed; the Windows enum also
    /// has Record, FastForward, Rewind and the channel buttons.
    /// </summary>
    public enum SystemMediaTransportControlsButton
    {
        Play,
        Pause,
        Stop,
        Next,
        Previous,
    }

    public sealed class SystemMediaTransportControlsButtonPressedEventArgs
    {
        internal SystemMediaTransportControlsButtonPressedEventArgs(SystemMediaTransportControlsButton button)
        {
            Button = button;
        }

        public SystemMediaTransportControlsButton Button { get; }
    }

    public sealed class MusicDisplayProperties
    {
        public string Title { get; set; }
        public string Artist { get; set; }
    }

    public sealed class VideoDisplayProperties
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
    }

    public sealed class ImageDisplayProperties
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
    }

    public sealed class SystemMediaTransportControlsDisplayUpdater
    {
        public MediaPlaybackType Type { get; set; }
        public RandomAccessStreamReference Thumbnail { get; set; }
        public MusicDisplayProperties MusicProperties { get; private set; } = new MusicDisplayProperties();
        public VideoDisplayProperties VideoProperties { get; private set; } = new VideoDisplayProperties();
        public ImageDisplayProperties ImageProperties { get; private set; } = new ImageDisplayProperties();

        /// <summary>
        /// What the display shows since the last Update(): type, title, subtitle and thumbnail.
        /// </summary>
        public string Display { get; private set; } = string.Empty;

        public void ClearAll()
        {
            Type = MediaPlaybackType.Unknown;
            Thumbnail = null;
            MusicProperties = new MusicDisplayProperties();
            VideoProperties = new VideoDisplayProperties();
            ImageProperties = new ImageDisplayProperties();
        }

        /// <summary>
        /// In Windows this pushes the properties to the system's media display; this stub only
        /// writes them into Display as the type, the quoted title and subtitle (the Artist for
        /// Music) and the thumbnail URI, and an Unknown type gives an empty string.
        /// </summary>
        public void Update()
        {
            var (title, subtitle) = Type switch
            {
                MediaPlaybackType.Music => (MusicProperties.Title, MusicProperties.Artist),
                MediaPlaybackType.Video => (VideoProperties.Title, VideoProperties.Subtitle),
                MediaPlaybackType.Image => (ImageProperties.Title, ImageProperties.Subtitle),
                _ => (null, null),
            };
            Display = Type == MediaPlaybackType.Unknown ? string.Empty : $"{Type} \"{title}\" \"{subtitle}\" {Thumbnail?.Uri}";
        }
    }

    public sealed class SystemMediaTransportControls
    {
        public bool IsEnabled { get; set; }
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsStopEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public bool IsRewindEnabled { get; set; }
        public bool IsFastForwardEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; }
        public MediaPlaybackAutoRepeatMode AutoRepeatMode { get; set; }
        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; } = new SystemMediaTransportControlsDisplayUpdater();

        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs> ButtonPressed;

        /// <summary>
        /// The host's side: the user presses a button.
        /// </summary>
        public void PressButton(SystemMediaTransportControlsButton button)
        {
            ButtonPressed?.Invoke(this, new SystemMediaTransportControlsButtonPressedEventArgs(button));
        }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class RandomAccessStreamReference
    {
        private RandomAccessStreamReference(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        public static RandomAccessStreamReference CreateFromUri(Uri uri)
        {
            return new RandomAccessStreamReference(uri);
        }
    }
}

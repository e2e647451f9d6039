// Stand-in for the Windows runtime: Windows.Media.Playback. The player renders nothing: opening a
// source fetches it, position runs with the clock while Playing, and the host ends the media with
// EndMedia(). Foreground and background messages are passed within the process.
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Windows.Media.Playback
{
    public enum MediaPlayerState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
    }

    /// <summary>
    /// Windows also defines Unknown and DecodingError here; this stub has only these three values
    /// and raises no decoding error.
    /// </summary>
    public enum MediaPlayerError
    {
        Aborted,
        NetworkError,
        SourceNotSupported,
    }

    public sealed class MediaPlayerFailedEventArgs
    {
        internal MediaPlayerFailedEventArgs(MediaPlayerError error, string errorMessage, int hresult)
        {
            Error = error;
            ErrorMessage = errorMessage;
            ExtendedErrorCode = new COMException(errorMessage, hresult);
        }

        public MediaPlayerError Error { get; }
        public string ErrorMessage { get; }
        public Exception ExtendedErrorCode { get; }
    }

    public sealed class MediaPlayerDataReceivedEventArgs
    {
        internal MediaPlayerDataReceivedEventArgs(ValueSet data)
        {
            Data = data;
        }

        public ValueSet Data { get; }
    }

    public static class BackgroundMediaPlayer
    {
        private static readonly object gate = new object();
        private static MediaPlayer current;

        public static MediaPlayer Current
        {
            get
            {
                lock (gate)
                    return current ??= new MediaPlayer();
            }
        }

        public static event EventHandler<MediaPlayerDataReceivedEventArgs> MessageReceivedFromForeground;
        public static event EventHandler<MediaPlayerDataReceivedEventArgs> MessageReceivedFromBackground;

        /// <summary>
        /// Here the message goes straight to the other side's handlers, on the calling thread and
        /// within this process; Windows carries it between the foreground app and the background
        /// task.
        /// </summary>
        public static void SendMessageToForeground(ValueSet value)
        {
            MessageReceivedFromBackground?.Invoke(null, new MediaPlayerDataReceivedEventArgs(value));
        }

        public static void SendMessageToBackground(ValueSet value)
        {
            MessageReceivedFromForeground?.Invoke(null, new MediaPlayerDataReceivedEventArgs(value));
        }

        public static void Shutdown()
        {
            lock (gate)
            {
                current?.Close();
                current = null;
            }
        }
    }

    public sealed class MediaPlayer
    {
        private const int AbortedHResult = unchecked((int) 0x80004004);
        private const int FailedHResult = unchecked((int) 0x80004005);
        private static readonly HttpClient http = new HttpClient();

        private readonly object gate = new object();
        private int sourceVersion;
        private TimeSpan position;
        private DateTime playingSince;
        private bool ended;

        internal MediaPlayer()
        {
        }

        public SystemMediaTransportControls SystemMediaTransportControls { get; } = new SystemMediaTransportControls();
        public MediaPlayerState CurrentState { get; private set; }
        public bool AutoPlay { get; set; } = true;
        /// <summary>
        /// Windows reports whether the open media can be paused; this stub gives true in every
        /// state but Closed, including Opening.
        /// </summary>
        public bool CanPause => CurrentState != MediaPlayerState.Closed;

        public TimeSpan Position
        {
            get
            {
                lock (gate)
                    return CurrentState == MediaPlayerState.Playing ? position + (DateTime.UtcNow - playingSince) : position;
            }
            set
            {
                lock (gate)
                {
                    position = value;
                    playingSince = DateTime.UtcNow;
                }
            }
        }

        public event TypedEventHandler<MediaPlayer, object> CurrentStateChanged;
        public event TypedEventHandler<MediaPlayer, object> MediaOpened;
        public event TypedEventHandler<MediaPlayer, object> MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> MediaFailed;

        /// <summary>
        /// Unlike Windows, which streams from the URI, this stub downloads the whole body with one
        /// shared HttpClient before MediaOpened. A non-success status or an HTTP or I/O error
        /// raises MediaFailed with NetworkError, and an empty body gives SourceNotSupported.
        /// </summary>
        public void SetUriSource(Uri uri)
        {
            if (uri == null)
            {
                Open(null);
                return;
            }

            Open(async () =>
            {
                using var response = await http.GetAsync(uri).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{(int) response.StatusCode} {response.ReasonPhrase}");
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            });
        }

        public void SetFileSource(StorageFile file)
        {
            Open(() => File.ReadAllBytesAsync(file.Path));
        }

        public void Play()
        {
            lock (gate)
            {
                if (CurrentState != MediaPlayerState.Paused && CurrentState != MediaPlayerState.Stopped)
                    return;
                if (ended)
                    position = TimeSpan.Zero;
                ended = false;
                playingSince = DateTime.UtcNow;
            }

            ChangeState(MediaPlayerState.Playing);
        }

        public void Pause()
        {
            lock (gate)
            {
                if (CurrentState != MediaPlayerState.Playing)
                    return;
                position += DateTime.UtcNow - playingSince;
            }

            ChangeState(MediaPlayerState.Paused);
        }

        /// <summary>
        /// The host's side: the current media plays to its end.
        /// </summary>
        public void EndMedia()
        {
            lock (gate)
            {
                if (CurrentState != MediaPlayerState.Playing && CurrentState != MediaPlayerState.Paused)
                    return;
                position = Position;
                ended = true;
            }

            ChangeState(MediaPlayerState.Paused);
            MediaEnded?.Invoke(this, null);
        }

        /// <summary>
        /// Drops the source without raising events, as the player is shut down.
        /// </summary>
        internal void Close()
        {
            Interlocked.Increment(ref sourceVersion);
            lock (gate)
            {
                position = Position;
                CurrentState = MediaPlayerState.Closed;
            }
        }

        private void Open(Func<Task<byte[]>> read)
        {
            int version;
            bool wasOpening;
            lock (gate)
            {
                version = ++sourceVersion;
                wasOpening = CurrentState == MediaPlayerState.Opening;
                position = TimeSpan.Zero;
                ended = false;
            }

            if (wasOpening)
                MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs(MediaPlayerError.Aborted, "The source was replaced while opening", AbortedHResult));

            ChangeState(read == null ? MediaPlayerState.Closed : MediaPlayerState.Opening);
            if (read == null)
                return;

            Task.Run(async () =>
            {
                MediaPlayerFailedEventArgs failure = null;
                try
                {
                    var content = await read().ConfigureAwait(false);
                    if (content.Length == 0)
                        failure = new MediaPlayerFailedEventArgs(MediaPlayerError.SourceNotSupported, "The media is empty", FailedHResult);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    failure = new MediaPlayerFailedEventArgs(MediaPlayerError.NetworkError, ex.Message, FailedHResult);
                }

                if (Volatile.Read(ref sourceVersion) != version)
                    return;

                if (failure != null)
                {
                    ChangeState(MediaPlayerState.Closed);
                    MediaFailed?.Invoke(this, failure);
                    return;
                }

                lock (gate)
                    playingSince = DateTime.UtcNow;
                ChangeState(AutoPlay ? MediaPlayerState.Playing : MediaPlayerState.Paused);
                MediaOpened?.Invoke(this, null);
            });
        }

        private void ChangeState(MediaPlayerState state)
        {
            CurrentState = state;
            CurrentStateChanged?.Invoke(this, null);
        }
    }
}

/*
 * Message codes that the foreground app and the audio task exchange. Each code's string equals its
 * member name, so both sides must build against the same names for messages to match.
 */
namespace Valralio.Library
{
    /// <summary>
    /// The message codes that the foreground app and the audio task exchange.
    /// </summary>
    public static class NonLocalizedText
    {
        /// <summary>
        /// Because each value comes from nameof, renaming a constant also changes the string sent
        /// over the wire.
        /// </summary>
        public const string TestConnectionToBackground = nameof(TestConnectionToBackground);
        public const string InitialPlaylistSetup = nameof(InitialPlaylistSetup);
        public const string PlaylistChange = nameof(PlaylistChange);
        public const string PlaylistPlay = nameof(PlaylistPlay);
        public const string SessionTerminated = nameof(SessionTerminated);
        public const string SkipNext = nameof(SkipNext);
        public const string SkipPrevious = nameof(SkipPrevious);
        public const string MediaControlsUpdate = nameof(MediaControlsUpdate);
        public const string MediaControlsClear = nameof(MediaControlsClear);
        public const string AppStateChanged = nameof(AppStateChanged);
        public const string SyncLocationChanged = nameof(SyncLocationChanged);
        public const string MessageAcknowledged = nameof(MessageAcknowledged);
    }
}

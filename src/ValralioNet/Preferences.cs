/*
 * Each property reads and writes local settings under its own name through CallerMemberName, so
 * renaming a property orphans its saved value. Get returns the default when the key is missing and
 * converts stored values back; Set turns enums into int and TimeSpans into ticks.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Storage;

namespace ValralioNet
{
    /// <summary>
    /// Settings kept in the app's local settings, which the foreground app shares. Enums and
    /// TimeSpans are stored as numbers.
    /// </summary>
    public sealed class Preferences
    {
        public static Preferences Current { get; internal set; }

        private readonly ApplicationDataContainerSettings values = ApplicationData.Current.LocalSettings.Values;

        public AppState AppState
        {
            get => Get(AppState.Active);
            set => Set(value);
        }

        public int? MusicPlayQueueSelectedItemId
        {
            get => Get<int?>(null);
            set => Set(value);
        }

        public TimeSpan MusicPlayQueueSelectedItemProgress
        {
            get => Get(TimeSpan.Zero);
            set => Set(value);
        }

        public bool SyncPreferSyncedContentForPlayback
        {
            get => Get(false);
            set => Set(value);
        }

        /// <summary>
        /// When the newest picture that the camera upload sent was taken.
        /// </summary>
        public DateTimeOffset CameraUploadLastUploadedDate
        {
            // The date is stored as UTC ticks and read back at zero offset: the instant survives
            // but the original offset does not. When unset, ticks are 0.
            get => new DateTimeOffset(Get(0L), TimeSpan.Zero);
            set => Set(value.UtcTicks);
        }

        private T Get<T>(T defaultValue, [CallerMemberName] string key = null)
        {
            var value = values[key];
            if (value == null)
                return defaultValue;

            // A Nullable type is unwrapped to its underlying type, so an int? stored value
            // converts like an int.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T) Enum.ToObject(type, value);
            if (type == typeof(TimeSpan))
                return (T) (object) TimeSpan.FromTicks(Convert.ToInt64(value));
            return (T) Convert.ChangeType(value, type);
        }

        private void Set<T>(T value, [CallerMemberName] string key = null)
        {
            // Example: AppState.Suspended is stored as 1 and read back through Enum.ToObject.
            values[key] = value switch
            {
                Enum e => Convert.ToInt32(e),
                TimeSpan t => t.Ticks,
                _ => value,
            };
        }
    }
}

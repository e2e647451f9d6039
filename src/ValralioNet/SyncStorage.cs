using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace ValralioNet
{
    /// <summary>
    /// The folder of the music synced to the device: LocalFolder/Sync, unless the foreground app
    /// moved it. It mirrors a server: parts' file paths are relative to it.
    /// </summary>
    public sealed class SyncStorage
    {
        private string location;

        public static SyncStorage Current { get; internal set; }

        public string Root => location ?? Path.Combine(ApplicationData.Current.LocalFolder.Path, "Sync");

        public Task NotifySyncLocationChangedExternallyAsync(string newLocation)
        {
            location = string.IsNullOrEmpty(newLocation) ? null : newLocation;
            ValralioTrace.Info("[{0}] - Sync storage is now {1}", GetType().Name, Root);
            return Task.CompletedTask;
        }

        public string GetLocalPath(string relativePath) => Path.Combine(Root, relativePath.TrimStart('/'));

        /// <summary>
        /// The file at a path relative to sync storage, or null.
        /// </summary>
        public async Task<StorageFile> GetLocalFileAsync(string relativePath)
        {
            var path = GetLocalPath(relativePath);
            return File.Exists(path) ? await StorageFile.GetFileFromPathAsync(path).ConfigureAwait(false) : null;
        }
    }
}

using ValralioNet;

namespace Valralio.Tasks
{
    /// <summary>
    /// Creates the services that need the device, once per process, before a task body runs.
    /// </summary>
    internal static class ServiceRepositoryInitializer
    {
        public static void Initialize()
        {
            Preferences.Current = new Preferences();
            SyncStorage.Current = new SyncStorage();
        }
    }
}

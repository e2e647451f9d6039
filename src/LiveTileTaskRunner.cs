/*
 * Hands each system run of this background task to a live-tile task object, passing the
 * service-repository initializer as a delegate for that task to use.
 */
namespace Valralio.Tasks
{
    using Windows.ApplicationModel.Background;

    internal sealed class LiveTileTaskRunner : IBackgroundTask
    {
        #region Fields

        private readonly LiveTileBackgroundTask task = new LiveTileBackgroundTask();

        #endregion Fields

        #region Methods

        public void Run(IBackgroundTaskInstance taskInstance)
        {
            task.Run(taskInstance, ServiceRepositoryInitializer.Initialize);
        }

        #endregion Methods
    }
}

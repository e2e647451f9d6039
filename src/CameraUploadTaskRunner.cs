/*
 * Hands each system run of this background task to a camera-upload task object, passing the
 * service-repository initializer as a delegate for that task to use.
 */
namespace Valralio.Tasks
{
    using Windows.ApplicationModel.Background;

    internal sealed class CameraUploadTaskRunner : IBackgroundTask
    {
        #region Fields

        private readonly CameraUploadBackgroundTask task = new CameraUploadBackgroundTask();

        #endregion Fields

        #region Methods

        public void Run(IBackgroundTaskInstance taskInstance)
        {
            task.Run(taskInstance, ServiceRepositoryInitializer.Initialize);
        }

        #endregion Methods
    }
}

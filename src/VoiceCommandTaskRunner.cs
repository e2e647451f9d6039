/*
 * Hands each system run of this background task to a voice-command task object, passing the
 * service-repository initializer as a delegate for that task to use.
 */
namespace Valralio.Tasks
{
    using Windows.ApplicationModel.Background;

    internal sealed class VoiceCommandTaskRunner : IBackgroundTask
    {
        #region Fields

        private readonly VoiceCommandBackgroundTask task = new VoiceCommandBackgroundTask();

        #endregion Fields

        #region Methods

        public void Run(IBackgroundTaskInstance taskInstance)
        {
            task.Run(taskInstance, ServiceRepositoryInitializer.Initialize);
        }

        #endregion Methods
    }
}

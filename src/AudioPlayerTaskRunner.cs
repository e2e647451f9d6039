#pragma warning disable 0108 // new keyword hiding
#pragma warning disable 0114 // new keyword hiding
namespace Valralio.Tasks
{
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(51773440u)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(51773440u)]
    internal sealed class AudioPlayerTaskRunner : global::Windows.ApplicationModel.Background.IBackgroundTask
    {
        #region IBackgroundTask

        private AudioPlayerBackgroundTask task;

        public void Run(global::Windows.ApplicationModel.Background.IBackgroundTaskInstance taskInstance)
        {
            if (AudioPlayerBackgroundTask.AttachedMediaPlayer != null)
            {
                return;
            }
            this.task = new AudioPlayerBackgroundTask();
            this.task.Run(taskInstance, ServiceRepositoryInitializer.Initialize, null);
        }
        #endregion

    }
}

// Stand-in for the Windows runtime: Windows.ApplicationModel.Background, with the host's side
// (HostedBackgroundTaskInstance) that the example host and the tests create.
using System;
using System.Threading.Tasks;

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public interface IBackgroundTaskInstance
    {
        object TriggerDetails { get; }

        event BackgroundTaskCanceledEventHandler Canceled;

        BackgroundTaskDeferral GetDeferral();
    }

    /// <summary>
    /// Only Abort here, while Windows defines more reasons, such as Terminating and
    /// ExecutionTimeExceeded.
    /// </summary>
    public enum BackgroundTaskCancellationReason
    {
        Abort,
    }

    /// <summary>
    /// Empty here, unlike Windows, whose builder sets a task's name, entry point and trigger and
    /// registers it.
    /// </summary>
    public sealed class BackgroundTaskBuilder
    {
    }

    public sealed class BackgroundTaskDeferral
    {
        private readonly Action completed;

        internal BackgroundTaskDeferral(Action completed)
        {
            this.completed = completed;
        }

        public void Complete()
        {
            completed();
        }
    }

    /// <summary>
    /// The host's side: a task instance that can be cancelled and tells when its deferral completed.
    /// </summary>
    public sealed class HostedBackgroundTaskInstance : IBackgroundTaskInstance
    {
        private readonly TaskCompletionSource deferralCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public HostedBackgroundTaskInstance(object triggerDetails = null)
        {
            TriggerDetails = triggerDetails;
        }

        public object TriggerDetails { get; }

        public Task Completed => deferralCompleted.Task;

        public event BackgroundTaskCanceledEventHandler Canceled;

        public BackgroundTaskDeferral GetDeferral()
        {
            return new BackgroundTaskDeferral(() => deferralCompleted.TrySetResult());
        }

        public void Cancel(BackgroundTaskCancellationReason reason = BackgroundTaskCancellationReason.Abort)
        {
            Canceled?.Invoke(this, reason);
        }
    }
}

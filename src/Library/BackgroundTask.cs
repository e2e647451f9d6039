using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using ValralioNet;

namespace Valralio.Library
{
    /// <summary>
    /// The base of the background tasks: takes the deferral, initializes the process's services
    /// once, runs the task's body and completes the deferral, unless the task runs on after Run.
    /// </summary>
    public abstract class BackgroundTask
    {
        private static readonly object initializationLock = new object();
        private static bool processInitialized;

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private BackgroundTaskDeferral deferral;

        protected abstract string Name { get; }
        protected abstract string EntryPoint { get; }
        protected abstract LogIdentifier LogIdentifier { get; }
        protected virtual bool ReadServerManagerStateDuringInitialization => true;
        protected virtual bool IsTaskLongRunning => false;

        /// <summary>
        /// True when this task initialized its process's services: the process is the task's own,
        /// not the foreground app's.
        /// </summary>
        protected bool NeedsInitialization { get; private set; }

        protected bool IsInitialized { get; private set; }

        protected CancellationToken BackgroundTaskCancellationToken => cancellationTokenSource.Token;

        public async void Run(IBackgroundTaskInstance taskInstance, Action initializeServices, Action completed = null)
        {
            deferral = taskInstance.GetDeferral();
            taskInstance.Canceled += OnCanceled;

            try
            {
                ValralioTrace.Info("[{0}] - Running {1} ({2}, {3})", GetType().Name, Name, EntryPoint, LogIdentifier);

                lock (initializationLock)
                {
                    NeedsInitialization = !processInitialized;
                    if (NeedsInitialization)
                    {
                        initializeServices();
                        processInitialized = true;
                    }
                }

                if (ReadServerManagerStateDuringInitialization)
                {
                    var state = await ServerManagerState.Current.IsAvailableAsync().ConfigureAwait(false)
                        ? await ServerManagerState.Current.ReadAsync().ConfigureAwait(false)
                        : null;
                    ValralioServerManager.Initialize(state, true, BackgroundTaskCancellationToken);
                }

                IsInitialized = true;

                await RunTaskAsync(taskInstance).ConfigureAwait(false);
                completed?.Invoke();
            }
            catch (Exception ex)
            {
                ValralioTrace.Error("[{0}] - {1} running the task: {2}{3}{4}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message, Environment.NewLine, ex.StackTrace);
            }

            if (!IsTaskLongRunning)
                deferral.Complete();
        }

        /// <summary>
        /// Registration hook for the task's trigger; nothing by default.
        /// </summary>
        protected virtual void Register(BackgroundTaskBuilder builder)
        {
        }

        /// <summary>
        /// The task's body.
        /// </summary>
        protected abstract Task RunTaskAsync(IBackgroundTaskInstance taskInstance);

        /// <summary>
        /// A client of the saved primary server over its first available connection; null, with a
        /// trace, when no primary server is saved.
        /// </summary>
        protected async Task<ValralioClient> ConnectToPrimaryServerAsync()
        {
            var server = ValralioServerManager.Current.PrimaryServer;
            if (server == null)
            {
                ValralioTrace.Warning("[{0}] - No primary server is saved", GetType().Name);
                return null;
            }

            await server.RefreshActiveConnectionAsync(false, BackgroundTaskCancellationToken).ConfigureAwait(false);
            return ValralioClient.FromDevice(server, Timeouts.ClientDefault);
        }

        protected virtual Task OnCanceledAsync(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            ValralioTrace.Info("[{0}] - Cancelled: {1}", GetType().Name, reason);
            cancellationTokenSource.Cancel();
            deferral.Complete();
            return Task.CompletedTask;
        }

        private async void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            try
            {
                await OnCanceledAsync(sender, reason).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ValralioTrace.Error("[{0}] - {1} cancelling the task: {2}", GetType().Name, ex.GetInnerExceptionChainText(), ex.Message);
            }
        }
    }
}

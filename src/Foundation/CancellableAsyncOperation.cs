using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valralio.Foundation
{
    /// <summary>
    /// Runs one operation at a time: starting a run cancels the run before it.
    /// </summary>
    public sealed class CancellableAsyncOperation
    {
        private CancellationTokenSource current;

        public async Task RunAsync(Func<CancellationToken, Task> operation)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            Interlocked.Exchange(ref current, cancellationTokenSource)?.Cancel();
            try
            {
                await operation(cancellationTokenSource.Token).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.CompareExchange(ref current, null, cancellationTokenSource);
            }
        }
    }
}

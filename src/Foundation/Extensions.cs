using System;
using System.Threading.Tasks;

namespace Valralio.Foundation
{
    public static class UriExtensions
    {
        /// <summary>
        /// True when the host is the name localhost: the device's own sync listener.
        /// </summary>
        public static bool IsLocalhost(this Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri && string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class TaskExtensions
    {
        public static async Task AwaitAndIgnoreCancellation(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

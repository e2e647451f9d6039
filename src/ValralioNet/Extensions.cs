using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace ValralioNet
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The type names of the exception and its inner exceptions, outer to inner.
        /// </summary>
        public static string GetInnerExceptionChainText(this Exception exception)
        {
            var names = new System.Collections.Generic.List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
                names.Add(ex.GetType().Name);
            return string.Join(" -> ", names);
        }
    }

    public static class ValueSetExtensions
    {
        public static string ToTraceString(this ValueSet valueSet)
        {
            return "{" + string.Join(", ", valueSet.Select(kv => $"{kv.Key}: {kv.Value}")) + "}";
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Traces the task's exception, with the caller's id, if it faults.
        /// </summary>
        public static void LogExceptionIfFaulted(this Task task, int id)
        {
            task.ContinueWith(t => ValralioTrace.Error("[{0}] - Task #{1} faulted with {2}: {3}", nameof(TaskExtensions), id, t.Exception.GetInnerExceptionChainText(), t.Exception.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

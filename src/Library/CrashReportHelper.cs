/*
 * Writes an exception to the error trace with its type chain, message and stack trace.
 */
using System;
using ValralioNet;

namespace Valralio.Library
{
    public static class CrashReportHelper
    {
        public static void LogException(Exception exception)
        {
            ValralioTrace.Error("[{0}] - {1}: {2}{3}{4}", nameof(CrashReportHelper), exception.GetInnerExceptionChainText(), exception.Message, Environment.NewLine, exception.StackTrace);
        }
    }
}

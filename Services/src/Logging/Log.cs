/*
 * Static logging over Trace; Error and Fatal both write trace errors, Fatal with a FATAL prefix,
 * each followed by the exception's full text.
 */
using System;
using System.Diagnostics;

namespace Logging
{
    /// <summary>
    /// The application log; it writes to System.Diagnostics.Trace.
    /// </summary>
    public static class Log
    {
        public static void Information(string message) => Trace.TraceInformation(message);

        public static void Error(Exception exception, string message) => Trace.TraceError($"{message}: {exception}");

        public static void Fatal(Exception exception, string message) => Trace.TraceError($"FATAL {message}: {exception}");
    }
}

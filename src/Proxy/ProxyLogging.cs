using System;

namespace Thrift.Proxy
{
    /// <summary>
    /// Static hook through which the layer reports messages; each of the four channels is
    /// independent and does nothing while its handler is null.
    /// </summary>
    public static class ProxyLogging
    {
        public delegate void LoggingFunc(string msg);
        public delegate void LogExceptionFunc(Exception ex);

        public static event LoggingFunc LogDelegate;
        public static event LoggingFunc LogWarningDelegate;
        public static event LoggingFunc LogErrorDelegate;
        public static event LogExceptionFunc LogExceptionDelegate;

        public static void SetLoggingFuncs(LoggingFunc log, LoggingFunc logWarning, LoggingFunc logError, LogExceptionFunc logException)
        {
            // Assignment replaces any handlers added earlier with +=, and passing null for one
            // argument switches that channel off.
            LogDelegate = log;
            LogWarningDelegate = logWarning;
            LogErrorDelegate = logError;
            LogExceptionDelegate = logException;
        }

        public static void ClearLoggingFuncs()
        {
            LogDelegate = null;
            LogWarningDelegate = null;
            LogErrorDelegate = null;
            LogExceptionDelegate = null;
        }

        public static void Log(string msg)
        {
            // Reading the field and invoking it are two steps, so a concurrent ClearLoggingFuncs
            // between them can cause a NullReferenceException.
            if (LogDelegate != null)
            {
                LogDelegate (msg);
            }
        }

        public static void LogWarning(string msg)
        {
            if (LogWarningDelegate != null)
            {
                LogWarningDelegate (msg);
            }
        }

        public static void LogError(string msg)
        {
            if (LogErrorDelegate != null)
            {
                LogErrorDelegate (msg);
            }
        }

        public static void LogException(Exception ex)
        {
            if (LogExceptionDelegate != null)
            {
                LogExceptionDelegate (ex);
            }
        }
    }
}

/*
 * A static logging hub: Log, LogWarning, LogError and LogException forward to whatever handlers
 * are installed for that level and drop the message when none is. SetLoggingFuncs installs all
 * four at once and ClearLoggingFuncs removes them.
 */
using System;

namespace Thrift.Proxy
{
    public static class ProxyLogging
    {
        public delegate void LoggingFunc(string msg);
        public delegate void LogExceptionFunc(Exception ex);

        /// <summary>
        /// Outside this class these events accept only += and -=, so several handlers may be
        /// subscribed, and each is called in turn.
        /// </summary>
        public static event LoggingFunc LogDelegate;
        public static event LoggingFunc LogWarningDelegate;
        public static event LoggingFunc LogErrorDelegate;
        public static event LogExceptionFunc LogExceptionDelegate;

        /// <summary>
        /// Assignment replaces any handlers added with +=; passing null for one argument turns off
        /// only that level.
        /// </summary>
        public static void SetLoggingFuncs(LoggingFunc log, LoggingFunc logWarning, LoggingFunc logError, LogExceptionFunc logException)
        {
            LogDelegate = log;
            LogWarningDelegate = logWarning;
            LogErrorDelegate = logError;
            LogExceptionDelegate = logException;
        }

        /// <summary>
        /// Afterwards every logging call does nothing until handlers are set or subscribed again.
        /// </summary>
        public static void ClearLoggingFuncs()
        {
            LogDelegate = null;
            LogWarningDelegate = null;
            LogErrorDelegate = null;
            LogExceptionDelegate = null;
        }

        public static void Log(string msg)
        {
            // The handler is read once, so a concurrent ClearLoggingFuncs cannot null it between
            // the check and the call.
            LoggingFunc log = LogDelegate;
            if (log != null)
            {
                // An exception thrown by a handler is not caught here and reaches the caller of
                // Log.
                log (msg);
            }
        }

        public static void LogWarning(string msg)
        {
            LoggingFunc logWarning = LogWarningDelegate;
            if (logWarning != null)
            {
                logWarning (msg);
            }
        }

        public static void LogError(string msg)
        {
            LoggingFunc logError = LogErrorDelegate;
            if (logError != null)
            {
                logError (msg);
            }
        }

        public static void LogException(Exception ex)
        {
            LogExceptionFunc logException = LogExceptionDelegate;
            if (logException != null)
            {
                logException (ex);
            }
        }
    }
}

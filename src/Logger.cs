using System;
using System.Diagnostics;

namespace Cyretix.As.Oib.Common.Proxy.Logging
{
    /// <summary>
    ///     Writes one entry per call through <see cref="Trace" />, so the calling program's configuration
    ///     chooses the listeners. The level chooses TraceInformation, TraceWarning or TraceError; the overloads
    ///     without a level log at Info.
    /// </summary>
    public static class Logger
    {
        #region Nested Types

        public enum LogLevel
        {
            Info,
            Warn,
            Error
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Logs the message as it is, at Info. It is not a format: messages hold addresses and exception
        ///     texts, which may contain braces.
        /// </summary>
        public static void DoLog(string message)
        {
            Write(LogLevel.Info, message);
        }

        public static void DoLog(string format, params object[] args)
        {
            Write(LogLevel.Info, string.Format(format, args));
        }

        public static void DoLog(LogLevel level, string format, params object[] args)
        {
            Write(level, string.Format(format, args));
        }

        public static void DoLog(string message, LogLevel level)
        {
            Write(level, message);
        }

        public static void DoLog(string message, LogLevel level, Exception exception)
        {
            Write(level, message + Environment.NewLine + exception);
        }

        #endregion

        #region Private Methods

        private static void Write(LogLevel level, string message)
        {
            switch (level)
            {
                case LogLevel.Error:
                    Trace.TraceError(message);
                    break;
                case LogLevel.Warn:
                    Trace.TraceWarning(message);
                    break;
                default:
                    Trace.TraceInformation(message);
                    break;
            }
        }

        #endregion
    }
}

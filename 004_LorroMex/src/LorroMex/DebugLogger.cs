/*
 * Implements ILogger as a sink that drops everything: every level flag reports enabled, and every
 * logging method returns without reading its arguments. It holds no state, so one instance can be
 * shared wherever an ILogger is needed before another logger is configured.
 */
using System;
using LorroMex.Logging;

namespace LorroMex
{
    /// <summary>
    /// Null logger that is used until a proper exception logger is setup.
    /// </summary>
    public sealed class DebugLogger : ILogger
    {
        /// <summary>
        /// All five Is...Enabled flags return true, so callers that test a flag before building an
        /// expensive message still build it, and the empty methods below then discard the text.
        /// </summary>
        public bool IsDebugEnabled

        {
            get { return true; }
        }

        public bool IsErrorEnabled

        {
            get { return true; }
        }

        public bool IsFatalEnabled

        {
            get { return true; }
        }

        public bool IsInfoEnabled

        {
            get { return true; }
        }

        public bool IsWarnEnabled

        {
            get { return true; }
        }

        public void Debug(object message)
        {
        }

        public void Debug(object message, Exception exception)
        {
        }

        /// <summary>
        /// The formatted overloads never apply messageFormat to messageParameters, so a malformed
        /// format string raises no FormatException here.
        /// </summary>
        public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)

        {
        }

        public void DebugFormatted(string messageFormat, params object[] messageParameters)

        {
        }

        public void Error(object message)
        {
        }

        public void Error(object message, Exception exception)

        {
        }

        public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)

        {
        }

        public void ErrorFormatted(string messageFormat, params object[] messageParameters)

        {
        }

        public void Fatal(object message)

        {
        }

        public void Fatal(object message, Exception exception)
        {
        }

        public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)

        {
        }

        public void FatalFormatted(string messageFormat, params object[] messageParameters)

        {
        }

        public void Info(object message)

        {
        }

        public void Info(object message, Exception exception)

        {
        }

        public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)

        {
        }

        public void InfoFormatted(string messageFormat, params object[] messageParameters)

        {
        }

        public void Warn(object message)

        {
        }

        public void Warn(object message, Exception exception)
        {
        }

        public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
        }

        /// <summary>
        /// Like every method in this class, the warning overloads accept null messages and
        /// exceptions with no effect, since nothing reads them.
        /// </summary>
        public void WarnFormatted(string messageFormat, params object[] messageParameters)
        {
        }
    }
}

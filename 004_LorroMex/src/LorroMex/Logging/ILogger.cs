/*
 * Declares a logging contract with five levels: debug, info, warn, error and fatal. Each level has
 * an enabled check, plain and exception-taking message methods, and Formatted variants that take a
 * format string and parameters, optionally with an IFormatProvider.
 */
using System;
using System.ComponentModel;

namespace LorroMex.Logging
{
    /// <summary>
    /// Marks the message strings as not localizable, so code analysis does not flag literal log
    /// text passed to these methods.
    /// </summary>
    [Localizable(false)]
    public interface ILogger
    {
        /// <summary>
        /// Callers can test these flags before building a costly message for a level.
        /// </summary>
        bool IsDebugEnabled { get; }

        bool IsErrorEnabled { get; }

        bool IsFatalEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        void Debug(object message);

        void Debug(object message, Exception exception);

        void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);

        void DebugFormatted(string messageFormat, params object[] messageParameters);

        void Error(object message);

        void Error(object message, Exception exception);

        void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);

        void ErrorFormatted(string messageFormat, params object[] messageParameters);

        void Fatal(object message);

        void Fatal(object message, Exception exception);

        void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);

        void FatalFormatted(string messageFormat, params object[] messageParameters);

        void Info(object message);

        void Info(object message, Exception exception);

        void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);

        void InfoFormatted(string messageFormat, params object[] messageParameters);

        void Warn(object message);

        void Warn(object message, Exception exception);

        void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);

        void WarnFormatted(string messageFormat, params object[] messageParameters);
    }
}

/*
 * Adapts a log4net ILog to the LorroMex ILogger interface and forwards each level's plain,
 * exception and formatted calls to the matching ILog method. The static Get(string) factory
 * chooses the implementation: a CrashAnalyticsLogger when App.IsInstall is false, otherwise a
 * plain Log4NetLogger. A logger is named by a given string, by a type's simple name, or Device
 * when no name is given.
 */
using LorroMex.Logging;
using log4net;
using System;
using System.Globalization;

namespace Geode.WPF
{
    public class Log4NetLogger : ILogger
    {
        private const string DefaultDeviceLoggerName = "Device";

        /// <summary>
        /// Set once in a constructor; every level check and log call delegates to it.
        /// </summary>
        protected readonly ILog Logger;

        /// <summary>
        /// A logger built without arguments writes under the Device name.
        /// </summary>
        public Log4NetLogger() : this(DefaultDeviceLoggerName) { }

        public Log4NetLogger(ILog logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Only the simple type name is used, so types with the same name in different namespaces
        /// share one log4net logger.
        /// </summary>
        public Log4NetLogger(Type type)
        {
            Logger = LogManager.GetLogger(type.Name);
        }

        /// <summary>
        /// Unlike Get(string), this always builds a Log4NetLogger, whatever the value of
        /// App.IsInstall.
        /// </summary>
        public static ILogger Get<T>()
        {
            return new Log4NetLogger(typeof(T));
        }

        public static ILogger Get(string loggername)
        {
            // Outside an install run, callers get the crash analytics logger for the same name
            // instead of this class.
            if (!App.IsInstall)
            {
                return new CrashAnalyticsLogger(loggername);
            }
            return new Log4NetLogger(loggername);
        }

        /// <summary>
        /// A null or empty name falls back to Device; for example, Get("") during an install run
        /// returns the Device logger.
        /// </summary>
        public Log4NetLogger(string loggerName)
        {
            Logger = LogManager.GetLogger(
                string.IsNullOrEmpty(loggerName) ? DefaultDeviceLoggerName : loggerName);
        }

        public bool IsDebugEnabled => Logger.IsDebugEnabled;

        public bool IsErrorEnabled => Logger.IsErrorEnabled;

        public bool IsFatalEnabled => Logger.IsFatalEnabled;

        public bool IsInfoEnabled => Logger.IsInfoEnabled;

        public bool IsWarnEnabled => Logger.IsWarnEnabled;

        public void Debug(object message)
        {
            Logger.Debug(message);
        }

        public void Debug(object message, Exception exception)
        {
            Logger.Debug(message, exception);
        }

        public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            Logger.DebugFormat(formatProvider, messageFormat, messageParameters);
        }

        /// <summary>
        /// This overload passes the invariant culture explicitly, while the other levels'
        /// string-only overloads leave the culture choice to log4net.
        /// </summary>
        public void DebugFormatted(string messageFormat, params object[] messageParameters)
        {
            Logger.DebugFormat(
                CultureInfo.InvariantCulture,
                messageFormat,
                messageParameters);
        }

        /// <summary>
        /// Only Error and Fatal are virtual, so a subclass can intercept those two levels and no
        /// others.
        /// </summary>
        public virtual void Error(object message)
        {
            Logger.Error(message);
        }

        public virtual void Error(object message, Exception exception)
        {
            Logger.Error(message, exception);
        }

        public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            Logger.ErrorFormat(formatProvider, messageFormat, messageParameters);
        }

        public void ErrorFormatted(string messageFormat, params object[] messageParameters)
        {
            Logger.ErrorFormat(messageFormat, messageParameters);
        }

        public virtual void Fatal(object message)
        {
            Logger.Fatal(message);
        }

        public virtual void Fatal(object message, Exception exception)
        {
            Logger.Fatal(message, exception);
        }

        public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            Logger.FatalFormat(formatProvider, messageFormat, messageParameters);
        }

        public void FatalFormatted(string messageFormat, params object[] messageParameters)
        {
            Logger.FatalFormat(messageFormat, messageParameters);
        }

        public void Info(object message)
        {
            Logger.Info(message);
        }

        public void Info(object message, Exception exception)
        {
            Logger.Info(message, exception);
        }

        public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            Logger.InfoFormat(formatProvider, messageFormat, messageParameters);
        }

        public void InfoFormatted(string messageFormat, params object[] messageParameters)
        {
            Logger.InfoFormat(messageFormat, messageParameters);
        }

        public void Warn(object message)
        {
            Logger.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            Logger.Warn(message, exception);
        }

        public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            Logger.WarnFormat(formatProvider, messageFormat, messageParameters);
        }

        public void WarnFormatted(string messageFormat, params object[] messageParameters)
        {
            Logger.WarnFormat(messageFormat, messageParameters);
        }
    }
}

/*
 * Supplies loggers to the IoC layer. Named and type-named requests go through Log4NetLogger.Get,
 * which names the logger after the type's simple name. The type methods return the closed generic
 * Log4NetLogger<T> type rather than an instance.
 */
using System;
using Geode.Core.IoC;
using LorroMex.Logging;

namespace Geode.WPF
{
    internal class Log4NetLogProvider : ILoggerProvider
    {
        public ILogger GetLogger(Type type)
        {
            return Log4NetLogger.Get(type.Name);
        }

        public ILogger GetLogger(string name)
        {
            return Log4NetLogger.Get(name);
        }

        public Type GetLoggerType<T>()
        {
            return typeof(Log4NetLogger<T>);
        }

        public Type GetLoggerType(Type requestingType)
        {
            return typeof(Log4NetLogger<>).MakeGenericType(requestingType);
        }

    }
}

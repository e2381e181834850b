/*
 * Extends Log4NetLogger so that each Error and Fatal call logs normally and then reports the
 * message to AppCenter Crashes. Each report carries custom properties and the tail of the error
 * log file: 200 lines for Error and 2000 for Fatal.
 */
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.AppCenter.Crashes;

namespace Geode.WPF
{
    public class CrashAnalyticsLogger : Log4NetLogger
    {
        public CrashAnalyticsLogger(string loggerName)
            : base(loggerName)
        {
        }

        public CrashAnalyticsLogger(Type type)
            : base(type)
        {
        }

        public override void Error(object message)
        {
            base.Error(message);
            // 'as string' turns a non-string message into null, so the tracked Message property is
            // then empty.
            TrackError(message as string, null, 200);
        }

        public override void Error(object message, Exception exception)
        {
            base.Error(message, exception);
            TrackError(message as string, exception, 200);
        }

        public override void Fatal(object message)
        {
            base.Fatal(message);
            TrackError("FATAL " + message?.ToString(), null, 2000);
        }

        public override void Fatal(object message, Exception exception)
        {
            base.Fatal(message, exception);
            TrackError(message as string, exception, 2000);
        }

        private void TrackError(string message, Exception exception, int lines = 2000)
        {
            try
            {
                // When no exception is given, one is created from the message so that
                // Crashes.TrackError has something to report.
                var ex = exception ?? new Exception(message);
                var props = new Dictionary<string, string>()
                {
                    {"Logger", Logger.Logger.Name},
                    {"Message", message ?? string.Empty},
                };

                Crashes.TrackError(ex, props, CrashAnalyticsLogProvider.GetLogFileAttachment(lines));
            }
            catch (Exception e)
            {
                // Reporting failures are logged as warnings and swallowed, so logging an error
                // never throws because of AppCenter.
                Logger.Warn("Failed to track error through AppCenter", e);
            }
        }
    }

    public class CrashAnalyticsLogger<T> : CrashAnalyticsLogger
    {
        public CrashAnalyticsLogger() : base(typeof(T))
        {
        }
    }
}

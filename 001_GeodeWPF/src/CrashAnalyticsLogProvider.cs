/*
 * Supplies CrashAnalyticsLogger instances to the logging framework, by name, by type or by generic
 * type. It also builds the log-file attachment that those loggers send to AppCenter with each
 * tracked error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Geode.Core;
using Geode.Core.IoC;
using Geode.WPF.Properties;
using LorroMex.Logging;
using Microsoft.AppCenter.Crashes;

namespace Geode.WPF
{
    internal class CrashAnalyticsLogProvider : ILoggerProvider
    {
        public ILogger GetLogger(Type type)
        {
            return new CrashAnalyticsLogger(type);
        }

        public ILogger GetLogger(string name)
        {
            return new CrashAnalyticsLogger(name);
        }

        public Type GetLoggerType<T>()
        {
            return typeof(CrashAnalyticsLogger<T>);
        }

        public Type GetLoggerType(Type requestingType)
        {
            return typeof(CrashAnalyticsLogger<>).MakeGenericType(requestingType);
        }

        public static ErrorAttachmentLog[] GetLogFileAttachment(int logLines = 2000)
        {
            try
            {
                var logs = new StringBuilder();
                var count = 0;
                // Walks the file from its end and inserts each line at the front, so the kept tail
                // stays in file order. The count is checked after each insert, so up to logLines +
                // 1 lines are kept.
                foreach (var line in File.ReadLines(Locations.ErrorLogFilepath).Reverse())
                {
                    logs.Insert(0, line + Environment.NewLine);
                    count++;
                    if (count > logLines)
                        break;
                }
                string text = logs.ToString();
                return new[]
                {
                    ErrorAttachmentLog.AttachmentWithText(text, Path.GetFileName(Locations.ErrorLogFilepath))
                };
            }
            catch (Exception)
            {
                // Any failure while reading the file returns null instead of throwing into the
                // caller's error handling.
                return null;
            }
        }
    }
}

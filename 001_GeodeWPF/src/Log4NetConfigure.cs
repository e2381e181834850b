/*
 * Sets up log4net at startup. It picks a folder for the XML config file, writes the embedded
 * release config there if no file exists, publishes the log file path as the log_path global
 * property, loads the config and installs the application logger. The class also derives from
 * PatternConverter, so a log4net pattern that uses it writes the error log file path.
 */
using Geode.WPF.Properties;
using log4net;
using log4net.Config;
using log4net.Util;
using System;
using System.ComponentModel;
using System.IO;

namespace Geode.WPF
{
    public class Log4NetConfigure : PatternConverter
    {
        private const string Log4NetConfigFileName = "GeodeLogSetup";

        [Localizable(false)]
        public static void ConfigureLog4Net()
        {
            string filePath;

            try
            {
                // A configured ErrorLogsRoot folder holds the config file directly; the log file
                // goes under its Logs subfolder, through Locations.ErrorLogsRoot.
                var errorLogsFolder = Settings.Default.ErrorLogsRoot;

                if (!string.IsNullOrWhiteSpace(errorLogsFolder))
                {
                    if (!Directory.Exists(errorLogsFolder))
                    {
                        Directory.CreateDirectory(errorLogsFolder);
                    }

                    filePath = Path.Combine(errorLogsFolder, GetDefaultFileName());
                }
                else
                {
                    filePath = GetDefaultFilePath();
                }
            }
            catch (Exception)
            {
                // Any failure while reading the setting or creating its folder falls back to the
                // Logs folder under app data.
                filePath = GetDefaultFilePath();
            }

            // An existing file is kept as it is, so local edits survive restarts; only a missing
            // file is seeded from the resource.
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, Resources.ReleaseLogConfig);
            }

            // Set before the config is loaded, so anything in the config that reads log_path
            // already sees the value.
            GlobalContext.Properties["log_path"] = Locations.ErrorLogFilepath;

            XmlConfigurator.Configure(new FileInfo(filePath));

            // The logger is installed only after configuration, so the startup message below goes
            // through the loaded setup.
            App.SetLogger(Log4NetLogger.Get(Resources.AppNameCombined));

            App.Logger.InfoFormatted("Starting {0}", Resources.AppNameCombined);
        }

        private static string GetDefaultFilePath()
        {
            return Path.Combine(GetErrorLogsDirectory(), GetDefaultFileName());
        }

        private static string GetErrorLogsDirectory()
        {
            var directoryName = Locations.ErrorLogsRoot;

            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            return directoryName;
        }

        private static string GetDefaultFileName()
        {
            return $"{Log4NetConfigFileName}.xml";
        }

        /// <summary>
        /// Recomputes ErrorLogFilepath on each call, so a changed ErrorLogsRoot setting is
        /// reflected.
        /// </summary>
        public override void Convert(TextWriter writer, object state)
        {
            writer.Write(Locations.ErrorLogFilepath);
        }

    }
}

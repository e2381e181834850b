/*
 * Configures log4net from the app's release log configuration and starts App Center crash
 * reporting, then logs through CrashAnalyticsLogger and checks both the log file and the last
 * error report. XDG_DATA_HOME points at a new temporary directory so Locations resolves its log
 * paths there. The finally block restores the variable and resets the log4net repository, so later
 * tests start unconfigured.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Geode.WPF;
using log4net;
using log4net.Config;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xunit;

namespace Tests.App
{
    public class LoggingTests
    {
        /// <summary>
        /// The file log the release configuration writes, and the crash report an error sends
        /// with that log attached. The app's data folder is a temporary one.
        /// </summary>
        [Fact]
        public void AnErrorIsLoggedToTheFileAndReportedWithTheLogAttached()
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("geode-data-").FullName);
            var repository = LogManager.GetRepository(typeof(LoggingTests).Assembly);
            try
            {
                // As Log4NetConfigure does at start.
                Directory.CreateDirectory(Locations.ErrorLogsRoot);
                // Set before Configure so the file appender's path resolves to the temporary log
                // file the test reads.
                GlobalContext.Properties["log_path"] = Locations.ErrorLogFilepath;
                XmlConfigurator.Configure(repository, new MemoryStream(Encoding.UTF8.GetBytes(Geode.WPF.Properties.Resources.ReleaseLogConfig)));
                AppCenter.Start("app-secret", typeof(Analytics), typeof(Crashes));

                var logger = new CrashAnalyticsLogger(typeof(LoggingTests));
                logger.Info("Connected to the receiver.");
                logger.Error("Lost the receiver.", new IOException("port closed"));

                Assert.Contains("Lost the receiver.", File.ReadAllText(Locations.ErrorLogFilepath));
                // The last report carries the exception, the message as its Message property and
                // one attachment whose text includes the earlier Info line.
                var report = Crashes.Errors.Last();
                Assert.IsType<IOException>(report.Error);
                Assert.Equal("Lost the receiver.", report.Properties["Message"]);
                var log = Assert.Single(report.Attachments);
                Assert.Equal("GeodeConnect-LOG.txt", log.FileName);
                Assert.Contains("Connected to the receiver.", log.Text);
            }
            finally
            {
                repository.ResetConfiguration();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }
    }
}

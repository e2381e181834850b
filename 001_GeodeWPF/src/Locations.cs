/*
 * Builds the application's folder and file paths. The per-user and machine-wide app data folders
 * each get the company name and app name resources appended. The static members serve startup,
 * logging and install code, and the instance members implement ILocations. Only
 * CaptureInputDataFolder touches the disk, creating its folder on demand; every other getter just
 * combines paths.
 */
using System;
using System.IO;
using System.Windows;
using Geode.Core.Model;
using Geode.WPF.Properties;

namespace Geode.WPF
{
    public class Locations : ILocations
    {
        public static string AppDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.CompanyNameCombined, Resources.AppNameCombined);

        public const string LogsFolderName = "Logs";

        /// <summary>
        /// A non-empty ErrorLogsRoot setting replaces the app data root, and Logs is appended
        /// either way; for example, a setting of D:\Diag gives D:\Diag\Logs.
        /// </summary>
        public static string ErrorLogsRoot
        {
            get
            {
                return Path.Combine(
                    !string.IsNullOrEmpty(Settings.Default.ErrorLogsRoot)
                        ? Settings.Default.ErrorLogsRoot
                        : AppDataRoot,
                    LogsFolderName);
            }
        }

        public static string ErrorLogFilepath => Path.Combine(ErrorLogsRoot, Resources.AppNameCombined + "-LOG.txt");

        public static string InstallFileName => Resources.AppNameCombined + ".exe";

        public static string LocalInstallLocation => Path.Combine(AppDataRoot, InstallFileName);

        public static string AllUsersFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.CompanyNameCombined, Resources.AppNameCombined);

        public static string AllUsersInstallLocation => Path.Combine(AllUsersFolderPath, InstallFileName);

        /// <summary>
        /// Both native library paths are fixed to the win-x86 runtime folder under the per-user app
        /// data root, not under the executable's folder.
        /// </summary>
        public static string SqliteDllLocation => Path.Combine(AppDataRoot, "runtimes", "win-x86", "native", "e_sqlite3.dll");

        public static string WebView2LoaderDllLocation => Path.Combine(AppDataRoot, "runtimes", "win-x86", "native", "WebView2Loader.dll");

        public string LocalAppDataFolder => AppDataRoot;

        public string ExportFilesFolder => Path.Combine(LocalAppDataFolder, "export");

        public string CaptureInputDataFolder
        {
            get
            {
                // The folder is created on first read, so callers can write capture files straight
                // away; later reads find it already there and create nothing.
                var result = Path.Combine(LocalAppDataFolder, "capture");

                if (!Directory.Exists(result))
                    Directory.CreateDirectory(result);

                return result;
            }
        }

        /// <summary>
        /// Resolves to the same folder as AllUsersFolderPath, exposed through the instance
        /// interface.
        /// </summary>
        public string SharedAppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.CompanyNameCombined, Resources.AppNameCombined);
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Geode.Core.Model;
using LorroMex.Logging;

namespace Geode.WPF
{
    /// <summary>
    /// Runs the driver installer tool, shipped zipped in the GeodeDriverPackage resource, with
    /// administrator rights. Declining the elevation prompt throws a Win32Exception whose message
    /// says the operation was canceled by the user.
    /// </summary>
    public static class GeodeDriverInstaller
    {
        public const string ToolFileName = "GeodeDriverInstallerManaged.exe";

        public static void Install(ILocations locations, ILogger logger)
        {
            Run(locations, logger, "install");
        }

        public static void Uninstall(ILocations locations, ILogger logger)
        {
            Run(locations, logger, "uninstall");
        }

        public static void AddPort(Guid port, ILocations locations, ILogger logger)
        {
            Run(locations, logger, "addport", port.ToString());
        }

        public static void RemovePort(Guid port, ILocations locations, ILogger logger)
        {
            Run(locations, logger, "removeport", port.ToString());
        }

        /// <summary>
        /// The package is unpacked afresh into the drivers folder each time, so the tool always
        /// matches this build.
        /// </summary>
        private static void Run(ILocations locations, ILogger logger, params string[] args)
        {
            var folder = Path.Combine(locations.LocalAppDataFolder, "drivers");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            using (var package = new ZipArchive(new MemoryStream(Properties.Resources.GeodeDriverPackage)))
                package.ExtractToDirectory(folder);

            var startInfo = new ProcessStartInfo(Path.Combine(folder, ToolFileName), string.Join(" ", args))
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = folder,
            };

            logger.InfoFormatted("Running driver installer: {0}", startInfo.Arguments);
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"The driver installer failed ({args[0]}) with exit code {process.ExitCode}.");
            }
        }
    }
}

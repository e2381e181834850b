/*
 * Command-line entry point that installs, updates or removes two root-enumerated drivers: a
 * virtual serial port driver made of a host device and port devices, and a GNSS location driver.
 * It also adds or removes single virtual ports. Main reads a verb from the first argument, drops
 * it and passes the rest to one handler. Each handler does its device work through
 * SoftwareDriverInstaller and, on a fresh port install, through VirtualPortDriverConfigurator. INF
 * files are found in a per-architecture subfolder beside the executable, and every run logs to
 * DriverInstall.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace GeodeDriverInstallerManaged
{
    class Program
    {

        /// <summary>
        /// Actions chosen by the first argument; GetVerb maps a missing verb or a leading option to
        /// Install.
        /// </summary>
        enum Verb
        {
            Install,
            Uninstall,
            AddPort,
            RemovePort
        }

        // Device identification strings
        private static readonly Guid GeodeGnssDeviceInterface = new Guid("{E9D83404-6367-4F24-939C-34A5BC7917E2}");
        private static readonly Guid LegacyVirtualPortHostDeviceInterface = new Guid("{1D0E854B-5E52-4990-9D3D-AF76FA340BB4}");

        // Device id for geode gnss
        private const string GeodeGnssHardwardId = "Root\\GeodeGnss";

        // Device ids for virtual serial port driver
        private const string VirtualPortHostHardwareId = "Root\\VirtualPortHost";
        private const string VirtualPortHardwareId = "Root\\VirtualPort";

        // Inf file names
        private const string GeodeGnssInf = "geodegnss.inf";
        private const string PortHostInf = "VirtualPortHost.inf";
        private const string VirtualPortInf = "VirtualPort.inf";

        /// <summary>
        /// Hardware ids of an older virtual port driver; Install and Uninstall probe for the host
        /// id and remove both devices before working with the current driver.
        /// </summary>
        private const string LegacyVirtualPortHostHardwareId = "Root\\VirtualComHost";
        private const string LegacyVirtualPortHardwareId = "VirtualComHost\\Port";

        // Device installation classes
        private static readonly Guid SystemDeviceClass = new Guid("{4D36E97D-E325-11CE-BFC1-08002BE10318}");
        /// <summary>
        /// The sensor class is searched for the location driver, the system class for port host
        /// devices, and the ports class for individual port devices.
        /// </summary>
        private static readonly Guid SensorDeviceClass = new Guid("{5175d334-c371-4806-b3ba-71fd53c9258d}");
        private static readonly Guid PortsDeviceClass = new Guid("{4d36e978-e325-11ce-bfc1-08002be10318}");

        // PKEY_Device_PortGuid
        private static readonly Guid PortGuidPropertyGuid = new Guid("168a8fe02a1e426d8d9fbb1894cf8c31");
        /// <summary>
        /// Together with PortGuidPropertyGuid this forms the property key that AddPort writes on a
        /// new port and RemovePort matches to find it.
        /// </summary>
        private const uint PortGuidPropertyId = 2;

        // Used to determine the folder to look in for inf files.
        private static readonly string EnvString = Environment.Is64BitProcess ? "x64" : "x86";

        /// <summary>
        /// Returns 0 only when the chosen handler finishes without throwing; any exception ends the
        /// run with -1, so callers can test the exit code.
        /// </summary>
        static int Main(string[] args)
        {
            using (var logger = new SimpleFileLogger("DriverInstall.log"))
            {
                try
                {
                    // Throws UsageException for an unrecognized verb, which lands in the first
                    // catch below and prints help.
                    Verb verb = GetVerb(args);

                    // The verb slot is dropped unless it held an option such as "/noport", so
                    // "tool.exe /noport" reaches Install with that option.
                    string[] remainingArgs = args.Skip(args.Any() && args[0].StartsWith("/") ? 0 : 1).ToArray();

                    switch (verb)
                    {
                        case Verb.Install:
                            Install(remainingArgs, logger);
                            break;
                        case Verb.Uninstall:
                            Uninstall(remainingArgs, logger);
                            break;
                        case Verb.AddPort:
                            AddPort(remainingArgs, logger);
                            break;
                        case Verb.RemovePort:
                            RemovePort(remainingArgs, logger);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (UsageException usageError)
                {
                    // This catch must come before the general Exception catch, because that one
                    // would also match a UsageException; input errors are logged at info level and
                    // followed by help text.
                    logger.Info($"Usage error: {usageError.Message}.");

                    // The help text uses the running executable's name, so it stays correct if the
                    // file is renamed.
                    string processName = Process.GetCurrentProcess().ProcessName;

                    Console.WriteLine($"{usageError.Message}");
                    Console.WriteLine("");
                    Console.WriteLine("Usage:");
                    Console.WriteLine($"{processName}.exe install [/noport] [/nolocation]");
                    Console.WriteLine($"{processName}.exe uninstall [/noport] [/nolocation]");
                    Console.WriteLine($"{processName}.exe addport <guid>");
                    Console.WriteLine($"{processName}.exe removeport <guid>");

                    return -1;
                }
                catch (Exception error)
                {
                    // Device and configuration failures arrive here, including RemovePort's
                    // not-found error; the message and stack trace go to both the log and the
                    // console.
                    logger.Error($"Error occurred: {error.Message}");
                    logger.Info(error.StackTrace);
                    logger.Flush();

                    Console.WriteLine($"Error occurred: {error.Message}");
                    Console.WriteLine(error.StackTrace);

                    return -1;
                }

                // Reached only when no handler threw; the message says install even for the other
                // verbs.
                logger.Info("Driver install completed successfully.");

                return 0;
            }
        }

        /// <summary>
        /// Matching ignores case, so "UNINSTALL" gives Uninstall. With no arguments, or with a
        /// first argument starting with "/" such as "/noport", the result is Install. Any other
        /// unknown word, such as "update", throws UsageException.
        /// </summary>
        private static Verb GetVerb(string[] args)
        {
            if (!args.Any())
            {
                return Verb.Install;
            }

            switch (args[0].ToLowerInvariant())
            {
                case "install":
                    return Verb.Install;
                case "uninstall":
                    return Verb.Uninstall;
                case "addport":
                    return Verb.AddPort;
                case "removeport":
                    return Verb.RemovePort;
                default:

                    if (!args[0].StartsWith("/"))
                    {
                        throw new UsageException("Invalid verb.");
                    }

                    break;
            }

            // Only a leading option falls through to here.
            return Verb.Install;
        }

        /// <summary>
        /// Installed state is sampled once up front, before legacy removal or any install, and
        /// those flags decide whether each driver is installed fresh or updated in place.
        /// </summary>
        private static void Install(string[] args, ILogger logger)
        {
            // Options may appear in any position and in any case; unrecognized arguments are
            // ignored.
            bool skipPort = args.Any(a => a.ToLowerInvariant() == "/noport");

            bool skipLocation = args.Any(a => a.ToLowerInvariant() == "/nolocation");

            bool legacyPortInstalled = SoftwareDriverInstaller.IsHardwareIdInstalled(SystemDeviceClass, LegacyVirtualPortHostHardwareId, logger);

            bool portInstalled = SoftwareDriverInstaller.IsHardwareIdInstalled(SystemDeviceClass, VirtualPortHostHardwareId, logger);

            bool locationInstalled = SoftwareDriverInstaller.IsHardwareIdInstalled(SensorDeviceClass, GeodeGnssHardwardId, logger);

            logger.Info($"Port driver present: {portInstalled}.");
            logger.Info($"Location driver present: {locationInstalled}.");
            logger.Info($"Legacy port driver present: {legacyPortInstalled}.");

            if (!skipPort)
            {
                // The path resolves to VirtualPortDriver\x64\VirtualPortHost.inf under the
                // executable's folder, with x86 chosen whenever the process is 32-bit, even on a
                // 64-bit system.
                string hostInfPath = GetInfPath(@"VirtualPortDriver\" + EnvString + "\\" + PortHostInf);
                string portInfPath = GetInfPath(@"VirtualPortDriver\" + EnvString + "\\" + VirtualPortInf);

                // If legacy port installed then first uninstall it.
                if (legacyPortInstalled)
                {
                    logger.Info("Removing legacy virtual port driver.");

                    // Don't restart here even if it fails.
                    SoftwareDriverInstaller.UninstallDevice(PortsDeviceClass, LegacyVirtualPortHardwareId, logger, true);

                    // Give the port driver time to uninstall before we uninstall the port host device.
                    Thread.Sleep(1000);

                    // Don't restart here even if it fails.
                    SoftwareDriverInstaller.UninstallDevice(SystemDeviceClass, LegacyVirtualPortHostHardwareId, logger, true);
                }

                // portInstalled was read before the legacy removal and checks only the current
                // host id, so a legacy driver does not prevent a fresh install.
                if (!portInstalled)
                {
                    logger.Info("Installing port driver.");

                    // Install inf devices
                    SoftwareDriverInstaller.InstallDevice(VirtualPortHardwareId, portInfPath, logger, null); // port
                    // The port INF is installed before the host INF, and both calls pass no
                    // post-install callback, unlike AddPort.
                    SoftwareDriverInstaller.InstallDevice(VirtualPortHostHardwareId, hostInfPath, logger, null); // port host

                    // Configuration happens only on a fresh install; the update branch leaves
                    // existing group and port settings as they are.
                    VirtualPortDriverConfigurator configurator = new VirtualPortDriverConfigurator(logger);

                    PortGroupConfig groupConfig = new PortGroupConfig
                    {
                        BaudRate = 115200,
                        ComIndex = 1,
                        Name = "Geode Connect Port Group"
                    };

                    // The group is written before any port is pointed at it.
                    configurator.SetGroupConfig(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid, groupConfig);

                    // Setup the port config.
                    PortConfig portConfig = new PortConfig
                    {
                        Group = VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid,
                        Writable = true
                    };

                    // Configure every existing port.
                    foreach (Guid portGuid in configurator.GetPortGuids())
                    {
                        configurator.SetPortConfig(portGuid, portConfig);
                    }

                    // The two known port GUIDs are configured explicitly as well, so they get the
                    // same settings even if GetPortGuids did not return them; a port that was
                    // listed is simply written twice.
                    configurator.SetPortConfig(VirtualPortDriverConfigurator.GeodeConnectPortGuid, portConfig);
                    configurator.SetPortConfig(VirtualPortDriverConfigurator.LocationDriverPortGuid, portConfig);
                }
                else
                {
                    logger.Info("Port driver is already present.");

                    // Update the drivers so we pick up from a new installer file.
                    SoftwareDriverInstaller.UpdateDriver(VirtualPortHostHardwareId, hostInfPath, logger);
                    // Updates run host first and port second, the reverse of the fresh-install
                    // order.
                    SoftwareDriverInstaller.UpdateDriver(VirtualPortHardwareId, portInfPath, logger);
                }
            }

            if (!skipLocation)
            {
                // The location driver follows the same install-or-update choice as the port
                // driver, but with no legacy step and no configuration.
                string locationInfPath = GetInfPath(@"GeodeLocationDriver\" + EnvString + "\\" + GeodeGnssInf);

                if (!locationInstalled)
                {
                    logger.Info($"Installing location driver.");

                    // Install inf devices
                    SoftwareDriverInstaller.InstallDevice(GeodeGnssHardwardId, locationInfPath, logger, null); // location driver
                }
                else
                {
                    logger.Info($"Location driver is already present.");

                    // Update the driver so we pick up from a new installer file.
                    SoftwareDriverInstaller.UpdateDriver(GeodeGnssHardwardId, locationInfPath, logger);
                }
            }
        }

        /// <summary>
        /// Unlike Install, only the legacy host is probed here; the current port and location
        /// drivers are removed without first checking whether they are present.
        /// </summary>
        private static void Uninstall(string[] args, ILogger logger)
        {
            bool skipPort = args.Any(a => a.ToLowerInvariant() == "/noport");

            bool skipLocation = args.Any(a => a.ToLowerInvariant() == "/nolocation");

            bool legacyPortInstalled = SoftwareDriverInstaller.IsHardwareIdInstalled(SystemDeviceClass,
                LegacyVirtualPortHostHardwareId, logger);

            logger.Info($"Legacy port driver present: {legacyPortInstalled}.");

            if (!skipPort)
            {
                // Remove legacy virtual port if it's installed.
                if (legacyPortInstalled)
                {
                    // Here the legacy host is removed before its ports, with no pause between
                    // them, which is the opposite order from Install.
                    logger.Info("Removing legacy virtual port driver.");

                    // Don't restart here even if it fails.
                    SoftwareDriverInstaller.UninstallDevice(SystemDeviceClass, LegacyVirtualPortHostHardwareId, logger,
                        true);

                    SoftwareDriverInstaller.UninstallDevice(PortsDeviceClass, LegacyVirtualPortHardwareId, logger,
                        true);
                }

                logger.Info("Uninstalling virtual port driver.");

                // Don't restart here even if it fails.
                SoftwareDriverInstaller.UninstallDevice(SystemDeviceClass, VirtualPortHostHardwareId, logger, true);

                // As with the legacy driver, the host device is removed first and then the port
                // devices in the ports class.
                SoftwareDriverInstaller.UninstallDevice(PortsDeviceClass, VirtualPortHardwareId, logger, true);
            }

            if (!skipLocation)
            {
                logger.Info("Uninstalling location driver.");

                // Don't restart here even if it fails.
                SoftwareDriverInstaller.UninstallDevice(SensorDeviceClass, GeodeGnssHardwardId, logger, true);
            }
        }

        /// <summary>
        /// Only the first argument is read as the GUID, and extra arguments are ignored; the INF
        /// path is built before validation but is not used until the install call.
        /// </summary>
        private static void AddPort(string[] args, ILogger logger)
        {
            string portInfPath = GetInfPath(@"VirtualPortDriver\" + EnvString + "\\" + VirtualPortInf);

            if (!args.Any())
            {
                throw new UsageException("A port GUID is required.");
            }

            if (!(Guid.TryParse(args[0], out Guid portGuid)))
            {
                throw new UsageException("Invalid port GUID.");
            }

            // The lambda handed to InstallDevice receives device set and info arguments and writes
            // portGuid as the port GUID property, which is the value RemovePort matches later.
            logger.Info($"Creating port with GUID {portGuid}.");

            // Install a new port
            SoftwareDriverInstaller.InstallDevice(VirtualPortHardwareId, portInfPath, logger,
                (set, info) =>
                {
                    // Set the port guid property after installation.
                    SoftwareDriverInstaller.SetGuidProperty(set, info, PortGuidPropertyGuid, PortGuidPropertyId,
                        portGuid, logger);
                });
        }

        /// <summary>
        /// The GUID is parsed with Guid.TryParse, so any format it accepts identifies the same
        /// port.
        /// </summary>
        private static void RemovePort(string[] args, ILogger logger)
        {
            if (!args.Any())
            {
                throw new UsageException("A port GUID is required.");
            }

            if (!(Guid.TryParse(args[0], out Guid portGuid)))
            {
                throw new UsageException("Invalid port GUID.");
            }

            logger.Info($"Removing port with GUID {portGuid}.");

            // Searches ports-class devices with the virtual port hardware id for one whose port
            // GUID property equals portGuid.
            bool removed =
                SoftwareDriverInstaller.RemoveDeviceMatchingGuidProperty(PortsDeviceClass, VirtualPortHardwareId,
                    PortGuidPropertyGuid, PortGuidPropertyId, portGuid, logger);

            if (!removed)
            {
                // This is a plain Exception rather than a UsageException, so Main reports it as an
                // error without printing usage.
                throw new Exception($"Failed to find port with GUID {portGuid}.");
            }
        }

        /// <summary>
        /// BaseDirectory is the executable's folder, not the working directory, so the INF folders
        /// must sit beside the executable.
        /// </summary>
        private static string GetInfPath(string relativePath)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
        }
    }
}

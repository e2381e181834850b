/*
 * Picks the firmware-info class from the major number of the version reported by the receiver's
 * build command. CreateAsync queries the version and then delegates to Create, which throws when
 * the version is null or its major number is neither 1 nor 2.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere.JSI;
using System;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware
{
    public static class InstalledFirmwareInfoFactory
    {
        public static IInstalledFirmware Create(Version version, GnssReceiver receiver, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger)
        {
            if (version?.Major is int major)
            {
                switch (major)
                {
                    case 1: return new InstalledFirmwareV1(receiver, version, geodeInfoRetriever, logger);
                    case 2: return new InstalledFirmwareV2(receiver, version, geodeInfoRetriever, logger);
                }
            }

            throw new Exception("Failed to get information about installed firmware.");
        }

        public static async Task<IInstalledFirmware> CreateAsync(GnssReceiver receiver, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger)
        {
            var version = await GetInstalledVersionAsync(receiver);
            return Create(version, receiver, geodeInfoRetriever, logger);
        }

        /// <summary>
        /// Sends the build command up to maxAttempts times (two by default) and returns the version
        /// from the first success, or null if every attempt fails; the work is synchronous and
        /// wrapped in a completed task.
        /// </summary>
        private static Task<Version> GetInstalledVersionAsync(IGnssReceiver receiver, int maxAttempts = 2)
        {
            for (int i = 1; i <= maxAttempts; i++)
            {
                var command = new BuildCommand { FailSilently = true };
                var result = receiver.SendCommand(command, true);
                if (result.CompletedSuccessfully)
                {
                    return Task.FromResult(command.Version);
                }
            }

            return Task.FromResult<Version>(null);
        }
    }
}

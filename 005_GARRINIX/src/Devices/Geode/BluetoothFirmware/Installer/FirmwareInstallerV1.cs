namespace GARRINIX.Devices.Geode.BluetoothFirmware.Installer
{
    using LorroMex.Logging;
    using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;

    /// <summary>
    /// Creates an instance of a firmware installer.
    /// </summary>
    public class FirmwareInstallerV1 : FirmwareInstallerBase
    {
        /// <summary>
        /// Initializes a new instance of <see cref="FirmwareInstallerV1"/>.
        /// </summary>
        /// <param name="receiver"><see cref="GnssReceiver"/>.</param>
        /// <param name="installedFirmware">Installed firmware <see cref="IInstalledFirmware"/>.</param>
        /// <param name="newFirmware">New firmware <see cref="NewFirmware"/>.</param>
        /// <param name="geodeInfoRetriever">Retrieves Geoe info <see cref="IGeodeHardwareInfoRetriever"/>.</param>
        /// <param name="logger"><see cref="ILogger"/>.</param>
        public FirmwareInstallerV1(GnssReceiver receiver, IInstalledFirmware installedFirmware, GeodeBluetoothFirmware newFirmware, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger)
            : base(receiver, installedFirmware, newFirmware, geodeInfoRetriever, logger)
        {
        }

        /// <summary>
        /// Ready the installer if the <see cref="InstalledFirmware"/>
        /// is != <see cref="BluetoothHardwareVersion.Unknown"/>, and has valid
        /// Model, and Serial numbers.
        /// </summary>
        /// <returns>True if ready to install, false otherwise.</returns>
        protected override bool IsReadyForInstall()
        {
            // All three checks must pass, and && stops at the first failure, so later properties
            // are not read once one fails. A whitespace-only model or serial number still counts
            // as present, since only null and empty are rejected. A receiver reporting
            // BluetoothHardwareVersion.Unknown is never ready here, even with both numbers set.
            return
                    !string.IsNullOrEmpty(InstalledFirmware.ModelNumber) &&
                    !string.IsNullOrEmpty(InstalledFirmware.SerialNumber) &&
                    InstalledFirmware.Hardware != BluetoothHardwareVersion.Unknown;
        }
    }
}

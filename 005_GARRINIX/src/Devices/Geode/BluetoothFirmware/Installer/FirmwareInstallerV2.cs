namespace GARRINIX.Devices.Geode.BluetoothFirmware.Installer
{
    using LorroMex.Logging;
    using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;

    /// <summary>
    /// Creates an instance of a firmware installer.
    /// </summary>
    public class FirmwareInstallerV2 : FirmwareInstallerBase
    {
        /// <summary>
        /// Initializes a new instance of <see cref="FirmwareInstallerV2"/>.
        /// </summary>
        /// <param name="receiver"><see cref="GnssReceiver"/>.</param>
        /// <param name="installedFirmware">Installed firmware <see cref="IInstalledFirmware"/>.</param>
        /// <param name="newFirmware">New firmware <see cref="NewFirmware"/>.</param>
        /// <param name="geodeInfoRetriever">Retrieves Geoe info <see cref="IGeodeHardwareInfoRetriever"/>.</param>
        /// <param name="logger"><see cref="ILogger"/>.</param>
        public FirmwareInstallerV2(GnssReceiver receiver, IInstalledFirmware installedFirmware, GeodeBluetoothFirmware newFirmware, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger)
            : base(receiver, installedFirmware, newFirmware, geodeInfoRetriever, logger)
        {
        }

        /// <summary>
        /// Ready the installer if the <see cref="InstalledFirmware"/>
        /// has valid Model, and Serial numbers.
        /// </summary>
        /// <returns>True if ready to install, false otherwise.</returns>
        protected override bool IsReadyForInstall()
        {
            // Unlike V1, the hardware type is not checked, so a receiver reporting
            // BluetoothHardwareVersion.Unknown is ready as long as both numbers are non-empty. Only null and
            // empty strings fail, and whitespace passes. The serial number is read only when the
            // model number is present.
            return
                    !string.IsNullOrEmpty(InstalledFirmware.ModelNumber) &&
                    !string.IsNullOrEmpty(InstalledFirmware.SerialNumber);
        }
    }
}

/*
 * Chooses the installer class from the major version of the new firmware file, not the installed
 * one, and passes the receiver's own logger. Any major version other than 1 or 2 returns null
 * rather than throwing.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using System;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.Installer
{
    public static class FirmwareInstallerFactory
    {
        public static IFirmwareInstaller Create(GnssReceiver receiver, IInstalledFirmware installedFirmware, GeodeBluetoothFirmware newFirmware,
            IGeodeHardwareInfoRetriever geodeInfoRetriever)
        {
            switch (newFirmware.Version.Major)
            {
                case 1:
                    return new FirmwareInstallerV1(receiver, installedFirmware, newFirmware, geodeInfoRetriever, receiver.Logger);
                case 2:
                    return new FirmwareInstallerV2(receiver, installedFirmware, newFirmware, geodeInfoRetriever, receiver.Logger);
                default:
                    return null;
            }
        }
    }
}

using System;
using System.Threading.Tasks;
using LorroMex;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Geode.BluetoothFirmware
{
    /// <summary>
    /// Bluetooth module hardware, named as the module and the firmware files name it.
    /// </summary>
    public enum BluetoothHardwareVersion
    {
        Unknown = 0,
        BT53H,
        BT53I
    }

    /// <summary>
    /// The firmware page of the receiver configuration, which the application hands its services.
    /// </summary>
    public interface IFirmwareUpdateConfiguration
    {
        void SetGeodeInfoRetriever(IGeodeHardwareInfoRetriever retriever);

        void SetPickFirmwareDelegate(Func<Task<GeodeBluetoothFirmware>> pickFirmware);

        void SetTroubleshootDelegate(Func<Task> troubleshoot);
    }
}

namespace GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware
{
    /// <summary>
    /// The firmware installed on the receiver's Bluetooth module.
    /// </summary>
    public interface IInstalledFirmware
    {
        GpsEngine GpsEngine { get; }
        BluetoothHardwareVersion Hardware { get; }
        string ModelNumber { get; set; }
        string SerialNumber { get; set; }
        Version Version { get; }

        Task EnterBootloaderAsync();
        Task<bool> IsConfiguredAsync();
        bool IsReadyToReconfigure();
        Task PopulateInfoAsync();
        Task PopulateInfoViaBluetoothBridgeAsync();
        Task PopulateInfoViaExternalSourceAsync();
        Task<bool> ReconfigureAsync();
    }
}

namespace GARRINIX.Devices.Geode.BluetoothFirmware.Installer
{
    public interface IFirmwareInstaller
    {
        event EventHandler FirmwareTransferComplete;
        event EventHandler<ProgressEventArgs> FirmwareTransferProgressChanged;
        event EventHandler FirmwareTransferStarted;

        GeodeBluetoothFirmware NewFirmware { get; }

        Task InstallAsync();
    }
}

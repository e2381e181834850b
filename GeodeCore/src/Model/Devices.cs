using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GARRINIX.Devices;

namespace Geode.Core.Model
{
    /// <summary>
    /// The program's folders.
    /// </summary>
    public interface ILocations
    {
        string LocalAppDataFolder { get; }

        string ExportFilesFolder { get; }

        string CaptureInputDataFolder { get; }
    }

    /// <summary>
    /// The kind of a device: Serial for a wired port, otherwise the Bluetooth major device class,
    /// whose values a Bluetooth class of device carries.
    /// </summary>
    public enum DeviceClass
    {
        Miscellaneous = 0,
        Serial = 1,
    }

    /// <summary>
    /// A receiver the program can connect to, over a serial port or Bluetooth.
    /// </summary>
    public interface IConnectedDevice
    {
        string DeviceName { get; }

        DateTime LastUsed { get; }

        string LastPortName { get; set; }

        bool IsAuthenticated { get; }

        bool IsConnected { get; }

        DeviceClass DeviceClass { get; }

        string Address { get; }

        int BaudRate { get; }

        DateTime LastSeen { get; }

        /// <summary>
        /// Looks the device's serial port up again.
        /// </summary>
        string FindPortName();

        void Refresh();
    }

    /// <summary>
    /// A device that was set up again and can be connected through its serial port.
    /// </summary>
    public interface IDeviceInfo : IConnectedDevice
    {
        IConnectedDevice Device { get; }
    }

    /// <summary>
    /// Finds, pairs and connects receivers; DeviceManagerBase holds the rest of what a platform's
    /// device manager does (ports, port virtualization).
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// Raised during a serial discovery for each device a receiver is detected on.
        /// </summary>
        event EventHandler<IConnectedDevice> SerialDeviceDetected;

        IGnssReceiverHost ReceiverHost { get; }

        IList<IConnectedDevice> DiscoverSerialDevices();

        Task<IList<IConnectedDevice>> DiscoverBluetoothDevices();

        void AbortPendingDiscoveries();

        bool AreDevicesEqual(IConnectedDevice device1, IConnectedDevice device2);

        string ConfigureBluetoothSerialPort(IConnectedDevice device);

        ISerialGnssDataProvider OpenConnection(IConnectedDevice device);

        bool Unpair(IConnectedDevice device, bool removePort = false);

        IDeviceInfo Repair(IConnectedDevice device);
    }
}

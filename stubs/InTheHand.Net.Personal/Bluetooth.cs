// Stand-in for 32feet.NET (InTheHand.Net.Personal), which no served registry has. There is no
// Bluetooth radio here: no device is in range, so discovery finds none, pairing and unpairing
// fail, no service is installed and connecting fails, as they do without a radio. Only the
// members the project calls.
using System;
using System.Globalization;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        public BluetoothAddress(ulong value)
        {
            _value = value & 0xFFFFFFFFFFFF;
        }

        public static bool TryParse(string text, out BluetoothAddress address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var hex = text.Replace(":", string.Empty).Replace("-", string.Empty).Trim();
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
            address = new BluetoothAddress(value);
            return true;
        }

        public static BluetoothAddress Parse(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (!TryParse(text, out var address)) throw new FormatException("Invalid Bluetooth address '" + text + "'.");
            return address;
        }

        public override bool Equals(object obj) => obj is BluetoothAddress other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString("X12", CultureInfo.InvariantCulture);
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid(0x00001101, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
    }

    public enum DeviceClass
    {
        Miscellaneous = 0,
    }

    public class ClassOfDevice
    {
        public ClassOfDevice(DeviceClass device)
        {
            Device = device;
        }

        public DeviceClass Device { get; }
    }

    public enum BluetoothAuthenticationMethod
    {
        Legacy = 1,
        OutOfBand,
        NumericComparison,
        PasskeyNotification,
        Passkey,
    }

    public enum BluetoothAuthenticationRequirements
    {
        MITMProtectionNotRequired = 0,
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// No device is in range to pair with.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return false;
        }

        /// <summary>
        /// No device is paired to remove.
        /// </summary>
        public static bool RemoveDevice(BluetoothAddress device)
        {
            return false;
        }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        public BluetoothDeviceInfo Device { get; }

        public BluetoothAuthenticationMethod AuthenticationMethod { get; }

        public BluetoothAuthenticationRequirements IoCapability => BluetoothAuthenticationRequirements.MITMProtectionNotRequired;

        public string Pin { get; set; }

        public bool? Confirm { get; set; }

        public string NumberOrPasskeyAsString => null;
    }

    /// <summary>
    /// Without a radio no pairing asks for authentication, so the handler is never called.
    /// </summary>
    public sealed class BluetoothWin32Authentication : IDisposable
    {
        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
            DeviceName = address?.ToString();
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }

        public bool Authenticated => false;

        public bool Connected => false;

        public DateTime LastSeen => DateTime.MinValue;

        public DateTime LastUsed => DateTime.MinValue;

        public ClassOfDevice ClassOfDevice => new ClassOfDevice(DeviceClass.Miscellaneous);

        public Guid[] InstalledServices => new Guid[0];

        /// <summary>
        /// Nothing to read again: the device is out of range.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// A service can only be installed on a paired device, and none is.
        /// </summary>
        public void SetServiceState(Guid service, bool state, bool throwOnError)
        {
            if (state && throwOnError) throw new System.ComponentModel.Win32Exception(1168, "The device is not paired.");
        }
    }

    public class BluetoothClient : IDisposable
    {
        public bool Connected => false;

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return new BluetoothDeviceInfo[0];
        }

        /// <summary>
        /// There is no radio to open an RFCOMM channel on.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public NetworkStream GetStream()
        {
            throw new InvalidOperationException("The client is not connected.");
        }

        public void Dispose()
        {
        }
    }
}

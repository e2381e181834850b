// Stand-in for 32feet.NET (InTheHand.Net.Personal), which no served registry has. There is no
// Bluetooth radio here: the devices in range are the ones listed in a state file (see
// BluetoothRange), which discovery finds, pairing with the right PIN, unpairing and the serial
// port service change; opening an RFCOMM connection still fails. Only the members the project
// calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// Pairs a device in range when the PIN is its own (null for a device without one); a
        /// paired device stays paired.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return BluetoothRange.Update(device, record =>
            {
                if (!record.Paired && pin != record.Pin) return false;
                record.Paired = true;
                return true;
            });
        }

        /// <summary>
        /// Drops a pairing and the services installed with it; false when the device is not paired.
        /// </summary>
        public static bool RemoveDevice(BluetoothAddress device)
        {
            return BluetoothRange.Update(device, record =>
            {
                if (!record.Paired) return false;
                record.Paired = record.SerialPort = false;
                return true;
            });
        }
    }

    /// <summary>
    /// One device in range as the state file lists it.
    /// </summary>
    internal sealed class DeviceRecord
    {
        public string Address { get; set; }

        /// <summary>
        /// Null for a device that pairs without a PIN.
        /// </summary>
        public string Pin { get; set; }

        public bool Paired { get; set; }

        public bool SerialPort { get; set; }

        public string Name { get; set; }

        public override string ToString() => string.Join(" ", Address, Pin ?? "-", Paired ? 1 : 0, SerialPort ? 1 : 0, Name);
    }

    /// <summary>
    /// The devices in range, kept in the text file $BLUETOOTH_STATE (default "bluetooth.state" in
    /// the current folder), one a line: address, PIN ("-" for none), paired 0|1, serial port service
    /// installed 0|1, then the name; e.g. "00A0C9112233 1234 0 0 Geode 12345".
    /// </summary>
    internal static class BluetoothRange
    {
        private static readonly object Gate = new object();

        private static string StatePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("BLUETOOTH_STATE");
                return string.IsNullOrEmpty(path) ? "bluetooth.state" : path;
            }
        }

        public static List<DeviceRecord> Load()
        {
            lock (Gate)
            {
                if (!File.Exists(StatePath)) return new List<DeviceRecord>();
                return File.ReadAllLines(StatePath)
                    .Select(line => line.Split(new[] { ' ' }, 5))
                    .Where(fields => fields.Length == 5)
                    .Select(fields => new DeviceRecord
                    {
                        Address = fields[0],
                        Pin = fields[1] == "-" ? null : fields[1],
                        Paired = fields[2] == "1",
                        SerialPort = fields[3] == "1",
                        Name = fields[4],
                    })
                    .ToList();
            }
        }

        public static DeviceRecord Find(BluetoothAddress address)
        {
            return Load().FirstOrDefault(record => address.Equals(BluetoothAddress.Parse(record.Address)));
        }

        /// <summary>
        /// Changes the record of a device in range and saves the file when the change is made;
        /// false when the device is not in range or the change is refused.
        /// </summary>
        public static bool Update(BluetoothAddress address, Func<DeviceRecord, bool> change)
        {
            lock (Gate)
            {
                var records = Load();
                var record = records.FirstOrDefault(r => address.Equals(BluetoothAddress.Parse(r.Address)));
                if (record == null || !change(record)) return false;
                File.WriteAllLines(StatePath, records.Select(r => r.ToString()));
                return true;
            }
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
    /// Pairing takes the PIN given to the request, so the handler is never called.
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
    /// <summary>
    /// What the state file says of the device when it was made or last refreshed.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        private DeviceRecord _record;

        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
            Refresh();
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName => _record?.Name ?? DeviceAddress?.ToString();

        public bool Authenticated => _record != null && _record.Paired;

        public bool Connected => false;

        public DateTime LastSeen => DateTime.MinValue;

        public DateTime LastUsed => DateTime.MinValue;

        public ClassOfDevice ClassOfDevice => new ClassOfDevice(DeviceClass.Miscellaneous);

        public Guid[] InstalledServices => _record != null && _record.SerialPort ? new[] { BluetoothService.SerialPort } : new Guid[0];

        public void Refresh()
        {
            _record = DeviceAddress == null ? null : BluetoothRange.Find(DeviceAddress);
        }

        /// <summary>
        /// Only the serial port service is kept; it can only be installed on a paired device.
        /// </summary>
        public void SetServiceState(Guid service, bool state, bool throwOnError)
        {
            var changed = BluetoothRange.Update(DeviceAddress, record =>
            {
                if (state && !record.Paired) return false;
                record.SerialPort = state;
                return true;
            });
            Refresh();
            if (!changed && throwOnError) throw new System.ComponentModel.Win32Exception(1168, "The device is not paired.");
        }
    }

    public class BluetoothClient : IDisposable
    {
        public bool Connected => false;

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return BluetoothRange.Load().Select(record => new BluetoothDeviceInfo(BluetoothAddress.Parse(record.Address))).ToArray();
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

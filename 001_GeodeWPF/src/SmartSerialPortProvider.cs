/*
 * Chooses the serial port implementation for a port name and returns it unopened. First, a WMI
 * query of all Plug and Play devices spots u-blox virtual COM ports, which get the workaround
 * port. Otherwise, when the virtual port driver is present, enabled in settings and allowed by the
 * caller, a COM name is mapped onto the driver's fixed port group and a driver port is returned.
 * The group is reconfigured when its COM index differs. Every other case gets a plain port from
 * the standard provider.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using Geode.Core;
using Geode.Core.Model;
using LorroMex.IO.Ports;

namespace Geode.WPF
{
    internal class SmartSerialPortProvider : ISmartSerialPortProvider
    {
        private readonly VirtualPortDriverConfigurator _portDriverConfigurator;
        private readonly PortDriverSerialPortProvider _portDriverProvider;
        private readonly ISerialPortProvider _provider;
        private readonly AppSettings _settings;
        private readonly IUBloxSerialPortProvider _ubloxProvider;

        public SmartSerialPortProvider(
            ISerialPortProvider provider,
            IUBloxSerialPortProvider ubloxProvider,
            PortDriverSerialPortProvider portDriverProvider,
            VirtualPortDriverConfigurator portDriverConfigurator,
            AppSettings settings)
        {
            _portDriverProvider = portDriverProvider;
            _portDriverConfigurator = portDriverConfigurator;
            _provider = provider;
            _ubloxProvider = ubloxProvider;
            _settings = settings;
        }

        public ISerialPort GetPort(string portName, bool allowVirtualization = true)
        {
            // Queries every Plug and Play device on each call. Any device whose caption names the
            // port in parentheses, as "u-blox ... (COM7)" does, and contains "blox" counts as a
            // match; so COM1 does not match a device on COM10.
            var isUbloxVcp = new ManagementObjectSearcher("Select * from Win32_PnPEntity").Get()
                .OfType<ManagementObject>().Any(o =>
                {
                    var caption = o.Properties.OfType<PropertyData>()
                        .FirstOrDefault(p => p.Name == "Caption")?.Value?.ToString();

                    return caption != null && caption.Contains("(" + portName + ")") && caption.Contains("blox");
                });
            if (isUbloxVcp)
            {
                // The u-blox provider ignores the flag and always returns a workaround port, whose
                // name is set here.
                var ubloxPort = _ubloxProvider.GetPort(true);
                ubloxPort.PortName = portName;
                return ubloxPort;
            }

            // All four conditions must hold. Detect passes false for allowVirtualization, so
            // probing always uses a real or u-blox port.
            if (_portDriverProvider != null && (_portDriverConfigurator?.IsPresent() ?? false) &&
                _settings.EnablePortVirtualization && allowVirtualization)
            {
                // A GUID name goes straight to the driver. Any other name must be "COM" plus a
                // number, as "COM7" gives 7. A name shorter than three characters makes Substring
                // throw ArgumentOutOfRangeException.
                if (!Guid.TryParse(portName, out var guid))
                {
                    guid = VirtualPortDriverConfigurator.GeodeConnectPortGuid;
                    if (!int.TryParse(portName.Substring(3), out var port))
                    {
                        throw new IOException($"Invalid port name {portName}.");
                    }

                    // The group is rewritten only when its COM index differs. That sets the baud
                    // rate to 115200 and makes the fixed port writable in the group. Asking again
                    // for the same port number leaves the driver untouched.
                    var config = _portDriverConfigurator.GetGroupConfig(null);
                    if (config.ComIndex != port)
                    {
                        config.ComIndex = port;
                        config.BaudRate = 115200;
                        _portDriverConfigurator.SetGroupConfig(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid,
                            config);
                        var portConfig = new PortConfig() {Group = VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid, Writable =true};
                        _portDriverConfigurator.SetPortConfig(VirtualPortDriverConfigurator.GeodeConnectPortGuid,
                            portConfig);
                    }
                }

                return _portDriverProvider.GetPort(guid);
            }

            // With SerialPortProvider, true selects the DataReceived read path.
            var serialPort = _provider.GetPort(true);
            serialPort.PortName = portName;
            return serialPort;
        }
    }
}

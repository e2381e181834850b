/*
 * Hands out serial ports backed by the port driver and lists the port names the driver currently
 * exposes. Every port it builds runs at 115200 baud. GetPortNames returns nothing when the driver
 * is absent. Otherwise it returns the GUID strings of the grouped ports, preceded by a COM name
 * when the group has a COM index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroMex.Logging;
using LorroMex.IO.Ports;

namespace Geode.WPF
{
    internal class PortDriverSerialPortProvider : IPortDriverSerialPortProvider
    {
        private readonly ILogger _logger;
        private readonly VirtualPortDriverConfigurator _portDriverConfigurator;

        public PortDriverSerialPortProvider(
            VirtualPortDriverConfigurator portDriverConfigurator,
            ILogger logger)
        {
            _portDriverConfigurator = portDriverConfigurator;
            _logger = logger;
        }

        public ISerialPort GetPort(bool useTraditionalEvents = false)
        {
            // This overload always opens the fixed connect-port GUID.
            return GetPort(VirtualPortDriverConfigurator.GeodeConnectPortGuid);
        }

        public ISerialPort GetPort(Guid portGuid)
        {
            return new PortDriverSerialPort(portGuid, 115200, _logger);
        }

        public IEnumerable<string> GetPortNames()
        {
            if (!_portDriverConfigurator.IsPresent()) return Enumerable.Empty<string>();

            // The Select projections run only when the caller enumerates the result.
            IEnumerable<string> result =
                _portDriverConfigurator.GetPortsInGroup()
                    .Select(p => p.Guid)
                    .Select(g => g.ToString());


            var groupConfig = _portDriverConfigurator.GetGroupConfig();

            if (groupConfig.ComIndex.HasValue)
            {
                // For example, ComIndex 4 with two grouped ports yields COM4 followed by the two
                // GUID strings.
                return new[] {$"COM{groupConfig.ComIndex.Value}"}.Concat(result);
            }

            return result;
        }

    }
}

/*
 * Hands out u-blox workaround ports and lists the system's serial port names.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Geode.Core;
using LorroMex.IO.Ports;

namespace Geode.WPF
{
    internal class UBloxSerialPortProvider : IUBloxSerialPortProvider
    {
        /// <summary>
        /// The flag is ignored, and the port has no name until the caller sets one.
        /// </summary>
        public ISerialPort GetPort(bool useTraditionalEvents = false)
        {
            return new UbloxVcpWorkaroundSerialPort(null);
        }

        public IEnumerable<string> GetPortNames()
        {
            return SerialPort.GetPortNames();
        }
    }
}

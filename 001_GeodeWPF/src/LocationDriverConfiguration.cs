/*
 * Holds the settings for one serial connection: a port name with baud rate, parity, data bits and
 * stop bits, plus a flag and GUID that select a virtual port.
 */
using System.IO.Ports;

namespace Geode.WPF
{
    public class LocationDriverConfiguration
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public bool UseVirtualPort { get; set; }
        public System.Guid VirtualPortGuid { get; set; }
    }
}

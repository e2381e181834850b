/*
 * Declares a serial port provider that can also return a port for a given GUID.
 */
using LorroMex.IO.Ports;

namespace Geode.WPF
{
    internal interface IPortDriverSerialPortProvider : ISerialPortProvider
    {
        ISerialPort GetPort(System.Guid portGuid);
    }
}

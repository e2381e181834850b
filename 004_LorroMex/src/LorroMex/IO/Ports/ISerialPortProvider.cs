using System.Collections.Generic;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// Creates serial ports and lists the port names of the machine.
    /// </summary>
    public interface ISerialPortProvider
    {
        ISerialPort GetPort(bool useTraditionalEvents = false);

        IEnumerable<string> GetPortNames();
    }
}

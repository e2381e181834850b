namespace LorroMex.IO.Ports
{
    /// <summary>
    /// Creates serial ports.
    /// </summary>
    public interface ISerialPortProvider
    {
        ISerialPort GetPort(bool useTraditionalEvents = false);
    }
}

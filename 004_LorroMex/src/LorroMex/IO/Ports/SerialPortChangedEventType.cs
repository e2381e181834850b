namespace LorroMex.IO.Ports
{
    public enum SerialPortChangedEventType
    {
        /// <summary>
        /// The port was opened or closed; see ISerialPort.IsOpen.
        /// </summary>
        PortOpenChanged
    }
}

using System;

namespace GARRINIX.Nmea
{
  /// <summary>
  ///   Event argument object.
  /// </summary>
  public class NmeaGgaStringEventArgs : EventArgs
  {
    /// <summary>
    ///   Packet constructor for single nmea string.
    /// </summary>
    public NmeaGgaStringEventArgs(NmeaStringGga ggaString, DateTime? localReceiveTime)
    {
      GgaString = ggaString;
      LocalReceiveTime = localReceiveTime;
    }

    public NmeaStringGga GgaString { get; private set; }

    public DateTime? LocalReceiveTime { get; private set; }
  }
}

using System;
using System.Collections.Generic;

namespace GARRINIX.Nmea
{
  /// <summary>
  ///   Event argument object.
  /// </summary>
  public sealed class NmeaEventArgs : EventArgs
  {
    /// <summary>
    ///   Packet constructor for a list of nmea strings.
    /// </summary>
    /// <param name="timeStamp">The timestamp from the NMEA packet from the receiver.</param>
    /// <param name="nmeaString">The nmea strings.</param>
    public NmeaEventArgs(DateTime? timeStamp, IEnumerable<string> nmeaString, byte[] rawData = null, DateTime? localReceiveTime = null)
    {
      TimeStamp = timeStamp;
      // Copies the input sequence, so later changes to the caller's collection do not reach
      // NmeaStrings; null gives an empty list.
      NmeaStrings = nmeaString != null ? new List<string>(nmeaString) : new List<string>();
      RawData = rawData;
      LocalReceiveTime = localReceiveTime;
    }

    /// <summary>
    ///   Packet constructor for single nmea string.
    /// </summary>
    /// <param name="nmeaString">A single nmea string.</param>
    public NmeaEventArgs(string nmeaString, DateTime? timestamp = null, DateTime? localReceiveTime = null, byte[] rawData = null)
    {
      TimeStamp = timestamp;
      NmeaStrings = new List<string>();
      LocalReceiveTime = localReceiveTime;

      // A null string leaves NmeaStrings empty rather than holding a null entry.
      if (nmeaString != null)
        NmeaStrings.Add(nmeaString);

      RawData = rawData;
    }

    /// <summary>
    ///   Constructor for passthrough string.
    /// </summary>
    /// <param name="nmeaString">The NMEA Passthrough string.</param>
    public NmeaEventArgs(string nmeaString, byte[] rawData, DateTime? timestamp = null, DateTime? localReceiveTime = null)
      : this(nmeaString, timestamp, localReceiveTime, rawData)
    {
    }

    public DateTime? LocalReceiveTime { get; private set; }

    /// <summary>
    /// The only settable property; none of the constructors fill it.
    /// </summary>
    public string Message { get; set; }

    public IList<string> NmeaStrings { get; }

    public byte[] RawData { get; private set; }

    public DateTime? TimeStamp { get; private set; }
  }
}

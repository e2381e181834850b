using System;
using Newtonsoft.Json;

namespace GARRINIX.Nmea
{
  /// <summary>
  ///   Event argument object mainly used for diagnostics.
  /// </summary>
  public class AtlasDiagnosticInfoRecievedEventArgs : EventArgs
  {
    /// <summary>
    /// Wraps a JASC D1 diagnostic sentence for the event.
    /// </summary>
    public AtlasDiagnosticInfoRecievedEventArgs(NmeaStringJascD1 nmeaStringJascD1)
    {
      this.NmeaStringJascD1 = nmeaStringJascD1;
    }

    public NmeaStringJascD1 NmeaStringJascD1 { get; }
  }
}

using System;

namespace GARRINIX.Nmea
{
  /// <summary>
  ///   Event argument object mainly used for diagnostics.
  /// </summary>
  public class BatteryInfoReceivedEventArgs : EventArgs
  {
    /// <summary>
    /// Carries a battery report to subscribers.
    /// </summary>
    public BatteryInfoReceivedEventArgs(BatteryInfo batteryInfo)
    {
      this.BatteryInfo = batteryInfo;
    }

    public BatteryInfo BatteryInfo { get; }
  }
}

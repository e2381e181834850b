/*
 * Declares what consumers of parsed GNSS data see: events for each kind of NMEA result and
 * failure, the latest position, satellite, fix and status values, and both synchronous and
 * asynchronous enable and disable. INmeaProcessor adds a replaceable data provider and an entry
 * point for pushing raw data into the same parsing.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    /// <summary>
    /// A source of positions, satellites and fix quality parsed from NMEA.
    /// </summary>
    public interface INmeaGnssDevice : IDisposable
    {
        event EventHandler<AtlasDiagnosticInfoRecievedEventArgs> AtlasDiagnosticInfoReceived;
        event EventHandler<BatteryInfoReceivedEventArgs> BatteryInfoReceived;
        event EventHandler<GnssDeviceErrorEventArgs> Error;
        event EventHandler<NmeaGgaStringEventArgs> GgaReceived;
        event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged;
        event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;
        event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged;
        event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived;
        event EventHandler<NmeaEventArgs> NmeaChecksumFailed;
        event EventHandler<NmeaEventArgs> NmeaParseFailed;
        event EventHandler<NmeaEventArgs> NmeaReceived;

        /// <summary>
        /// A ReceiverUpdateRates value. FromMilliseconds turns an epoch gap into the rate with the
        /// nearest period on a log scale, so 180 ms gives Five (200 ms, log distance 0.105) rather
        /// than Ten (100 ms, 0.588).
        /// </summary>
        ReceiverUpdateRates EstimatedUpdateRate { get; }
        FixQuality FixQuality { get; }
        FixType FixType { get; }
        bool IsEnabled { get; }
        /// <summary>
        /// Nullable, so a consumer must handle the case where no precision is known.
        /// </summary>
        int? NmeaPrecision { get; }
        GnssPosition Position { get; }
        GnssSatelliteInfo SatelliteInfo { get; }
        GnssPositionStatus Status { get; }

        void Enable();
        void Disable();
        Task EnableAsync();
        Task DisableAsync();
    }

    /// <summary>
    /// Parses the raw data of a provider, or data pushed to it, into NMEA results.
    /// </summary>
    public interface INmeaProcessor : INmeaGnssDevice
    {
        event EventHandler<EventArgs> DataProviderChanged;

        /// <summary>
        /// Settable on the processor; DataProviderChanged is the event declared for changes of this
        /// provider.
        /// </summary>
        IGnssDataProvider DataProvider { get; set; }

        /// <summary>
        /// Takes data in the same event-args form that a provider's DataReceived raises, so pushed
        /// data and provider data share one shape.
        /// </summary>
        void ProcessRawNmeaData(GnssDataReceivedEventArgs e);
    }
}

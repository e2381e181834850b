using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// A u-blox receiver: an NMEA receiver known by the "u-blox" banner of its TXT sentences.
    /// </summary>
    public class UbloxReceiver : NmeaGnssReceiver
    {
        public UbloxReceiver(ILogger logger)
            : base(logger)
        {
        }

        public override string ReceiverName => "u-blox";

        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            if (IsDetecting && !DetectionSuccessful && (e.AsciiData?.Contains("u-blox") ?? false))
            {
                DetectionSuccessful = true;
                SignalDetectionResponseReceived();
            }

            return false;
        }
    }
}

using LorroMex.Logging;

namespace GARRINIX.Devices
{
    /// <summary>
    /// A receiver that is known by its NMEA output alone; subclasses decide in
    /// <see cref="OnDetectionStart"/> whether detection succeeded.
    /// </summary>
    public abstract class NmeaGnssReceiver : GnssReceiver
    {
        protected NmeaGnssReceiver(ILogger logger)
            : base(logger)
        {
        }

        protected NmeaGnssReceiver(ILogger logger, INmeaProcessor nmeaProcessor)
            : base(logger, nmeaProcessor)
        {
        }

        public override string ReceiverName => "NMEA";

        protected override bool OnDetectionCompleted()
        {
            return DetectionSuccessful;
        }

        protected override void OnDetectionStart(IGnssDataProvider dataProvider)
        {
        }
    }
}

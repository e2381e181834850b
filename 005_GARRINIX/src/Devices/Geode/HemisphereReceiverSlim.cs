/*
 * Detects the receiver by sending a Hemisphere JT command when detection starts and marking
 * detection successful on the first reply that completes; every preview packet gets false.
 */
namespace GARRINIX.Devices.Geode
{
    using GARRINIX.Devices.Commands;
    using GARRINIX.Devices.Hemisphere;
    using LorroMex.Logging;
    using System;

    public class HemisphereReceiverSlim : NmeaGnssReceiver
    {
        public HemisphereReceiverSlim(ILogger logger)
            : base(logger)
        {
            // intentionally empty
        }

        protected HemisphereReceiverSlim(ILogger logger, INmeaProcessor nmeaProcessor)
            : base(logger, nmeaProcessor)
        {
            // intentionally empty
        }

        protected override void OnDetectionStart(IGnssDataProvider dataProvider)
        {
            base.OnDetectionStart(dataProvider);
            // Base start handling runs first, then detection is tried up to twice, each attempt
            // waiting up to four seconds.
            this.TryDetect(maxAttempts: 2);
        }


        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            return false;
        }


        private void TryDetect(int maxAttempts = 2)
        {
            for (int i = 1; i <= maxAttempts; i++)
            {
                JtCommand jtCmd = HemisphereCommands.JtCommand;
                jtCmd.Timeout = TimeSpan.FromSeconds(4);
                DeviceCommandResult ret = this.SendCommand(jtCmd, true);
                // A failed attempt just retries; after the last failure the method returns without
                // signalling and leaves DetectionSuccessful as it was.
                if (ret.CompletedSuccessfully)
                {
                    this.DetectionSuccessful = true;
                    // The flag is set before signalling, so code woken by the signal already sees
                    // the result.
                    this.SignalDetectionResponseReceived();
                    return;
                }
            }
        }

    }
}

/*
 * Resets a Hemisphere receiver and then writes a fixed set of defaults to it. The user gets one
 * confirm-protected button with three actions: soft reset, factory reset and cancel. Both reset
 * actions end in ConfigureDefaults, which sends a long, ordered sequence of commands: outputs,
 * baud rates, corrections, signals, mode and mask, and finally a save. The active configuration
 * snapshot is expired and read again, so later decisions use current receiver values. The factory
 * path pauses correction-source polling and waits for the receiver to reconnect and answer before
 * it reconfigures, and both reset paths then raise OnResetCompleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.JNmeaGgaGlonass;
using GARRINIX.Devices.Hemisphere.JSI;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    public class ResetReceiverConfiguration : ReceiverConfiguration
    {
        public ResetReceiverConfiguration()
            : base(7)
        {
            DisplayName = Resources.SetFactoryDefaults;
            Description = Resources.FactoryResetDescription;

            // Soft reset is the default action. The factory reset and cancel are the other
            // choices, all behind the confirmation caption and warning set below.
            Parameters.Add(new ButtonConfigurationParameter(this,
                displayName: Resources.ResetReceiver,
                defaultAction: ButtonConfigurationParameter.New(OnSoftReset, Resources.SoftReset),
                otherActions: new[]
                {
                    ButtonConfigurationParameter.New(OnHardReset, Resources.SetFactoryDefaults),
                    ButtonConfigurationParameter.New(OnCancel, Resources.Cancel)
                })
            {
                ConfirmMessageCaption = Resources.SetFactoryDefaults,
                ConfirmMessageText = Resources.FactoryResetWarning
            });
        }

        /// <summary>
        /// Checks the two serial ports against their default rates: PORTA should be 115200 and
        /// PORTB 19200. A missing snapshot or response makes this a no-op.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public static void ConfigureDefaultBaudrate(IGnssReceiver receiver, JshowCommand config)
        {
            if (config == null || config.Response == null)
            {
                return;
            }

            // The port this link uses is passed along so UpdateBaudRate can skip it, because
            // changing the rate of the live connection would cut it.
            var currentPortName = config.GetThisPortName();
            UpdateBaudRate(receiver, config, currentPortName, "PORTA", BaudRate.B115200);
            UpdateBaudRate(receiver, config, currentPortName, "PORTB", BaudRate.B19200);
        }

        public static async Task ConfigureDefaults(HemisphereReceiver receiver)
        {
            // Expiring first makes the later GetValidActiveConfiguration call fetch a fresh
            // snapshot instead of one cached before the reset.
            receiver.ExpireActiveConfiguration();

            receiver.Logger.Info("Setting receiver to defaults");
            receiver.LastCorrectionMatchTimeStamp = null;
            // With no subscription at all, the multi-constellation setup is still sent. Only a
            // subscription lacking that feature skips it.
            if (receiver.ActiveSubscription == null ||
                ( receiver.ActiveSubscription.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiConstellation)))
            {
                // Enable GLONASS, Galileo, BeiDou, QZSS for Hemisphere devices.
                JNmeaGgaGlonassCommand gngga = new JNmeaGgaGlonassCommand(true);
                receiver.SendCommand(gngga);

                // Disable GSV for individual constellations
                string[] constellations = { "GL", "GB", "GA", "GQ" };
                // Sends one zero-rate GSV command for every pairing of the four prefixes and each
                // port, for example GLGSV on each port.
                foreach (string constellation in constellations)
                {
                    foreach (var port in PortEnumExtensions.PortList)
                    {
                        JascCommand gsv = new JascCommand(constellation + "GSV", ReceiverUpdateRates.Zero);
                        gsv.ForPort(port);
                        receiver.SendCommand(gsv);
                    }
                }
            }

            // The snapshot taken here drives the baud-rate and JAGE checks. It is refreshed again
            // later for the mask.
            var jshowCommand = receiver.GetValidActiveConfiguration(false);

            ConfigureDefaultBaudrate(receiver, jshowCommand);

            // Enable/Disable NMEA sentences
            // JBAS, JGAS, JGLN, JGGN, JGST, JRMN, JRMC, JVGN, JVTG, JZDA are disabled by JRESET
            List<HemisphereNmeaSentences> sentences = new List<HemisphereNmeaSentences>
            {
                HemisphereNmeaSentences.D1,
                HemisphereNmeaSentences.Gga,
                HemisphereNmeaSentences.Gsa,
                HemisphereNmeaSentences.Gsv,
                HemisphereNmeaSentences.Rmc,
                HemisphereNmeaSentences.Gst,
                HemisphereNmeaSentences.Gns,
                HemisphereNmeaSentences.Vtg,
            };

            // Each sentence is handled per port. For example, Gga enables GN GGA and disables
            // GPGGA. Gsv only disables GPGSV, and Gns only enables the GN GNS output.
            foreach (var sentence in sentences)
            {
                foreach (var port in PortEnumExtensions.PortList)
                {
                    // D1 is sent only on the DF5r engine, and it never reaches the GN/GP handling
                    // because of the continue.
                    if (sentence == HemisphereNmeaSentences.D1)
                    {
                        if (receiver.InfoCommand.GpsEngine == GpsEngine.DF5r)
                        {
                            JascD1Command d1 = new JascD1Command(ReceiverUpdateRates.One);
                            d1.ForPort(port);
                            receiver.SendCommand(d1);
                        }
                        continue;
                    }

                    if (sentence != HemisphereNmeaSentences.Gsv)
                    {
                        // The enum name is upper-cased to form the sentence id, so Rmc becomes
                        // RMC.
                        JascCommand enable = new JascCommand("GN", sentence.ToString().ToUpperInvariant());
                        enable.ForPort(port);
                        receiver.SendCommand(enable);
                    }

                    if (sentence == HemisphereNmeaSentences.Gns)
                        continue;

                    JascCommand disable = new JascCommand("GP" + sentence.ToString().ToUpperInvariant(), ReceiverUpdateRates.Zero);
                    disable.ForPort(port);
                    receiver.SendCommand(disable);
                }
            }

            // Reset SBAS to Auto
            if (receiver.SbasCorrectionMode != SBAS.Auto)
            {
                // Assigned only when different, so an unchanged setting does not trigger the
                // setter again.
                receiver.SbasCorrectionMode = SBAS.Auto;
            }

            // Reset JDIFFX to Auto
            var automaticBaseSourceCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, JDiffXCommand.AutoSources)
            {
                FailSilently = true
            };
            // FailSilently keeps a rejected JDIFFX from being reported as a failure of the whole
            // sequence.
            receiver.SendCommand(automaticBaseSourceCommand);

            SetDefaultJAge(receiver, jshowCommand);

            // Set Default JNMEAPrecison
            SetDefaultJNmeaPrecision(receiver);

            // The SUREFIX fix mode and the Atlas limit check apply only to the DF5r engine. The
            // Atlas check is further limited to GNS3M and GNS3H models, and it is awaited before
            // the sequence continues.
            if (receiver.InfoCommand.GpsEngine == GpsEngine.DF5r)
            {
                // Set to Default JRTKFIXMODE
                SetJphoenix(receiver);

                if (GeodeModelNames.IsGns3M(receiver.GeodeModel) || GeodeModelNames.IsGns3H(receiver.GeodeModel))
                {
                    await receiver.EnsureProperAtlasLimitConfigured(receiver.ActiveSubscription);
                }
            }

            // Save for when power is cycled
            receiver.ExpireActiveConfiguration();
            // The mask is read again after the changes above, and the later mode and mask step
            // gets that fresh snapshot.
            jshowCommand = receiver.GetValidActiveConfiguration(false); // We need this to get a new Mask value

            // Battery Charge should always be sent
            var battRate = new JSI.ConfigCommand("BAT", BatteryReportRate.TenSecond.AsHzString());
            // The battery report is configured at a ten-second rate regardless of subscription or
            // model.
            receiver.SendCommand(battRate);

            // Exclude All Signals first
            receiver.SendCommand(JSignalCommand.WithExclude(new JSignalCommand.JSignals[1]));

            //Include Signals Based on the Subscription
            var signalsForReceiver = JSignalConfigurations.GetCombinedSignalsForReceiver(receiver);
            // Coming after the exclude, this include leaves only the signals the subscription and
            // receiver allow.
            receiver.SendCommand(JSignalCommand.WithInclude(signalsForReceiver));
            receiver.Logger.Info("Saving receiver defaults after reset");
            // Uses the snapshot re-read above, so the mask compared is the one in effect after the
            // earlier changes.
            SetDefaultJModeAndJMask(receiver, jshowCommand);
            receiver.ExpireActiveConfiguration();
            // JSave comes last so every change above, including mode and mask, persists across a
            // power cycle.
            receiver.SendCommand(HemisphereCommands.JSave);
        }

        /// <summary>
        /// Sends JAGE with 2700 unless the snapshot already reports that value. A null age from the
        /// response differs from 2700, so the command is sent.
        /// </summary>
        private static void SetDefaultJAge(HemisphereReceiver receiver, JshowCommand jshowCommand)
        {
            int jAgeDefault = 2700;
            int? currentAge = jshowCommand.Response.GetAge();
            if (currentAge != jAgeDefault)
            {
                receiver.SendCommand(new ReceiverCommand("JAGE", string.Format("$JAGE,{0}\r\n", jAgeDefault), "$>\r\n"));
            }
            else
            {
                receiver.Logger.Debug($"JAGE is already default of {jAgeDefault}");
            }
        }

        /// <summary>
        /// The wanted modes are Mixed and NullNmea, plus L1Only on GNS3S models. These, the current
        /// modes and the current mask go to UpdateEnvironment with a required mask of 5.
        /// </summary>
        private static void SetDefaultJModeAndJMask(HemisphereReceiver receiver, JshowCommand jshowCommand)
        {
            List<JMode> newEnabledModes = new List<JMode>
            {
                JMode.Mixed,
                JMode.NullNmea
            };

            if (GeodeModelNames.IsGns3S(receiver.GeodeModel))
            {
                newEnabledModes.Add(JMode.L1Only);
            }

            IList<JMode> currentModes = jshowCommand.GetEnabledModes(receiver);
            int? mask = jshowCommand.Response.GetMask();
            EnvironmentConfiguration.UpdateEnvironment(currentModes, newEnabledModes, mask, requiredMask: 5, receiver: receiver);
        }

        /// <summary>
        /// Sets NMEA precision to 8 unconditionally, without reading the current value.
        /// </summary>
        private static void SetDefaultJNmeaPrecision(HemisphereReceiver receiver)
        {
            NmeaPrecisionCommand jNmeaPrecisionCommand = new NmeaPrecisionCommand(8);
            receiver.SendCommand(jNmeaPrecisionCommand);
        }

        /// <summary>
        /// Selects the SUREFIX RTK fix mode through JPHOENIX.
        /// </summary>
        private static void SetJphoenix(HemisphereReceiver receiver)
        {
            JPhoenixCommand jPhoenixCommand = new JPhoenixCommand("RTKFIXMODE,SUREFIX");
            receiver.SendCommand(jPhoenixCommand);
        }

        /// <summary>
        /// Sends nothing and raises no event, so choosing cancel leaves the receiver untouched.
        /// </summary>
        private async Task OnCancel(IGnssReceiver receiver)
        {
        }

        /// <summary>
        /// A receiver that is not a HemisphereReceiver is ignored without error.
        /// </summary>
        private async Task OnHardReset(IGnssReceiver receiver)
        {
            if (!(receiver is HemisphereReceiver hemisphere))
            {
                return;
            }

            // stop polling while we do this because the hardware reset stops responding temporarily
            bool previouslyPollingCorrectionSource = hemisphere.PollCorrectionSource;
            // The old polling flag is put back only after ConfigureDefaults finishes, so polling
            // stays off through the reboot and the reconfiguration.
            hemisphere.PollCorrectionSource = false;

            // Reset the receiver
            receiver.SendCommand(HemisphereCommands.JReset.AsHardReset());

            // The fixed 3-second pause comes before connection checks begin, so the checks do not
            // see the receiver as still up from before the reset.
            await Task.Delay(3000);

            //wait for connected and enabled
            await WaitForHemisphereBoot(hemisphere);

            // Flush
            await ConfigureDefaults(hemisphere);
            hemisphere.PollCorrectionSource = previouslyPollingCorrectionSource;

            // Raised after both reset paths, once defaults are saved.
            OnResetCompleted?.Invoke(this, EventArgs.Empty);
        }

        private async Task OnSoftReset(IGnssReceiver receiver)
        {
            // Unlike the factory path, the soft reset does not pause polling or wait for a reboot.
            // The cast below throws InvalidCastException for a non-Hemisphere receiver.
            receiver.SendCommand(HemisphereCommands.JReset);
            await ConfigureDefaults((HemisphereReceiver)receiver);
            OnResetCompleted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler OnResetCompleted;

        /// <summary>
        /// Waits in two phases, each spun with spans of 5 and 1 seconds. First it waits until the
        /// connection and enabled flags are up, then until the receiver answers a JT query.
        /// </summary>
        private async Task WaitForHemisphereBoot(HemisphereReceiver hemisphere)
        {
            //helper method to check if receiver is coming online
            async Task<bool> IsHemisphereOnline()
            {
                try
                {
                    // When either flag is down, the receiver is disabled, given 50 ms, and then
                    // the data provider and receiver are enabled again. This retries the link on
                    // every poll.
                    if (hemisphere.IsConnected == false || hemisphere.IsEnabled == false)
                    {
                        //retry is connection wasn't established
                        hemisphere.Disable();

                        await Task.Delay(50); //allow um to shutdown COM port

                        hemisphere.DataProvider.Enable();
                        hemisphere.Enable();
                    }

                    // Both flags must be true. Any exception while reconnecting counts as not yet
                    // online, so the spin keeps polling.
                    return hemisphere.IsConnected == true && hemisphere.IsEnabled == true;
                }
                catch
                {
                    return false;
                }
            }

            //first wait for connection and enabled properties
            await AsyncSpinWait.SpinUntil(IsHemisphereOnline, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));

            //second wait for it to respond to adminstration commands
            await AsyncSpinWait.SpinUntil(() =>
            {
                try
                {
                    var jtCommand = HemisphereCommands.JtCommand;
                    jtCommand.FailSilently = true;
                    // FailSilently stops a failed query during boot from being reported as an
                    // error. Only a successfully completed reply ends the wait.
                    var results = hemisphere.SendCommand(jtCommand, true);
                    return results.CompletedSuccessfully;
                }
                catch
                {
                    return false;
                }
            }, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Refresh and Save have nothing to load or store, because all the work happens in the
        /// button actions.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
        }

        public override void Save(IGnssReceiver receiver)
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        private static void UpdateBaudRate(IGnssReceiver receiver, JshowCommand config, string portName, string targetPortName, BaudRate targetBaudRate)
        {
            // The port carrying this connection is left alone and only logged.
            if (portName != targetPortName)
            {
                // Check Port A Rate
                List<JshowResponse> baudRates = config.Response[JshowCommand.JshowType.Baud];
                // Takes the first baud entry whose last field is the target port or OTHER, and
                // reads its first field as the rate. With no such entry, the rate is null.
                var currentBaudRate = baudRates
                    .Where(baudConfiguration => baudConfiguration.Data.Last() == targetPortName || baudConfiguration.Data.Last() == "OTHER")
                    .Select(baudConfiguration => baudConfiguration.Data[0]).FirstOrDefault();

                // B115200 becomes 115200 for comparison with the reported text.
                string targetBaudFormatted = targetBaudRate.ToString().Replace("B", string.Empty);
                // Reported text is trimmed before comparing, so " 19200" matches B19200. A null
                // current rate never matches, so JBAUD is sent.
                if (currentBaudRate?.Trim() != targetBaudFormatted)
                {
                    var jBaudCommand = new JBaudCommand();
                    jBaudCommand.AtRate(targetBaudRate).ForPort(targetPortName);
                    receiver.Logger.WarnFormatted("{1} baud rate is set to {0}.  Setting back to default of {2}",currentBaudRate, targetPortName, targetBaudFormatted);
                    receiver.SendCommand(jBaudCommand);
                }
            }
            else
            {
                receiver.Logger.InfoFormatted("Current port {0} cannot change baud rate while it is currently connected", portName);
            }
        }
    }
}

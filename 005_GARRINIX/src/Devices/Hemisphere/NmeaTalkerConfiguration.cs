/*
 * Offers a single choice between the GP and GN talker and maps it to the receiver's JSIGNAL signal
 * list. Save first sends an exclude command, then includes the signal set for the chosen talker
 * and receiver model. Refresh queries the included signals and infers the talker by checking the
 * model's combined set first and its GPS-only set second, so a reply holding both sets reads as
 * GN. IsGpsEnabled and IsMultiGnssEnabled report the current pick-list choice.
 */
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Properties;
using System;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    public class NmeaTalkerConfiguration : ReceiverConfiguration
    {
        public NmeaTalkerConfiguration()
            : base(9)
        {
            DisplayName = Resources.NmeaTalkerId;
            Description = Resources.NmeaTalkerIdDescription + Environment.NewLine + Environment.NewLine +
                          NmeaTalker.Gp.ToFullTalkerName() + @": " + Resources.GPTalkerDescription + Environment.NewLine +
                          Environment.NewLine + NmeaTalker.Gn.ToFullTalkerName() + @": " + Resources.GNTalkerDescription;
            Parameter = new NmeaTalkerParameter(this);
            Parameters.Add(Parameter);
        }


        /// <summary>
        /// Returns false when nothing is selected or the selected item is not an NmeaTalker; the
        /// same holds for IsMultiGnssEnabled.
        /// </summary>
        public bool IsGpsEnabled
        {
            get
            {
                var item = Parameter.SelectedItem;

                if (item?.Item is NmeaTalker)
                {
                    return (NmeaTalker)item.Item == NmeaTalker.Gp;
                }

                return false;
            }
        }
        public bool IsMultiGnssEnabled
        {
            get
            {
                var item = Parameter.SelectedItem;
                if (item?.Item is NmeaTalker)
                {
                    return (NmeaTalker)item.Item == NmeaTalker.Gn;
                }

                return false;
            }
        }

        /// <summary>
        ///     Gets the nmea talker parameter.
        /// </summary>
        /// <value>The nmea talker parameter.</value>
        public NmeaTalkerParameter Parameter { get; }

        /// <summary>
        /// The exclude command carries a one-element array holding the enum's default value. When
        /// neither talker is selected, only that exclude is sent. The two checks cannot both pass,
        /// because the selection holds a single talker.
        /// </summary>
        public void ConfigureJSignal(HemisphereReceiver receiver)
        {
            receiver.SendCommand(JSignalCommand.WithExclude(new JSignalCommand.JSignals[1]), true);

            JSignalCommand.JSignals[] signals = null;

            if (IsGpsEnabled)
            {
                signals = JSignalConfigurations.GetGpsSignalsForReceiver(receiver);
            }

            if (IsMultiGnssEnabled)
            {
                signals = JSignalConfigurations.GetCombinedSignalsForReceiver(receiver);
            }

            if (signals != null)
            {
                receiver.SendCommand(JSignalCommand.WithInclude(signals), true);
            }
        }

        /// <summary>
        /// A failed query returns early and leaves the current selection unchanged.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            var command = JSignalCommand.IncludeQuery();
            // The response is read from the command object itself after SendCommand returns.
            var result = hemisphereReceiver.SendCommand(command, true);

            if (!result.CompletedSuccessfully)
            {
                return;
            }

            NmeaTalker? talker = null;

            // A missing subscription makes the comparison null rather than false. So the GNS-3S
            // path is taken only when a subscription exists and lacks MultiFrequency; otherwise a
            // GNS-3S falls to the model checks below.
            if (GeodeModelNames.IsGns3S(receiver.ReceiverModel) && (hemisphereReceiver.ActiveSubscription?.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiFrequency) == false))
            {
                // Hardcoding the GNS-3S Combined/GPS Signals since the model of the EVK board doesn't distinguish between GPS and GNS
                // But the EVK is actually doing GPS + GLONASS + G2
                // So by default we assume it is Combined but switch to GPS if the GPS only signals match
                if (JSignalConfigurations.Gns3sCombinedSignals.All(signal => command.Response.Contains(signal)))
                {
                    talker = NmeaTalker.Gn;
                }
                else if (JSignalConfigurations.Gns3sGpsSignals.All(signal => command.Response.Contains(signal)))
                {
                    talker = NmeaTalker.Gp;
                }
            }
            else
            {
                if (GeodeModelNames.IsGns3M(receiver.ReceiverModel))
                {
                    if (JSignalConfigurations.Gns3mCombinedSignals.All(signal => command.Response.Contains(signal)))
                    {
                        talker = NmeaTalker.Gn;
                    }
                    else if (JSignalConfigurations.Gns3mGpsSignals.All(signal => command.Response.Contains(signal)))
                    {
                        talker = NmeaTalker.Gp;
                    }
                }
                else if (GeodeModelNames.IsGns3H(receiver.ReceiverModel))
                {
                    if (JSignalConfigurations.Gns3hCombinedSignals.All(signal => command.Response.Contains(signal)))
                    {
                        talker = NmeaTalker.Gn;
                    }
                    else if (JSignalConfigurations.Gns3hGpsSignals.All(signal => command.Response.Contains(signal)))
                    {
                        talker = NmeaTalker.Gp;
                    }
                }
                else
                {
                    // Any model not matched above is compared with the legacy signal sets.
                    if (JSignalConfigurations.GnsLegacyCombinedSignals.All(signal => command.Response.Contains(signal)))
                    {
                        talker = NmeaTalker.Gn;
                    }
                    else if (JSignalConfigurations.GnsLegacyGpsSignals.All(signal => command.Response.Contains(signal)))
                    {
                        talker = NmeaTalker.Gp;
                    }
                }
            }

            // If no set matched, the selection is cleared to null rather than kept.
            Parameter.SelectedItem = talker != null ? Parameter.AvailableItems.FirstOrDefault(i => (NmeaTalker)i.Item == talker.Value) : null;
        }

        /// <summary>
        /// Sends the signal commands every time, without comparing against the receiver's current
        /// signals.
        /// </summary>
        public override void Save(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            ConfigureJSignal(hemisphereReceiver);
        }
    }
}

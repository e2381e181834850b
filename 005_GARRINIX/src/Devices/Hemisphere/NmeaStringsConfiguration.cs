/*
 * Shows one checkbox per Hemisphere NMEA sentence and keeps the checkboxes in step with the
 * receiver. Refresh and Save both read the active JSHOW configuration. From it they keep the ASC
 * entries that have a rate above zero and belong to the port being configured, and map each
 * entry's sentence name back to its checkbox. Refresh ticks exactly those boxes. Save sends JASC
 * commands: each checked sentence is enabled at an allowed rate, and rate zero goes only to
 * unchecked sentences found enabled. Save ends by calling ExpireActiveConfiguration.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    internal class NmeaStringsConfiguration: ReceiverConfiguration
    {
        /// <summary>
        /// Holds every value of the sentence enum, used both to create one parameter each and to
        /// match sentence names in replies.
        /// </summary>
        private readonly IEnumerable<HemisphereNmeaSentences> _values;

        public NmeaStringsConfiguration()
            : base(1)
        {
            DisplayName = Resources.NMEASentences;
            Description = Resources.NMEASentencesDescription;

            _values = Enum.GetValues(typeof(HemisphereNmeaSentences)).Cast<HemisphereNmeaSentences>();

            foreach (var sentence in _values)
            {
                Parameters.Add(new HemisphereNmeaSentenceParameter(this, sentence));
            }
        }

        /// <summary>
        /// If the receiver's target rate is zero, it is set to One on the receiver itself, so later
        /// calls see the change. The rate actually sent is what GetMaxAllowedRate returns for this
        /// command, while the log shows the target rate.
        /// </summary>
        private static void EnableString(HemisphereReceiver hemisphere, JascCommand command, HemisphereNmeaSentenceParameter item)
        {
            if (hemisphere.TargetUpdateRate == 0)
            {
                hemisphere.TargetUpdateRate = ReceiverUpdateRates.One;
            }

            command.AtRate(UpdateRateConfiguration.GetMaxAllowedRate(command.CommandId, hemisphere, hemisphere.TargetUpdateRate));
            hemisphere.Logger.InfoFormatted("Enabling {0} at {1}", item.Message, hemisphere.TargetUpdateRate);
            hemisphere.SendConfigurationCommand(command, true);
        }

        /// <summary>
        /// Each JSHOW ASC entry is read as the sentence name at Data[0], the rate at Data[1] and an
        /// optional port at Data[2]. Entries with fewer than two fields are dropped before the rate
        /// is read. The name is wrapped as "$name," for NmeaString.GetMessage and compared with the
        /// enum names ignoring case. The GP and GN forms of one sentence add the same parameter
        /// twice, which does not change the Contains checks that use this list.
        /// </summary>
        private List<HemisphereNmeaSentenceParameter> GetEnabledSentences(HemisphereReceiver hemisphere)
        {
            var response = hemisphere.GetValidActiveConfiguration(false).Response;
            var enabled = new List<HemisphereNmeaSentenceParameter>();
            // Gives "OTHER" when configuring a port other than the connected one, with neither
            // being PORTU; otherwise it gives the port's own name.
            var selectedPort = hemisphere.PortToConfigure.GetOtherPortString(hemisphere.ConnectedPort);

            foreach (var pair in response)
            {
                var type = pair.Key;

                if (type == JshowCommand.JshowType.Asc)
                {
                    enabled.AddRange(pair.Value.Where(reply => reply.Data.Count >= 2).Select(reply => new { reply, updateRate = reply.GetDouble(1) })
                        .Select(a => new { a.reply, a.updateRate, isSelectedPort = PortEnumExtensions.IsJshowDataFromSelectedPort(hemisphere, a.reply, selectedPort) }).Where(a => a.updateRate > 0 && a.isSelectedPort)
                        .Select(a => a.reply.Data[0]).Select(activeString => NmeaString.GetMessage(@"$" + activeString + ","))
                        .SelectMany(message => _values, (message, sentence) => new { message, sentence }).Where(a => a.message.ToUpperInvariant() == a.sentence.ToString().ToUpperInvariant())
                        .Select(a => Parameters.OfType<HemisphereNmeaSentenceParameter>().FirstOrDefault(p => p.Message == a.sentence)));
                }
            }

            return enabled;
        }

        /// <summary>
        /// A checked sentence is always sent at a rate, even if it is already on. An unchecked one
        /// gets a rate-zero command only when the pre-save list shows it enabled, so sentences
        /// already off send nothing.
        /// </summary>
        private void InvalidateString(JascCommand command, HemisphereReceiver hemisphere, HemisphereNmeaSentenceParameter item,
            ICollection<HemisphereNmeaSentenceParameter> enabled)
        {
            if (item.IsChecked)
            {
                EnableString(hemisphere, command, item);
            }
            else
            {
                if (item.IsChecked == false && enabled.Contains(item))
                {
                    hemisphere.Logger.InfoFormatted("Disabling {0}", command.AsciiCommand.Trim());
                    command.AtRate(ReceiverUpdateRates.Zero);
                    hemisphere.SendConfigurationCommand(command, true);
                }
                else
                {
                    hemisphere.Logger.Debug(command.AsciiCommand.Trim() + " is already disabled");
                }
            }
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;

            // With no valid configuration, the parameters are disabled and their check states are
            // left as they were.
            if (hemisphere.GetValidActiveConfiguration(true) == null)
            {
                IsEnabled = false;

                return;
            }

            IsEnabled = true;
            var enabled = GetEnabledSentences(hemisphere);

            foreach (var item in Parameters.OfType<HemisphereNmeaSentenceParameter>())
            {
                item.IsChecked = enabled.Contains(item);
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;

            // Read once before any command is sent, so every decision below is based on the
            // receiver's state before this save.
            var enabled = GetEnabledSentences(hemisphere);

            foreach (var item in Parameters.OfType<HemisphereNmeaSentenceParameter>())
            {
                JascCommand command;

                switch (item.Message)
                {
                    case HemisphereNmeaSentences.D1:
                        // D1 carries no talker prefix and uses its own command, so it skips the
                        // GP command at the end of the loop.
                        var d1Command = new JascD1Command(ReceiverUpdateRates.One);

                        InvalidateString(d1Command, hemisphere, item, enabled);

                        continue;
                    // GSV is sent under these four talker prefixes and then under GP below; it
                    // gets no GN command.
                    case HemisphereNmeaSentences.Gsv:
                        string[] systems = { "GL", "GA", "GB", "GQ" };
                        foreach (string s in systems)
                        {
                            JascCommand jascCommand = new JascCommand(s, item.Message.ToString().ToUpperInvariant());
                            InvalidateString(jascCommand, hemisphere, item, enabled);
                        }
                        break;
                    default:
                        var otherCommand = new JascCommand("GN", item.Message.ToString().ToUpperInvariant());

                        InvalidateString(otherCommand, hemisphere, item, enabled);

                        break;
                }

                // Every sentence except D1 also gets a GP command, so both the GP and GN forms
                // are set to match the checkbox.
                command = new JascCommand("GP", item.Message.ToString().ToUpperInvariant());
                InvalidateString(command, hemisphere, item, enabled);
            }


            hemisphere.ExpireActiveConfiguration();
        }
    }
}

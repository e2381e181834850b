/*
 * Presents the receiver's output rate as a pick-list setting and applies it through the receiver's
 * JSHOW configuration. Refresh reads the active configuration, takes the highest rate among ASCII
 * and binary messages on the port being configured, records the subscription's maximum when there
 * is a subscription, and selects the matching rate. Save sends a JASC or JBIN command for each
 * such message whose rate differs, capping the rate by message type and by subscription, and then
 * expires the cached configuration. The nested parameter limits the choices to the listed rates up
 * to MaximumRate and warns when 10 or 20 Hz is chosen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using LorroMex.Logging;
using GARRINIX.Properties;
using static GARRINIX.Devices.Hemisphere.JshowCommand;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Configuration pertaining to the Receiver's Update Rate
    /// </summary>
    internal class UpdateRateConfiguration : ReceiverConfiguration
    {
        public UpdateRateConfiguration() : base(2)
        {
            DisplayName = Resources.UpdateRate;
            Description = Resources.UpdateRateDescription;
            // Refresh and Save both cast Parameters.First() to this type, so it must stay the
            // first parameter.
            Parameters.Add(new ReceiverUpdateRateParameter(this));
        }

        /// <summary>
        /// Null until Refresh sees an active subscription; while it is null, IsEligible applies no
        /// upper cap.
        /// </summary>
        public ReceiverUpdateRates? MaximumRate { get; set; }
        
        /// <summary>
        /// Only ASCII and binary JSHOW entries for the port being configured are changed; any other
        /// entry leaves isSelectedPort false and returns early.
        /// </summary>
        private static void ChangeConfigurationUpdateRate(
            HemisphereReceiver hemisphere, JshowCommand.JshowType type, JshowResponse response, string selectedPort, ReceiverUpdateRates updateRate)
        {
            try
            {
                var commandId = string.Empty;
                var isSelectedPort = false;
                
                if (type == JshowType.Asc || type == JshowType.Bin)
                {
                    // Field 0 is the message id, used for the per-message cap and for the outgoing
                    // command; field 1 holds its current rate.
                    commandId = response.Data[0];
                    isSelectedPort = PortEnumExtensions.IsJshowDataFromSelectedPort(hemisphere, response, selectedPort);
                }

                // skip commands on foreign ports
                if (!isSelectedPort)
                {
                    return;
                }

                var existingUpdateRate = response.GetDouble(1);

                SendCommand(commandId, hemisphere, updateRate, existingUpdateRate, type);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so one bad entry doesn't stop Save from
                // updating the rest.
                hemisphere.Logger.ErrorFormatted("Failed to change update rate for {0}", response);
                hemisphere.Logger.Error(e.Message, e);
            }
        }

        protected internal static ReceiverUpdateRates GetMaxAllowedRate(
            string commandId, IGnssReceiver receiver, ReceiverUpdateRates updateRate)
        {
            var maxAllowedRate = GetMaximumAllowedMessageRate(commandId, updateRate);
            // Rates at or below One in enum order return without consulting the subscription, so
            // messages capped at 1 Hz never reach the receiver cast.
            if (maxAllowedRate <= ReceiverUpdateRates.One)
            {
                return maxAllowedRate;
            }

            // The cast throws for a receiver that isn't a HemisphereReceiver.
            var hemisphere = (HemisphereReceiver)receiver;
            // The requested rate, already capped by message type, is capped again by the
            // subscription maximum. A request of Five on an unrestricted message with a
            // subscription cap of Ten therefore yields Five.
            updateRate = hemisphere.ActiveSubscription.GetMaxUpdateRate(hemisphere);
            return updateRate < maxAllowedRate ? updateRate : maxAllowedRate;
        }
        
        /// <summary>
        /// Caps are found by substring tests on the id, and the 1 Hz list is checked before RMC.
        /// For a request of Twenty, an id containing GSV yields One, one containing RMC yields Ten,
        /// and GPGGA passes Twenty through unchanged.
        /// </summary>
        private static ReceiverUpdateRates GetMaximumAllowedMessageRate(string commandId, ReceiverUpdateRates updateRate)
        {
            if (commandId.Contains("ALM") ||
                commandId.Contains("DTM") ||
                commandId.Contains("GBS") ||
                commandId.Contains("GSA") ||
                commandId.Contains("GST") ||
                commandId.Contains("GSV") ||
                commandId.Contains("RRE") ||
                commandId.Contains("INTLT") ||
                commandId.Contains("GRS") ||
                commandId.Contains("D1") ||
                (commandId.Contains("BIN") && commandId.Contains("2")) ||
                (commandId.Contains("BIN") && commandId.Contains("35")) ||
                (commandId.Contains("BIN") && commandId.Contains("36")) ||
                (commandId.Contains("BIN") && commandId.Contains("62")) ||
                (commandId.Contains("BIN") && commandId.Contains("65")) ||
                (commandId.Contains("BIN") && commandId.Contains("69")) ||
                (commandId.Contains("BIN") && commandId.Contains("80")) ||
                (commandId.Contains("BIN") && commandId.Contains("89")) ||
                (commandId.Contains("BIN") && commandId.Contains("92")) ||
                (commandId.Contains("BIN") && commandId.Contains("94")) ||
                (commandId.Contains("BIN") && commandId.Contains("95")) ||
                (commandId.Contains("BIN") && commandId.Contains("98")) ||
                (commandId.Contains("BIN") && commandId.Contains("99")) ||
                (commandId.Contains("BIN") && commandId.Contains("100")))
            {
                // Limit to 1Hz
                if (updateRate > ReceiverUpdateRates.One)
                {
                    return ReceiverUpdateRates.One;
                }

                return updateRate;
            }

            if (commandId.Contains("RMC"))
            {
                // RMC is limited to a maximum rate of 10hz
                if (updateRate > ReceiverUpdateRates.Ten)
                {
                    updateRate = ReceiverUpdateRates.Ten;
                }
                return updateRate;
            }

            return updateRate;
        }

        private static double GetUpdateRateFromConfiguration(JshowCommand configuration, HemisphereReceiver hemisphere)
        {
            // The port string comes from PortToConfigure and ConnectedPort and is the same one
            // Save uses to filter entries.
            var selectedPort = PortEnumExtensions.GetOtherPortString(hemisphere.PortToConfigure, hemisphere.ConnectedPort);
            
            double existingUpdateRate = 0;
            // ASCII entries count only when their message name starts with G in any case, while
            // binary entries always count. The extra 0 keeps Max from throwing on an empty
            // sequence, so the result is 0 when nothing matches; entries at 10 and 1 give 10.
            existingUpdateRate =
                (from item in configuration.Response
                    where item.Key == JshowType.Asc || item.Key == JshowType.Bin
                    from response in item.Value
                    where PortEnumExtensions.IsJshowDataFromSelectedPort(hemisphere, response, selectedPort)
                    let message = response.Data[0]
                    where !string.IsNullOrEmpty(message) && (message.ToUpperInvariant().StartsWith("G") || item.Key == JshowType.Bin)
                    select response.GetDouble(1))
                .Concat(new[] {existingUpdateRate}).Max();
            
            return existingUpdateRate;
        }
        
        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver) receiver;

            double existingUpdateRate;
            var config = hemisphere.GetValidActiveConfiguration();

            // Without a usable configuration, the current selection is left untouched.
            if (config != null)
            {
                existingUpdateRate = GetUpdateRateFromConfiguration(config, hemisphere);
            }
            else
            {
                receiver.Logger.Error("Failed to refresh update rate");
                return;
            }

            var updateRateParameter = (ReceiverUpdateRateParameter)Parameters.First();

            if (hemisphere.ActiveSubscription != null)
            {
                var maxUpdateRate = hemisphere.ActiveSubscription.GetMaxUpdateRate(hemisphere);
                MaximumRate = maxUpdateRate;
                // Raising the change lets IsEligible filter the choices again against the new
                // MaximumRate.
                updateRateParameter.RaiseAvailableItemsChanged();
            }

            // Rates outside (0, 20] clear the selection instead of picking a bucket.
            if (existingUpdateRate <= 0 || existingUpdateRate > 20)
            {
                updateRateParameter.SelectedItem = null;
            }
            else
            {
                // Items are tried in AvailableItems order, and TargetUpdateRate is set for each
                // one visited, so it ends as the matched rate or, when nothing matches, as the
                // last item tried.
                foreach (var item in updateRateParameter.AvailableItems)
                {
                    var updateRate = (ReceiverUpdateRates) item.Item;

                    hemisphere.TargetUpdateRate = updateRate;

                    switch (updateRate)
                    {
                        case ReceiverUpdateRates.Zero:
                            if (existingUpdateRate > 0) break;
                            updateRateParameter.SelectedItem = item;
                            return;
                        // Each case selects its item when the existing rate falls in its range:
                        // One covers (0, 1], Two (1, 2] and Five (2, 5], so an existing 4 selects
                        // Five.
                        case ReceiverUpdateRates.One:
                            if (existingUpdateRate > 1 || existingUpdateRate <= 0) break;
                            updateRateParameter.SelectedItem = item;
                            return;
                        case ReceiverUpdateRates.Two:
                            if (existingUpdateRate > 2 || existingUpdateRate <= 1) break;
                            updateRateParameter.SelectedItem = item;
                            return;
                        case ReceiverUpdateRates.Five:
                            if (existingUpdateRate > 5 || existingUpdateRate <= 2) break;
                            updateRateParameter.SelectedItem = item;
                            return;
                        // Ten has no lower bound, so it covers (5, 10] only when it is visited
                        // after Five.
                        case ReceiverUpdateRates.Ten:
                            if (existingUpdateRate > 10) break;
                            updateRateParameter.SelectedItem = item;
                            return;
                        // Rates above 20 were already cleared, so Twenty matches only exactly 20,
                        // and an existing 15 matches no case.
                        case ReceiverUpdateRates.Twenty:
                            if (existingUpdateRate < 20) break;
                            updateRateParameter.SelectedItem = item;
                            return;
                    }
                }
            }
            
            hemisphere.GetValidActiveConfiguration();
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;
            var updateRateParameter = (ReceiverUpdateRateParameter)Parameters.First();

            if (updateRateParameter.SelectedItem == null)
            {
                receiver.Logger.Warn("No update rate selected to save");
                return;
            }

            double existingUpdateRate = 0;

            var config = hemisphere.GetValidActiveConfiguration();
            if (config != null && config.Response != null)
            {
                existingUpdateRate = GetUpdateRateFromConfiguration(config, hemisphere);
            }

            // A rate of 0, from a missing configuration or from no matching messages on the port,
            // is reported as a configuration warning instead of being saved.
            if (existingUpdateRate <= 0)
            {
                throw new ConfigurationWarningException(Resources.UpdateConfigurationWarning, Resources.NoLoggingEnabled);
            }
            
            var updateRate = (ReceiverUpdateRates)updateRateParameter.SelectedItem.Item;
            hemisphere.TargetUpdateRate = updateRate;

            // TargetUpdateRate is already set, so an expired configuration still records the
            // choice but sends no commands.
            if (config == null || config.Expired)
            {
                return;
            }

            var responses = config.Response ?? new ConcurrentDictionary<JshowType, List<JshowResponse>>();

            var selectedPort = PortEnumExtensions.GetOtherPortString(hemisphere.PortToConfigure, hemisphere.ConnectedPort);

            foreach (var item in responses)
            {
                if (item.Key != JshowType.Asc && item.Key != JshowType.Bin)
                {
                    continue;
                }

                foreach (var response in item.Value)
                {
                    ChangeConfigurationUpdateRate(hemisphere, item.Key, response, selectedPort, updateRate);
                }
            }
            
            // Expires the cached configuration, which no longer reflects the rates just sent.
            hemisphere.ExpireActiveConfiguration();
        }

        private static void SendCommand(
            string commandId, HemisphereReceiver hemisphere, ReceiverUpdateRates updateRate, double existingUpdateRate, JshowType type)
        {
            // The uncapped request is compared with the existing rate, and no command is sent when
            // they already match; an existing 20 with a request of Twenty sends nothing.
            if (updateRate != existingUpdateRate.ToUpdateRate())
            {
                updateRate = GetMaxAllowedRate(commandId, hemisphere, updateRate);

                ReceiverCommand command;
                if (type == JshowType.Bin)
                {
                    // For binary entries the id is the message number; a non-numeric id throws
                    // here and is logged by ChangeConfigurationUpdateRate.
                    var binMessageType = (HemisphereBinaryMessages) Convert.ToInt32(commandId);
                    command = new JBinCommand(binMessageType, updateRate);
                }
                else
                {
                    command = new JascCommand(commandId, updateRate);  
                }

				hemisphere.Logger.Debug("Changing update rate");
				hemisphere.SendConfigurationCommand(command, true);
			}
        }

        internal class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
        {
            private readonly UpdateRateConfiguration _updateRateConfig;

            /// <summary>
            /// Hooks the pre-commit event so that a choice of 10 or 20 Hz can carry a warning
            /// before it is applied.
            /// </summary>
            public ReceiverUpdateRateParameter(UpdateRateConfiguration parent) : base(parent)
            {
                _updateRateConfig = parent;
                PreCommitSelectionChanged += HandlePreCommitSelectionChanged;
            }

            /// <summary>
            /// Unspecified shows its enum name, and any value not listed throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            protected override string GetDisplayValue(ReceiverUpdateRates type)
            {
                switch (type)
                {
                    case ReceiverUpdateRates.Zero:
                        return Resources.Off;
                    case ReceiverUpdateRates.FiveSeconds:
                        return Resources.Rate5Sec;
                    case ReceiverUpdateRates.One:
                        return Resources.Rate1Hz;
                    case ReceiverUpdateRates.Two:
                        return Resources.Rate2Hz;
                    case ReceiverUpdateRates.Four:
                        return Resources.Rate4Hz;
                    case ReceiverUpdateRates.Five:
                        return Resources.Rate5Hz;
                    case ReceiverUpdateRates.Ten:
                        return Resources.Rate10Hz;
                    case ReceiverUpdateRates.Twenty:
                        return Resources.Rate20Hz;
                    case ReceiverUpdateRates.Unspecified:
                        return type.ToString();
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }

            private void HandlePreCommitSelectionChanged(object sender, PreviewSelectionArgs e)
            {
                // Only a real user change triggers the warning: the selection must differ from the
                // original and must not come from an undo.
                var isUserChange = e.Selection != e.Original && !e.IsUndo;

                if (isUserChange && e.Selection is ReceiverUpdateRates &&
                    ((ReceiverUpdateRates) e.Selection == ReceiverUpdateRates.Ten ||
                     (ReceiverUpdateRates) e.Selection == ReceiverUpdateRates.Twenty))
                {
                    e.AddUserWarningContents(Resources.ReduceNmeaWarningMessage, Resources.ReduceNmeaWarningCaption);
                }
            }

            /// <summary>
            /// A rate above MaximumRate in enum order is hidden first; otherwise only One, Two,
            /// Five, Ten and Twenty are offered, so Zero, Four, FiveSeconds and Unspecified never
            /// appear.
            /// </summary>
            protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
            {
                if (_updateRateConfig.MaximumRate.HasValue)
                {
                    if (enumValue > _updateRateConfig.MaximumRate.Value)
                    {
                        return false;
                    }
                }
                
                switch (enumValue)
                {
                    case ReceiverUpdateRates.One:
                    case ReceiverUpdateRates.Two:
                    case ReceiverUpdateRates.Five:
                    case ReceiverUpdateRates.Ten:
                    case ReceiverUpdateRates.Twenty:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}

/*
 * Reads and writes which correction sources a Hemisphere receiver uses, shown to the user as one
 * CorrectionsParameter pick list. Refresh queries the included differential sources with a JDIFFX
 * INCLUDE command, maps the list to a CorrectionOption and selects the matching item. Save turns
 * the selected option into a JDIFF mode command, an EXCLUDE for every source outside the option's
 * set and an INCLUDE for the set. It then switches ATLAS diagnostic output on or off and expires
 * the receiver's active configuration. CurrentCorrectionOption holds the option last read or
 * saved.
 */
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;

using System;
using System.Linq;
using System.Collections.Generic;

using ConfigurationParameter = GARRINIX.Devices.Configurations.ConfigurationParameter;

namespace GARRINIX.Devices.Hemisphere
{
    internal class CorrectionConfiguration : ReceiverConfiguration
    {
        public readonly HemisphereReceiver HemisphereReceiver;

        public CorrectionConfiguration(HemisphereReceiver hemisphere)
            : base(ReceiverCommandPriority.Lower)
        {
            HemisphereReceiver = hemisphere;
            DisplayName = "Correction Source";
            Description = "Sets the correction sources to use. Auto will allow less precise corrections as fallback options.";
            Parameters.Add(new CorrectionsParameter(this, HemisphereReceiver));
        }

        public CorrectionOption? CurrentCorrectionOption { get; set; }

        /// <summary>
        /// Diagnostics go on for an explicit ATLAS choice, or for Auto when an ATLAS subscription
        /// is active or the model passes IsGns3H; every other case turns them off.
        /// </summary>
        private void ApplyExtraConfigurations(HemisphereReceiver receiver, CorrectionOption selectedCorrectionOption)
        {
            var enableAtlasDiagCommands = selectedCorrectionOption == CorrectionOption.ATLAS || (selectedCorrectionOption == CorrectionOption.Auto && (receiver.ActiveSubscription.IsAtlasSubscriptionActive || GeodeModelNames.IsGns3H(receiver.ReceiverModel)));

            if (enableAtlasDiagCommands)
            {
                receiver.SendAutoJFreqCommand(true);

                receiver.SendEnableAtlasDiagnosticOutput();
            }
            else
            {
                receiver.SendDisableAtlasDiagnosticOutput();
            }

            if (selectedCorrectionOption == CorrectionOption.NTRIP)
            {
                // Choosing NTRIP only sets the sources, so the user is pointed to the NTRIP
                // configuration as a separate step.
                NotificationHelper.SendUser(this, new NotificationArgs("NTRIP must also be configured and activated before it will be applied.", "Configure NTRIP", Severity.Normal, UserNotificationActionGroup.NtripConfiguration));
            }
        }




        /// <summary>
        /// Auto needs only every AutoSources entry to be present, so extra sources still read as
        /// Auto. ATLAS, NTRIP and SBAS need an exact set match in any order; for example, exactly
        /// the SBAS sources in any order yields SBAS. An empty list reaches None only after failing
        /// every earlier check, and anything else is Unknown.
        /// </summary>
        private static CorrectionOption DetermineCurrentCorrectionOption(List<CorrectionSourceType> includeDifferentialTypes)
        {
            var allAutoSourcesAreIncluded = JDiffXCommand.AutoSources.All(includeDifferentialTypes.Contains);
            if (allAutoSourcesAreIncluded)
            {
                return CorrectionOption.Auto;
            }

            // OrderBy is deferred, so the sort is re-run for each SequenceEqual below.
            var orderedCorrectionSourceTypes = includeDifferentialTypes.OrderBy(x => x);
            if (orderedCorrectionSourceTypes.SequenceEqual(JDiffXCommand.AtlasSources.OrderBy(y => y)))
            {
                return CorrectionOption.ATLAS;
            }

            if (orderedCorrectionSourceTypes.SequenceEqual(JDiffXCommand.NtripSources.OrderBy(y => y)))
            {
                return CorrectionOption.NTRIP;
            }

            if (orderedCorrectionSourceTypes.SequenceEqual(JDiffXCommand.SbasSources.OrderBy(y => y)))
            {
                return CorrectionOption.SBAS;
            }

            if (!orderedCorrectionSourceTypes.Any())
            {
                return CorrectionOption.None;
            }

            return CorrectionOption.Unknown;
        }

        /// <summary>
        /// Maps the chosen option to the sources to include. On models passing IsGns3H, Auto uses
        /// GalHasSourcesWithAuto instead of AutoSources. GALHAS, Unknown and any other value throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static List<CorrectionSourceType> GetCorrectionSourceTypesForSaving(CorrectionOption selectedCorrectionOption, HemisphereReceiver hemisphereReceiver)
        {
            switch (selectedCorrectionOption)
            {
                case CorrectionOption.Auto:
                    return GeodeModelNames.IsGns3H(hemisphereReceiver.ReceiverModel) ? JDiffXCommand.GalHasSourcesWithAuto : JDiffXCommand.AutoSources;

                case CorrectionOption.ATLAS:
                    return JDiffXCommand.AtlasSources;

                case CorrectionOption.SBAS:
                    return JDiffXCommand.SbasSources;

                case CorrectionOption.NTRIP:
                    return JDiffXCommand.NtripSources;

                case CorrectionOption.None:
                    return new List<CorrectionSourceType>();

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var signalIncludeCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE)
            {
                FailSilently = true
            };

            // The first try fails silently; an unanswered query is sent once more as the explicit
            // "JDIFFX,INCLUDE" text, and only that try reports its failure.
            var deviceCommandResult = receiver.SendCommand(signalIncludeCommand, true);

            if (!deviceCommandResult.CompletedSuccessfully)
            {
                signalIncludeCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, "JDIFFX,INCLUDE");
                deviceCommandResult = receiver.SendCommand(signalIncludeCommand, true);
            }

            // On failure CurrentCorrectionOption keeps its earlier value, and the loop below
            // reselects that value.
            if (deviceCommandResult.CompletedSuccessfully)
            {
                CurrentCorrectionOption = DetermineCurrentCorrectionOption(signalIncludeCommand.IncludeDifferentialTypes);
            }

            // Relies on the corrections pick list being the first parameter, as added in the
            // constructor.
            var correctionsParameter = (CorrectionsParameter)Parameters.First();

            // If no available item matches, for example Unknown or null before any successful
            // read, the selection is left as it was.
            foreach (var item in correctionsParameter.AvailableItems)
            {
                if ((CorrectionOption)item.Item == CurrentCorrectionOption)
                {
                    correctionsParameter.SelectedItem = item;
                    return;
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var correctionsParameter = (CorrectionsParameter)Parameters.First();
            var selectedCorrectionOption = (CorrectionOption)correctionsParameter.SelectedItem.Item;
            HemisphereReceiver hemisphere = receiver as HemisphereReceiver;

            // ATLAS without an active subscription stops the save before any command is sent.
            if (selectedCorrectionOption == CorrectionOption.ATLAS && !hemisphere.ActiveSubscription.IsAtlasSubscriptionActive)
            {
                throw new ConfigurationWarningException("An ATLAS subscription is required to use this feature.", "ATLAS subscription not found");
            }

            // Order is mode, then sources, then diagnostics; ExpireActiveConfiguration is called
            // only after all commands have been sent.
            SetDifferentialMode(hemisphere, selectedCorrectionOption);
            SetDifferentialSources(hemisphere, selectedCorrectionOption);
            ApplyExtraConfigurations(hemisphere, selectedCorrectionOption);
            hemisphere.ExpireActiveConfiguration();
        }

        /// <summary>
        /// Auto picks LBAND with an ATLAS subscription and WAAS without it; NTRIP and None both
        /// send NONE. GALHAS and any unlisted option send nothing. The text is built as
        /// ",&lt;mode&gt;,SAVE", for example ",LBAND,SAVE".
        /// </summary>
        private void SetDifferentialMode(HemisphereReceiver receiver, CorrectionOption selectedCorrectionOption)
        {
            string differentialMode;

            switch (selectedCorrectionOption)
            {
                case CorrectionOption.GALHAS:
                    return;

                case CorrectionOption.Auto:
                    differentialMode = receiver.ActiveSubscription.IsAtlasSubscriptionActive ? "LBAND" : "WAAS";
                    break;

                case CorrectionOption.ATLAS:
                    differentialMode = "LBAND";
                    break;

                case CorrectionOption.SBAS:
                    differentialMode = "WAAS";
                    break;

                case CorrectionOption.NTRIP:
                case CorrectionOption.None:
                    differentialMode = "NONE";
                    break;

                default:
                    return;
            }

            var differentialModeCommand = new JDiffCommand("," + differentialMode + ",SAVE");

            receiver.SendCommand(differentialModeCommand, true);
        }

        /// <summary>
        /// Every AllSources entry outside the option's set is excluded first. For None the set is
        /// empty, so everything is excluded and no INCLUDE follows.
        /// </summary>
        private void SetDifferentialSources(HemisphereReceiver receiver, CorrectionOption selectedCorrectionOption)
        {
            var correctionsToEnable = GetCorrectionSourceTypesForSaving(selectedCorrectionOption, receiver);
            var correctionsToDisable = JDiffXCommand.AllSources.Where(x => !correctionsToEnable.Contains(x)).ToList();

            var excludeCommand = new JDiffXCommand(JDiffXCommandTypes.EXCLUDE, correctionsToDisable);
            receiver.SendCommand(excludeCommand, true);

            if (selectedCorrectionOption != CorrectionOption.None)
            {
                var includeCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, correctionsToEnable);
                receiver.SendCommand(includeCommand, true);
            }

            // The earlier correction match time does not apply to the new source set, so it is
            // cleared.
            receiver.LastCorrectionMatchTimeStamp = null;
            this.CurrentCorrectionOption = selectedCorrectionOption;
        }
    }
}

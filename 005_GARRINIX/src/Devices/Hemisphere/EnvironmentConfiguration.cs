/*
 * Maps a receiver's mask angle and enabled JMode set to one of four named environments, and back.
 * Refresh reads the active configuration and compares its mask and modes against the mode lists
 * from ReceiverModes. It then selects the matching entry in the single pick list, falling back to
 * Custom. Save passes the selected entry to ConfigureEnvironment, which reads the current modes
 * and mask and hands them, with the target values, to UpdateEnvironment. UpdateEnvironment sends
 * only the commands needed to close the difference. The pick list must stay the first parameter,
 * because Refresh and Save both fetch it by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Pick list over ReceiverEnvironment whose two overrides turn each of the four enum values
    /// into a localized label and description; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public class EnvironmentPickList : EnumPickListConfigurationParameter<ReceiverEnvironment>
    {
        public EnvironmentPickList(ReceiverConfiguration parent)
            : base(parent)
        {
        }

        protected override string GetDescription(ReceiverEnvironment value)
        {
            switch (value)
            {
                case ReceiverEnvironment.OpenSky:
                    return Resources.OpenSkyDescription;
                case ReceiverEnvironment.Forest:
                    return Resources.ForestEnvironmentDescription;
                case ReceiverEnvironment.Fast:
                    return Resources.FastDescription;
                case ReceiverEnvironment.Custom:
                    return Resources.CustomEnvironmentDescription;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        protected override string GetDisplayValue(ReceiverEnvironment type)
        {
            switch (type)
            {
                case ReceiverEnvironment.OpenSky:
                    return Resources.OpenSky;
                case ReceiverEnvironment.Forest:
                    return Resources.Forest;
                case ReceiverEnvironment.Fast:
                    return Resources.Fast;
                case ReceiverEnvironment.Custom:
                    return Resources.Custom;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }

    public class EnvironmentConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Fast has its own mask angle, while open sky and forest share one, so Refresh can only
        /// tell those two apart by their mode lists.
        /// </summary>
        public const int FastMaskAngle = 5;
        public const int ForestMaskAngle = 10;

        public const int OpenSkyMaskAngle = 10;
        /// <summary>
        /// Fast and forest hold identical mode lists and differ only in mask angle; open sky swaps
        /// SbasR for SureTrack. ReceiverModes returns these shared collections as they are for most
        /// models, so callers must not change them.
        /// </summary>
        protected static readonly ICollection<JMode> FastModes = new List<JMode> { JMode.GloFix, JMode.Mixed, JMode.SbasR, JMode.NullNmea };

        protected static readonly ICollection<JMode> ForestModes = new List<JMode> { JMode.GloFix, JMode.Mixed, JMode.SbasR, JMode.NullNmea };

        protected static readonly ICollection<JMode> OpenSkyModes = new List<JMode> { JMode.GloFix, JMode.Mixed, JMode.SureTrack, JMode.NullNmea };

        public EnvironmentConfiguration()
            : base((int)ConfigurationCategory.Basic)
        {
            DisplayName = Resources.Environment;
            Description = Resources.EnvironmentDescription;
            Parameters.Add(new EnvironmentPickList(this));
        }

        /// <summary>
        /// The current modes and mask come from a fresh active-configuration read, and the switch
        /// picks the target mode list and mask angle before UpdateEnvironment sends the commands.
        /// Custom has no case, so choosing it sends nothing. If the read fails or has no response,
        /// a warning is logged and nothing is sent.
        /// </summary>
        public static void ConfigureEnvironment(HemisphereReceiver receiver, ReceiverEnvironment environment)
        {
            var jshow = receiver.GetValidActiveConfiguration();
            if (jshow == null || jshow.Response == null)
            {
                receiver.Logger.Warn("Failed to save environment setting because JSHOW did not respond");
                return;
            }
            var existingModes = jshow.Response.GetEnabledModes();
            var existingMask = jshow.Response.GetMask();

            receiver.Logger.DebugFormatted("Configuring receiver for {0} environment", environment);
            switch (environment)
            {
                case ReceiverEnvironment.OpenSky:
                    var requiredModesOpenSky = ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky);
                    const int requiredMaskOpenSky = OpenSkyMaskAngle;
                    receiver.Logger.Info("Updating receiver environment to open sky");
                    UpdateEnvironment(existingModes, requiredModesOpenSky, existingMask, requiredMaskOpenSky, receiver);
                    break;

                case ReceiverEnvironment.Forest:
                    var requiredModesForest = ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest);
                    const int requiredMaskForest = ForestMaskAngle;
                    receiver.Logger.Info("Updating receiver environment to forest");
                    UpdateEnvironment(existingModes, requiredModesForest, existingMask, requiredMaskForest, receiver);
                    break;

                case ReceiverEnvironment.Fast:
                    var requiredModesFast = ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast);
                    const int requiredMaskFast = FastMaskAngle;
                    receiver.Logger.Info("Updating receiver environment to fast");
                    UpdateEnvironment(existingModes, requiredModesFast, existingMask, requiredMaskFast, receiver);
                    break;
            }

            // Reads the active configuration again once the commands have been sent; the returned
            // value is not kept here.
            receiver.GetValidActiveConfiguration();
        }

        /// <summary>
        /// Returns the mode list for an environment, or an empty list for Custom and any other
        /// value. When IsGns3 is true for the model, GloFix is filtered out into a new list, so a
        /// Fast request yields Mixed, SbasR and NullNmea. For other models the shared static
        /// collection itself is returned.
        /// </summary>
        public static ICollection<JMode> ReceiverModes(string receiverModel, ReceiverEnvironment environment)
        {
            ICollection<JMode> environmentModes;
            switch (environment)
            {
                case ReceiverEnvironment.OpenSky:
                    environmentModes = OpenSkyModes;
                    break;

                case ReceiverEnvironment.Forest:
                    environmentModes = ForestModes;
                    break;

                case ReceiverEnvironment.Fast:
                    environmentModes = FastModes;
                    break;

                default:
                    environmentModes = new List<JMode>();
                    break;
            }

            if (!GeodeModelNames.IsGns3(receiverModel))
            {
                return environmentModes;
            }

            return environmentModes.Where(x => x != JMode.GloFix).ToList();
        }

        /// <summary>
        /// The configuration is disabled while the active configuration is read and the environment
        /// is matched. If the response holds no data, the selection is left as it was and only a
        /// warning is logged.
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            IsEnabled = false;
            var hemReceiver = (HemisphereReceiver)receiver;
            var jshow = hemReceiver.GetValidActiveConfiguration();
            if (jshow.Response != null)
            {
                var response = jshow.Response;
                Refresh(response, receiver);
            }
            else
            {
                receiver.Logger.Warn("Could not determine active environment because JSHOW did not respond with data");
            }

            IsEnabled = true;
        }

        /// <summary>
        /// Selects the environment whose mask angle matches and whose mode list equals the enabled
        /// modes; anything else is Custom. Equality is tested as every enabled mode being in the
        /// list plus equal counts, which works as set equality while neither side repeats a mode.
        /// For example, a mask of 10 with GloFix, Mixed, SbasR and NullNmea fails the open sky test
        /// and selects Forest. The same modes with a mask of 5 select Fast.
        /// </summary>
        private void Refresh(IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response, IGnssReceiver receiver)
        {
            var maskAngle = response.GetMask();
            var existingModes = response.GetEnabledModes();
            var environmentParameter = (EnvironmentPickList)Parameters.First();
            // With no enabled modes, or none reported, no environment can match.
            if (existingModes == null || existingModes.Count == 0)
            {
                environmentParameter.Select(ReceiverEnvironment.Custom);
                return;
            }
            // Any mask other than the two constants falls through to Custom below.
            switch (maskAngle)
            {
                case FastMaskAngle:
                    if (existingModes.All(mode => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast).Contains(mode)) && existingModes.Count == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast).Count)
                    {
                        environmentParameter.Select(ReceiverEnvironment.Fast);
                        return;
                    }

                    break;

                case OpenSkyMaskAngle:
                    if (existingModes.All(mode => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky).Contains(mode)) && existingModes.Count == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky).Count)
                    {
                        environmentParameter.Select(ReceiverEnvironment.OpenSky);
                        return;
                    }
                    // note we can have same mask angle with open sky and forest environment, so an else here would preclude us from being able to select a forest environment under the right circumstance

                    if (existingModes.All(mode => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest).Contains(mode)) && existingModes.Count == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest).Count)
                    {
                        environmentParameter.Select(ReceiverEnvironment.Forest);
                        return;
                    }
                    break;
            }

            environmentParameter.Select(ReceiverEnvironment.Custom);
        }

        /// <summary>
        /// Applies the selected environment; nothing happens while no item is selected. The
        /// receiver must be the concrete type ConfigureEnvironment takes, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public override void Save(IGnssReceiver receiver)
        {
            var environmentParameter = (EnvironmentPickList)Parameters.First();
            if (environmentParameter.SelectedItem == null)
            {
                return;
            }
            var environment = environmentParameter.SelectedItem.Item;
            var hemReceiver = (HemisphereReceiver)receiver;
            ConfigureEnvironment(hemReceiver, (ReceiverEnvironment)environment);
        }

        /// <summary>
        /// Sends the fewest commands needed to reach the required state: disabling comes first,
        /// then enabling, then the mask. For example, going from open sky to forest on a model that
        /// keeps GloFix disables SureTrack and enables SbasR. No mask command is sent, because both
        /// angles are 10. A null existingModes enables every required mode, and a null existingMask
        /// never equals requiredMask, so the mask is then always sent.
        /// </summary>
        public static void UpdateEnvironment(ICollection<JMode>? existingModes, ICollection<JMode> requiredModes, int? existingMask, int requiredMask, IGnssReceiver receiver)
        {
            // disable all modes that should not be enabled
            if (existingModes != null)
            {
                foreach (var mode in existingModes)
                {
                    if (!requiredModes.Contains(mode))
                    {
                        receiver.Logger.DebugFormatted("Disabling mode {0} for environment", mode);
                        var jmode = new JModeCommand(mode) { IsDisabled = true };
                        receiver.SendCommand(jmode);
                    }
                }
            }

            // enable all modes that should be enabled
            foreach (var mode in requiredModes)
            {
                if (existingModes == null || !existingModes.Contains(mode))
                {
                    receiver.Logger.DebugFormatted("Enabling mode {0} for environment", mode);
                    var jmode = new JModeCommand(mode);
                    receiver.SendCommand(jmode);
                }
            }

            if (!(existingMask == requiredMask))
            {
                receiver.Logger.DebugFormatted("Updating mask angle from {0} to {1} for environment", existingMask, requiredMask);
                var maskCommand = new JMaskCommand { Value = requiredMask };
                receiver.SendCommand(maskCommand);
            }
        }
    }
}

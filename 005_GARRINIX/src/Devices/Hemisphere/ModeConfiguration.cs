/*
 * Presents the receiver's operating modes as five checkable parameters, one per JMode value.
 * Refresh mirrors the modes that the cached active configuration reports as enabled onto the
 * checkboxes. Save sends JModeCommand only for modes whose state differs from that configuration.
 * It then expires the configuration so the next Refresh reads fresh data.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System.Linq;
using System;

namespace GARRINIX.Devices.Hemisphere
{
public class ModeConfiguration : ReceiverConfiguration
    {
    #region ReceiverConfiguration overrides
    public ModeConfiguration() : base(5)
    {
        DisplayName = Resources.ReceiverMode;
        Description = Resources.ReceiverModeDescription;
        // Parameters are added in this order, and Save sends its changes in the same order.
        var modes = new[] { JMode.SureTrack, JMode.Mixed, JMode.NullNmea, JMode.SbasR, JMode.Tunnel };
        foreach (var mode in modes)
        {
            Parameters.Add(new JModeParameter(this, mode));
        }
    }

    /// <summary>
    /// Checks each mode parameter that is enabled in the receiver's active configuration
    /// and unchecks the others. If no modes are found, all parameters are unchecked.
    /// </summary>
    public override void Refresh(IGnssReceiver receiver)
    {
        var receiverObj = (HemisphereReceiver)receiver;
        var activeConfiguration = receiverObj.GetValidActiveConfiguration(false);
        // Without a configuration the checkboxes are left as they were, unlike the null-modes case
        // below, which clears them all.
        if (activeConfiguration == null)
        {
            receiver.Logger.Warn("Failed to refresh receiver mode");
            return;
        }
        var results = activeConfiguration.GetEnabledModes(receiver);
        if (results == null)
        {
            foreach (var parm in Parameters.OfType<JModeParameter>())
            {
                parm.IsChecked = false;
            }
            receiver.Logger.WarnFormatted(@"No modes were not found in {0}", activeConfiguration);
            return;
        }
        
        foreach (var parm in Parameters.OfType<JModeParameter>())
        {
            if (results.Contains(parm.Value))
            {
                parm.IsChecked = true;
            }
            else
            {
                parm.IsChecked = false;
            }
        }
    }

    public override void Save(IGnssReceiver receiver)
    {
        var receiverObj = (HemisphereReceiver)receiver;
        var configuration = receiverObj.GetValidActiveConfiguration(false);
        // A null mode list counts as empty, so every checked mode is then enabled and nothing is
        // disabled.
        var existingModes = configuration.GetEnabledModes(receiver) ?? Array.Empty<JMode>();
        foreach (var jMode in Parameters.OfType<JModeParameter>())
        {
            var deviceJMode = new JModeCommand(jMode.Value);
            // Only differences are sent: e.g. with SureTrack enabled on the device and Mixed
            // checked but SureTrack unchecked, Mixed is enabled and SureTrack disabled, and
            // unchanged modes send nothing.
            if (jMode.IsChecked)
            {
                if (!existingModes.Contains(jMode.Value))
                {
                    receiver.Logger.InfoFormatted("Enabling {0}", jMode.Value);
                    receiver.SendCommand(deviceJMode);
                }
            }
            else if (existingModes.Contains(jMode.Value))
            {
                receiver.Logger.DebugFormatted("Disabling {0}", jMode.Value);
                receiver.SendCommand(deviceJMode.AsDisabled()); //Send it again, though this time it is disabled
            }
        }

        // Expired so the next read fetches the configuration again rather than reusing the one
        // compared against here.
        receiverObj.ExpireActiveConfiguration();
    }
    #endregion
}
}

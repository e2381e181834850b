/*
 * Exposes the receiver's mask angle as one numeric parameter from 0 to 59 degrees. Refresh and
 * Save both read the mask from the receiver's cached active configuration reply. Save then expires
 * that cache so the next read reflects the change.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System.Linq;
using LorroMex.Units;

namespace GARRINIX.Devices.Hemisphere
{
internal class MaskAngleConfiguration : ReceiverConfiguration
    {
    #region ReceiverConfiguration overrides
    public MaskAngleConfiguration() : base(4)
    {
        DisplayName = Resources.MaskAngle;
        Description = Resources.MaskAngleDescription;
        Parameters.Add(new NumericConfigurationParameter(this, 5)
        {
            MinValue = 0,
            MaxValue = 59,
            ImperialUnits = Unit.Degrees,
            MetricUnits = Unit.Degrees
        });
    }

    public override void Refresh(IGnssReceiver receiver)
    {
        var receiverObj = (HemisphereReceiver)receiver;
        var activeConfiguration = receiverObj.GetValidActiveConfiguration(false);

        var jShow = activeConfiguration?.Response;
        var mask = jShow?.GetMask();
        var parm = (NumericConfigurationParameter)Parameters.First();
        // When the configuration or its reply is missing, mask stays null and the parameter keeps
        // its previous value.
        if (mask.HasValue)
        {
            parm.Value = mask.Value;
        }
        else
        {
            receiver.Logger.Warn("Failed to determine mask angle");
        }
    }

    public override void Save(IGnssReceiver receiver)
    {
        var receiverObj = (HemisphereReceiver)receiver;
        var configuration = receiverObj.GetValidActiveConfiguration(false);

        int? mask = null;
        // An expired configuration is ignored, so the mask stays unknown and the value is sent
        // regardless.
        if (configuration != null && !configuration.Expired)
        {
            mask = configuration.Response.GetMask();
        }
        var parm = (NumericConfigurationParameter)Parameters.First();
        // Sends JMask only when the device value is unknown or differs, e.g. a parameter of 10
        // against a stored 10 sends nothing.
        if (!mask.HasValue || parm.Value != mask.Value)
            receiver.SendCommand(HemisphereCommands.JMask.WithValue(parm.Value));
        receiverObj?.ExpireActiveConfiguration();
    }
    #endregion
}
}

/*
 * Shows how many decimals the receiver uses in NMEA output, as a parameter limited to 1 through 8
 * that starts at 5. Refresh sends the shared precision query and reads the value back from it.
 * Save always sends a set command with the parameter value.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
internal class NmeaPrecisionConfiguration : ReceiverConfiguration
{


    #region ReceiverConfiguration overrides
    public NmeaPrecisionConfiguration() : base(10)
    {
        DisplayName = Resources.NmeaPrecisionConfiguration;
        Description = Resources.NmeaPrecisionDescription;
        Parameters.Add(new NumericConfigurationParameter(this, 0)
        {
            MinValue = 1,
            MaxValue = 8,
            Value = 5
        });
    }

    public override void Refresh(IGnssReceiver receiver)
    {
        var cmd = HemisphereCommands.NmeaPrecisionQuery;
        var results = receiver.SendCommand(cmd, true);
        if (results.CompletedSuccessfully)
        {
            var parm = Parameters.OfType<NumericConfigurationParameter>().First();
            // Decimals was filled when the query's reply fields were parsed; on a query command
            // this does not rewrite the command text.
            parm.Value = cmd.Decimals;
        }
        else
        {
            receiver.Logger.WarnFormatted("Failed to refresh NMEA precision. {0}", results.Exception);
        }
    }

    public override void Save(IGnssReceiver receiver)
    {
        var parm = Parameters.OfType<NumericConfigurationParameter>().First();
        // No comparison is made, so each Save sends a set command, e.g. $JNMEA,PRECISION,5 for the
        // starting value.
        var cmd = new NmeaPrecisionCommand(parm.Value);
        receiver.SendCommand(cmd);
    }
    #endregion
}
}

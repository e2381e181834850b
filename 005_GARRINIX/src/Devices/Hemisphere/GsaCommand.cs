/*
 * JascCommand preset to the Gsa NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GsaCommand : JascCommand
    {
        public GsaCommand()
            : base(HemisphereNmeaSentences.Gsa)
        {
        }
    }
}

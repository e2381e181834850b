/*
 * JascCommand preset to the Rmc NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class RmcCommand : JascCommand
    {
        public RmcCommand()
            : base(HemisphereNmeaSentences.Rmc)
        {
        }
    }
}

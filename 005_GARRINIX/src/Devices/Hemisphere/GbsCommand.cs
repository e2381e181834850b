/*
 * JascCommand preset to the Gbs NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GbsCommand : JascCommand
    {
        public GbsCommand()
            : base(HemisphereNmeaSentences.Gbs)
        {
        }
    }
}

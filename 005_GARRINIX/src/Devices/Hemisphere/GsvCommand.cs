/*
 * JascCommand preset to the Gsv NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GsvCommand : JascCommand
    {
        public GsvCommand()
            : base(HemisphereNmeaSentences.Gsv)
        {
        }
    }
}

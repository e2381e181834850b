/*
 * JascCommand preset to the Zda NMEA sentence; it adds no other behaviour.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class ZdaCommand : JascCommand
    {
        public ZdaCommand()
            : base(HemisphereNmeaSentences.Zda)
        {
        }
    }
}

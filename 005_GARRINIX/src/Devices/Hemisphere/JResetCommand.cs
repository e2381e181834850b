/*
 * Builds a JRESET command that clears all memory, or with AsHardReset reboots, and each form
 * expects its own fixed reply.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class JResetCommand : JSaveCommand
    {
        public JResetCommand() : base("JRESET", "$JRESET,ALL\r\n")
        {
            FixedResponse = "$> Resetting Memory";
        }

        public JResetCommand AsHardReset()
        {
            UpdateCommand("$JRESET,BOOT\r\n");

            FixedResponse = "$>";

            return this;
        }
    }
}

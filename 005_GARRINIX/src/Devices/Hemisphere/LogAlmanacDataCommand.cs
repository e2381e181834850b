/*
 * Wraps a JASC command on GP and ALM that expects a reply.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
public class LogAlmanacDataCommand: JascCommand
{
    public LogAlmanacDataCommand() : base("GP", "ALM")
    {
        HasReply = true;
    }
}
}

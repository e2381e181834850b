/*
 * Base for JSI proprietary commands: each one is relayed as "$JRELAY,A,$PJSI," plus the command
 * and CRLF, and its reply is recognised by "PJSI," plus the command id. For example, BUILD is sent
 * as $JRELAY,A,$PJSI,BUILD and answered by a PJSI,BUILD sentence. Every constructor sets a
 * two-second timeout.
 */
using System.Linq;
using System.Text;

namespace GARRINIX.Devices.Hemisphere.JSI
{
    /// <summary>
    /// Base class for JSI proprietary sentences
    ///
    /// Example: $PJSI,BUILD
    /// </summary>
    public abstract class JsiAsciiCommand : HemisphereAsciiCommand
    {
        private const string Prefix = "$JRELAY,A,$PJSI,";
        private const string ResponsePrefix = "PJSI,";
        private readonly StringBuilder _stringResponseData = new StringBuilder();
        
        protected internal JsiAsciiCommand(string commandId, string command) :
            base($"{ResponsePrefix}{commandId.TrimStart('$')}", $"{Prefix}{command.TrimStart('$')}\r\n")
        {
            Timeout = System.TimeSpan.FromSeconds(2);
        }

        protected internal JsiAsciiCommand(string commandId, string command, string fixedReply) :
            base($"{ResponsePrefix}{commandId.TrimStart('$')}", $"{Prefix}{command.TrimStart('$')}\r\n", fixedReply)
        {
            Timeout = System.TimeSpan.FromSeconds(2);
        }

        protected internal JsiAsciiCommand(string commandId, byte[] command) : base(
            $"{ResponsePrefix}{commandId.TrimStart('$')}",
            Encoding.UTF8.GetBytes(Prefix).Concat(command.SkipWhile(b => b == 0x24)).Concat(Encoding.UTF8.GetBytes("\r\n")).ToArray())
        {
            Timeout = System.TimeSpan.FromSeconds(2);
        }
    }
}

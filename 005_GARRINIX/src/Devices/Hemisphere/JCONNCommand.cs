/*
 * Builds JCONN commands naming two ports, given either as strings or as Port value names, plus a
 * parameterless form that sends "X" in place of the port pair. No reply is expected and no fields
 * are parsed.
 */
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JConnCommand : HemisphereAsciiCommand
    {
        public JConnCommand(string portA, string portB)
            : base("JCONN", "$JCONN," + portA + "," + portB + "\r\n")
        {
            HasReply = false;
        }

        public JConnCommand(Port portA, Port portB)
            : this(portA.ToString(), portB.ToString())
        {
        }

        public JConnCommand()
            : base("JCONN", "$JCONN,X\r\n")
        {
            HasReply = false;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new System.NotImplementedException();
        }
    }
}

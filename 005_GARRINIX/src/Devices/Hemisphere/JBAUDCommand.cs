/*
 * Builds JBAUD commands for a BaudRate, with no reply expected and no fields parsed. The command
 * starts at 115200 with no port named. AtRate and ForPort each rebuild the text, so they can be
 * chained in either order, and the fixed response is kept in step with the sent text.
 */
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JBaudCommand : HemisphereAsciiCommand
    {
        public JBaudCommand()
            : base("JBAUD", "$JBAUD," + ((int)BaudRate.B115200) + "\r\n")
        {
            Rate = BaudRate.B115200;
            HasReply = false;
        }

        public string PortName { get; protected set; }

        public BaudRate Rate { get; protected set; }

        public JBaudCommand AtRate(BaudRate rate)
        {
            Rate = rate;
            UpdateCommand();
            return this;
        }

        public JBaudCommand ForPort(string portName)
        {
            PortName = portName;
            UpdateCommand();
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId,string command)
        {
            var dict = new Dictionary<Port, string>();
            // PORTA always gets a fixed 115200 command with SAVE appended, whatever Rate is.
            // PORTB's text is built from the given command, and PORTU gets an empty string.
            dict.Add(Port.PORTA, $"${commandId},{(int)BaudRate.B115200},{Port.PORTA},{SAVE}{"\r\n"}");
            dict.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, true));
            dict.Add(Port.PORTU, string.Empty);

            return dict;
        }

        private void UpdateCommand()
        {
            var command = string.Empty;
            if (string.IsNullOrEmpty(PortName))
            {
                // Without a port the text is "JBAUD,<rate>", and ForPort("B") adds ",B". The same
                // text is sent after "$" and expected back after "$>".
                command = CommandId + "," + ((int)Rate) + "\r\n";
            }
            else
            {
                command = CommandId + "," + ((int)Rate) + "," + PortName + "\r\n";
            }

            UpdateCommand("$" + command);
            FixedResponse = "$>" + command;
        }
    }
}

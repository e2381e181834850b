/*
 * Builds JASC commands for a message and an update rate, each with a fixed "$>" response. The two
 * sentence-based constructors always put a rate of 1 in the text, while the message form takes any
 * rate. Alternates repeat the command for PORTA, PORTB and PORTU. JascD1Command is the form for
 * the D1 message.
 */
using LorroMex.Logging;
using System.Collections.Generic;

namespace GARRINIX.Devices.Hemisphere
{
    public class JascCommand : HemisphereAsciiCommand
    {
        public JascCommand(string message, ReceiverUpdateRates rate)
            : base("JASC," + message, "$JASC," + message + "," + rate.AsHemisphereString() + "\r\n")
        {
            Rate = rate;
            FixedResponse = "$>\r\n";
        }

        /// <summary>
        /// The enum name is upper-cased after a "GP" prefix, and Rate is set to One to match the
        /// ",1" in the text.
        /// </summary>
        public JascCommand(HemisphereNmeaSentences nmeaString)
            : base("JASC,GP" + nmeaString.ToString().ToUpperInvariant(), "$JASC,GP" + nmeaString.ToString().ToUpperInvariant() + ",1\r\n")
        {
            FixedResponse = "$>\r\n";
            Rate = ReceiverUpdateRates.One;
        }

        /// <summary>
        /// Talker and sentence are joined with no separator: "GP" with "GSA" gives the id
        /// "JASC,GPGSA" and the text "$JASC,GPGSA,1\r\n".
        /// </summary>
        public JascCommand(string talker, string nmeaString)
            : base("JASC," + talker + nmeaString, "$JASC," + talker + nmeaString + ",1\r\n")
        {
            FixedResponse = "$>\r\n";
            Rate = ReceiverUpdateRates.One;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            var alternates = new Dictionary<Port, string>();
            alternates.Add(Port.PORTA, AppendPortToCommand(command, Port.PORTA,  false));
            alternates.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, false));
            alternates.Add(Port.PORTU, AppendPortToCommand(command, Port.PORTU, false));

            return alternates;
        }
    }

    public class JascD1Command : JascCommand
    {
        /// <summary>
        /// Rate and the fixed response match what the base constructor sets, and no reply fields
        /// are parsed.
        /// </summary>
        public JascD1Command(ReceiverUpdateRates rate)
            : base("D1", rate)
        {
            Rate = rate;
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }
    }
}

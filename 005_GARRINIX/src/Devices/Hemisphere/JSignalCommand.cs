using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace GARRINIX.Devices.Hemisphere
{
/// <summary>
/// Builds the JSIGNAL command, which either queries or sets the signal include or exclude list, and
/// parses the reply into a list of signal codes.
/// </summary>
public class JSignalCommand: HemisphereAsciiCommand
    {
        /// <summary>
        /// The command ID
        /// </summary>
        public const string CommandID    = "JSIGNAL";
        /// <summary>
        /// Initializes a new instance of the <see cref="JSignalCommand"/> class.
        /// </summary>
        protected JSignalCommand() : this("INCLUDE")
        {
            
        }
        /// <summary>
        /// The response
        /// </summary>
        private List<JSignals> _response = new List<JSignals>();
        /// <summary>
        /// Initializes a new instance of the <see cref="JSignalCommand"/> class.
        /// </summary>
        protected JSignalCommand( string commandData) : base(CommandID, $"${CommandID},{commandData}\r\n")
        {
           
           
        }
        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <value>
        /// The response.
        /// </value>
        public JSignals[] Response => _response?.ToArray();
        /// <summary>
        /// Enumeration that defines the JSignals.
        /// </summary>
       
        public enum JSignals
        {
            /// <summary>
            /// The all
            /// </summary>
            All,
            /// <summary>
            /// The L1C
            /// </summary>
            L1C,
            /// <summary>
            /// The L1Ca
            /// </summary>
            L1Ca,
            /// <summary>
            /// The L1P
            /// </summary>
            L1P,
            /// <summary>
            /// The L2P
            /// </summary>
            L2P,
            /// <summary>
            /// The L2C
            /// </summary>
            L2C,
            /// <summary>
            /// The L5
            /// </summary>
            L5,
            /// <summary>
            /// The qzsl1ca
            /// </summary>
            QZSL1CA,
            /// <summary>
            /// The qzsl2c
            /// </summary>
            QZSL2C,
            /// <summary>
            /// The qzsl5
            /// </summary>
            QZSL5,
            /// <summary>
            /// The g1
            /// </summary>
            G1,
            /// <summary>
            /// The g2
            /// </summary>
            G2,
            /// <summary>
            /// The G3oc
            /// </summary>
            G3OC,
            /// <summary>
            /// The E1bc
            /// </summary>
            E1Bc,
            /// <summary>
            /// The E5a
            /// </summary>
            E5A,
            /// <summary>
            /// The E5b
            /// </summary>
            E5B,
            /// <summary>
            /// The e5alt
            /// </summary>
            E5ALT,
            /// <summary>
            /// The E6bc
            /// </summary>
            E6BC,
            /// <summary>
            /// The b1
            /// </summary>
            B1,
            /// <summary>
            /// The b2
            /// </summary>
            B2,
            /// <summary>
            /// The b3
            /// </summary>
            B3,
            /// <summary>
            /// The b2a
            /// </summary>
            B2A,
            /// <summary>
            /// The B2b
            /// </summary>
            B2B,
            /// <summary>
            /// The b1c
            /// </summary>
            B1C,
            /// <summary>
            /// The b2ace
            /// </summary>
            B2ACE,
            /// <summary>
            /// The irnl5
            /// </summary>
            IRNL5
        }
        /// <summary>
        /// Enumeration that defines the command as either Include, or Exclude mode JSignals
        /// </summary>
        public enum JSignalType
        {
            /// <summary>
            /// The include
            /// </summary>
            Include,
            /// <summary>
            /// The exclude
            /// </summary>
            Exclude
        }

        /// <summary>
        /// Gets the type of the command - i.e. include/exclude
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public JSignalType Type
        {
            get
            {
                // The mode is read back from the command text, so a command built with "EXCLUDE"
                // anywhere in it reports Exclude; every other command, and a null command, reports
                // Include.
                if (AsciiCommand?.ToUpperInvariant().Contains("EXCLUDE") ?? false)
                {
                    return JSignalType.Exclude;
                }

                return JSignalType.Include;

            }
        }
        /// <summary>
        /// Creates the JSIGNAL EXCLUDE query
        /// </summary>
        /// <returns></returns>
        public static JSignalCommand ExcludeQuery() => new JSignalCommand("EXCLUDE");
        /// <summary>
        /// Gets the signal string.
        /// </summary>
        /// <param name="signals">The signals.</param>
        /// <returns></returns>
        private static string GetSignalString(JSignals[] signals)
        {
            // Joins the codes with commas and no trailing comma, for example L1Ca and G1 give
            // "L1CA,G1". An empty array gives an empty string, so the command ends with "INCLUDE,"
            // and no codes.
            var sb = new StringBuilder();

            foreach (var signal in signals)
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                // The reply parser compares in upper case, so the names sent here match the names
                // it reads back.
                sb.Append(signal.ToString().ToUpperInvariant());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates the JSIGNAL INCLUDE query
        /// </summary>
        /// <returns></returns>
        public static JSignalCommand IncludeQuery() => new JSignalCommand();
        /// <summary>
        /// Called when [field parsed].
        /// </summary>
        /// <param name="fieldData">The field data.</param>
        /// <param name="fieldIndex">Index of the field.</param>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Field zero starts a new reply, so codes from an earlier reply are dropped before
            // parsing.
            if (_response == null || fieldIndex == 0)
            {
                //We should be starting a new response
                _response = new List<JSignals>();
                //The first field should be the name of the command we created
                if (fieldData.ToUpperInvariant() == Type.ToString().ToUpperInvariant())
                {
                    // The echoed INCLUDE or EXCLUDE keyword is taken as valid and is not added as
                    // a signal. Any other first field falls through and is tried as a signal code.
                    return true;
                }
            }
            //We should be into the signal codes now..
            switch (fieldData?.ToUpperInvariant())
            {
                // Codes that are not in this list are skipped without an error.
                case "ALL":
                    _response.Add(JSignals.All);
                    break;
                case "L1C":
                    _response.Add(JSignals.L1C);
                    break;
                case "L1CA":
                    _response.Add(JSignals.L1Ca);
                    break;
                case "L1P":
                    _response.Add(JSignals.L1P);
                    break;
                case "L2P":
                    _response.Add(JSignals.L2P);
                    break;
                case "L2C":
                    _response.Add(JSignals.L2C);
                    break;
                case "L5":
                    _response.Add(JSignals.L5);
                    break;
                case "QZSL1CA":
                    _response.Add(JSignals.QZSL1CA);
                    break;
                case "QZSL2C":
                    _response.Add(JSignals.QZSL2C);
                    break;
                case "QZSL5":
                    _response.Add(JSignals.QZSL5);
                    break;
                case "G1":
                    _response.Add(JSignals.G1);
                    break;
                case "G2":
                    _response.Add(JSignals.G2);
                    break;
                case "G3OC":
                    _response.Add(JSignals.G3OC);
                    break;
                case "E1BC":
                    _response.Add(JSignals.E1Bc);
                    break;
                case "E5A":
                    _response.Add(JSignals.E5A);
                    break;
                case "E5B":
                    _response.Add(JSignals.E5B);
                    break;
                case "E5ALT":
                    _response.Add(JSignals.E5ALT);
                    break;
                case "E6BC":
                    _response.Add(JSignals.E6BC);
                    break;
                case "B1":
                    _response.Add(JSignals.B1);
                    break;
                case "B2":
                    _response.Add(JSignals.B2);
                    break;
                case "B3":
                    _response.Add(JSignals.B3);
                    break;
                case "B2A":
                    _response.Add(JSignals.B2A);
                    break;
                case "B2B":
                    _response.Add(JSignals.B2B);
                    break;
                case "B1C":
                    _response.Add(JSignals.B1C);
                    break;
                case "B2ACE":
                    _response.Add(JSignals.B2ACE);
                    break;
                case "IRNL5":
                    _response.Add(JSignals.IRNL5);
                    break;


            }
            // A field counts as parsed only once at least one code has been collected, so a reply
            // made only of unknown codes reports failure.
            return _response.Count > 0;


        }
        /// <summary>
        /// Creates the JSIGNAL EXCLUDE command for the given signals.
        /// </summary>
        /// <param name="signals">The signals.</param>
        /// <returns></returns>
        public static JSignalCommand WithExclude(params JSignals[] signals)
        {

            string signalString = GetSignalString(signals);

            // Set commands get only the "$>" prompt back, not a signal list, so the reply is fixed
            // in advance.
            return new JSignalCommand($"EXCLUDE,{signalString}") { FixedResponse = "$>\r\n" };
        }
        /// <summary>
        /// Creates the JSIGNAL INCLUDE command for the given signals.
        /// </summary>
        /// <param name="signals">The signals.</param>
        /// <returns></returns>
        public static JSignalCommand WithInclude(params JSignals[] signals)
        {
            string signalString = GetSignalString(signals);
            return new JSignalCommand($"INCLUDE,{signalString}") { FixedResponse = "$>\r\n" };
        }


    }
}

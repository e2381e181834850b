/*
 * Queries and sets the receiver's SBAS PRN selection with the JWAASPRN command. Assigning Mode
 * rebuilds the outgoing text from the PRN list of the matching SBAS cluster. Parsing a reply fills
 * CurrentPrnCodes and infers Mode from the fields without rebuilding that text. ProcessChar picks
 * the expected reply shape by comparing the current text with the bare query.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace GARRINIX.Devices.Hemisphere
{
    public class JWaasPrnCommand: HemisphereAsciiCommand
    {
        /// <summary>
        /// The ascii command
        /// </summary>
        private const string AsciiCommand = "$JWAASPRN\r\n";

        /// <summary>
        /// Backing value for Mode; reply parsing writes it directly, so parsing never triggers
        /// UpdateCommandMode.
        /// </summary>
        private SBAS _mode;

        /// <summary>
        /// Gets or sets the current PRN codes.
        /// </summary>
        /// <value>
        /// The currently enabled SBAS system precession PRN codes.
        /// </value>
        public List<string> CurrentPrnCodes { get; set; } = new List<string>();

        /// <summary>
        /// The identifier
        /// </summary>
        public const string ID = "JWAASPRN";
        /// <summary>
        /// Initializes a new instance of the <see cref="T:GARRINIX.Devices.Hemisphere.JWaasPrnCommand" /> class.
        /// </summary>
        public JWaasPrnCommand() : base(ID, AsciiCommand)
        {
            Timeout = TimeSpan.FromSeconds(2);
        }
        /// <summary>
        /// Gets or sets the current mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        public SBAS Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                // Rebuilds the command text so the next send carries the new selection; an
                // unsupported value throws here.
                UpdateCommandMode();
            }
        }

        /// <summary>
        /// Called when [field parsed].
        /// </summary>
        /// <param name="fieldData">The field data.</param>
        /// <param name="fieldIndex">Index of the field.</param>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // A field that is not a number, such as AUTO, leaves fieldDataNumber at 0, and the
            // lookup then collects every cluster that lists that PRN.
            int.TryParse(fieldData, out var fieldDataNumber);
            var clusters = SbasCluster.SbasClusters
                .Where(cluster => cluster.PrnCodes.Contains(fieldDataNumber)).ToArray();
            var clusterCount = clusters.Count();

            // Records each distinct PRN text in arrival order and keeps AUTO out; the list is
            // never cleared, so codes from earlier replies stay in it.
            if (!fieldData.Contains("AUTO") && !CurrentPrnCodes.Contains(fieldData))
            {
                CurrentPrnCodes.Add(fieldData);
            }

            if (fieldData.Equals("AUTO"))
            {
                _mode = SBAS.Auto;
            }
            else if (clusterCount == 1)
            {
                // Mode is inferred only when the PRN belongs to exactly one cluster; a PRN shared
                // by several clusters, or by none, leaves the previous mode.
                _mode = clusters.First().SbasCode;
            }

            // Only zeros seen so far means SBAS is off; a 0 that follows real PRNs leaves the mode
            // as set above.
            if (fieldData.Equals("0"))
            {
                if (CurrentPrnCodes.All(s => s == "0"))
                {
                    _mode = SBAS.None;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Populates the alternate ascii commands.
        /// </summary>
        /// <param name="commandId">The command identifier.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command) => throw new NotImplementedException("SBAS PRN is a global setting and cannot be configured per port");

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var currentCommand = this.ToString() + "\r\n";
            // A set command has PRN arguments appended, so it is longer than the bare query and is
            // answered with a plain acknowledgement; the bare query uses an empty FixedResponse
            // instead.
            if (currentCommand.Length > AsciiCommand.Length)
            {
                FixedResponse = "$>\r\n";
            }
            else
            {
                FixedResponse = string.Empty;
            }
            return base.ProcessChar(ch, args);
        }

        private void UpdateCommandMode()
        {
            var modeCommand = new StringBuilder();

            modeCommand.Append("$JWAASPRN");

            switch (_mode)
            {
                case SBAS.None:
                    modeCommand.Append(",0");
                    break;
                case SBAS.Auto:
                    modeCommand.Append(",AUTO");
                    break;
                case SBAS.EGNOS:
                case SBAS.GAGAN:
                case SBAS.MSAS:
                case SBAS.SDCM:
                case SBAS.SouthPAN:
                case SBAS.WAAS:
                    // Every PRN of the first cluster with this code is appended, e.g. a cluster
                    // with PRNs 1 and 2 gives $JWAASPRN,1,2; First throws if no cluster carries
                    // the code.
                    var prnCodes = SbasCluster.SbasClusters.First(cluster => cluster.SbasCode == _mode).PrnCodes;
                    foreach (var prnCode in prnCodes)
                    {
                        modeCommand.Append($",{prnCode.ToString()}");
                    }
                    break;
                default:
                    // Any other SBAS value cannot be expressed and fails here, before the command
                    // text changes.
                    throw new ArgumentOutOfRangeException();
            }

            modeCommand.Append("\r\n");

            UpdateCommand(modeCommand.ToString());
        }
    }
}

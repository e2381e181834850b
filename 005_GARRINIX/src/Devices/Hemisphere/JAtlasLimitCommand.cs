/*
 * Builds a JATLAS,LIMIT command. A non-blank message turns it into a setting with a fixed "$>"
 * response. A blank message leaves it as a query whose first two reply fields are stored as Option
 * and Threshold.
 */
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JAtlasLimitCommand : HemisphereAsciiCommand
    {
        public JAtlasLimitCommand(string message)
            : base("JATLAS,LIMIT" + message, "$JATLAS,LIMIT" + message + "\r\n")
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                FixedResponse = "$>\r\n";
            }
        }

        public string Option { get; set; }

        public string Threshold { get; set; }

        /// <summary>
        /// Ordinal string comparison, so null and an empty string count as different and report
        /// that an update is needed.
        /// </summary>
        public bool IsUpdateNeeded(string option, string threshold)
        {
            return Option != option || Threshold != threshold;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            switch (fieldIndex)
            {
                case 0:
                    Option = fieldData;
                    break;

                case 1:
                    Threshold = fieldData;
                    break;
            }

            return true;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new System.NotImplementedException();
        }
    }
}

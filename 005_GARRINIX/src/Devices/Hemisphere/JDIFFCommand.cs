/*
 * Builds JDIFF commands. The parameterless form is a query. The form with a message appends it to
 * the command and sets a fixed "$>" response. Query replies set RequestedCorrectionSource from the
 * first field and ActiveCorrectionSource from the second; any further field is rejected.
 */
using System;
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JDiffCommand : HemisphereAsciiCommand
    {
        private const string commandIdBase = "JDIFF";

        private const int sourceIndex = 0;
        private const int typeIndex = 1;

        public JDiffCommand()
            : base("JDIFF", "$JDIFF\r\n")
        {
        }

        public JDiffCommand(string message)
            : base("JDIFF" + message, "$JDIFF" + message + "\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        /// <summary>
        /// Set only when a query reply is parsed; it keeps its default until then.
        /// </summary>
        public CorrectionSourceType ActiveCorrectionSource { get; private set; }

        public CorrectionSourceType RequestedCorrectionSource { get; private set; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            switch (fieldIndex)
            {
                case sourceIndex:
                    RequestedCorrectionSource = ParseFieldDataToCorrectionSourceType(fieldData);
                    break;
                case typeIndex:
                    ActiveCorrectionSource = ParseFieldDataToCorrectionSourceType(fieldData);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts numeric text as a value. Text that
        /// matches no member falls back: "LBAND" maps to ATLAS, and anything else to None.
        /// </summary>
        private CorrectionSourceType ParseFieldDataToCorrectionSourceType(string fieldData)
        {
            CorrectionSourceType diffCorrectionType;
            if (!Enum.TryParse(fieldData, out diffCorrectionType))
            {
                if (fieldData == "LBAND")
                {
                    return CorrectionSourceType.ATLAS;
                }
                else
                {
                    return CorrectionSourceType.None;
                }
            }

            return diffCorrectionType;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new NotImplementedException();
        }
    }
}

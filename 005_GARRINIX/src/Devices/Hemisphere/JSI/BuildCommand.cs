/*
 * Queries the firmware build with the JSI BUILD command, keeping both the raw reply field and a
 * parsed Version.
 */
using System;
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere.JSI
{
    public class BuildCommand : JsiAsciiCommand
    {
        public BuildCommand() : base("BUILD", "BUILD")
        {
        }

        public string RawValue { get; set; }
        public Version Version { get; set; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                RawValue = fieldData;
                // All leading 'v' characters are trimmed, so "v1.2.3" parses to 1.2.3; a reply
                // that still doesn't parse sets Version to null while RawValue keeps the text.
                Version.TryParse(RawValue.TrimStart('v'), out var version);
                Version = version;
                return true;
            }

            return false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new NotImplementedException();
        }
    }
}

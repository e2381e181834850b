/*
 * Sends a JSI CFG command for one subcommand, either to read its setting or, when a value is
 * given, to set it.
 */
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere.JSI
{
    public class ConfigCommand : JsiAsciiCommand
    {
        public ConfigCommand(string subcommand, string value = null)
            : base($"CFG,{subcommand}", $"CFG,{subcommand}{(string.IsNullOrEmpty(value) ? "" : $",{value}")}")
        {
            // A reply is expected only for reads; subcommand X with value Y sends CFG,X,Y and
            // waits for no reply, while the response id stays CFG,X either way.
            HasReply = string.IsNullOrEmpty(value);
        }

        public string RawResponse { get; private set; }

        public string Value { get; set; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            RawResponse = GetResponseString();

            if (fieldIndex == 0)
            {
                Value = fieldData;
                return true;
            }

            return false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new System.NotImplementedException("Battery Status is a global setting and cannot be configured per port");
        }
    }
}

/*
 * Queries a Bluetooth module's hardware version with the JSI HWVER command and stores the first
 * reply field as a BluetoothHardwareVersion.
 */
using System.Collections.Generic;
using GARRINIX.Devices.Geode.BluetoothFirmware;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere.JSI
{
    /// <summary>
    /// JSI command for querying the hardware version of an embedded Bluetooth module
    /// </summary>
    public class BluetoothHardwareCommand : JsiAsciiCommand
    {
        public BluetoothHardwareCommand() : base("HWVER", "HWVER")
        {
        }
        
        public BluetoothHardwareVersion Value { get; set; }

        /// <summary>
        /// Field 0 is accepted even when it doesn't parse, and in that case Value keeps its
        /// previous value; every later field is rejected by returning false.
        /// </summary>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                if (System.Enum.TryParse(fieldData, out BluetoothHardwareVersion value))
                {
                    Value = value;
                }
                return true;
            }

            return false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new System.NotImplementedException();
        }
    }
}

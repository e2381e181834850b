using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using System;

namespace GARRINIX.Devices.Hemisphere
{
/// <summary>
/// Queries the receiver with JT and reads back the GPS engine in field 0 and the GPS mode in the
/// fields after it.
/// </summary>
public class JtCommand: HemisphereAsciiCommand
    {
        public JtCommand() : base("JT", "$JT\r\n")
        {
        }
        /// <summary>
        /// Gets or sets the GPS engine.
        /// </summary>
        /// <value>
        /// The GPS engine.
        /// </value>
        public GpsEngine GpsEngine { get; set; }
        /// <summary>
        /// Gets or sets the GPS mode.
        /// </summary>
        /// <value>
        /// The GPS mode.
        /// </value>
        public string GpsMode { get; set; }
        /// <summary>
        /// Called when [field parsed].
        /// </summary>
        /// <param name="fieldData">The field data.</param>
        /// <param name="fieldIndex">Index of the field.</param>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (fieldIndex == 0)
            {
                // If the text cannot be parsed, GpsEngine falls back to the enum default rather
                // than failing.
                Enum.TryParse<GpsEngine>(fieldData, out var gps);
                GpsEngine = gps;
                return true;
            }
            // Each later field overwrites the one before, so only the last field is kept as the
            // mode.
            GpsMode = fieldData;
            return true;
        }
    }
}

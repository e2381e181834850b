using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using System;
using System.Collections.Generic;
namespace GARRINIX.Devices.Hemisphere
{
/// <summary>
/// Sets or queries the NMEA decimal precision, which defaults to 8 decimals.
/// </summary>
public class NmeaPrecisionCommand : HemisphereAsciiCommand
{
    /// <summary>
    /// The decimals
    /// </summary>
    private int _decimals;
    /// <summary>
    /// Initializes a new instance of the <see cref="T:GARRINIX.Devices.Hemisphere.NmeaPrecisionCommand" /> class.
    /// </summary>
    /// <param name="decimals">The decimals.</param>
    public NmeaPrecisionCommand(int decimals = 8) : base("JNMEA,PRECISION", $"$JNMEA,PRECISION,{decimals}\r\n")
    {
        Decimals = decimals;
        //Responses aren't formatted for input commands
        FixedResponse = "$>\r\n";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="T:GARRINIX.Devices.Hemisphere.NmeaPrecisionCommand" /> class.
    /// </summary>
    /// <param name="query">if set to <c>true</c> [query].</param>
    public NmeaPrecisionCommand(bool query) : this(8)
    {
        // IsQuery is set before Decimals can change again, so a later parsed value does not
        // rewrite the query into a set command.
        IsQuery = query;
        if (query)
        {
            UpdateCommand("$JNMEA,PRECISION\r\n");
            // A query expects a real reply to parse, so the fixed "$>" response is cleared.
            FixedResponse = null;
        }
    }
    /// <summary>
    /// Gets or sets the decimal precision.
    /// </summary>
    /// <value>
    /// The decimals.
    /// </value>
    public int Decimals
    {
        get => _decimals;
        set
        {
            _decimals = value;
            // Only set commands carry the value. On a query, the parsed value is stored but the
            // text stays as the query.
            if (!IsQuery)
            {
                UpdateCommand($"$JNMEA,PRECISION,{_decimals}\r\n");
            }
        }
    }

    public bool IsQuery { get; }

    /// <summary>
    /// Called when [field parsed].
    /// </summary>
    /// <param name="fieldData">The field data.</param>
    /// <param name="fieldIndex">Index of the field.</param>
    protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
    {
        if (int.TryParse(fieldData, out var value))
        {
            Decimals = value;
            return true;
        }

        // A field that is not a number is treated as a parse failure.
        return false;
    }
        /// <summary>
        /// Populates the alternate ascii commands.
        /// </summary>
        /// <param name="commandId">The command identifier.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command) => throw new NotImplementedException("NMEA Precision is a global setting and cannot be configured per port");
    }
}

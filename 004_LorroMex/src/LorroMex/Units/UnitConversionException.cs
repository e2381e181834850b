using System;

namespace LorroMex.Units
{
    /// <summary>
    /// Thrown when no converter relates the two units of a conversion.
    /// </summary>
    public class UnitConversionException : Exception
    {
        public UnitConversionException(string message) : base(message)
        {
        }
    }
}

using System;

namespace LorroMex.Units
{
    /// <summary>
    /// Converts a value from the unit named FromUnitName into the unit named ToUnitName. Units
    /// hold their converters keyed by the source name; see Unit.Convert.
    /// </summary>
    public class UnitConverter
    {
        private readonly Func<object, object> _convert;

        private UnitConverter(string fromUnitName, string toUnitName, Func<object, object> convert)
        {
            FromUnitName = fromUnitName;
            ToUnitName = toUnitName;
            _convert = convert;
        }

        public string FromUnitName { get; }

        public string ToUnitName { get; }

        /// <summary>
        /// The identity converter of a unit onto itself.
        /// </summary>
        public static UnitConverter New(string unitName)
        {
            return new UnitConverter(unitName, unitName, value => value);
        }

        public static UnitConverter New(string fromUnitName, Func<object, object> convert, string toUnitName)
        {
            return new UnitConverter(fromUnitName, toUnitName, convert);
        }

        public static UnitConverter New(string fromUnitName, string toUnitName, Func<object, object> convert)
        {
            return new UnitConverter(fromUnitName, toUnitName, convert);
        }

        public object Convert(object value)
        {
            return _convert(value);
        }
    }
}

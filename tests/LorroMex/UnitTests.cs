/*
 * Covers Unit conversion in both directions, short and long display names, new units made through
 * Unit.Register, and refusal between unrelated units.
 */
using LorroMex.Units;
using Xunit;

namespace Tests.LorroMex
{
    public class UnitTests
    {
        [Fact]
        public void ConvertsBothWaysThroughConvertersAndShowsResourceNames()
        {
            // Kilograms holds a converter from Pounds; the reverse runs it backwards.
            Assert.Equal(0.45359237, Unit.Kilograms.Convert(1.0, Unit.Pounds), 6);
            // Runs the Kilograms converter backwards: 1 / 0.45359237 ≈ 2.20462262.
            Assert.Equal(2.20462262, Unit.Pounds.Convert(1.0, Unit.Kilograms), 6);
            // An offset scale: 212 °F gives (212 − 32) × 5/9 = 100, and the reverse call must undo
            // both the offset and the factor.
            Assert.Equal(100.0, Unit.Celcius.Convert(212.0, Unit.Farenheit), 6);
            Assert.Equal(212.0, Unit.Farenheit.Convert(100.0, Unit.Celcius), 6);

            Assert.Equal("kg", Unit.Kilograms.ToShortString());
            Assert.Equal("kilograms", Unit.Kilograms.ToLongString());
            Assert.Equal("°C", Unit.Celcius.ToShortString());
            Assert.Equal("µs", Unit.Microseconds.ToShortString());
            Assert.Equal("µV", Unit.Microvolts.ToShortString());
        }

        [Fact]
        public void ReverseConversionBetweenUnitsOfOneScaleKeepsTheValue()
        {
            // Liters holds a converter from cubic decimeters that yields exactly 1 for one unit.
            var liters = Unit.Register("L", "liters", new[] { UnitConverter.New("CubicDecimeters", value => value, "Liters") }, "Liters");
            var cubicDecimeters = Unit.Register("dm³", "cubic decimeters", null, "CubicDecimeters");

            Assert.Equal(5.0, cubicDecimeters.Convert(5.0, liters), 6);
            // The decimal overload is checked as well, with exact equality instead of a six-place
            // tolerance.
            Assert.Equal(5m, cubicDecimeters.Convert(5m, liters));
        }

        [Fact]
        public void ConversionBetweenUnrelatedUnitsIsRefused()
        {
            Assert.False(Unit.Hertz.CanConvert(Unit.Feet));
            // CanConvert reports false first, and Convert then throws UnitConversionException
            // instead of returning a value.
            Assert.Throws<UnitConversionException>(() => Unit.Hertz.Convert(1.0, Unit.Feet));
        }
    }
}

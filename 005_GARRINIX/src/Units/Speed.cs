/*
 * Stores a speed in metres per second and converts on every get and set; one knot is 1852 m per
 * 3600 s, about 0.5144 m/s, and km/h is m/s times 3.6.
 */
namespace GARRINIX.Units
{
    /// <summary>
    /// A speed, kept in metres per second.
    /// </summary>
    public class Speed
    {
        private const double MetersPerSecondPerKnot = 1852.0 / 3600.0;

        public double MetersPerSecond { get; set; }

        public double Knots
        {
            get => MetersPerSecond / MetersPerSecondPerKnot;
            set => MetersPerSecond = value * MetersPerSecondPerKnot;
        }

        public double KilometersPerHour
        {
            get => MetersPerSecond * 3.6;
            set => MetersPerSecond = value / 3.6;
        }
    }
}

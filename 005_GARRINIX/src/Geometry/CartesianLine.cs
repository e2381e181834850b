using System;

namespace GARRINIX.Geometry
{
    public struct Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    /// <summary>
    /// A line from <see cref="Start"/> to <see cref="End"/>.
    /// </summary>
    public class CartesianLine
    {
        public CartesianLine(Point2D start, Point2D end)
        {
            Start = start;
            End = end;
        }

        public Point2D Start { get; }

        public Point2D End { get; }

        /// <summary>
        /// The direction in degrees, counter-clockwise from the +x axis, in (-180, 180].
        /// </summary>
        public double AngleInDegrees => Math.Atan2(End.Y - Start.Y, End.X - Start.X) * 180.0 / Math.PI;
    }
}

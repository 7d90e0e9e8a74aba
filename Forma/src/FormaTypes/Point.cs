/*
 * Plain mutable value types for 2D and 3D coordinates; Point3D can also make a string key for
 * grouping nearly equal points.
 */
using System;

namespace FormaTypes
{
    public struct Point2D
    {
        public double X;
        public double Y;

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString() => $"({X}, {Y})";
    }

    [Serializable]
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Rounds each coordinate to 6 decimals, so points that differ by less than about 5e-7
        /// usually share a key. Formatting follows the current culture.
        /// </summary>
        public string AsKey()
        {
            int numberPrecision = 6;
            return $"{Math.Round(X, numberPrecision)}_{Math.Round(Y, numberPrecision)}_{Math.Round(Z, numberPrecision)}";
        }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}

using System;

namespace Calbedex.Shared.Geometry2D
{
    /// <summary>
    /// A 2D point or vector. Its text form is "x y" in invariant culture; it holds no comma, since
    /// DVG vertex lists are comma-separated.
    /// </summary>
    public struct Double2 : IEquatable<Double2>
    {
        public double X;
        public double Y;

        public static readonly Double2 Zero = new Double2(0, 0);

        public Double2(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Rotates this vector in place about the origin, counter-clockwise by angle radians.
        /// </summary>
        public void Rotate(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double x = X * c - Y * s;
            Y = X * s + Y * c;
            X = x;
        }

        public static Double2 operator +(Double2 a, Double2 b) { return new Double2(a.X + b.X, a.Y + b.Y); }
        public static Double2 operator -(Double2 a, Double2 b) { return new Double2(a.X - b.X, a.Y - b.Y); }
        public static Double2 operator *(Double2 a, double s) { return new Double2(a.X * s, a.Y * s); }
        public static bool operator ==(Double2 a, Double2 b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Double2 a, Double2 b) { return !(a == b); }

        public bool Equals(Double2 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Double2 && this == (Double2)obj; }
        public override int GetHashCode() { return X.GetHashCode() * 397 ^ Y.GetHashCode(); }

        public override string ToString()
        {
            return X.ToString("R", Globals.nfi) + " " + Y.ToString("R", Globals.nfi);
        }

        /// <summary>
        /// Text form with each coordinate formatted by fmt, e.g. "0.######".
        /// </summary>
        public string ToString(string fmt)
        {
            return X.ToString(fmt, Globals.nfi) + " " + Y.ToString(fmt, Globals.nfi);
        }

        /// <summary>
        /// Reads the text form "x y".
        /// </summary>
        public static Double2 Parse(string s)
        {
            var t = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new Double2(double.Parse(t[0], Globals.nfi), double.Parse(t[1], Globals.nfi));
        }
    }
}

using System;

namespace Calbedex.Shared.Geometry3D
{
    /// <summary>
    /// A 3D point or vector. Its text form is "x y z" in invariant culture.
    /// </summary>
    public struct Double3
    {
        public double X;
        public double Y;
        public double Z;

        public Double3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// The X and Y components; setting it leaves Z unchanged.
        /// </summary>
        public Geometry2D.Double2 XY
        {
            get { return new Geometry2D.Double2(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        /// <summary>
        /// The components reordered as (Y, Z, X).
        /// </summary>
        public Double3 YZX { get { return new Double3(Y, Z, X); } }

        public static Double3 operator *(Double3 a, double s) { return new Double3(a.X * s, a.Y * s, a.Z * s); }

        public static double Dot(Double3 a, Double3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        /// <summary>
        /// This vector scaled to length 1 (a zero vector stays zero).
        /// </summary>
        public Double3 Normalize()
        {
            double l = Math.Sqrt(Dot(this, this));
            return l > 0 ? this * (1.0 / l) : this;
        }

        public override string ToString()
        {
            return X.ToString("R", Globals.nfi) + " " + Y.ToString("R", Globals.nfi) + " " + Z.ToString("R", Globals.nfi);
        }

        /// <summary>
        /// Reads "x y z"; commas are taken as separators too.
        /// </summary>
        public static Double3 Parse(string s)
        {
            var t = s.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new Double3(double.Parse(t[0], Globals.nfi), double.Parse(t[1], Globals.nfi), double.Parse(t[2], Globals.nfi));
        }
    }
}

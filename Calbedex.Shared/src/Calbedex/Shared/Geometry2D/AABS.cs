using System;
using System.Collections.Generic;

namespace Calbedex.Shared.Geometry2D
{
    /// <summary>
    /// Axis aligned bounding square (box). A new box is empty until a point is added.
    /// </summary>
    public class AABS
    {
        public Double2 Min;
        public Double2 Max;

        public AABS()
        {
            Min = new Double2(double.PositiveInfinity, double.PositiveInfinity);
            Max = new Double2(double.NegativeInfinity, double.NegativeInfinity);
        }

        public AABS(Double2 min, Double2 max)
        {
            Min = min;
            Max = max;
        }

        public Double2 Size { get { return Max - Min; } }

        public Double2 Center { get { return (Min + Max) * 0.5; } }

        public void Update(Double2 p)
        {
            Min = new Double2(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y));
            Max = new Double2(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y));
        }

        public void Update(IEnumerable<Double2> points)
        {
            foreach (var p in points)
                Update(p);
        }

        /// <summary>
        /// True if p lies inside the box or on its border.
        /// </summary>
        public bool Contains(Double2 p)
        {
            return p.X >= Min.X && p.Y >= Min.Y && p.X <= Max.X && p.Y <= Max.Y;
        }
    }
}

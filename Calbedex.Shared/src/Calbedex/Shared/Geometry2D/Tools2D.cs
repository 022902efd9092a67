using System;

namespace Calbedex.Shared.Geometry2D
{
    public static class Tools2D
    {
        /// <summary>
        /// Intersection of the infinite line through a1, a2 with the infinite line through b1, b2;
        /// null when the lines are parallel (or a line is degenerate).
        /// </summary>
        public static Double2? LineLineIntersection(Double2 a1, Double2 a2, Double2 b1, Double2 b2)
        {
            Double2 da = a2 - a1, db = b2 - b1;
            double det = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(det) <= 1e-12 * Math.Max(1.0, Math.Abs(da.X * db.X) + Math.Abs(da.Y * db.Y) + Math.Abs(da.X * db.Y) + Math.Abs(da.Y * db.X)))
                return null;
            Double2 d = b1 - a1;
            double t = (d.X * db.Y - d.Y * db.X) / det;
            return a1 + da * t;
        }
    }
}

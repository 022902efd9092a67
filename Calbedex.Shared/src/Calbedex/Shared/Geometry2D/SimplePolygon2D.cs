using System.Collections.Generic;

namespace Calbedex.Shared.Geometry2D
{
    /// <summary>
    /// A closed polygon given by its corner points (the last point joins the first).
    /// </summary>
    public class SimplePolygon2D
    {
        public List<Double2> Points;

        public SimplePolygon2D(List<Double2> points)
        {
            Points = points;
        }
    }
}

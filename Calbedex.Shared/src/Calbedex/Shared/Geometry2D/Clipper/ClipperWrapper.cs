using System.Collections.Generic;
using Clipper2Lib;

namespace Calbedex.Shared.Geometry2D.Clipper
{
    /// <summary>
    /// A set of polygons (even-odd filled) that the Clipper2 library clips.
    /// </summary>
    public class ClipperWrapper
    {
        // Decimal places Clipper2 keeps when it rounds coordinates to its integer grid.
        private const int Precision = 6;

        private readonly PathsD paths;

        public ClipperWrapper(List<SimplePolygon2D> polygons)
        {
            paths = new PathsD();
            foreach (var p in polygons)
                paths.Add(ToPath(p));
        }

        public ClipperWrapper(SimplePolygon2D polygon)
        {
            paths = new PathsD { ToPath(polygon) };
        }

        private ClipperWrapper(PathsD paths)
        {
            this.paths = paths;
        }

        private static PathD ToPath(SimplePolygon2D polygon)
        {
            var path = new PathD(polygon.Points.Count);
            foreach (var p in polygon.Points)
                path.Add(new PointD(p.X, p.Y));
            return path;
        }

        /// <summary>
        /// The area covered by both this and other.
        /// </summary>
        public ClipperWrapper Intersect(ClipperWrapper other)
        {
            return new ClipperWrapper(Clipper2Lib.Clipper.Intersect(paths, other.paths, FillRule.EvenOdd, Precision));
        }

        public int PolygonCount()
        {
            return paths.Count;
        }

        public SimplePolygon2D ToPolygon2D(int index)
        {
            var points = new List<Double2>(paths[index].Count);
            foreach (var p in paths[index])
                points.Add(new Double2(p.x, p.y));
            return new SimplePolygon2D(points);
        }
    }
}

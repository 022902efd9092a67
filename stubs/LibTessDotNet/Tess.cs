// Stand-in for the LibTessDotNet library (polygon tessellator, NuGet "LibTessDotNet"), which is not
// served here. It holds only what Calbedex.Shared's Mesher2DLibTess calls: contours in, triangles out.
// Contours nest by the even-odd rule; each outer contour gets its holes bridged in and is cut into
// triangles by ear clipping. Unlike the library it never adds vertices: Elements holds index triples
// into the concatenation of the added contours.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LibTessDotNet
{
    public enum WindingRule
    {
        EvenOdd
    }

    public struct ContourVertex
    {
        public double X;
        public double Y;

        public ContourVertex(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class Tess
    {
        private readonly List<ContourVertex> vertices = new List<ContourVertex>();
        private readonly List<List<int>> contours = new List<List<int>>();

        /// <summary>Index triples of the triangles, counter-clockwise, set by Tessellate.</summary>
        public int[] Elements { get; private set; } = new int[0];

        public void AddContour(ContourVertex[] contour)
        {
            var ring = new List<int>();
            foreach (var v in contour)
            {
                vertices.Add(v);
                // Repeated neighbours (and a closing copy of the first vertex) add nothing to the outline.
                if (ring.Count == 0 || !Same(ring[ring.Count - 1], vertices.Count - 1))
                    ring.Add(vertices.Count - 1);
            }
            while (ring.Count > 1 && Same(ring[0], ring[ring.Count - 1]))
                ring.RemoveAt(ring.Count - 1);
            contours.Add(ring);
        }

        public void Tessellate(WindingRule windingRule = WindingRule.EvenOdd)
        {
            var rings = contours.Where(r => r.Count >= 3 && Area(r) != 0).ToList();
            var depth = rings.Select(r => rings.Count(s => s != r && Inside(vertices[r[0]], s))).ToList();
            var result = new List<int>();
            for (int o = 0; o < rings.Count; o++)
            {
                if (depth[o] % 2 != 0)
                    continue;
                var outer = Oriented(rings[o], true);
                // A hole belongs to the smallest outer contour one level up that holds it.
                var holes = new List<List<int>>();
                for (int h = 0; h < rings.Count; h++)
                {
                    if (depth[h] != depth[o] + 1 || !Inside(vertices[rings[h][0]], rings[o]))
                        continue;
                    bool nearer = Enumerable.Range(0, rings.Count).Any(k => k != o && depth[k] == depth[o]
                        && Math.Abs(Area(rings[k])) < Math.Abs(Area(rings[o])) && Inside(vertices[rings[h][0]], rings[k]));
                    if (!nearer)
                        holes.Add(Oriented(rings[h], false));
                }
                foreach (var hole in holes.OrderByDescending(x => x.Max(i => vertices[i].X)).ToList())
                {
                    holes.Remove(hole);
                    Bridge(outer, hole, holes);
                }
                EarClip(outer, result);
            }
            Elements = result.ToArray();
        }

        private bool Same(int a, int b)
        {
            return vertices[a].X == vertices[b].X && vertices[a].Y == vertices[b].Y;
        }

        private double Area(List<int> ring)
        {
            double a = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                a += vertices[ring[j]].X * vertices[ring[i]].Y - vertices[ring[i]].X * vertices[ring[j]].Y;
            return a / 2;
        }

        private List<int> Oriented(List<int> ring, bool counterClockwise)
        {
            var r = new List<int>(ring);
            if (Area(r) > 0 != counterClockwise)
                r.Reverse();
            return r;
        }

        private bool Inside(ContourVertex p, List<int> ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                ContourVertex a = vertices[ring[i]], b = vertices[ring[j]];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        private double Cross(int a, int b, int c)
        {
            ContourVertex pa = vertices[a], pb = vertices[b], pc = vertices[c];
            return (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
        }

        private bool Crosses(int p, int q, int a, int b)
        {
            double d1 = Cross(p, q, a), d2 = Cross(p, q, b), d3 = Cross(a, b, p), d4 = Cross(a, b, q);
            return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
        }

        private bool CrossesAny(int p, int q, List<int> ring)
        {
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if (Crosses(p, q, ring[j], ring[i]))
                    return true;
            return false;
        }

        /// <summary>
        /// Joins the hole into the outer ring by a pair of edges from the hole's rightmost vertex to the
        /// nearest outer vertex that it sees.
        /// </summary>
        private void Bridge(List<int> outer, List<int> hole, List<List<int>> otherHoles)
        {
            int m = 0;
            for (int i = 1; i < hole.Count; i++)
                if (vertices[hole[i]].X > vertices[hole[m]].X)
                    m = i;
            ContourVertex pm = vertices[hole[m]];
            var order = Enumerable.Range(0, outer.Count).OrderBy(i =>
            {
                double dx = vertices[outer[i]].X - pm.X, dy = vertices[outer[i]].Y - pm.Y;
                return dx * dx + dy * dy;
            });
            int best = order.First();
            foreach (var i in order)
            {
                if (!CrossesAny(hole[m], outer[i], outer) && !CrossesAny(hole[m], outer[i], hole)
                    && !otherHoles.Any(h => CrossesAny(hole[m], outer[i], h)))
                {
                    best = i;
                    break;
                }
            }
            var insert = new List<int>();
            for (int k = 0; k <= hole.Count; k++)
                insert.Add(hole[(m + k) % hole.Count]);
            insert.Add(outer[best]);
            outer.InsertRange(best + 1, insert);
        }

        private void EarClip(List<int> poly, List<int> result)
        {
            int i = 0, fails = 0;
            while (poly.Count > 3)
            {
                int n = poly.Count;
                int ia = (i + n - 1) % n, ib = i % n, ic = (i + 1) % n;
                int a = poly[ia], b = poly[ib], c = poly[ic];
                double cr = Cross(a, b, c);
                double ab2 = Dist2(a, b), bc2 = Dist2(b, c);
                if (Math.Abs(cr) <= 1e-12 * Math.Sqrt(ab2 * bc2))
                {
                    // A corner without area (a repeated or straight-through vertex) is dropped.
                    poly.RemoveAt(ib);
                    i = ib;
                    fails = 0;
                }
                else if ((cr > 0 && IsEar(poly, a, b, c)) || fails >= n)
                {
                    // After a whole round without an ear (self-crossing input) a corner is cut anyway.
                    result.Add(a);
                    result.Add(b);
                    result.Add(c);
                    poly.RemoveAt(ib);
                    i = ib;
                    fails = 0;
                }
                else
                {
                    i = ic;
                    fails++;
                }
            }
            if (poly.Count == 3 && Cross(poly[0], poly[1], poly[2]) != 0)
                result.AddRange(poly);
        }

        private double Dist2(int a, int b)
        {
            double dx = vertices[a].X - vertices[b].X, dy = vertices[a].Y - vertices[b].Y;
            return dx * dx + dy * dy;
        }

        private bool IsEar(List<int> poly, int a, int b, int c)
        {
            foreach (var p in poly)
            {
                if (Same(p, a) || Same(p, b) || Same(p, c))
                    continue;
                if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0)
                    return false;
            }
            return true;
        }
    }
}

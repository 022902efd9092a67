/*
 * Holds a cubic Bezier segment that can be moved, scaled, parsed from a text record and written to
 * or read from DVG. Drawing and bounds both go through Tessellate, which samples the curve at
 * fixed parameter steps; XpsDataParser also builds temporary instances only to tessellate path
 * curves.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG.Elements
{
    /// <summary>
    /// A cubic Bezier curve from p0 to p3 with control points p1 and p2.
    /// </summary>
    public class CubicBezier : DWGElement
    {
        public Double2 p0, p1, p2, p3;

        public CubicBezier(Double2 p0, Double2 p1, Double2 p2, Double2 p3, int rgb, int layer)
        {
            this.p0 = p0;
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
            this.rgb = rgb;
            this.layerid = layer;
        }

        public override void Translate(Double2 offset)
        {
            p0 += offset;
            p1 += offset;
            p2 += offset;
            p3 += offset;
        }

        public override void Scale(double s)
        {
            p0 *= s;
            p1 *= s;
            p2 *= s;
            p3 *= s;
        }

        /// <summary>
        /// 17 points along the curve, from p0 to p3.
        /// </summary>
        public List<Double2> Tessellate()
        {
            // A fixed 16 segments whatever the curve's length, so longer curves get longer chords.
            const int n = 16;
            var points = new List<Double2>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                // Bernstein weights: at t = 0.5 they are 1/8, 3/8, 3/8, 1/8, so the midpoint is
                // (p0 + 3 p1 + 3 p2 + p3) / 8; t = 0 and t = 1 give p0 and p3.
                double t = (double)i / n, u = 1 - t;
                points.Add(p0 * (u * u * u) + p1 * (3 * u * u * t) + p2 * (3 * u * t * t) + p3 * (t * t * t));
            }
            return points;
        }

        public override void UpdateBS(AABS aabs)
        {
            // Bounds come from the 17 samples, so they follow the curve rather than the control
            // points.
            aabs.Update(Tessellate());
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            AddPolyline(Tessellate(), rgb, lines, colors);
        }

        /// <summary>
        /// Record "CubicBezier x0 y0 x1 y1 x2 y2 x3 y3 rgb layer".
        /// </summary>
        public static CubicBezier Parse(string[] tokens)
        {
            // Tokens 1 to 8 become v[0] to v[7], the x,y pairs of p0 to p3; token 9 is the colour
            // and token 10 the layer.
            var v = tokens.Skip(1).Take(8).Select(t => double.Parse(t, Globals.nfi)).ToArray();
            return new CubicBezier(new Double2(v[0], v[1]), new Double2(v[2], v[3]), new Double2(v[4], v[5]), new Double2(v[6], v[7]),
                int.Parse(tokens[9]), int.Parse(tokens[10]));
        }

        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("CubicBezier",
                new XAttribute("p0", p0.ToString()),
                new XAttribute("p1", p1.ToString()),
                new XAttribute("p2", p2.ToString()),
                new XAttribute("p3", p3.ToString()),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null);
        }

        static internal CubicBezier ReadXml(XElement node)
        {
            // The layer is 0 here; ReadXmlNode overwrites layerid.
            return new CubicBezier(Double2.Parse(node.Attribute("p0").Value), Double2.Parse(node.Attribute("p1").Value),
                Double2.Parse(node.Attribute("p2").Value), Double2.Parse(node.Attribute("p3").Value), ReadRgb(node), 0);
        }
    }
}

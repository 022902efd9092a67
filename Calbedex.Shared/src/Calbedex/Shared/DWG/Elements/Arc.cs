/*
 * Represents a circular arc that can be moved, scaled, parsed from a text record and written to or
 * read from DVG. Both drawing and bounds go through Tessellate: UpdateBS feeds the sampled points
 * to the box, and AddLines chains them into segments with the base class's AddPolyline. Start and
 * end may lie at different distances from the centre; the radius is blended between them along the
 * sweep.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG.Elements
{
    /// <summary>
    /// A circular arc running counter-clockwise from start to end about center; start equal to end
    /// gives a full circle.
    /// </summary>
    public class Arc : DWGElement
    {
        public Double2 start;
        public Double2 end;
        public Double2 center;

        public Arc(Double2 start, Double2 end, Double2 center, int rgb, int layer)
        {
            this.start = start;
            this.end = end;
            this.center = center;
            this.rgb = rgb;
            this.layerid = layer;
        }

        public override void Translate(Double2 offset)
        {
            start += offset;
            end += offset;
            center += offset;
        }

        public override void Scale(double s)
        {
            start *= s;
            end *= s;
            center *= s;
        }

        /// <summary>
        /// Points along the arc, at most 1/64 turn apart, from start to end.
        /// </summary>
        public List<Double2> Tessellate()
        {
            Double2 d0 = start - center, d1 = end - center;
            double r0 = Math.Sqrt(d0.X * d0.X + d0.Y * d0.Y), r1 = Math.Sqrt(d1.X * d1.X + d1.Y * d1.Y);
            double a0 = Math.Atan2(d0.Y, d0.X);
            // The raw angle difference is pushed into (0, 2π], so the arc always runs
            // counter-clockwise, and equal ends give a full circle rather than nothing.
            double sweep = Math.Atan2(d1.Y, d1.X) - a0;
            while (sweep <= 0)
                sweep += 2 * Math.PI;
            // One segment per π/32 of sweep, rounded up: a quarter turn gives 16 segments (17
            // points), a full circle 64.
            int n = Math.Max(1, (int)Math.Ceiling(sweep / (Math.PI / 32)));
            var points = new List<Double2>(n + 1) { start };
            for (int i = 1; i < n; i++)
            {
                // Angle and radius both step linearly, so ends at different radii give a spiral
                // piece between them.
                double a = a0 + sweep * i / n, r = r0 + (r1 - r0) * i / n;
                points.Add(center + new Double2(Math.Cos(a) * r, Math.Sin(a) * r));
            }
            // The exact end is appended rather than computed, so the last point equals end.
            points.Add(end);
            return points;
        }

        public override void UpdateBS(AABS aabs)
        {
            // Bounds use the sampled points, so a bulging arc widens the box beyond its endpoints.
            aabs.Update(Tessellate());
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            AddPolyline(Tessellate(), rgb, lines, colors);
        }

        /// <summary>
        /// Record "Arc sx sy ex ey cx cy rgb layer".
        /// </summary>
        public static Arc Parse(string[] tokens)
        {
            // Token 0 is the record name; tokens 1 to 6 are three x,y pairs read with Globals.nfi,
            // token 7 the colour and token 8 the layer.
            return new Arc(
                new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi)),
                new Double2(double.Parse(tokens[3], Globals.nfi), double.Parse(tokens[4], Globals.nfi)),
                new Double2(double.Parse(tokens[5], Globals.nfi), double.Parse(tokens[6], Globals.nfi)),
                int.Parse(tokens[7]), int.Parse(tokens[8]));
        }

        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Arc",
                new XAttribute("start", start.ToString()),
                new XAttribute("end", end.ToString()),
                new XAttribute("center", center.ToString()),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null);
        }

        static internal Arc ReadXml(XElement node)
        {
            // The layer is left at 0 here; ReadXmlNode sets layerid afterwards.
            return new Arc(Double2.Parse(node.Attribute("start").Value), Double2.Parse(node.Attribute("end").Value),
                Double2.Parse(node.Attribute("center").Value), ReadRgb(node), 0);
        }
    }
}

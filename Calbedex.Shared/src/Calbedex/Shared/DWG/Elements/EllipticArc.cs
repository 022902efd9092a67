/*
 * Models an elliptic arc in centre, axis and ratio form with parameter angles. It is moved,
 * scaled, parsed from text records and round-tripped through DVG, and like Arc it draws and bounds
 * itself through Tessellate, whose points feed both AddLines and the bounding box.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG.Elements
{
    /// <summary>
    /// An elliptic arc: center, major semi-axis vector, minor/major ratio, and the parameter angles
    /// (radians) it runs counter-clockwise between. Point(t) = center + axis*cos t + minor*sin t,
    /// where minor is axis turned a quarter turn counter-clockwise and scaled by ratio.
    /// </summary>
    public class EllipticArc : DWGElement
    {
        public Double2 center;
        public Double2 axis;
        public double ratio;
        public double startAngle;
        public double endAngle;

        public EllipticArc(Double2 center, Double2 axis, double ratio, double startAngle, double endAngle, int rgb, int layer)
        {
            this.center = center;
            this.axis = axis;
            this.ratio = ratio;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            this.rgb = rgb;
            this.layerid = layer;
        }

        public override void Translate(Double2 offset)
        {
            // Only the centre moves: axis is a vector relative to the centre and the angles are
            // parameters, so neither changes under translation.
            center += offset;
        }

        public override void Scale(double s)
        {
            center *= s;
            // Scaling axis also scales the minor semi-axis, which is derived from axis and ratio;
            // ratio and angles stay as they are.
            axis *= s;
        }

        /// <summary>
        /// Points along the arc, at most 1/64 turn of parameter apart.
        /// </summary>
        public List<Double2> Tessellate()
        {
            // The sweep is brought into (0, 2π]: start 3π/2 and end π/2 give -π, then π; equal
            // angles give a full ellipse.
            double sweep = endAngle - startAngle;
            while (sweep <= 0)
                sweep += 2 * Math.PI;
            // At most π/32 of parameter per segment: a half ellipse uses 32 segments, a full one
            // 64.
            int n = Math.Max(1, (int)Math.Ceiling(sweep / (Math.PI / 32)));
            // Axis turned a quarter turn counter-clockwise and scaled by ratio: axis (2, 0) with
            // ratio 0.5 gives (0, 1).
            var minor = new Double2(-axis.Y * ratio, axis.X * ratio);
            var points = new List<Double2>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double t = startAngle + sweep * i / n;
                // With that example and centre (0, 0), t = 0 gives (2, 0) and t = π/2 gives (0,
                // 1); the last point is computed, not copied as in Arc.
                points.Add(center + axis * Math.Cos(t) + minor * Math.Sin(t));
            }
            return points;
        }

        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(Tessellate());
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            AddPolyline(Tessellate(), rgb, lines, colors);
        }

        /// <summary>
        /// Record "Ellip cx cy ax ay ratio start end rgb layer".
        /// </summary>
        public static EllipticArc Parse(string[] tokens)
        {
            return new EllipticArc(
                new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi)),
                new Double2(double.Parse(tokens[3], Globals.nfi), double.Parse(tokens[4], Globals.nfi)),
                double.Parse(tokens[5], Globals.nfi), double.Parse(tokens[6], Globals.nfi), double.Parse(tokens[7], Globals.nfi),
                int.Parse(tokens[8]), int.Parse(tokens[9]));
        }

        public override XElement WriteXml(bool addLayer)
        {
            // Doubles use the round-trip "R" format with Globals.nfi, so ratio and angles read
            // back unchanged through ReadXml.
            return new XElement("Ellip",
                new XAttribute("center", center.ToString()),
                new XAttribute("axis", axis.ToString()),
                new XAttribute("ratio", ratio.ToString("R", Globals.nfi)),
                new XAttribute("start", startAngle.ToString("R", Globals.nfi)),
                new XAttribute("end", endAngle.ToString("R", Globals.nfi)),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null);
        }

        static internal EllipticArc ReadXml(XElement node)
        {
            // The layer is 0 here; ReadXmlNode sets layerid afterwards.
            return new EllipticArc(Double2.Parse(node.Attribute("center").Value), Double2.Parse(node.Attribute("axis").Value),
                double.Parse(node.Attribute("ratio").Value, Globals.nfi), double.Parse(node.Attribute("start").Value, Globals.nfi),
                double.Parse(node.Attribute("end").Value, Globals.nfi), ReadRgb(node), 0);
        }
    }
}

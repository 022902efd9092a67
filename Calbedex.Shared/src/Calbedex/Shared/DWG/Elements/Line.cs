/*
 * Represents a straight segment that can be moved, scaled, bounded, drawn as a single segment, and
 * converted to and from text records and DVG.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG.Elements
{
    /// <summary>
    /// Needs no tessellation: its two endpoints are its whole geometry.
    /// </summary>
    public class Line : DWGElement
    {
        public Double2 start;
        public Double2 end;

        public Line(Double2 start, Double2 end, int rgb, int layer)
        {
            this.start = start;
            this.end = end;
            this.rgb = rgb;
            this.layerid = layer;
        }

        public override void Translate(Double2 offset)
        {
            start += offset;
            end += offset;
        }

        public override void Scale(double s)
        {
            start *= s;
            end *= s;
        }

        public override void UpdateBS(AABS aabs)
        {
            // The endpoints suffice for bounds, since every point of the segment lies between
            // them.
            aabs.Update(start);
            aabs.Update(end);
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            // AddPolyline emits exactly one segment here: two points and two copies of rgb; aabs
            // is not used.
            AddPolyline(new List<Double2> { start, end }, rgb, lines, colors);
        }

        /// <summary>
        /// Record "Line x1 y1 x2 y2 rgb layer".
        /// </summary>
        public static Line Parse(string[] tokens)
        {
            // Tokens 1 to 4 are the endpoints, token 5 the colour and token 6 the layer.
            return new Line(
                new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi)),
                new Double2(double.Parse(tokens[3], Globals.nfi), double.Parse(tokens[4], Globals.nfi)),
                int.Parse(tokens[5]), int.Parse(tokens[6]));
        }

        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Line",
                new XAttribute("start", start.ToString()),
                new XAttribute("end", end.ToString()),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null);
        }

        static internal Line ReadXml(XElement node)
        {
            // The layer is 0 here; ReadXmlNode overwrites it.
            return new Line(Double2.Parse(node.Attribute("start").Value), Double2.Parse(node.Attribute("end").Value), ReadRgb(node), 0);
        }
    }
}

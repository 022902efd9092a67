using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG
{
    /// <summary>
    /// One drawing element read from a drawing file or DVG, in drawing units.
    /// </summary>
    public abstract class DWGElement
    {
        /// <summary>Colour as 0xRRGGBB.</summary>
        public int rgb;
        /// <summary>Index into the drawing's layer list, -1 for none.</summary>
        public int layerid;

        public abstract void Translate(Double2 offset);

        /// <summary>Scales the element about the origin.</summary>
        public abstract void Scale(double s);

        /// <summary>Grows aabs to hold the element.</summary>
        public abstract void UpdateBS(AABS aabs);

        /// <summary>
        /// Adds the element's outline as line segments: two points per segment in lines, one colour
        /// per point in colors. aabs may be null.
        /// </summary>
        public abstract void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs);

        /// <summary>The DVG element; the layer attribute is written only if addLayer.</summary>
        public abstract XElement WriteXml(bool addLayer);

        /// <summary>
        /// Reads one DVG element by its name, on the given layer; null for names that are no element.
        /// </summary>
        public static DWGElement ReadXmlNode(XElement node, int layerId)
        {
            DWGElement e;
            switch (node.Name.LocalName)
            {
                case "Text": e = Text.ReadXml(node, layerId); break;
                case "Mesh": e = Mesh.ReadXml(node, layerId); break;
                case "Point": e = EndPoint.ReadXml(node); break;
                case "UCS": e = UCS.ReadXml(node); break;
                case "Wall": e = Wall.ReadXml(node, layerId); break;
                case "Line": e = Line.ReadXml(node); break;
                case "Arc": e = Arc.ReadXml(node); break;
                case "Polyline": e = Polyline.ReadXml(node, layerId); break;
                case "Ellip": e = EllipticArc.ReadXml(node); break;
                case "CubicBezier": e = CubicBezier.ReadXml(node); break;
                case "Font": e = Font.ReadXml(node); break;
                default: return null;
            }
            e.layerid = layerId;
            return e;
        }

        /// <summary>Reads the optional rgb attribute; 0 when absent.</summary>
        internal static int ReadRgb(XElement node)
        {
            int rgb = 0;
            if (node.Attribute("rgb") != null)
                int.TryParse(node.Attribute("rgb").Value, out rgb);
            return rgb;
        }

        /// <summary>Adds the points of a tessellated curve as consecutive segments.</summary>
        internal static void AddPolyline(List<Double2> points, int rgb, List<Double2> lines, List<int> colors)
        {
            for (int i = 0; i + 1 < points.Count; i++)
            {
                lines.Add(points[i]);
                lines.Add(points[i + 1]);
                colors.Add(rgb);
                colors.Add(rgb);
            }
        }
    }
}

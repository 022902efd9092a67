/*
 * Groups primitives under one element: moving, scaling, bounding and drawing are passed to each
 * child in list order, and DVG reading and writing nest the children inside a Polyline element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG.Elements
{
    /// <summary>
    /// A chain of Line and Arc primitives; in DVG they are its child elements.
    /// </summary>
    public class Polyline : DWGElement
    {
        public List<DWGElement> primitives;

        public Polyline(List<DWGElement> primitives, int rgb, int layerid)
        {
            this.primitives = primitives;
            this.rgb = rgb;
            this.layerid = layerid;
        }

        public override void Translate(Double2 offset)
        {
            foreach (var p in primitives)
                p.Translate(offset);
        }

        public override void Scale(double s)
        {
            foreach (var p in primitives)
                p.Scale(s);
        }

        public override void UpdateBS(AABS aabs)
        {
            foreach (var p in primitives)
                p.UpdateBS(aabs);
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            // Each primitive draws with its own rgb; the polyline's rgb is not used in drawing.
            foreach (var p in primitives)
                p.AddLines(ref lines, ref colors, aabs);
        }

        public override XElement WriteXml(bool addLayer)
        {
            // Children are written without a layer attribute, since on reading they all take the
            // polyline's layerId.
            return new XElement("Polyline",
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null,
                primitives.Select(p => p.WriteXml(false)));
        }

        static internal Polyline ReadXml(XElement node, int layerId)
        {
            // Child names that ReadXmlNode does not know give null and are dropped.
            var primitives = node.Elements().Select(e => ReadXmlNode(e, layerId)).Where(e => e != null).ToList();
            return new Polyline(primitives, ReadRgb(node), layerId);
        }
    }
}

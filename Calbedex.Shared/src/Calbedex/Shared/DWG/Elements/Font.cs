using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.DWG.Elements
{
    /// <summary>
    /// A font the drawing's texts use: its family (or file) name, which Text.fontname refers to, and
    /// its TrueType bytes when the drawing carries them (empty otherwise). It has no geometry.
    /// </summary>
    public class Font : DWGElement
    {
        public string name;
        public byte[] ttf;

        public Font(string name, byte[] ttf)
        {
            this.name = name;
            this.ttf = ttf;
        }

        public override void Translate(Double2 offset)
        {
        }

        public override void Scale(double s)
        {
        }

        public override void UpdateBS(AABS aabs)
        {
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
        }

        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Font",
                new XAttribute("name", LoadDWG.XmlSafe(name ?? "", "_")),
                ttf != null && ttf.Length > 0 ? new XAttribute("ttf", Convert.ToBase64String(ttf)) : null,
                addLayer ? new XAttribute("layer", layerid.ToString()) : null);
        }

        static internal Font ReadXml(XElement node)
        {
            var ttf = node.Attribute("ttf");
            return new Font(node.Attribute("name").Value, ttf != null ? Convert.FromBase64String(ttf.Value) : new byte[0]);
        }
    }
}

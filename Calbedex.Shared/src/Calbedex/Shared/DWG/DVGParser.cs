using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using static Calbedex.Shared.DWG.LoadDWG;
using System.IO;

namespace Calbedex.Shared.DWG
{
    internal class DVGParser
    {
        /// <summary>
        /// Layers get ids in document order, starting at 0, and elements inside a layer take that
        /// id. Top-level non-layer elements must carry a numeric "layer" attribute. Returns null
        /// when dvg is null, with layers left empty.
        /// </summary>
        internal static List<DWGElement> GetDVGData(XElement dvg, out List<DWGLayer> layers, Dictionary<string, string[]> arguments, Func<string, bool> ElementTypeMatcher = null)
        {
            List<DWGElement> elements = new List<DWGElement>();
            layers = new List<DWGLayer>();

            if (dvg == null)
                return null;

            var graphics = dvg;
            foreach (var descendant in graphics.Elements())
            {
                if (descendant.NodeType == XmlNodeType.Element)
                {
                    if (descendant.Name == "Layer")
                    {
                        var layer = new DWGLayer();
                        layer.id = layers.Count();
                        layer.name = descendant.Attribute("name").Value;
                        layer.off = Boolean.Parse(descendant.Attribute("off").Value);
                        layers.Add(layer);
                        // Descendants, not Elements, so elements nested at any depth inside a
                        // layer are collected.
                        var elementsInLayer = descendant.Descendants().ToList();

                        foreach (var el in elementsInLayer)
                        {
                            if (ElementTypeMatcher == null || ElementTypeMatcher(el.Name.LocalName))
                            {
                                // ReadXmlNode may return null; those nodes are dropped.
                                var newObject = DWGElement.ReadXmlNode(el, layer.id);
                                if (newObject != null)
                                    elements.Add(newObject);
                            }
                        }
                    }
                    else
                    {
                        if (ElementTypeMatcher == null || ElementTypeMatcher(descendant.Name.LocalName))
                        {
                            var layerID = Int32.Parse(descendant.Attribute("layer").Value);
                            var newObject = DWGElement.ReadXmlNode(descendant, layerID);
                            if (newObject != null)
                                elements.Add(newObject);
                        }
                    }
                }
            }

            return elements;
        }

        internal static List<DWGElement> GetDVGData(string fileName, out List<DWGLayer> layers, Dictionary<string, string[]> arguments)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };

            XElement dvg;
            try
            {
                using (var reader = XmlReader.Create(fileName, settings))
                {
                    dvg = XElement.Load(reader);
                }
            }
            catch (XmlException e)
            {
                // On a parse failure the raw text is read again and mended before a second parse;
                // a second failure is not caught.
                string content = File.ReadAllText(fileName);
                // Only the character the parser complained about is stripped as a character
                // reference.
                if (e.Message.Contains("0x0E"))
                {
                    content = content.Replace("&#xE;", string.Empty);
                }
                if (e.Message.Contains("0x1E"))
                {
                    content = content.Replace("&#x1E;", string.Empty);
                }
                StringBuilder sb = new StringBuilder();

                // Copies the file through, rebuilding each txt value up to the next "\" />"
                // without quotes and angle brackets, which would otherwise break the markup. For
                // txt="a"b<c>" /> the value becomes abc.
                int from = 0;
                int pos = content.IndexOf("txt=\"", from, StringComparison.Ordinal);
                while (pos != -1)
                {
                    int endIdx = pos + "txt=\"".Length;
                    sb.Append(content, from, endIdx - from);
                    int nextEqOr = content.IndexOf("\" />", endIdx, StringComparison.Ordinal);
                    // A value with no "\" />" after it is left as it stands.
                    if (nextEqOr == -1)
                        nextEqOr = endIdx;
                    string value = content.Substring(endIdx, nextEqOr - endIdx).Replace("\"", string.Empty);
                    value = value.Replace("<", string.Empty);
                    value = value.Replace(">", string.Empty);
                    sb.Append(value);
                    // Copying resumes at the closing quote, which keeps the attribute closed.
                    from = nextEqOr;
                    pos = content.IndexOf("txt=\"", from, StringComparison.Ordinal);
                }
                sb.Append(content, from, content.Length - from);
                using (var reader = XmlReader.Create(new StringReader(sb.ToString()), settings))
                {
                    dvg = XElement.Load(reader);
                }
            }

            var convertedDvg = GetDVGData(dvg, out layers, arguments);
            return convertedDvg;
        }
    }
}

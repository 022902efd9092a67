/*
 * Turns a drawing XML document into a flat list of DWGElement objects and a list of DWGLayer
 * records. The file overload loads the XML. If that load throws an XmlException, it cleans the raw
 * text and loads it once more. Either way it passes the root element to the XElement overload,
 * which walks the root's direct children.
 */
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
        /// Elements come back in document order. The optional matcher filters on each element's
        /// local name before it is read, and a null matcher lets every element through.
        /// </summary>
        internal static List<DWGElement> GetDVGData(XElement dvg, out List<DWGLayer> layers, Dictionary<string, string[]> arguments, Func<string, bool> elementTypeMatcher = null)
        {
            List<DWGElement> elements = new List<DWGElement>();
            layers = new List<DWGLayer>();

            // A null root gives null rather than an empty list, although layers has already been
            // set to an empty list.
            if (dvg == null)
                return null;

            foreach (var child in dvg.Elements())
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    if (child.Name == "Layer")
                    {
                        var layer = new DWGLayer();
                        // Ids are 0-based positions in document order, so the third Layer child
                        // gets id 2. The numeric layer attribute on other children refers to these
                        // numbers.
                        layer.id = layers.Count();
                        layer.name = child.Attribute("name").Value;
                        layer.off = Boolean.Parse(child.Attribute("off").Value);
                        layers.Add(layer);
                        // Descendants covers every depth below the layer, not only its direct
                        // children.
                        var elementsInLayer = child.Descendants().ToList();

                        foreach (var el in elementsInLayer)
                        {
                            if (elementTypeMatcher == null || elementTypeMatcher(el.Name.LocalName))
                            {
                                var newObject = DWGElement.ReadXmlNode(el, layer.id);
                                // ReadXmlNode returns null for nodes it cannot turn into an
                                // element, and those are dropped.
                                if (newObject != null)
                                    elements.Add(newObject);
                            }
                        }
                    }
                    else
                    {
                        if (elementTypeMatcher == null || elementTypeMatcher(child.Name.LocalName))
                        {
                            var layerID = Int32.Parse(child.Attribute("layer").Value);
                            var newObject = DWGElement.ReadXmlNode(child, layerID);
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
            // DTDs are parsed, but with no resolver nothing external is fetched. The retry reuses
            // the same settings.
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
                string content = File.ReadAllText(fileName);
                // Each of these two character references is stripped only when the parser's
                // message names it.
                if (e.Message.Contains("0x0E"))
                {
                    content = content.Replace("&#xE;", string.Empty);
                }
                if (e.Message.Contains("0x1E"))
                {
                    content = content.Replace("&#x1E;", string.Empty);
                }
                StringBuilder sb = new StringBuilder();

                int from = 0;
                // Each txt value, up to the next closing " />, loses its quotes and angle
                // brackets, so txt="a"b<c" /> becomes txt="abc" />.
                int pos = content.IndexOf("txt=\"", from, StringComparison.Ordinal);
                while (pos != -1)
                {
                    int valueStart = pos + "txt=\"".Length;
                    sb.Append(content, from, valueStart - from);
                    int valueEnd = content.IndexOf("\" />", valueStart, StringComparison.Ordinal);
                    // A value with no "\" />" after it is left as it stands.
                    if (valueEnd == -1)
                        valueEnd = valueStart;
                    string value = content.Substring(valueStart, valueEnd - valueStart).Replace("\"", string.Empty);
                    value = value.Replace("<", string.Empty);
                    value = value.Replace(">", string.Empty);
                    sb.Append(value);
                    // Resuming at valueEnd keeps the closing " /> in the copy, because the next
                    // append starts there.
                    from = valueEnd;
                    pos = content.IndexOf("txt=\"", from, StringComparison.Ordinal);
                }
                sb.Append(content, from, content.Length - from);
                // An XmlException from this second load is not caught and reaches the caller.
                using (var reader = XmlReader.Create(new StringReader(sb.ToString()), settings))
                {
                    dvg = XElement.Load(reader);
                }
            }

            return GetDVGData(dvg, out layers, arguments);
        }
    }
}

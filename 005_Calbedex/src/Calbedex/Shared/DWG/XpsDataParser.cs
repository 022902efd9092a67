using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Calbedex.Shared.DWG
{
    /// <summary>
    /// Turns the XPS elements of a DWFx/XPS page into drawing elements.
    /// </summary>
    internal class XpsDataParser
    {
        public class RenderTransform
        {
            public RenderTransform(string matrix, RenderTransform parent, XElement owner)
            {
            }
        }

        public abstract class XpsElement
        {
            public abstract IEnumerable<DWGElement> ToDWGElements(int layer, bool idColoring);
        }

        public class XpsPath : XpsElement
        {
            public double? StrokeWidth;

            public override IEnumerable<DWGElement> ToDWGElements(int layer, bool idColoring)
            {
                yield break;
            }
        }

        public static List<XpsElement> ParseElement(XElement element, RenderTransform transform, DWFxParser.GraphicsExtensions2D extensions,
            DWFxParser.ObjectDefinitions definitions, DWFxParser.GraphicsDictionary resources, Dictionary<string, DWFxParser.FontReference> fonts, string basePath)
        {
            return new List<XpsElement>();
        }
    }
}

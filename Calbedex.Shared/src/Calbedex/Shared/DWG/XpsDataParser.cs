/*
 * Converts the XPS markup of a DWFx page into drawing elements in two stages. ParseElement walks
 * Canvas trees recursively, composing each element's transform with its parent's so every point
 * reaches page space with y flipped up, and turns Path elements into XpsPath figures (curves and
 * arcs cut into points) and Glyphs into XpsGlyphs holding a Text. Each result carries the name of
 * the object it belongs to, taken from the extensions' name lookup or inherited from an ancestor.
 * ToDWGElements then builds a Mesh or returns the Text, optionally replacing colours with one
 * derived from that name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Util;

namespace Calbedex.Shared.DWG
{
    /// <summary>
    /// Turns the XPS elements of a DWFx/XPS page (Canvas, Path, Glyphs) into drawing elements, in page
    /// units with y pointing up (XPS y is negated).
    /// </summary>
    internal class XpsDataParser
    {
        /// <summary>
        /// The placement in force for an element: its XPS matrix "m11,m12,m21,m22,dx,dy" applied after
        /// the parent's, and the name of the nearest named ancestor (the object it belongs to).
        /// </summary>
        public class RenderTransform
        {
            public double M11 = 1, M12, M21, M22 = 1, Dx, Dy;
            public string Name;

            public RenderTransform(string matrix, RenderTransform parent, string name)
            {
                // The matrix needs at least six numbers, separated by commas or spaces and read
                // with invariant culture.
                var v = matrix.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                M11 = v[0]; M12 = v[1]; M21 = v[2]; M22 = v[3]; Dx = v[4]; Dy = v[5];
                Name = name;
                if (parent != null)
                {
                    // Local first, then the parent: p' = parent(local(p)).
                    double m11 = M11 * parent.M11 + M12 * parent.M21, m12 = M11 * parent.M12 + M12 * parent.M22;
                    double m21 = M21 * parent.M11 + M22 * parent.M21, m22 = M21 * parent.M12 + M22 * parent.M22;
                    // The local offset passes through the parent's matrix before the parent's own
                    // offset is added: local scale 2 under a parent shift of 10 gives M11 = 2 and
                    // Dx = 10, mapping local (1, 0) to (12, 0).
                    double dx = Dx * parent.M11 + Dy * parent.M21 + parent.Dx, dy = Dx * parent.M12 + Dy * parent.M22 + parent.Dy;
                    M11 = m11; M12 = m12; M21 = m21; M22 = m22; Dx = dx; Dy = dy;
                    // A null name inherits the parent's, so elements under a named group belong to
                    // that object.
                    Name = name ?? parent.Name;
                }
            }

            /// <summary>The page point (y up) of a local XPS point.</summary>
            public Double2 Apply(Double2 p)
            {
                // Only the final y is negated: the identity maps local (3, 5) to page (3, -5).
                return new Double2(M11 * p.X + M21 * p.Y + Dx, -(M12 * p.X + M22 * p.Y + Dy));
            }

            /// <summary>The local XPS point of a page point (y up); the inverse of Apply.</summary>
            public Double2 Invert(Double2 p)
            {
                // Undoes Apply in reverse order: y is negated back, the offset removed, then the
                // 2x2 part inverted through its determinant.
                double x = p.X - Dx, y = -p.Y - Dy, det = M11 * M22 - M12 * M21;
                return new Double2((M22 * x - M21 * y) / det, (-M12 * x + M11 * y) / det);
            }

            /// <summary>The mean length scale of the matrix.</summary>
            public double Scale { get { return Math.Sqrt(Math.Abs(M11 * M22 - M12 * M21)); } }
        }

        public abstract class XpsElement
        {
            /// <summary>Name of the object the element belongs to, null if none.</summary>
            public string ObjectName;

            public abstract IEnumerable<DWGElement> ToDWGElements(int layer, bool idColoring);

            /// <summary>With idColoring the colour tells the object (from its name), black for none.</summary>
            protected int Colour(int rgb, bool idColoring)
            {
                if (!idColoring)
                    return rgb;
                // The first six characters of the MD5Tool.Calculate string for the UTF-8 name,
                // read as hex, give a 24-bit colour, so all elements of one object share a colour.
                return ObjectName == null ? 0 : Convert.ToInt32(MD5Tool.Calculate(Encoding.UTF8.GetBytes(ObjectName)).Substring(0, 6), 16);
            }
        }

        public class XpsPath : XpsElement
        {
            /// <summary>Figures in page units; closed ones repeat their first point at the end.</summary>
            public List<List<Double2>> Figures = new List<List<Double2>>();
            /// <summary>
            /// One flag per figure, in the same order as Figures.
            /// </summary>
            public List<bool> Closed = new List<bool>();
            /// <summary>
            /// Stroke and Fill are null when absent or fully transparent; StrokeWidth is set only
            /// together with a stroke.
            /// </summary>
            public int? Stroke;
            public double? StrokeWidth;
            public int? Fill;
            public byte[] Texture;
            /// <summary>The texture coordinate of a page point, when Texture is set.</summary>
            public Func<Double2, Double2> TextureUV;

            public override IEnumerable<DWGElement> ToDWGElements(int layer, bool idColoring)
            {
                if (Figures.Count == 0 || (Stroke == null && Fill == null && Texture == null))
                    yield break;
                // The first colour prefers the stroke and the second the fill, each falling back
                // on the other and then 0, so a fill-only path still has an edge colour.
                var mesh = new Mesh(Colour(Stroke ?? Fill ?? 0, idColoring), Colour(Fill ?? Stroke ?? 0, idColoring), StrokeWidth ?? 0, layer, Texture);
                if (Fill != null || Texture != null)
                {
                    // Filled figures are those closed or with more than two points; an open
                    // two-point figure is left out. Each is copied before it goes to the mesh.
                    var closed = Figures.Where((f, i) => Closed[i] || f.Count > 2).Select(f => f.ToList()).ToList();
                    mesh.AddEvenOddPolygons(closed, Stroke != null, true);
                    // UVs are computed after the polygons exist, one per mesh vertex, through the
                    // TextureUV that SetTexture sets together with Texture.
                    if (Texture != null)
                        mesh.UV.AddRange(mesh.Vertices.Select(TextureUV));
                }
                else
                {
                    // Stroke only: each figure with at least one segment is added on its own.
                    foreach (var f in Figures.Where(f => f.Count > 1))
                        mesh.AddPolygon(f.ToList(), true, false);
                }
                yield return mesh;
            }
        }

        public class XpsGlyphs : XpsElement
        {
            public Text Text;

            public override IEnumerable<DWGElement> ToDWGElements(int layer, bool idColoring)
            {
                // The stored Text is updated in place and returned itself.
                Text.layerid = layer;
                Text.rgb = Colour(Text.rgb, idColoring);
                yield return Text;
            }
        }

        /// <summary>
        /// Reads one page element (and, for a Canvas, everything in it) under the given transform.
        /// extensions, definitions, resources and fonts may be null.
        /// </summary>
        public static List<XpsElement> ParseElement(XElement element, RenderTransform transform, DWFxParser.GraphicsExtensions2D extensions,
            DWFxParser.ObjectDefinitions definitions, DWFxParser.GraphicsDictionary resources, Dictionary<string, DWFxParser.FontReference> fonts, string basePath)
        {
            var result = new List<XpsElement>();
            string name = Attr(element, "Name");
            // The element's own name through the extensions lookup comes first, else the object
            // carried by the parent transform.
            string objectName = ObjectName(name, extensions) ?? transform.Name;
            // The RenderTransform attribute, else the first Matrix attribute under the property
            // element such as Canvas.RenderTransform.
            string matrix = Attr(element, "RenderTransform") ?? PropertyChild(element, "RenderTransform")?.Descendants().Select(d => Attr(d, "Matrix")).FirstOrDefault(m => m != null);
            // Without a matrix the identity is still composed with the parent, so placement and
            // object name carry down.
            var t = new RenderTransform(matrix ?? "1,0,0,1,0,0", transform, objectName);
            XpsElement xps = null;
            switch (element.Name.LocalName)
            {
                case "Canvas":
                    // Children whose names contain a dot are property elements and are not drawn;
                    // each other child is parsed under this canvas's transform.
                    foreach (var child in element.Elements().Where(c => !c.Name.LocalName.Contains(".")))
                        result.AddRange(ParseElement(child, t, extensions, definitions, resources, fonts, basePath));
                    break;
                case "Path":
                    xps = ParsePath(element, t, resources, basePath);
                    break;
                case "Glyphs":
                    xps = ParseGlyphs(element, t, name, extensions, fonts);
                    break;
            }
            if (xps != null)
            {
                xps.ObjectName = objectName;
                result.Add(xps);
            }
            return result;
        }

        private static string Attr(XElement e, string name)
        {
            // Attributes match by local name, so namespace prefixes don't matter; null when
            // absent.
            return e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
        }

        private static XElement PropertyChild(XElement e, string property)
        {
            return e.Elements().FirstOrDefault(c => c.Name.LocalName == e.Name.LocalName + "." + property);
        }

        private static string ObjectName(string name, DWFxParser.GraphicsExtensions2D extensions)
        {
            object o;
            // Null unless the name is in the lookup and maps to an ObjectElement.
            if (name == null || extensions == null || !extensions.fpageNameLookup.TryGetValue(name, out o))
                return null;
            return (o as DWFxParser.GraphicsExtensions2D.ObjectElement)?.Name;
        }

        private static double Num(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>XPS colour "#RRGGBB", "#AARRGGBB" or "sc#[a,]r,g,b" as 0xRRGGBB; null if fully transparent or absent.</summary>
        private static int? ParseColour(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            s = s.Trim();
            if (s.StartsWith("sc#"))
            {
                // The three-value form has no alpha; with four values, alpha 0 means transparent.
                var v = s.Substring(3).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
                if (v.Length == 4 && v[0] == 0)
                    return null;
                // Components are clamped to [0, 1] and scaled to 255: "sc#1,0.5,0,0" gives red
                // 128, so 0x800000; the last three values are used in both forms.
                Func<double, int> c = x => (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 255);
                return (c(v[v.Length - 3]) << 16) | (c(v[v.Length - 2]) << 8) | c(v[v.Length - 1]);
            }
            if (!s.StartsWith("#"))
                return null;
            // "#RRGGBB" has no alpha byte; in the nine-character form a zero alpha means
            // transparent and any other alpha is dropped, so "#80FF0000" gives 0xFF0000.
            uint argb = uint.Parse(s.Substring(1), NumberStyles.HexNumber);
            if (s.Length == 9 && (argb >> 24) == 0)
                return null;
            return (int)(argb & 0xFFFFFF);
        }

        private static XpsPath ParsePath(XElement element, RenderTransform t, DWFxParser.GraphicsDictionary resources, string basePath)
        {
            var path = new XpsPath();
            string data = Attr(element, "Data");
            var dataChild = PropertyChild(element, "Data");
            // Figures are gathered in element coordinates and mapped to page space once below,
            // while closed flags go straight into path.Closed in the same order.
            var local = new List<List<Double2>>();
            // The Data attribute wins over a Path.Data child; within the child, each PathGeometry
            // contributes both its Figures string and its PathFigure children.
            if (data != null)
                ParseGeometry(data, local, path.Closed);
            else if (dataChild != null)
                foreach (var g in dataChild.Elements().Where(e => e.Name.LocalName == "PathGeometry"))
                {
                    if (Attr(g, "Figures") != null)
                        ParseGeometry(Attr(g, "Figures"), local, path.Closed);
                    foreach (var f in g.Elements().Where(e => e.Name.LocalName == "PathFigure"))
                        ParseFigure(f, local, path.Closed);
                }
            path.Figures = local.Select(f => f.Select(t.Apply).ToList()).ToList();

            path.Stroke = ParseColour(Attr(element, "Stroke"));
            // Thickness defaults to 1 and is scaled by the transform: 0.5 under a uniform scale of
            // 2 gives 1.
            if (path.Stroke != null)
                path.StrokeWidth = (Attr(element, "StrokeThickness") != null ? Num(Attr(element, "StrokeThickness")) : 1.0) * t.Scale;
            string fill = Attr(element, "Fill");
            var brush = PropertyChild(element, "Fill")?.Elements().FirstOrDefault(e => e.Name.LocalName == "ImageBrush");
            // The Substring(15) below drops the fifteen characters of "{StaticResource", then the
            // closing brace and spaces, leaving the key.
            if (fill != null && fill.StartsWith("{StaticResource"))
            {
                // An image brush from the graphics dictionary, e.g. "{StaticResource key}".
                string key = fill.Substring(15).TrimEnd('}').Trim();
                DWFxParser.GraphicsDictionary.Resource r;
                // Without a dictionary or a matching key neither fill nor texture is set; a
                // resource's Data is preferred over reading its file.
                if (resources != null && resources.Resources.TryGetValue(key, out r))
                    SetTexture(path, t, r.Data ?? File.ReadAllBytes(r.Path), r.Transform, null);
            }
            else if (brush != null && basePath != null)
            {
                // An inline ImageBrush needs basePath; its source is taken relative to it with
                // leading slashes removed.
                string source = Attr(brush, "ImageSource");
                SetTexture(path, t, File.ReadAllBytes(Path.Combine(basePath, source.TrimStart('/', '\\'))), Attr(brush, "Transform"), Attr(brush, "Viewport"));
            }
            else
            {
                // A plain colour fill; a texture branch leaves Fill null.
                path.Fill = ParseColour(fill);
            }
            return path;
        }

        /// <summary>
        /// Fills the path with an image: the texture coordinate of a point is the point in brush space
        /// (element and brush transforms undone) relative to the viewport (the unit square if none).
        /// </summary>
        private static void SetTexture(XpsPath path, RenderTransform t, byte[] image, string brushTransform, string viewport)
        {
            // The brush transform has no parent; the viewport is x, y, width, height and defaults
            // to the unit square.
            var bt = new RenderTransform(brushTransform ?? "1,0,0,1,0,0", null, null);
            var vp = (viewport ?? "0,0,1,1").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
            path.Texture = image;
            path.TextureUV = p =>
            {
                // The page point goes back to element space; t.Invert also turns y down again.
                var b = t.Invert(p);
                // bt.Invert expects y up and negates it, so b.Y is negated first to cancel that.
                b = bt.Invert(new Double2(b.X, -b.Y));
                // With viewport 0,0,100,50 the brush point (50, 25) gives (0.5, 0.5).
                return new Double2((b.X - vp[0]) / vp[2], (b.Y - vp[1]) / vp[3]);
            };
        }

        private static XpsGlyphs ParseGlyphs(XElement element, RenderTransform t, string name, DWFxParser.GraphicsExtensions2D extensions, Dictionary<string, DWFxParser.FontReference> fonts)
        {
            string text = Attr(element, "UnicodeString");
            if (string.IsNullOrEmpty(text))
                return null;
            // A leading "{}" markup escape is removed so text starting with a brace survives.
            if (text.StartsWith("{}"))
                text = text.Substring(2);
            var origin = new Double2(Num(Attr(element, "OriginX")), Num(Attr(element, "OriginY")));
            // The em size is scaled by the transform: 10 under scale 2 gives 20.
            double size = Num(Attr(element, "FontRenderingEmSize")) * t.Scale;
            // The matrix's x-axis angle, negated because y is flipped: M11 = 0, M12 = 1 gives
            // -π/2.
            float rot = (float)-Math.Atan2(t.M12, t.M11);

            // The font is looked up by the file name of FontUri among the package fonts.
            string fontUri = Attr(element, "FontUri") ?? "";
            // The name starts as the file name without extension; a package font whose key equals
            // it or appears in the URI gives its family name instead, the first such entry in
            // dictionary order.
            string fontFile = Path.GetFileNameWithoutExtension(fontUri);
            string fontname = fontFile;
            if (fonts != null)
            {
                var f = fonts.FirstOrDefault(x => x.Key == fontFile || fontUri.Contains(x.Key)).Value;
                if (f != null)
                    fontname = f.FamilyName;
            }

            var align = Text.Alignment.Left;
            var pos = t.Apply(origin);
            object o = null;
            var style = name != null && extensions != null && extensions.fpageNameLookup.TryGetValue(name, out o) ? o as DWFxParser.GraphicsExtensions2D.RenditionSyncElement : null;
            // Only centred text is repositioned; other text starts at the transformed origin, left
            // aligned.
            if (style != null && style.StartPoint != null && style.Text_HAlign != null && style.Text_HAlign.ToLower().Contains("center"))
            {
                // Centred text is placed at its start point, the anchor the drawing gives for it.
                var sp = style.StartPoint.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
                // The transformed start point is also stored back on the style object.
                style.StartPointTransformed = t.Apply(new Double2(sp[0], sp[1]));
                pos = style.StartPointTransformed;
                align = Text.Alignment.Center;
            }
            string simulation = Attr(element, "StyleSimulations") ?? "";
            // A missing or transparent fill gives 0; the layer argument 0 is replaced in
            // ToDWGElements.
            var txt = new Text(pos, rot, (float)size, align, ParseColour(Attr(element, "Fill")) ?? 0, text, 0, fontname);
            // Bold and italic come from the style or from StyleSimulations values containing those
            // words.
            txt.bold = (style != null && style.Bold) || simulation.Contains("Bold");
            txt.italic = (style != null && style.Italic) || simulation.Contains("Italic");
            txt.underline = style != null && style.Underline;
            return new XpsGlyphs { Text = txt };
        }

        private static void ParseFigure(XElement figure, List<List<Double2>> figures, List<bool> closed)
        {
            // Each segment's points are "x,y" pairs separated by spaces.
            var pts = new List<Double2> { ParsePoint(Attr(figure, "StartPoint")) };
            foreach (var s in figure.Elements())
            {
                var points = (Attr(s, "Points") ?? Attr(s, "Point") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint).ToList();
                switch (s.Name.LocalName)
                {
                    case "PolyLineSegment":
                        pts.AddRange(points);
                        break;
                    case "PolyBezierSegment":
                        // Cubic segments take points three at a time and quadratic ones two at a
                        // time; an incomplete tail is ignored.
                        for (int i = 0; i + 2 < points.Count; i += 3)
                            AddBezier(pts, points[i], points[i + 1], points[i + 2]);
                        break;
                    case "PolyQuadraticBezierSegment":
                        for (int i = 0; i + 1 < points.Count; i += 2)
                            AddQuadratic(pts, points[i], points[i + 1]);
                        break;
                    case "ArcSegment":
                        var size = ParsePoint(Attr(s, "Size"));
                        // The arc ends at its Point; Size holds the radii and SweepDirection
                        // Clockwise sets the flag.
                        AddArc(pts, size.X, size.Y, Num(Attr(s, "RotationAngle") ?? "0"), Attr(s, "IsLargeArc") == "true", Attr(s, "SweepDirection") == "Clockwise", points[0]);
                        break;
                }
            }
            bool isClosed = Attr(figure, "IsClosed") == "true";
            // Closed figures repeat their start point so a chain of segments closes the outline.
            if (isClosed)
                pts.Add(pts[0]);
            figures.Add(pts);
            closed.Add(isClosed);
        }

        private static Double2 ParsePoint(string s)
        {
            var v = s.Split(',');
            return new Double2(Num(v[0]), Num(v[1]));
        }

        /// <summary>
        /// Reads the XPS abbreviated geometry syntax (F, M, L, H, V, C, Q, S, A, Z; lower case relative)
        /// into point lists, curves cut into segments.
        /// </summary>
        private static void ParseGeometry(string data, List<List<Double2>> figures, List<bool> closed)
        {
            // Splits into tokens: command letters (any letter but e or E, which belong to
            // exponents), numbers split by spaces or commas, and a sign that starts a new number
            // unless it follows an exponent, so "M10-5L3e-2,4" gives M, 10, -5, L, 3e-2, 4.
            var tokens = new List<string>();
            var sb = new StringBuilder();
            foreach (char c in data)
            {
                bool letter = char.IsLetter(c) && c != 'e' && c != 'E';
                if (letter || c == ' ' || c == ',' || ((c == '-' || c == '+') && sb.Length > 0 && sb[sb.Length - 1] != 'e' && sb[sb.Length - 1] != 'E'))
                {
                    if (sb.Length > 0)
                        tokens.Add(sb.ToString());
                    sb.Clear();
                    if (letter)
                        tokens.Add(c.ToString());
                    else if (c == '-' || c == '+')
                        sb.Append(c);
                }
                else
                    sb.Append(c);
            }
            if (sb.Length > 0)
                tokens.Add(sb.ToString());

            int k = 0;
            char cmd = 'M';
            List<Double2> current = null;
            // pen is the current point; lastControl is the second control point of the previous
            // cubic, used by S.
            Double2 pen = Double2.Zero, lastControl = Double2.Zero;
            Func<double> next = () => Num(tokens[k++]);
            // Every point of one relative command uses the pen from before that command.
            Func<bool, Double2> point = rel => { var p = new Double2(next(), next()); return rel ? pen + p : p; };
            while (k < tokens.Count)
            {
                // A number where a letter could be repeats the last command.
                if (char.IsLetter(tokens[k][0]))
                    cmd = tokens[k++][0];
                bool rel = char.IsLower(cmd);
                switch (char.ToUpper(cmd))
                {
                    case 'F':
                        k++;
                        break;
                    case 'M':
                        pen = point(rel);
                        current = new List<Double2> { pen };
                        figures.Add(current);
                        closed.Add(false);
                        // Coordinate pairs after a move are lines, relative after m.
                        cmd = rel ? 'l' : 'L';
                        break;
                    case 'L':
                        pen = point(rel);
                        current.Add(pen);
                        break;
                    case 'H':
                        // H and V change one coordinate; the relative form adds to the pen's.
                        pen = new Double2(next() + (rel ? pen.X : 0), pen.Y);
                        current.Add(pen);
                        break;
                    case 'V':
                        pen = new Double2(pen.X, next() + (rel ? pen.Y : 0));
                        current.Add(pen);
                        break;
                    case 'C':
                        {
                            var c1 = point(rel); var c2 = point(rel); var e = point(rel);
                            AddBezier(current, c1, c2, e);
                            lastControl = c2;
                            pen = e;
                            break;
                        }
                    case 'S':
                        {
                            // The first control mirrors the previous one through the pen: pen (10,
                            // 0) and last control (8, 2) give (12, -2); after a non-cubic command
                            // it is the pen itself.
                            var c1 = pen + (pen - lastControl); var c2 = point(rel); var e = point(rel);
                            AddBezier(current, c1, c2, e);
                            lastControl = c2;
                            pen = e;
                            break;
                        }
                    case 'Q':
                        {
                            var c = point(rel); var e = point(rel);
                            AddQuadratic(current, c, e);
                            pen = e;
                            break;
                        }
                    case 'A':
                        {
                            double rx = next(), ry = next(), angle = next();
                            // Flags are read as numbers, any nonzero value being true; a set sweep
                            // flag means clockwise.
                            bool large = next() != 0, sweep = next() != 0;
                            var e = point(rel);
                            AddArc(current, rx, ry, angle, large, sweep, e);
                            pen = e;
                            break;
                        }
                    case 'Z':
                        // Z repeats the start point, marks the latest figure closed and returns
                        // the pen to the start.
                        current.Add(current[0]);
                        closed[closed.Count - 1] = true;
                        pen = current[0];
                        break;
                    default:
                        k++;
                        break;
                }
                // After anything but C or S the reflection point resets to the pen.
                if (char.ToUpper(cmd) != 'C' && char.ToUpper(cmd) != 'S')
                    lastControl = pen;
            }
        }

        private static void AddBezier(List<Double2> pts, Double2 c1, Double2 c2, Double2 e)
        {
            // Tessellated from the last point already in the list; the first sample is skipped so
            // that point isn't repeated, leaving 16 points appended.
            var curve = new CubicBezier(pts[pts.Count - 1], c1, c2, e, 0, 0).Tessellate();
            pts.AddRange(curve.Skip(1));
        }

        private static void AddQuadratic(List<Double2> pts, Double2 c, Double2 e)
        {
            var s = pts[pts.Count - 1];
            // A quadratic is raised to a cubic with controls two thirds of the way toward c: s (0,
            // 0), c (3, 3), e (6, 0) give (2, 2) and (4, 2).
            AddBezier(pts, s + (c - s) * (2.0 / 3), e + (c - e) * (2.0 / 3), e);
        }

        /// <summary>
        /// An elliptic arc to e (SVG endpoint form): radii, x-axis rotation in degrees, large-arc and
        /// clockwise flags (clockwise in XPS y-down space).
        /// </summary>
        private static void AddArc(List<Double2> pts, double rx, double ry, double angle, bool large, bool clockwise, Double2 e)
        {
            var s = pts[pts.Count - 1];
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            // Zero radius or no movement becomes a straight segment to e.
            if (rx == 0 || ry == 0 || s == e)
            {
                pts.Add(e);
                return;
            }
            double phi = angle * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (s.X - e.X) / 2, dy = (s.Y - e.Y) / 2;
            // Half the chord, rotated into the ellipse's own axes.
            double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
            double l = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            // Radii too small to span the chord are scaled up until it just fits: rx = ry = 1 from
            // (0, 0) to (4, 0) gives l = 4, so both become 2.
            if (l > 1)
            {
                rx *= Math.Sqrt(l);
                ry *= Math.Sqrt(l);
            }
            double num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
            // The sign picks one of the two possible centres by the large-arc and clockwise flags;
            // Max(0, …) keeps rounding from going below zero after the radius fit.
            double f = Math.Sqrt(Math.Max(0, num / (rx * rx * y1 * y1 + ry * ry * x1 * x1))) * (large == clockwise ? -1 : 1);
            double cx1 = f * rx * y1 / ry, cy1 = -f * ry * x1 / rx;
            double cx = cos * cx1 - sin * cy1 + (s.X + e.X) / 2, cy = sin * cx1 + cos * cy1 + (s.Y + e.Y) / 2;
            // Start and sweep angles are measured on the unit circle after dividing by the radii.
            double a0 = Math.Atan2((y1 - cy1) / ry, (x1 - cx1) / rx);
            double da = Math.Atan2((-y1 - cy1) / ry, (-x1 - cx1) / rx) - a0;
            // The sweep takes the sign of the direction: positive for clockwise, which is
            // increasing angle in y-down space, negative otherwise.
            if (clockwise && da < 0) da += 2 * Math.PI;
            if (!clockwise && da > 0) da -= 2 * Math.PI;
            // Intermediate points are at most π/32 apart; the exact e is appended last.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 32)));
            for (int i = 1; i < n; i++)
            {
                double a = a0 + da * i / n;
                double x = rx * Math.Cos(a), y = ry * Math.Sin(a);
                pts.Add(new Double2(cos * x - sin * y + cx, sin * x + cos * y + cy));
            }
            pts.Add(e);
        }
    }
}

/*
 * Defines five drawing element types: text labels, triangle-and-line meshes, single points,
 * coordinate systems and walls. Each overrides the same DWGElement members: moving (Translate),
 * scaling about the origin (Scale), growing an AABS bounding box (UpdateBS), appending line
 * segments for display (AddLines), and writing or reading an XML element (WriteXml/ReadXml). Text,
 * Mesh, UCS and Wall can also be built from a whitespace-split token array by a static Parse.
 * Text.Parse cleans formatting codes out of the raw label through DecodeText. Mesh turns polygons
 * into triangle indices with Mesher2D or Mesher2DLibTess. All types share the inherited rgb color
 * and layerid fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;

using Calbedex.Shared.DWG;


namespace Calbedex.Shared.DWG
{

    namespace Elements
    {
        public class Text : DWGElement
        {
            /// <summary>
            /// The numeric values matter: WriteXml stores the enum as its int (-1, 0 or 1) in
            /// "alignment", and ReadXml casts that int straight back, so renumbering members
            /// changes how saved files load.
            /// </summary>
            public enum Alignment
            {
                Left = -1,
                Center = 0,
                Right = 1,
            }


            public string fontname;
            public Double2 pos;
            public float rot;
            /// <summary>
            /// UpdateBS uses scale as the text height and half of it as the width of one character.
            /// </summary>
            public float scale;
            public string text;
            public Alignment align = Alignment.Left;

            /// <summary>
            /// The constructor and Parse leave these flags false. Only ReadXml sets them from
            /// attributes, and WriteXml stores them.
            /// </summary>
            public bool bold;
            public bool italic;
            public bool underline;



            /// <summary>
            /// col becomes the inherited rgb and layer becomes layerid. fontname may stay null, and
            /// WriteXml then writes it as an empty string.
            /// </summary>
            public Text(Double2 pos, float rot, float scale, Alignment alignment, int col, string text, int layer, string fontname = null)
            {
                this.pos = pos;
                this.rot = rot;
                this.text = text;
                this.scale = scale;
                this.align = alignment;
                this.rgb = col;
                this.layerid = layer;
                this.fontname = fontname;
            }

            public override String ToString()
            {
                // Numbers here use the current culture, unlike WriteXml, which formats rot and
                // scale with Globals.nfi.
                return "Text " + pos.X + " " + pos.Y + " " + rot + " " + scale + " " + (int)align + " " + text;
            }

            public override void Translate(Double2 offset)
            {
                pos += offset;
            }

            /// <summary>
            /// Scaling is about the origin: with s = 2, a label at (3, 1) with scale 0.5 moves to
            /// (6, 2) and gets scale 1.
            /// </summary>
            public override void Scale(double s)
            {
                pos *= s;
                scale *= (float)s;
            }

            public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
            {
                // wont add text
            }


            /// <summary>
            /// Estimates the label's box from two corners: a lower corner offset1 and the opposite
            /// corner offset1 + offset2, with both offsets rotated by rot before being added to
            /// pos.
            /// </summary>
            public override void UpdateBS(AABS aabs)
            {
                // offset1 starts a full estimated width to the left (length * scale * 0.5) and 0.1
                // * scale below the baseline.
                Double2 offset1 = new Double2(-scale * this.text.Length * 0.5, -scale * 0.1);
                // With scale 2, four characters and rot = 0, the corners are: Left pos+(0,-0.2)
                // and pos+(4,1.8); Center pos+(-2,-0.2) and pos+(2,1.8); Right keeps X = -4,
                // giving pos+(-4,-0.2) and pos+(0,1.8).
                if (this.align == Alignment.Left)
                    offset1.X = 0;
                else if (this.align == Alignment.Center)
                    offset1.X *= 0.5;
                offset1.Rotate(this.rot);
                // offset2 spans the estimated width (scale * length * 0.5) and the full height
                // (scale), measured from the lower corner.
                Double2 offset2 = new Double2(scale * text.Length * 0.5, scale);
                offset2.Rotate(this.rot);
                aabs.Update(pos + offset1);
                aabs.Update(pos + offset1 + offset2);
            }
            /// <summary>
            /// Token layout: 1 and 2 give the position, 3 the rotation, 4 the scale, 5 the
            /// alignment flag, 6 the color and 7 the layer. The label itself is read from the raw
            /// line, so spaces inside it survive tokenizing.
            /// </summary>
            public static Text Parse(String[] tokens, string line, string font)
            {
                // The text starts after the first colon. If the line has no colon, IndexOf returns
                // -1, so p is 0 and the whole line is decoded as text.
                int p = line.IndexOf(":") + 1;
                // Parsing only ever yields Left or Center: any nonzero flag means Center, and
                // Right never comes from here.
                Alignment align = int.Parse(tokens[5]) != 0 ? Alignment.Center : Alignment.Left;
                string mtext = DecodeText(line.Substring(p));

                return new Text(
                      new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi)),
                      float.Parse(tokens[3], Globals.nfi),
                      float.Parse(tokens[4], Globals.nfi),
                      align, int.Parse(tokens[6]), mtext, int.Parse(tokens[7]), font);
            }

            public override XElement WriteXml(bool addLayer)
            {
                // Alignment is written twice: "alignment" holds the exact int, and "align" is true
                // only for Center. ReadXml prefers "alignment" and uses "align" only when
                // "alignment" is absent.
                return new XElement("Text",
                    new XAttribute("p", this.pos.ToString()),
                    new XAttribute("rot", this.rot.ToString(Globals.nfi)),
                    new XAttribute("scale", this.scale.ToString(Globals.nfi)),
                    new XAttribute("alignment", ((int)this.align).ToString()),
                    new XAttribute("align", (this.align == Alignment.Center).ToString()),
                    new XAttribute("fontname", this.fontname == null ? "" : LoadDWG.XmlSafe(this.fontname, "_")),
                    new XAttribute("bold", this.bold.ToString()),
                    new XAttribute("italic", this.italic.ToString()),
                    new XAttribute("underline", this.underline.ToString()),
                    new XAttribute("rgb", this.rgb.ToString()),
                    addLayer ? new XAttribute("layer", this.layerid.ToString()) : null,
                    new XAttribute("txt", LoadDWG.XmlSafe(this.text, " ")));
            }

            static internal Text ReadXml(XElement node, int layerId)
            {
                Alignment alignment = Alignment.Left;
                // When neither attribute exists, the alignment stays Left.
                if (node.Attribute("alignment") != null)
                    alignment = (Alignment)(int.Parse(node.Attribute("alignment").Value));
                else
                    if (node.Attribute("align") != null)
                    alignment = bool.Parse(node.Attribute("align").Value) ? Alignment.Center : Alignment.Left;
                // A missing or unparsable rgb leaves 0, because TryParse writes 0 to its out value
                // on failure.
                int rgb_ = 0;
                if (node.Attribute("rgb") != null)
                    int.TryParse(node.Attribute("rgb").Value, out rgb_);

                // The p, rot, scale and txt attributes are required: a missing one makes .Value
                // throw a NullReferenceException. A font name written from null comes back as an
                // empty string, not null.
                var e = new Text(Double2.Parse(node.Attribute("p").Value),
                  float.Parse(node.Attribute("rot").Value, Globals.nfi),
                  float.Parse(node.Attribute("scale").Value, Globals.nfi),
                    alignment,
                  rgb_,
                  node.Attribute("txt").Value,
                  layerId, node.Attribute("fontname") != null ? node.Attribute("fontname").Value : null);
                // Each flag is optional. An unparsable value sets the field to false, because
                // TryParse writes false on failure.
                var attr = node.Attribute("bold");
                if (attr != null) bool.TryParse(attr.Value, out e.bold);
                attr = node.Attribute("italic");
                if (attr != null) bool.TryParse(attr.Value, out e.italic);
                attr = node.Attribute("underline");
                if (attr != null) bool.TryParse(attr.Value, out e.underline);
                return e;
            }

            // Removes every formatting command of the form \code...;
            private static string StripCode(string s, string code)
            {
                // Example: StripCode("\fArial;Hi", "f") cuts from the backslash through the first
                // following semicolon and returns "Hi". It then recurses until no such code
                // remains.
                var i = s.IndexOf(@"\" + code);
                // Only the first remaining occurrence is checked. If no semicolon follows it, none
                // can follow a later one either, so returning here leaves nothing that could still
                // be stripped.
                if (i >= 0 && s.IndexOf(";", i) >= 0)
                    return StripCode(s.Substring(0, i) + s.Substring(s.IndexOf(";", i) + 1), code);
                else
                    return s;
            }

            /// <summary>
            /// Matches a backslash, the letter u and four letters or digits, which are captured as
            /// Value. The compiled instance is static and shared by all calls.
            /// </summary>
            private static Regex _regex = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);

            private static String Decoder(string value)
            {
                return _regex.Replace(
                    value,
                    m => ((char)int.Parse(m.Groups["Value"].Value,
                        System.Globalization.NumberStyles.HexNumber)).ToString());
            }

            /// <summary>
            /// The order matters. Fixed codes and braces are replaced first, the \f, \F, \W, \C,
            /// \A, \p, \H and \T codes are stripped next, and the remaining \U+ escapes are turned
            /// into characters last.
            /// </summary>
            public static string DecodeText(string s)
            {
                s = s.Replace("%%c", "Ø");
                s = s.Replace("%%197", "Å");
                // \P marks a paragraph break and becomes a newline.
                s = s.Replace("\\P", "\n");
                s = s.Replace("{", "").Replace("}", "");
                s = s.Replace("\x01", "");  // Remove weird 0x1 character
                s = s.Replace(@"\o\l", "");
                // This one specific escape is mapped before the generic \U+ handling below, so it
                // never reaches Decoder.
                s = s.Replace(@"\U+2082", "₂");
                // Each call removes every occurrence of that code, up to and including its
                // semicolon.
                s = StripCode(s, "f");
                s = StripCode(s, "F");
                s = StripCode(s, "W");
                s = StripCode(s, "C");
                s = StripCode(s, "A");
                s = StripCode(s, "p");
                s = StripCode(s, "H");
                s = StripCode(s, "T");

                if (s.Contains(@"\U+"))
                {
                    s = s.Replace(@"U+", "u");
                    s = Text.Decoder(s); 
                }

                return s;
            }


        }



        /// <summary>
        /// Holds geometry as one shared vertex list plus index lists: Triangles holds three indices
        /// per filled triangle, and Lines holds two per outline segment. rgb is the line color and
        /// FillRGB the fill color.
        /// </summary>
        public class Mesh : DWGElement
        {
            public int FillRGB;
            /// <summary>
            /// Raw texture bytes. WriteXml stores them as Base64 and ReadXml restores them, but
            /// they are not interpreted here.
            /// </summary>
            public byte[] TextureFile = null;
            public List<Double2> Vertices = new List<Double2>();
            public List<int> Triangles = new List<int>();
            public List<int> Lines = new List<int>();
            /// <summary>
            /// Only the XML round trip reads or writes UV.
            /// </summary>
            public List<Double2> UV = new List<Double2>(); // Sub textures

            public double LineWidth;
            public Mesh(int linecol, int fillcol, double linewidth, int layer, byte[] tex = null)
            {
                this.rgb = linecol;
                this.FillRGB = fillcol;
                this.LineWidth = linewidth;
                this.layerid = layer;
                this.TextureFile = tex;
            }

            /// <summary>
            /// Moves every vertex. Index lists stay valid because vertex order does not change.
            /// </summary>
            public override void Translate(Double2 offset)
            {
                for (int i = 0; i < this.Vertices.Count; i++)
                    this.Vertices[i] += offset;
            }

            /// <summary>
            /// Scales about the origin, and scales LineWidth by the same factor.
            /// </summary>
            public override void Scale(double s)
            {
                for (int i = 0; i < this.Vertices.Count; i++)
                    this.Vertices[i] *= s;
                LineWidth *= s;
            }

            public override void UpdateBS(AABS aabs)
            {
                foreach (var e in this.Vertices)
                    aabs.Update(e);
            }

            /// <summary>
            /// Each index in Lines appends one point and one color, so olines and colors grow in
            /// step. Lines [0,1,1,2] yields two segments: V0-V1 and V1-V2. aabs is not used.
            /// </summary>
            public override void AddLines(ref List<Double2> olines, ref List<int> colors, AABS aabs)
            {
                foreach (var line in this.Lines)
                {
                    olines.Add(this.Vertices[line]);
                    colors.Add(this.rgb);
                }
            }

            public override string ToString()
            {
                // Three semicolon-separated sections: vertices, line indices and triangle indices,
                // each joined with commas.
                return "Mesh" + ";" + GetStringList(this.Vertices) + ";" + GetStringList(Lines) + ";" + GetStringList(Triangles);
            }

            /// <summary>
            /// Tokens 1-4 give the line color, fill color, line width and layer. Token 5 is the
            /// vertex count and token 6 the data count. Vertex i then sits at tokens 7+2i and 8+2i.
            /// </summary>
            public static Mesh Parse(string[] tokens)
            {
                Mesh m = new Mesh(int.Parse(tokens[1]), int.Parse(tokens[2]), double.Parse(tokens[3], Globals.nfi), int.Parse(tokens[4]));
                int vertexCountToken = 5;
                int dataCountToken = 6;
                int vertexCount = int.Parse(tokens[vertexCountToken]);
                int dataCount = int.Parse(tokens[dataCountToken]);
                for (int i = 0; i < vertexCount; i++)
                    m.Vertices.Add(new Double2(double.Parse(tokens[vertexCountToken + 2 + i * 2], Globals.nfi), double.Parse(tokens[vertexCountToken + 3 + i * 2], Globals.nfi)));

                // Polygon data starts after the two count tokens and the vertexCount coordinate
                // pairs. For example, with vertexCount = 4 it starts at token 6 + 1 + 8 = 15.
                // dataCount counts the data tokens, headers included.
                int pos = 0, dstart = dataCountToken + 1 + vertexCount * 2;

                var polygon = new List<List<Double2>>() { new List<Double2>() };

                // pos counts consumed data tokens. Each record is a count followed by that many
                // vertex indices, and the loop ends once pos reaches dataCount.
                while (dataCount > pos)
                {
                    int recordVertexCount = int.Parse(tokens[dstart + pos++]);
                    // The sign of the count is dropped, so -3 and 3 both mean a triangle.
                    recordVertexCount = Math.Abs(recordVertexCount);
                    // Three indices become one triangle directly, without triangulation.
                    if (recordVertexCount == 3)
                    {
                        m.Triangles.Add(int.Parse(tokens[dstart + pos++]));
                        m.Triangles.Add(int.Parse(tokens[dstart + pos++]));
                        m.Triangles.Add(int.Parse(tokens[dstart + pos++]));
                    }
                    else
                    {
                        // A single polygon ring is reused for every record and cleared before each
                        // new one.
                        polygon[0].Clear();
                        var vertexIndices = new int[recordVertexCount];
                        for (int i = 0; i < recordVertexCount; i++)
                        {
                            vertexIndices[i] = int.Parse(tokens[dstart + pos++]);
                            polygon[0].Add(m.Vertices[vertexIndices[i]]);
                        }

                        // Each polygon record is triangulated on its own. The returned indices
                        // point into the local polygon list, so vertexIndices maps them back to mesh
                        // vertex indices.
                        var tris = Mesher2DLibTess.Triangulate(polygon, LibTessDotNet.WindingRule.EvenOdd);

                        foreach (var e in tris)
                            m.Triangles.Add(vertexIndices[e]);
                    }

                }

                return m;
            }

            /// <summary>
            /// Appends verts as new vertices starting at index i0. Optionally it adds outline
            /// segments and fill triangles that point at them. verts must hold at least one point.
            /// </summary>
            public void AddPolygon(List<Double2> verts, bool outline, bool fill)
            {
                int i0 = this.Vertices.Count;
                this.Vertices.AddRange(verts);
                if (outline)
                {
                    // This draws an open chain: n points give n-1 segments. The outline closes
                    // only when the last point repeats the first.
                    for (int i = 0; i < verts.Count - 1; i++)
                    {
                        this.Lines.Add(i + i0);
                        this.Lines.Add(i + 1 + i0);
                    }
                }

                // This changes the caller's list. The duplicate closing point stays in Vertices,
                // because it was appended above, but it is dropped before triangulation so the
                // mesher sees each corner once.
                if (verts[verts.Count - 1] == verts[0]) // remove last point
                    verts.RemoveAt(verts.Count - 1);

                if (fill)
                {
                    // Mesher2D returns indices into verts. Adding i0 maps them to this mesh's
                    // Vertices, and the removed last point does not shift them.
                    var tris = new Mesher2D().CreateMesh(verts.ToArray());
                    foreach (var tt in tris)
                        this.Triangles.Add(tt + i0);
                }
            }
            /// <summary>
            /// Add even-odd closed polygons, meaning that where two polygons overlap, none of the overlapping area is filled
            /// </summary>
            /// <param name="polygons">List of polygons with points</param>
            /// <param name="outline">Draw outlines</param>
            /// <param name="fill">Draw filled area with triangles</param>
            public void AddEvenOddPolygons(List<List<Double2>> polygons, bool outline, bool fill)
            {
                if (!outline && !fill)
                    return; // nothing to do
                
                // remove identical neighbouring points
                foreach (var polygon in polygons)
                {
                    // Edits the caller's lists in place. For example, [A,A,B,B,C] becomes [A,B,C].
                    // The last point is not compared with the first.
                    int i = 1;
                    while (i < polygon.Count)
                    {
                        if (polygon[i-1] == polygon[i])
                            polygon.RemoveAt(i);
                        else
                            i++;
                    }
                }

                // remove polygons with less than three vertices 
                if (!outline) // these can stil be handled if they are drawn as outlines
                    polygons = polygons.Where(x => x.Count > 2).ToList();

                // The vertex count before any polygon is appended. It is the offset for the
                // triangle indices below.
                int currentVertexCount = this.Vertices.Count;
                foreach (var polygon in polygons)
                {
                    if (outline)
                        for (int i = 0; i < polygon.Count-1; i++)
                        {
                            this.Lines.Add(this.Vertices.Count + i);
                            this.Lines.Add(this.Vertices.Count + i + 1);
                        }

                    this.Vertices.AddRange(polygon);
                }

                if (fill)
                {
                    // The offset below treats the returned indices as counting through the
                    // polygons in list order, which is the order they were appended to Vertices.
                    var triangles = Mesher2DLibTess.Triangulate(polygons, LibTessDotNet.WindingRule.EvenOdd);
                    // With currentVertexCount = 10, a returned index 2 becomes 12. When the mesh
                    // was empty, no shift is needed.
                    if (currentVertexCount > 0)
                        triangles = Array.ConvertAll<int, int>(triangles, x => x + currentVertexCount);

                    this.Triangles.AddRange(triangles);
                }
            }



            /// <summary>
            /// Joins the items' ToString results with commas. Mesh uses it for the index lists.
            /// </summary>
            private static string GetStringList<T>(List<T> list)
            {
                StringBuilder sb = new StringBuilder();
                bool notFirst = false;
                foreach (var e in list)
                {
                    if (notFirst) sb.Append(",");
                    notFirst = true;
                    sb.Append(e.ToString());
                }
                return sb.ToString();
            }

            /// <summary>
            /// For a List&lt;Double2&gt; argument, C# picks this non-generic overload over the
            /// generic one, so vertices and UVs are written with the format "0.######".
            /// </summary>
            private static string GetStringList(List<Double2> list)
            {
                StringBuilder sb = new StringBuilder();
                bool notFirst = false;
                foreach (var e in list)
                {
                    if (notFirst) sb.Append(",");
                    notFirst = true;
                    sb.Append(e.ToString("0.######"));
                }
                return sb.ToString();
            }


            /// <summary>
            /// WriteXml stores the line width with the invariant culture, and ReadXml reads it back
            /// with the same culture.
            /// </summary>
            public override XElement WriteXml(bool addLayer)
            {
                var node = new XElement("Mesh",
                        new XAttribute("rgb", this.rgb.ToString()),
                        new XAttribute("fillrgb", this.FillRGB.ToString()),
                        new XAttribute("linewidth", this.LineWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        new XAttribute("vertices", GetStringList(this.Vertices)),
                        new XAttribute("triangles", GetStringList(this.Triangles)),
                        new XAttribute("lines", GetStringList(this.Lines)),
                        addLayer ? new XAttribute("layer", this.layerid.ToString()) : null);
                // The texture (as Base64) and its UVs are stored only when present, and ReadXml
                // restores them only when the attributes exist.
                if (this.TextureFile != null)
                    node.Add(new XAttribute("texturefile", Convert.ToBase64String(this.TextureFile)));
                if (this.UV.Count > 0)
                    node.Add(new XAttribute("uv", GetStringList(this.UV)));
                return node;
            }

            /// <summary>
            /// The vertices, triangles and lines attributes are required, and the layer comes from
            /// the caller.
            /// </summary>
            static internal Mesh ReadXml(XElement node, int layerId)
            {

                var e = new Mesh(int.Parse(node.Attribute("rgb").Value),
                    int.Parse(node.Attribute("fillrgb").Value),
                    double.Parse(node.Attribute("linewidth").Value, System.Globalization.CultureInfo.InvariantCulture),
                    layerId);
                // RemoveEmptyEntries turns an empty attribute into an empty list rather than a
                // parse error.
                var verticesStr = node.Attribute("vertices").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var trianglesStr = node.Attribute("triangles").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var linesStr = node.Attribute("lines").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // These assignments replace the lists. Each comma-separated piece is parsed as one
                // whole Double2, so the round trip relies on a single Double2's text containing no
                // comma.
                e.Vertices = verticesStr.Select(x => Double2.Parse(x)).ToList();
                e.Triangles = trianglesStr.Select(x => {
                    return int.Parse(x);
                }).ToList();
                e.Lines = linesStr.Select(x => int.Parse(x)).ToList();

                var texture = node.Attribute("texturefile");
                if (texture != null)
                    e.TextureFile = Convert.FromBase64String(texture.Value);
                var uv = node.Attribute("uv");
                if (uv != null)
                    e.UV = uv.Value.Split(',').Select(x => Double2.Parse(x)).ToList();
                return e;
            }
        }


        /// <summary>
        /// A single point. It grows the bounding box but adds no lines.
        /// </summary>
        public class EndPoint : DWGElement
        {
            /// <summary>
            /// Endpoint
            /// </summary>
            public Double2 pos;
            public EndPoint(Double2 pos)
            {
                this.pos = pos;
            }

            public override String ToString()
            {
                return "Endpoint " + pos.X + " " + pos.Y;
            }

            public override void Translate(Double2 offset)
            {
                this.pos += offset;
            }

            public override void Scale(double s)
            {
                this.pos *= s;
            }

            public override void UpdateBS(AABS aabs)
            {
                aabs.Update(this.pos);
            }

            public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
            {
            }



            public override XElement WriteXml(bool addLayer)
            {
                // Written as a "Point" element holding only the position and the optional layer.
                return new XElement("Point",
                    new XAttribute("p", this.pos.ToString()),
                    addLayer ? new XAttribute("layer", this.layerid.ToString()) : null);
            }

            /// <summary>
            /// No layer is read, so layerid keeps whatever value DWGElement gives it.
            /// </summary>
            static internal EndPoint ReadXml(XElement node)
            {
                return new EndPoint(Double2.Parse(node.Attribute("p").Value));
            }
        }

        /// <summary>
        /// Stores an origin and two axis vectors. It adds neither bounds nor lines.
        /// </summary>
        public class UCS : DWGElement
        {

            public Double2 o; // origin
            public Double2 x; // x-axis
            public Double2 y; // y-axis
            public UCS(Double2 origin, Double2 xAxis, Double2 yAxis)
            {
                this.o = origin;
                this.x = xAxis;
                this.y = yAxis;
            }

            public override String ToString()
            {
                return "UCS " + o.X + " " + o.Y + " " + x.X + " " + x.Y + " " + y.X + " " + y.Y;
            }

            /// <summary>
            /// Moves only the origin; the axis vectors are directions and stay unchanged.
            /// </summary>
            public override void Translate(Double2 offset)
            {
                o += offset;
            }

            /// <summary>
            /// The origin is scaled with the drawing; the axes are directions and are left unchanged.
            /// </summary>
            public override void Scale(double s)
            {
                o *= s;
            }

            public override void UpdateBS(AABS aabs)
            {
            }

            public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
            {
            }


            /// <summary>
            /// Tokens 1-2 give the origin, 3-4 the X axis and 5-6 the Y axis.
            /// </summary>
            public static UCS Parse(String[] tokens)
            {
                return new UCS(
                      new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi)),
                      new Double2(double.Parse(tokens[3], Globals.nfi), double.Parse(tokens[4], Globals.nfi)),
                      new Double2(double.Parse(tokens[5], Globals.nfi), double.Parse(tokens[6], Globals.nfi)));
            }

            public override XElement WriteXml(bool addLayer)
            {
                return new XElement("UCS",
                    new XAttribute("origin", this.o.ToString()),
                    new XAttribute("x", this.x.ToString()),
                    new XAttribute("y", this.y.ToString()),
                    addLayer ? new XAttribute("layer", this.layerid.ToString()) : null);
            }

            /// <summary>
            /// No layer is read here, unlike the Text and Mesh readers.
            /// </summary>
            static internal UCS ReadXml(XElement node)
            {

                return new UCS(Double2.Parse(node.Attribute("origin").Value), Double2.Parse(node.Attribute("x").Value), Double2.Parse(node.Attribute("y").Value));
            }
        }
        /// <summary>
        /// Wall
        /// </summary>
        public class Wall : DWGElement
        {
            public string dbID;
            /// <summary>
            /// size is scaled with the wall in Scale, and UpdateBS does not use it.
            /// </summary>
            public Double2 size;
            public double CleanupRadius;

            public enum Alignment { Left, Right, Center, Baseline }

            public Alignment alignment;
            public Double3 start, end;

            public Wall(string id, Double2 size, double cleanup, Alignment align, Double3 start, Double3 end, int col)
            {
                this.dbID = id;
                this.size = size;
                this.CleanupRadius = cleanup;
                this.alignment = align;
                this.start = start;
                this.end = end;
                this.rgb = col;
            }

            public override String ToString()
            {
                return "Wall " + dbID + " " + size.X + " " + size.Y + " " + CleanupRadius + " "
                    + alignment.ToString() + " " + start.X + ',' + start.Y + ',' + start.Z + " " + end.X + ',' + end.Y + ',' + end.Z;
            }

            public override void Translate(Double2 offset)
            {
                this.start.XY += offset;
                this.end.XY += offset; // Z is untouched
            }

            /// <summary>
            /// Scaling is about the origin on all three axes, unlike Translate, which leaves Z
            /// alone.
            /// </summary>
            public override void Scale(double s)
            {
                this.start *= s; // Scales all three axes
                this.end *= s;
                this.size *= (float)s;
                this.CleanupRadius *= s;
            }

            /// <summary>
            /// Only the XY endpoints enter the box; the wall's size and Z are ignored.
            /// </summary>
            public override void UpdateBS(AABS aabs)
            {
                aabs.Update(this.start.XY);
                aabs.Update(this.end.XY);
            }
            public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
            {
            }
            /// <summary>
            /// Tokens: 1 is the id, 2-3 the size, 4 the cleanup radius, 5 the alignment name, 6-8
            /// the start and 9-11 the end.
            /// </summary>
            public static Wall Parse(String[] tokens)
            {
                // The color comes from hashing the start point's three tokens plus the end X
                // token. Masking with 0xF0F0F0 clears the sign bit and each channel's low nibble,
                // so every channel is a multiple of 16 from 0 to 240.
                int col = (tokens[6] + tokens[7] + tokens[8] + tokens[9]).GetHashCode() & 0xF0F0F0;

                // Enum.Parse needs the exact member name (Left, Right, Center or Baseline) and
                // throws ArgumentException for any other text.
                return new Wall(tokens[1], new Double2(double.Parse(tokens[2], Globals.nfi), double.Parse(tokens[3], Globals.nfi)), double.Parse(tokens[4], Globals.nfi),
                    (Alignment)Enum.Parse(typeof(Alignment), tokens[5]),
                    new Double3(double.Parse(tokens[6], Globals.nfi), double.Parse(tokens[7], Globals.nfi), double.Parse(tokens[8], Globals.nfi)),
                    new Double3(double.Parse(tokens[9], Globals.nfi), double.Parse(tokens[10], Globals.nfi), double.Parse(tokens[11], Globals.nfi)), col);
            }

            public override XElement WriteXml(bool addLayer)
            {
                // Alignment is stored by name, which matches how ReadXml parses it. No color
                // attribute is written.
                return new XElement("Wall",
                                new XAttribute("dbid", this.dbID),
                                new XAttribute("start", this.start.ToString()),
                                new XAttribute("end", this.end.ToString()),
                                new XAttribute("size", this.size.ToString()),
                                new XAttribute("cleanupradius", this.CleanupRadius.ToString(Globals.nfi)),
                                new XAttribute("align", this.alignment.ToString()),
                                addLayer ? new XAttribute("layer", this.layerid.ToString()) : null);
            }

            static internal Wall ReadXml(XElement node, int layerId)
            {
                // The XML holds no color, so the wall is rebuilt with color 0.
                return new Wall(node.Attribute("dbid").Value,
                    Double2.Parse(node.Attribute("size").Value),
                    double.Parse(node.Attribute("cleanupradius").Value, Globals.nfi),
                    (Wall.Alignment)(Enum.Parse(typeof(Wall.Alignment), node.Attribute("align").Value)),
                    Double3.Parse(node.Attribute("start").Value),
                    Double3.Parse(node.Attribute("end").Value), 0);
            }

        }

    }
}

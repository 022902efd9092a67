/*
 * Turns vector drawing files into one flat list of DWGElement objects, and can write such a list
 * back out as CalbedexVectorGraphics XML. GetDWGData picks a loader by file extension and gets
 * back text readers with one record per line. Each line is split into tokens and sent to a
 * per-keyword builder (CreateLine, CreateArc, CreatePolyLine, CreateClipPath and the image
 * builders). These builders share the parse state: the extents box, the endpoint set, the font
 * table, the pending clip paths and the image cache. After all streams are read, the list gets its
 * layer ids checked, endpoints appended and unit scaling applied, in that order. The static
 * helpers then work on the finished list: bounding, translating, outlier removal, culling and DVG
 * export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D.Clipper;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Calbedex.Shared.Util;

namespace Calbedex.Shared.DWG
{
    public class LoadDWG
    {
        /// <summary>
        /// One layer record, stored in the layers list at the index given by id, so an element's
        /// layerid can index that list directly.
        /// </summary>
        public class DWGLayer
        {
            public int id;
            public bool off;
            public string name;
            public override string ToString()
            {
                // Spaces in the name become underscores so the whole record stays space-separated,
                // e.g. an off layer "Wall A" gives "Layer 1 Wall_A".
                return "Layer " + (off ? "1" : "0") + " " + name.Replace(" ", "_");
            }

            public XElement WriteXml()
            {
                // The name passes through XmlSafe, so characters XML cannot hold become "_" and
                // the attribute can always be written.
                return new XElement("Layer", new XAttribute("name", XmlSafe(name, "_")), new XAttribute("off", off.ToString()));
            }
            /// <summary>
            /// Reads tokens[1] as the id and treats the layer as off when the sum of tokens[2] and
            /// tokens[3] is positive. The name is everything after the first ':' in the raw line,
            /// so names may contain spaces or commas. With no ':' at all, IndexOf gives -1,
            /// startIndex becomes 0 and the whole line is used as the name.
            /// </summary>
            public static DWGLayer Parse(string[] tokens, string line)
            {
                DWGLayer l = new DWGLayer();
                l.id = int.Parse(tokens[1], Globals.nfi);
                l.off = int.Parse(tokens[2], Globals.nfi) + int.Parse(tokens[3], Globals.nfi) > 0;
                int startIndex = line.IndexOf(":") + 1;
                l.name = line.Substring(startIndex);
                return l;
            }
        }

        /// <summary>
        /// Calculates the smallest AABS containing all the elements in the list.
        /// </summary>
        /// <param name="list">list of elements</param>
        /// <param name="excludeTextElements">True if text elements should be ignored.</param>
        public static AABS GetBoundingSquare(List<DWGElement> list, bool excludeTextElements)
        {
            AABS bs = new AABS();
            foreach (var element in list)
            {
                // The exact type comparison skips only elements whose runtime type is Text itself;
                // types derived from Text are still counted.
                if (excludeTextElements && element.GetType() == typeof(Text))
                    continue;
                element.UpdateBS(bs);
            }
            return bs;
        }
        /// <summary>Applies a translation to a draw list, so that the lower left of the bounding square of the elements in the list will be near origo.
        /// The intent is to make the values as small as possible.</summary>
        /// <param name="list">The dwg list</param>
        /// <param name="excludeText">A boolean indicating whether texts should be excluded for the calculation of the bounding square.</param>
        public static void TranslateToOrigo(List<DWGElement> list, bool excludeText)
        {
            AABS bs = GetBoundingSquare(list, excludeText);
            foreach (var element in list)
            {
                // Every element moves by the negated minimum corner, so the box that was measured
                // ends up with its minimum at (0,0).
                element.Translate(new Double2(-bs.Min.X, -bs.Min.Y));
            }
        }
        /// <summary>
        /// Removes objects that contribute too many elements in a single array position
        /// </summary>
        public static List<DWGElement> RemoveOutliers(List<DWGElement> list)
        {
            int width;
            int height;
            // Each element adds five samples to the grid, so the samples total five times the
            // element count; this threshold is 90% of that total. Because of this, at most one
            // cell can ever be counted as dense.
            var density = list.Count * 0.9f * 5;
            var bounds = GetBoundingSquare(list, false);
            // The grid is 32 cells on the longer side, and the shorter side is scaled to keep the
            // aspect ratio, clamped to 1..32. For bounds of 200 by 50, width is 32 and height is
            // (int)(32/200*50) = 8.
            if (bounds.Size.X / bounds.Size.Y > 1)
            {
                width = 32;
                height = Math.Min(32, Math.Max(1, (int)((32 / bounds.Size.X) * bounds.Size.Y)));
            }
            else
            {
                height = 32;
                width = Math.Min(32, Math.Max(1, (int)((32 / bounds.Size.Y) * bounds.Size.X)));
            }
            var distribution = new float[width, height];
            foreach (var element in list)
            {
                AABS bound = new AABS();
                element.UpdateBS(bound);
                // Each element's own box is sampled at its center and four corners, all relative
                // to the overall minimum, so every element lands in up to five cells.
                var positions = new Double2[]
                        {

                            bound.Center - bounds.Min,
                            bound.Min - bounds.Min,
                            new Double2(bound.Max.X, bound.Min.Y) - bounds.Min,
                            new Double2(bound.Min.X, bound.Max.Y) - bounds.Min,
                            bound.Max - bounds.Min
                        };
                foreach (var position in positions)
                {
                    // Positions are mapped to cell indices and clamped, so a point exactly on the
                    // maximum edge falls into the last cell rather than past the array.
                    int x = Math.Min(width - 1, Math.Max(0, (int)(position.X / bounds.Size.X * width)));
                    int y = Math.Min(height - 1, Math.Max(0, (int)(position.Y / bounds.Size.Y * height)));
                    distribution[x, y] += 1;
                }
            }
            var area = width * height;
            var numempty = 0f;
            var denseElements = new List<DWGElement>();
            bool hasDense = false;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // The counts are whole numbers, so below 0.1 means the cell received no
                    // samples.
                    if (distribution[x, y] < 0.1)
                        numempty++;
                    if (distribution[x, y] > density)
                    {

                        // This is the world-space center of cell (x,y), and limit is one cell
                        // size. Elements whose box center lies within one cell of it on both axes
                        // are kept as the dense cluster.
                        Double2 center = new Double2(
                            x * bounds.Size.X / width + (bounds.Size.X / width / 2) + bounds.Min.X, y * bounds.Size.Y / height + (bounds.Size.Y / height / 2) + bounds.Min.Y);
                        Double2 limit = new Double2(bounds.Size.X / width, bounds.Size.Y / height);
                        foreach (var element in list)
                        {
                            AABS bound = new AABS();
                            element.UpdateBS(bound);
                            if (Math.Abs(center.X - bound.Center.X) < limit.X && Math.Abs(center.Y - bound.Center.Y) < limit.Y)
                                denseElements.Add(element);
                        }
                        hasDense = true;
                    }
                }
            }
            // The cluster replaces the input only when more than 90% of the cells are empty and
            // one cell passed the density test. Otherwise the input list itself is returned
            // unchanged.
            if (numempty / area > 0.9 && hasDense)
                return denseElements;

            return list;
        }

        /// <summary>
        /// Removes all elements outside the cullbox.
        /// </summary>
        /// <param name="elements">List of DWGElements</param>
        /// <param name="cullBox">The box to cull geometry by</param>
        /// <returns>List of culled geometry</returns>
        public static List<DWGElement> CullElements(List<DWGElement> elements, AABS cullBox)
        {
            var culledGeometry = new List<DWGElement>();
            foreach (var element in elements)
            {
                // Arcs and lines are kept only when both end points lie in the box; the curve
                // between them is not tested.
                if (element is Arc)
                {
                    var arc = element as Arc;
                    if (cullBox.Contains(arc.start) && cullBox.Contains(arc.end))
                        culledGeometry.Add(arc);
                }
                else if (element is Line)
                {
                    var line = element as Line;
                    if (cullBox.Contains(line.start) && cullBox.Contains(line.end))
                        culledGeometry.Add(line);
                }
                else if (element is Text)
                {
                    var text = element as Text;
                    // The text box is seeded with the insertion point and then grown by UpdateBS,
                    // so the box always includes pos, and the whole box must fit inside.
                    var bb = new AABS(text.pos, text.pos);
                    text.UpdateBS(bb);
                    if (cullBox.Contains(bb.Min) && cullBox.Contains(bb.Max))
                        culledGeometry.Add(text);
                }
                else if (element is EndPoint)
                {
                    var endPoint = element as EndPoint;
                    if (cullBox.Contains(endPoint.pos))
                        culledGeometry.Add(endPoint);
                }
                else if (element is Polyline)
                {
                    var polyLine = element as Polyline;
                    // Polylines are not kept as wholes. Their primitives are culled one by one and
                    // the survivors are added loose, so the result loses the grouping.
                    culledGeometry.AddRange(LoadDWG.CullElements(polyLine.primitives, cullBox));
                }
                else if (element is EllipticArc)
                {
                    var ell = element as EllipticArc;
                    var points = new List<Double2>();
                    var colors = new List<int>();
                    // The arc is sampled into line points, and it is kept only if every sample
                    // lies inside. An arc that gives no samples is dropped.
                    ell.AddLines(ref points, ref colors, null);
                    bool allInside = points.Count > 0;
                    foreach (var point in points)
                    {
                        if (!cullBox.Contains(point))
                        {
                            allInside = false;
                            break;
                        }
                    }
                    if (allInside)
                        culledGeometry.Add(ell);
                }
                else if (element is Mesh)
                {
                    var mesh = element as Mesh;
                    // An empty mesh starts out invalid and is dropped; otherwise every vertex must
                    // be inside.
                    var validVertices = mesh.Vertices.Count > 0;
                    foreach (var vertex in mesh.Vertices)
                    {
                        if (!cullBox.Contains(vertex))
                        {
                            validVertices = false;
                            break;
                        }
                    }
                    if (validVertices)
                        culledGeometry.Add(mesh);
                }
                else if (element is Font)
                {
                    // Fonts and UCS records carry no geometry and always pass. Element types with
                    // no branch here, such as CubicBezier, are dropped.
                    culledGeometry.Add(element);
                }
                else if (element is UCS)
                {
                    culledGeometry.Add(element);
                }
            }
            return culledGeometry;
        }

        /// <summary>
        /// Parses DWG or DGN files and returns a drawlist of parsed elements.
        /// </summary>
        /// <param name="fileName">The file</param>
        /// <param name="includepoints">True if endpoints should be calculated.</param>
        /// <param name="ignoreUnitScaling">True if scaling issues caused by inconsistent units should be ignored.</param>
        /// <param name="getPolylines">Should polylines be loaded</param>
        /// <param name="vectorized">The loaded data is vectorized by C++-library</param>
        /// <param name="arguments">External command line arguments</param>
        public static List<DWGElement> GetDWGData(string fileName, bool includepoints, bool ignoreUnitScaling, bool getPolylines, bool vectorized, Dictionary<string, string[]> arguments)
        {
            List<DWGLayer> layers;

            // Uses only the visible layers and discards the layer list.
            return GetDWGData(fileName, includepoints, ignoreUnitScaling, false, out layers, getPolylines, vectorized, arguments);
        }



        /// <summary>
        /// Parses DWG or DGN files and returns a drawlist of parsed elements.
        /// </summary>
        /// <param name="fileName">The file</param>
        /// <param name="includepoints">True if endpoints should be calculated.</param>
        /// <param name="ignoreUnitScaling">True if scaling issues caused by inconsistent units should be ignored.</param>
        /// <param name="includeAllLayers">True if all layers should be included. Otherwise only visible layers.</param>
        /// <param name="layers">List of layers used in the file.</param>
        /// <param name="getPolylines">Should polylines be loaded</param>
        /// <param name="vectorized">The loaded data is vectorized by C++-library</param>
        public static List<DWGElement> GetDWGData(string fileName, bool includepoints, bool ignoreUnitScaling, bool includeAllLayers, out List<DWGLayer> layers, bool getPolylines, bool vectorized, Dictionary<string, string[]> arguments, bool simplifycurves = false, bool scaleImages = false)
        {
            // Holds one reader per stream from the native loader. The loop below reads indices 0
            // to 49 and skips null entries.
            StringReader[] _instream = null;
            bool pdf = false;

            // The extension is matched case-insensitively. DWFx and DVG files go to their own
            // parsers and return at once, so none of the line parsing below applies to them.
            if (fileName.ToLower().EndsWith(".pdf"))
            {
                _instream = PDFLoaderDotNet.PDFLoaderWrapper.LoadVectorizedPDF(fileName);
                pdf = true;
           }
            else if (fileName.ToLower().EndsWith(".dgn"))
                _instream = DWGLoaderWrapper.LoadDGNGeometry(fileName);
            else if (fileName.ToLower().EndsWith(".dwfx"))
                return DWFxParser.GetDWFxData(fileName, out layers, arguments, scaleImages);
            else if (fileName.ToLower().EndsWith(".dvg"))
                return DVGParser.GetDVGData(fileName, out layers, arguments);
            else if (vectorized)
                _instream = DWGLoaderWrapper.LoadVectorizedGeometry(fileName, includeAllLayers, false, simplifycurves, false);
            else
            {
                _instream = DWGLoaderWrapper.LoadGeometry(fileName, includeAllLayers ? 1 : 0);
            }

            
            var endpoints = new Dictionary<Double2, int>();
            var drawlist = new List<DWGElement>();
            string line;
            // Both scales start at 1.0, which means no scaling unless the stream sets them through
            // UnitScale or InsUnitScale.
            double BlockUnitScale = 1.0, DrawingUnitScale = 1.0;
            // Until an Extents record arrives, the box spans the whole double range, so Inside
            // accepts every point.
            Double2 min = new Double2(Double.MinValue, Double.MinValue);
            Double2 max = new Double2(Double.MaxValue, Double.MaxValue);

            // Maps the font index used by PDF Text records to its decoded font file name.
            var fonts = new Dictionary<int, string>();
            // Pending clip outlines. ClipMesh empties this after use, so a ClipPath record affects
            // only the next Mesh.
            var clipPaths = new List<List<Double2>>();
            // Image bytes keyed by MD5, so identical textures in different records share one
            // array.
            var images = new Dictionary<string, byte[]>();

            layers = new List<DWGLayer>();


            for (int i = 0; i < 50; i++)
            {
                if (_instream[i] == null)
                    continue;
                while ((line = _instream[i].ReadLine()) != null)
                {
                    try
                    {
                        // Records separate fields with spaces or commas, and empty fields are
                        // dropped.
                        string[] tokens = line.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length < 1)
                            continue;
                        switch (tokens[0])
                        {
                            case "Layer":
                                DWGLayer layer = DWGLayer.Parse(tokens, line);
                                // The list is padded with nulls up to the layer id, so ids may
                                // arrive in any order and leave gaps.
                                while (layers.Count <= layer.id)
                                    layers.Add(null);
                                layers[layer.id] = layer;
                                break;
                            case "UCS":
                                drawlist.Add(UCS.Parse(tokens));
                                break;
                            case "UnitScale":
                                BlockUnitScale = Double.Parse(tokens[1], Globals.nfi);
                                break;
                            case "InsUnitScale":
                                DrawingUnitScale = Double.Parse(tokens[1], Globals.nfi);
                                break;
                            case "Extents":
                                min = new Double2(Double.Parse(tokens[1], Globals.nfi), Double.Parse(tokens[2], Globals.nfi));
                                max = new Double2(Double.Parse(tokens[3], Globals.nfi), Double.Parse(tokens[4], Globals.nfi));
                                // The extents are widened by 5% on each side, but max uses the
                                // already widened min. For extents 0..100, min becomes -5 and max
                                // becomes 100 + 105*0.05 = 105.25.
                                min += (min - max) * 0.05;
                                max += (max - min) * 0.05;
                                break;
                            case "Line":
                                CreateLine(tokens, drawlist, min, max, includepoints, endpoints);
                                break;
                            // CreatePolyLine reads its own lines from the same reader until a line
                            // that is exactly "PolylineEnd", so the outer loop resumes after the
                            // polyline block.
                            case "PolylineEnd": if (!getPolylines) break;
                                Polyline poly = CreatePolyLine(_instream[i], min, max, includepoints, endpoints);
                                if (poly != null)
                                    drawlist.Add(poly);
                                break;
                            case "PolylineStart":
                                if (!getPolylines) break;
                                Polyline poly1 = CreatePolyLine(_instream[i], min, max, includepoints, endpoints);
                                if (poly1 != null)
                                    drawlist.Add(poly1);
                                break;
                            case "Arc":
                                CreateArc(tokens, drawlist, min, max, includepoints, endpoints);
                                break;
                            case "Font":
                                {
                                    int spos = line.IndexOf(":") + 1;
                                    string fontfile = Text.DecodeText(line.Substring(spos));
                                    // A font index seen before is ignored, so the first name given
                                    // for an index is the one kept. A Font element with empty
                                    // bytes is emitted once per new index.
                                    if (fonts.ContainsKey(int.Parse(tokens[1])))
                                        break;
                                    fonts.Add(int.Parse(tokens[1]), fontfile);
                                    drawlist.Add(new Font(fontfile, new byte[] { }));
                                }
                                break;
                            case "Text":
                                {
                                    string fontName = null;
                                    // Only PDF text carries a font index, in tokens[8]. An index
                                    // that was never declared throws, and the catch below then
                                    // skips the record.
                                    if (pdf)
                                        fontName = fonts[int.Parse(tokens[8])];
                                    Text txt = Text.Parse(tokens, line, fontName);
                                    if (!Inside(min, max, txt.pos))
                                        break;
                                    drawlist.Add(txt);
                                    break;
                                }
                            case "Ellip":
                                {
                                    EllipticArc ell = EllipticArc.Parse(tokens);
                                    var points = new List<Double2>();
                                    var colors = new List<int>();
                                    ell.AddLines(ref points, ref colors, null);
                                    // Ellipses and Bézier curves are kept if any sampled point
                                    // lies inside the extents, which is looser than the rule for
                                    // lines. Their endpoints come from the first and last samples.
                                    foreach (var point in points)
                                    {
                                        if (Inside(min, max, point))
                                        {
                                            drawlist.Add(ell);
                                            if (includepoints)
                                            {
                                                endpoints[points[0]] = 1;
                                                endpoints[points[points.Count - 1]] = 1;
                                            }
                                            break;

                                        }
                                    }
                                    break;
                                }
                            case "CubicBezier":
            
                                {
                                var curve = CubicBezier.Parse(tokens);
                                var points = new List<Double2>();
                                var colors = new List<int>();
                                curve.AddLines(ref points, ref colors, null);
                                foreach (var point in points)
                                {
                                    if (Inside(min, max, point))
                                    {
                                        drawlist.Add(curve);
                                        if (includepoints)
                                        {
                                            endpoints[points[0]] = 1;
                                            endpoints[points[points.Count - 1]] = 1;
                                        }
                                        break;

                                    }
                                }
                                break;
                            }
                            case "Mesh":
                                {
                                    var mesh = Mesh.Parse(tokens);
                                    // A pending clip path trims this mesh, and ClipMesh then
                                    // empties the path list.
                                    if (clipPaths.Count > 0)
                                        ClipMesh(mesh, clipPaths);
                                    drawlist.Add(mesh);
                                    break;
                                }
                            case "ClipPath":
                                {
                                    CreateClipPath(tokens, clipPaths);
                                    break;
                                }
                            case "EmbeddedImage":
                                {
                                    CreateEmbeddedImage(tokens, images, drawlist);
                                    break;
                                }
                            case "XrefImage":
                                {                               
                                    CreateXRefImage(tokens, Path.GetDirectoryName(fileName), line, images, drawlist);
                                    break;
                                }
                        }
                    }
                    catch (Exception) { }
                }
                _instream[i].Close();
            }
            foreach (var e in drawlist)
            {
                // Elements that refer to a layer the stream never declared get layerid -1, so the
                // layers list can be indexed without a range check.
                if (e.layerid >= layers.Count)
                    e.layerid = -1;
            }
            if (includepoints)
            {
                // The EndPoint elements are appended after all other geometry, and each distinct
                // point appears once because the dictionary works as a set.
                foreach (var ep in endpoints)
                {
                    drawlist.Add(new EndPoint(ep.Key));
                }
            }
            // If DWG draw unit scale is not set, the file seem to use unit "millimeter". However, DrawingUnitScale is 0 for "millimeter" and "meter". Subtle.
            if (DrawingUnitScale == 0.0)
                DrawingUnitScale = (BlockUnitScale == 0.0 ? 0.001 : BlockUnitScale);
            // Scaling runs after the endpoints are added, so the endpoint markers are scaled along
            // with the geometry.
            if ((DrawingUnitScale != 1.0) && (!ignoreUnitScaling))
                foreach (var e in drawlist)
                    e.Scale(DrawingUnitScale);

            // A stream with no Layer records reports null layers rather than an empty list.
            if (layers.Count < 1) //No layers
                layers = null;
            return drawlist;
        }

        /// <summary>
        /// Passes an empty argument table, and an optional filter on element types, to the DVG
        /// parser.
        /// </summary>
        public static List<DWGElement> GetDVGData(XElement dvg, out List<DWGLayer> layers, Func<string, bool> elementTypeMatcher = null)
        {
            return DVGParser.GetDVGData(dvg, out layers, new Dictionary<string, string[]>(), elementTypeMatcher);
        }


        /// <summary>
        /// The PolylineStart line has already been consumed by the caller. Only Line and Arc
        /// records inside the block are kept, each culled against the extents on its own. The
        /// polyline takes its colour and layer from the first primitive that was kept, and null is
        /// returned when none survive.
        /// </summary>
        internal static Polyline CreatePolyLine(TextReader tr, Double2 min, Double2 max, bool includepoints, Dictionary<Double2, int> endpoints)
        {
            string line = tr.ReadLine();
            var polyElements = new List<DWGElement>();
            while (line != "PolylineEnd")
            {
                string[] tokens = line.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length >= 1)
                {
                    if (tokens[0] == "Line")
                        CreateLine(tokens, polyElements, min, max, includepoints, endpoints);
                    else if (tokens[0] == "Arc")
                        CreateArc(tokens, polyElements, min, max, includepoints, endpoints);
                }
                line = tr.ReadLine();

            }
            if (polyElements.Count > 0)
                return new Polyline(polyElements, polyElements[0].rgb, polyElements[0].layerid);
            return null;
        }

        /// <summary>
        /// A line is kept only if both its ends are inside the extents. Its ends then go into the
        /// endpoint set, whose value is always 1 and whose keys match only on exact coordinate
        /// equality.
        /// </summary>
        private static void CreateLine(string[] tokens, List<DWGElement> result, Double2 min, Double2 max, bool includepoints, Dictionary<Double2, int> endpoints)
        {
            Line l = Line.Parse(tokens);
            if (Inside(min, max, l.start) && Inside(min, max, l.end))
            {
                result.Add(l);
                if (includepoints)
                {
                    endpoints[l.start] = 1;
                    endpoints[l.end] = 1;
                }
            }
        }

        private static void CreateArc(string[] tokens, List<DWGElement> result, Double2 min, Double2 max, bool includepoints, Dictionary<Double2, int> endpoints)
        {
            Arc arc = Arc.Parse(tokens);
            if (Inside(min, max, arc.start) && Inside(min, max, arc.end))
            {
                result.Add(arc);
                if (includepoints)
                {
                    endpoints[arc.start] = 1;
                    endpoints[arc.end] = 1;
                }
            }
        }

        /// <summary>
        /// The clip paths are built into one clipper input and intersected with the mesh outline,
        /// which is taken from the vertex list in stored order. The vertices become the points of
        /// all result polygons laid end to end. The triangles come from an even-odd tessellation of
        /// those polygons.
        /// </summary>
        private static void ClipMesh(Mesh m, List<List<Double2>> clipPaths)
        {
            var clipables = new List<SimplePolygon2D>();
            for (int i = 0; i < clipPaths.Count; i++)
            {
                clipables.Add(new SimplePolygon2D(clipPaths[i]));
            }
            var meshPoints = new List<Double2>();
            meshPoints.AddRange(m.Vertices);
            var subject = new ClipperWrapper(clipables);
            var meshClip = new ClipperWrapper(new SimplePolygon2D(meshPoints));
            var clipResult = subject.Intersect(meshClip);

            m.Vertices.Clear();
            m.Triangles.Clear();

            var polys = new List< List<Double2>>();
            for (int j = 0; j < clipResult.PolygonCount(); j++)
            {
                var points = clipResult.ToPolygon2D(j).Points;
                polys.Add(new List<Double2>());
                polys[j].AddRange(points);
                m.Vertices.AddRange(points);
            }
            var triangles = Mesher2DLibTess.Triangulate(polys, LibTessDotNet.WindingRule.EvenOdd);
            foreach (var triangle in triangles)
            {
                m.Triangles.Add(triangle);
            }
            clipPaths.Clear();

        }

        private static void CreateClipPath(string[] tokens, List<List<Double2>> clipPaths)
        {
            clipPaths.Clear();
            clipPaths.Add(new List<Double2>());

                // The points start at tokens[2] and come in x,y pairs. A "newPath" token opens a
                // new outline and moves j past it. For "ClipPath n 1 2 3 4 newPath 5 6" the
                // outlines are {(1,2),(3,4)} and {(5,6)}.
                for (int j = 0; 2 + j + 1 < tokens.Count(); j += 2)
                {
                    if (tokens[2 + j] == "newPath")
                    {
                        clipPaths.Add(new List<Double2>());
                        j++;
                    }
                    clipPaths[clipPaths.Count - 1].Add(new Double2(double.Parse(tokens[2 + j], Globals.nfi), double.Parse(tokens[2 + j + 1], Globals.nfi)));
                }
        }
        /// <summary>
        /// Only the file name after the first ':' is kept, and it is looked up in the drawing's own
        /// directory. If that file is missing, the record adds nothing.
        /// </summary>
        private static void CreateXRefImage(string[] tokens, string fileDir, string line, Dictionary<string, byte[]> images, List<DWGElement> result)
        {
            int spos = line.IndexOf(":") + 1;
            string fileName;
                string file = line.Substring(spos);
                fileName = Path.GetFileName(file);
            string path = fileDir + "\\" + fileName;
            if (File.Exists(path))
            {
                Mesh m = Mesh.Parse(tokens);
                int nUVs = int.Parse(tokens[5]);
                int namelen = int.Parse(tokens[6]);
                // The UV pairs start at 8 + namelen + 2·nUVs, the same offset CreateEmbeddedImage
                // computes. For nUVs = 4 and namelen = 3, the UVs are read from tokens 19 to 26.
                int uvpos = 7 + nUVs * 2 + namelen + 1;
                for (int j = 0; j < nUVs * 2; j += 2)
                {
                    m.UV.Add(new Double2(double.Parse(tokens[uvpos + j], Globals.nfi), double.Parse(tokens[uvpos + j + 1], Globals.nfi)));
                }
                var bytes = File.ReadAllBytes(path);
                var md5 = MD5Tool.Calculate(bytes);
                // When a texture with the same MD5 was already loaded, its cached array is reused,
                // so equal images share one byte array.
                if (images.ContainsKey(md5))
                    bytes = images[md5];
                else
                    images.Add(md5, bytes);
                m.TextureFile = bytes;
                result.Add(m);
            }
        }
        private static void CreateEmbeddedImage(string[] tokens, Dictionary<string, byte[]> images, List<DWGElement> result)
        {
            Mesh m = Mesh.Parse(tokens);
            // The last token holds the image as a hex string.
            var bytes = StringToByteArray(tokens[tokens.Length - 1]);
            int nUVs = int.Parse(tokens[5]);
            int namelen = int.Parse(tokens[6]);
            int uvpos = 6 + namelen + 2 + nUVs * 2;
            var md5 = MD5Tool.Calculate(bytes);
            if (images.ContainsKey(md5))
                bytes = images[md5];
            else
                images.Add(md5, bytes);
            m.TextureFile = bytes;
            for (int j = 0; j < nUVs * 2; j += 2)
            {
                m.UV.Add(new Double2(double.Parse(tokens[uvpos + j], Globals.nfi), double.Parse(tokens[uvpos + j + 1], Globals.nfi)));
            }
            result.Add(m);
        }
        public static byte[] StringToByteArray(String hex)
        {
            // Each pair of hex digits becomes one byte, so "0A1F" gives {0x0A, 0x1F}. An
            // odd-length string makes the final Substring throw.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        private static bool Inside(Double2 min, Double2 max, Double2 p)
        {
            // Both bounds are inclusive, so points lying on the edge count as inside.
            return p.X >= min.X && p.Y >= min.Y && p.X <= max.X && p.Y <= max.Y;
        }

        public static void WriteDVGToFile(List<DWGElement> elements, List<DWGLayer> layers, string filename, double scale = 1.0)
        {
            // The elements are scaled in place for writing and divided back by the same factor
            // afterwards, so the caller's list returns to its original size, give or take
            // floating-point rounding.
            if (scale != 1.0f)
                foreach (var e in elements)
                    e.Scale(scale);
            var bs = GetBoundingSquare(elements, false);
            using (var fos = new StreamWriter(filename))
            {

                fos.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                // The bounds are measured after scaling, so bs_min and bs_max match the written
                // coordinates.
                fos.Write("<CalbedexVectorGraphics Version=\"2\" bs_min=\"" + bs.Min.X.ToString(Globals.nfi) + " " + bs.Min.Y.ToString(Globals.nfi) + "\" bs_max=\"" + bs.Max.X.ToString(Globals.nfi) + " " + bs.Max.Y.ToString(Globals.nfi) + "\">");
                foreach (var l in layers ?? new List<DWGLayer>())
                {
                    fos.Write(new XElement(l.WriteXml()).ToString());
                }
                foreach (var e in elements)
                {
                    fos.Write(new XElement(e.WriteXml(true)).ToString());
                }
                fos.Write("</CalbedexVectorGraphics>");
            }
            if (scale != 1.0f)
                foreach (var e in elements)
                    e.Scale(1.0 / scale);
        }




        public static XElement WriteDVG(List<DWGElement> elements, List<DWGLayer> layers, double scale = 1)
        {
            // With null elements, only the Version attribute is written: no bounds, layers or
            // elements.
            XElement x = new XElement("CalbedexVectorGraphics");
            x.Add(new XAttribute("Version", "2"));
            if (elements != null)
            {
                if (scale != 1.0f)
                    foreach (var e in elements)
                        e.Scale(scale);
                var bs = GetBoundingSquare(elements, false);
                x.Add(new XAttribute("bs_min", bs.Min.X.ToString(Globals.nfi) + " " + bs.Min.Y.ToString(Globals.nfi)));
                x.Add(new XAttribute("bs_max", bs.Max.X.ToString(Globals.nfi) + " " + bs.Max.Y.ToString(Globals.nfi)));
                foreach (var l in layers ?? new List<DWGLayer>())
                {
                    x.Add(l.WriteXml());
                }
                foreach (var e in elements)
                {
                    x.Add(e.WriteXml(true));

                }

                if (scale != 1.0f)
                    foreach (var e in elements)
                        e.Scale(1.0 / scale);
            }
            return x;
        }

        public static void DWG2DVG(string srcFile, string dstFile, bool ignoreUnitScaling, bool includeAllLayers, bool getPolylines)
        {
            // Uses a scale of 1, which leaves coordinates unchanged.
            DWG2DVG(srcFile, dstFile, ignoreUnitScaling, includeAllLayers, 1, getPolylines);
        }
        public static void DWG2DVG(string srcFile, string dstFile, bool ignoreUnitScaling, bool includeAllLayers, double scale, bool getPolylines)
        {
            List<LoadDWG.DWGLayer> layers = null;
            // Always uses the vectorized loader and never collects endpoints.
            var dwgdata = GetDWGData(srcFile, false, ignoreUnitScaling, includeAllLayers, out layers, getPolylines, true, null);
            foreach (var e in dwgdata)
                e.Scale(scale);
            // The elements are scaled here, and WriteDVG is called with its default scale of 1, so
            // scaling happens once. Typographic quotes and angle quotes in the serialized text are
            // then replaced by numeric character references.
            var outstr = WriteDVG(dwgdata, layers).ToString().Replace("”", "&#8221;").Replace("“", "&#8220;").Replace("„", "&#8222;").Replace("«", "&#171;").Replace("‹", "&#8249;").Replace("»", "&#187;").Replace("›", "&#8250;");
            File.WriteAllText(dstFile, outstr);
        }
        public static void DWG2DVG(string srcFile, string dstFile, bool ignoreUnitScaling, bool includeAllLayers, double scale, bool getPolylines, bool vectorized)
        {
            List<LoadDWG.DWGLayer> layers = null;
            // Same as the overload above, except that the caller chooses whether the vectorized
            // loader is used.
            var dwgdata = GetDWGData(srcFile, false, ignoreUnitScaling, includeAllLayers, out layers, getPolylines, vectorized, null);
            foreach (var e in dwgdata)
                e.Scale(scale);
            var outstr = WriteDVG(dwgdata, layers).ToString().Replace("”", "&#8221;").Replace("“", "&#8220;").Replace("„", "&#8222;").Replace("«", "&#171;").Replace("‹", "&#8249;").Replace("»", "&#187;").Replace("›", "&#8250;");
            File.WriteAllText(dstFile, outstr);
        }


        public static string XmlSafe(string value, string replacement)
        {
            string invalidXmlPattern = @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]";
            return Regex.Replace(value, invalidXmlPattern, replacement);
        }
    }
}

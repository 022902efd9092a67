using Calbedex.Shared.DWG;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;
using iTextSharp.awt.geom;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Calbedex.Shared.DWG.LoadDWG;

namespace Calbedex.Utilities.DrawingPDFExporter.Drawing
{
    /// <summary>
    /// Draws a drawing's elements as PDF vectors. Page areas are in PDF points, StrokeWidth and
    /// ClipMM boxes in millimetres, Rotation in degrees. Without LoadOptions the defaults of a new
    /// PDFExporterOptions apply.
    /// </summary>
    public class Document
    {
        private const double PointsPerMM = 72 / 25.4, MarginMM = 10;
        private PDFExporterOptions options = new PDFExporterOptions();
        private List<DWGElement> elements = new List<DWGElement>();
        private List<DWGLayer> layers;
        private readonly Dictionary<string, BaseFont> fonts = new Dictionary<string, BaseFont>();
        // Drawing to page, and page points per drawing unit; set by Write.
        private AffineTransform map;
        private double pointsPerUnit;

        public void LoadOptions(PDFExporterOptions options)
        {
            this.options = options ?? new PDFExporterOptions();
        }

        /// <summary>
        /// Reads a drawing file (DVG, DWFx, or what the native loaders take) with all its layers.
        /// </summary>
        public void LoadDrawing(string path)
        {
            elements = LoadDWG.GetDWGData(path, false, false, true, out layers, true, true, new Dictionary<string, string[]>());
        }

        public void LoadDrawing(List<DWGElement> elements, List<DWGLayer> layers)
        {
            this.elements = elements ?? new List<DWGElement>();
            this.layers = layers;
        }

        /// <summary>
        /// Writes a one-page PDF file: the drawing in Rectangle, or in the page less a margin.
        /// </summary>
        public void Export(string path)
        {
            var bounds = Bounds(Placing());
            var paper = iTextSharp.text.PageSize.GetRectangle(options.PageSize.ToString());
            bool landscape = options.orientationSet ? options.Orientation == Orientation.Landscape : bounds.Size.X > bounds.Size.Y;
            double w = landscape ? paper.Height : paper.Width, h = landscape ? paper.Width : paper.Height, m = MarginMM * PointsPerMM;
            var area = options.Rectangle ?? new AABS(new Double2(m, m), new Double2(w - m, h - m));
            if (options.ScaleOrGrow == ScaleOrGrow.Grow && options.ZoomBehavior == ZoomBehavior.FixedScale)
            {
                var grow = bounds.Size * PointsPerUnit(bounds, area) - area.Size;
                area = new AABS(area.Min, area.Max + new Double2(Math.Max(grow.X, 0), Math.Max(grow.Y, 0)));
                w = Math.Max(w, area.Max.X + m);
                h = Math.Max(h, area.Max.Y + m);
            }
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var pdf = new iTextSharp.text.Document(new iTextSharp.text.Rectangle((float)w, (float)h), 0, 0, 0, 0);
                var writer = PdfWriter.GetInstance(pdf, stream);
                pdf.Open();
                Write(writer.DirectContent, writer, area);
                pdf.Close();
            }
        }

        /// <summary>
        /// Draws the drawing into drawingBB of a page the caller owns, which stays open.
        /// </summary>
        public void Write(PdfContentByte content, PdfWriter writer, AABS drawingBB)
        {
            map = Placing();
            var bounds = Bounds(map);
            double s = PointsPerUnit(bounds, drawingBB);
            var p = options.placementSet ? options.Placement : Placement.Center;
            var f = p == Placement.Center ? new Double2(0.5, 0.5) : new Double2(p == Placement.TopLeft || p == Placement.BottomLeft ? 0 : 1,
                p == Placement.BottomLeft || p == Placement.BottomRight ? 0 : 1);
            Double2 from = bounds.Min + new Double2(bounds.Size.X * f.X, bounds.Size.Y * f.Y);
            Double2 to = drawingBB.Min + new Double2(drawingBB.Size.X * f.X, drawingBB.Size.Y * f.Y);
            // At a fixed scale a chosen FixedCenter of the drawing goes to the middle of the area.
            if (options.ZoomBehavior == ZoomBehavior.FixedScale && options.FixedCenter != Double2.Zero)
            {
                from = Map(map, options.FixedCenter);
                to = drawingBB.Center;
            }
            var fit = new AffineTransform();
            fit.Translate(to.X, to.Y);
            fit.Scale(s, s);
            fit.Translate(-from.X, -from.Y);
            map.PreConcatenate(fit);
            var matrix = new double[6];
            map.GetMatrix(matrix);
            pointsPerUnit = Math.Sqrt(Math.Abs(matrix[0] * matrix[3] - matrix[1] * matrix[2]));

            content.SaveState();
            if (options.Clipping)
            {
                var clipOffset = options.clippingPosition * PointsPerMM;
                var box = !options.clippingSet ? Corners(drawingBB, null)
                    : options.ClippingMM ? Corners(new AABS(drawingBB.Min + clipOffset, drawingBB.Min + clipOffset + new Double2(options.clippingWidth, options.clippingHeight) * PointsPerMM), null)
                    : Corners(options.ClippingBox, map);
                Path(content, box, true);
                content.Clip();
                content.NewPath();
            }
            content.SetLineCap(options.RoundCap ? PdfContentByte.LINE_CAP_ROUND : PdfContentByte.LINE_CAP_BUTT);
            content.SetLineJoin(options.RoundCap ? PdfContentByte.LINE_JOIN_ROUND : PdfContentByte.LINE_JOIN_MITER);
            foreach (var e in Visible())
                Draw(content, e);
            content.RestoreState();
        }

        /// <summary>
        /// Elements whose layer is not hidden (by default: hidden when off); no layer means shown.
        /// </summary>
        private List<DWGElement> Visible()
        {
            var hide = options.HideLayer ?? ((name, off) => off);
            return elements.Where(e =>
            {
                var l = layers != null && e.layerid >= 0 && e.layerid < layers.Count ? layers[e.layerid] : null;
                return l == null || !hide(l.name, l.off);
            }).ToList();
        }

        /// <summary>
        /// The caller's Transform, then Rotation about the origin.
        /// </summary>
        private AffineTransform Placing()
        {
            var t = options.transformSet && options.Transform != null ? new AffineTransform(options.Transform) : new AffineTransform();
            var r = new AffineTransform();
            r.Rotate(options.Rotation * Math.PI / 180);
            t.PreConcatenate(r);
            return t;
        }

        /// <summary>
        /// The box to fit, through t: the clip box when clipping in drawing units, else the shown elements.
        /// </summary>
        private AABS Bounds(AffineTransform t)
        {
            var bs = options.Clipping && options.clippingSet && !options.ClippingMM ? options.ClippingBox : LoadDWG.GetBoundingSquare(Visible(), false);
            if (!(bs.Size.X >= 0 && bs.Size.Y >= 0))
                bs = new AABS(Double2.Zero, new Double2(1, 1)); // nothing to draw
            var r = new AABS();
            r.Update(Corners(bs, t));
            return r;
        }

        /// <summary>
        /// Page points per drawing unit: the fit into area (Letterbox) or 1:fixedScale, the latter
        /// shrunk to fit for ScaleOrGrow.Scale; then times Scale when that is set.
        /// </summary>
        private double PointsPerUnit(AABS bounds, AABS area)
        {
            double fit = Math.Min(area.Size.X / Math.Max(bounds.Size.X, 1e-9), area.Size.Y / Math.Max(bounds.Size.Y, 1e-9));
            double s = options.ZoomBehavior == ZoomBehavior.FixedScale ? (options.isMillimeter ? 1 : 1000) * PointsPerMM / options.fixedScale : fit;
            if (options.ScaleOrGrow == ScaleOrGrow.Scale)
                s = Math.Min(s, fit);
            return options.Scale > 0 ? s * options.Scale : s;
        }

        private void Draw(PdfContentByte c, DWGElement e)
        {
            if (e is Polyline)
            {
                foreach (var primitive in ((Polyline)e).primitives)
                    Draw(c, primitive);
                return;
            }
            if (e is Text)
            {
                DrawText(c, (Text)e);
                return;
            }
            double width = options.StrokeWidth * PointsPerMM;
            var mesh = e as Mesh;
            if (mesh != null)
            {
                if (mesh.TextureFile != null && mesh.UV.Count > 0 && mesh.Triangles.Count >= 3)
                    DrawImage(c, mesh);
                else if (!options.IgnoreFills && mesh.Triangles.Count >= 3)
                {
                    Colour(c, mesh.FillRGB, true);
                    TrianglePaths(c, mesh);
                    c.Fill();
                }
                width = Math.Max(width, mesh.LineWidth * pointsPerUnit);
            }
            var lines = new List<Double2>();
            var colors = new List<int>();
            if (!(e is Line || e is Arc || e is CubicBezier))
                e.AddLines(ref lines, ref colors, null); // mesh outlines, elliptic arcs
            if (lines.Count == 0 && !(e is Line || e is Arc || e is CubicBezier))
                return;
            Colour(c, e.rgb, false);
            c.SetLineWidth((float)width);
            if (e is Line)
                Path(c, new[] { Map(map, ((Line)e).start), Map(map, ((Line)e).end) }, false);
            else if (e is Arc)
                ArcPath(c, (Arc)e);
            else if (e is CubicBezier)
            {
                var b = (CubicBezier)e;
                Path(c, new[] { Map(map, b.p0) }, false);
                Double2 p1 = Map(map, b.p1), p2 = Map(map, b.p2), p3 = Map(map, b.p3);
                c.CurveTo(p1.X, p1.Y, p2.X, p2.Y, p3.X, p3.Y);
            }
            for (int i = 0; i + 1 < lines.Count; i += 2)
                Path(c, new[] { Map(map, lines[i]), Map(map, lines[i + 1]) }, false);
            c.Stroke();
        }

        /// <summary>
        /// The mesh's image, clipped to its triangles and placed by the vertices and UVs of the first
        /// one. UV (0, 0) is the image's top left and v runs down, as the readers give it; PDF image
        /// space is (u, 1 - v).
        /// </summary>
        private void DrawImage(PdfContentByte c, Mesh mesh)
        {
            var t = mesh.Triangles;
            c.SaveState();
            TrianglePaths(c, mesh);
            c.Clip();
            c.NewPath();
            Double2 p0 = Map(map, mesh.Vertices[t[0]]), p1 = Map(map, mesh.Vertices[t[1]]) - p0, p2 = Map(map, mesh.Vertices[t[2]]) - p0;
            Double2 uv = mesh.UV[t[0]], d1 = mesh.UV[t[1]] - uv, d2 = mesh.UV[t[2]] - uv;
            double n = d1.X * d2.Y - d2.X * d1.Y, a = (p1.X * d2.Y - p2.X * d1.Y) / n, b = (p1.Y * d2.Y - p2.Y * d1.Y) / n;
            double x = (p1.X * d2.X - p2.X * d1.X) / n, y = (p1.Y * d2.X - p2.Y * d1.X) / n;
            c.AddImage(iTextSharp.text.Image.GetInstance(mesh.TextureFile), (float)a, (float)b, (float)x, (float)y,
                (float)(p0.X - a * uv.X - x * (1 - uv.Y)), (float)(p0.Y - b * uv.X - y * (1 - uv.Y)));
            c.RestoreState();
        }

        /// <summary>
        /// One closed path a triangle of the mesh, for a fill or a clip.
        /// </summary>
        private void TrianglePaths(PdfContentByte c, Mesh mesh)
        {
            for (int i = 0; i + 2 < mesh.Triangles.Count; i += 3)
                Path(c, new[] { Map(map, mesh.Vertices[mesh.Triangles[i]]), Map(map, mesh.Vertices[mesh.Triangles[i + 1]]), Map(map, mesh.Vertices[mesh.Triangles[i + 2]]) }, true);
        }

        /// <summary>
        /// The arc counter-clockwise from start to end, as Bézier pieces of at most a quarter turn.
        /// </summary>
        private void ArcPath(PdfContentByte c, Arc arc)
        {
            Double2 d0 = arc.start - arc.center, d1 = arc.end - arc.center;
            double r = Math.Sqrt(d0.X * d0.X + d0.Y * d0.Y), a0 = Math.Atan2(d0.Y, d0.X), sweep = Math.Atan2(d1.Y, d1.X) - a0;
            if (sweep <= 0)
                sweep += 2 * Math.PI;
            int n = (int)Math.Ceiling(sweep / (Math.PI / 2));
            double step = sweep / n, k = 4.0 / 3 * Math.Tan(step / 4) * r;
            Path(c, new[] { Map(map, arc.start) }, false);
            for (int i = 0; i < n; i++)
            {
                Double2 u0 = new Double2(Math.Cos(a0 + i * step), Math.Sin(a0 + i * step)), u1 = new Double2(Math.Cos(a0 + (i + 1) * step), Math.Sin(a0 + (i + 1) * step));
                Double2 c1 = Map(map, arc.center + u0 * r + new Double2(-u0.Y, u0.X) * k), c2 = Map(map, arc.center + u1 * r + new Double2(u1.Y, -u1.X) * k), q = Map(map, arc.center + u1 * r);
                c.CurveTo(c1.X, c1.Y, c2.X, c2.Y, q.X, q.Y);
            }
        }

        /// <summary>
        /// Text lines (split at line breaks) in the element's font, height, rotation and alignment.
        /// </summary>
        private void DrawText(PdfContentByte c, Text t)
        {
            var font = GetFont(t.fontname);
            if (font == null || t.scale <= 0 || string.IsNullOrEmpty(t.text))
                return;
            Colour(c, t.rgb, true);
            Double2 x = new Double2(Math.Cos(t.rot), Math.Sin(t.rot)), y = new Double2(-x.Y, x.X), o = Map(map, Double2.Zero);
            Double2 ex = Map(map, x) - o, ey = Map(map, y) - o;
            double f = t.align == Text.Alignment.Left ? 0 : t.align == Text.Alignment.Center ? 0.5 : 1;
            var lines = t.text.Split('\n');
            c.BeginText();
            c.SetFontAndSize(font, t.scale);
            for (int i = 0; i < lines.Length; i++)
            {
                var p = Map(map, t.pos + x * (-f * font.GetWidthPoint(lines[i], t.scale)) + y * (-1.2 * t.scale * i));
                c.SetTextMatrix((float)ex.X, (float)ex.Y, (float)ey.X, (float)ey.Y, (float)p.X, (float)p.Y);
                c.ShowText(lines[i]);
            }
            c.EndText();
        }

        /// <summary>
        /// Helvetica for text without a font. A named font comes from the drawing's own font data,
        /// a font file of that name, or the system font folder; else Helvetica if
        /// AllowDefaultFontFallback, otherwise null and the text is left out.
        /// </summary>
        private BaseFont GetFont(string name)
        {
            name = string.IsNullOrEmpty(name) ? BaseFont.HELVETICA : name;
            BaseFont font;
            if (fonts.TryGetValue(name, out font))
                return font;
            var data = elements.OfType<Font>().FirstOrDefault(e => e.name == name && e.ttf != null && e.ttf.Length > 0);
            var file = new[] { name, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name) }
                .SelectMany(n => new[] { n, n + ".ttf" }).FirstOrDefault(File.Exists);
            try
            {
                font = data != null ? BaseFont.CreateFont(name + ".ttf", BaseFont.CP1252, BaseFont.EMBEDDED, true, data.ttf, null)
                    : BaseFont.CreateFont(file ?? name, BaseFont.CP1252, BaseFont.EMBEDDED);
            }
            catch (Exception)
            {
                font = options.AllowDefaultFontFallback ? GetFont(null) : null;
            }
            return fonts[name] = font;
        }

        /// <summary>
        /// Sets the stroke or fill colour from 0xRRGGBB, unless all colours are black or overridden
        /// (OverrideColors: red, green, blue from 0 to 1).
        /// </summary>
        private void Colour(PdfContentByte c, int rgb, bool fill)
        {
            int r = (rgb >> 16) & 255, g = (rgb >> 8) & 255, b = rgb & 255;
            if (options.SetAllColorsBlack)
                r = g = b = 0;
            else if (options.overrideColorsSet)
            {
                r = (int)(options.OverrideColors.X * 255);
                g = (int)(options.OverrideColors.Y * 255);
                b = (int)(options.OverrideColors.Z * 255);
            }
            if (fill)
                c.SetRgbColorFill(r, g, b);
            else
                c.SetRgbColorStroke(r, g, b);
        }

        /// <summary>
        /// Moves to the first point and draws lines through the rest, closing the path if asked.
        /// </summary>
        private static void Path(PdfContentByte c, Double2[] points, bool close)
        {
            c.MoveTo((float)points[0].X, (float)points[0].Y);
            for (int i = 1; i < points.Length; i++)
                c.LineTo((float)points[i].X, (float)points[i].Y);
            if (close)
                c.ClosePath();
        }

        private static Double2[] Corners(AABS b, AffineTransform t)
        {
            var corners = new[] { b.Min, new Double2(b.Max.X, b.Min.Y), b.Max, new Double2(b.Min.X, b.Max.Y) };
            return t == null ? corners : corners.Select(p => Map(t, p)).ToArray();
        }

        private static Double2 Map(AffineTransform t, Double2 p)
        {
            var xy = new[] { p.X, p.Y };
            t.Transform(xy, 0, xy, 0, 1);
            return new Double2(xy[0], xy[1]);
        }
    }
}

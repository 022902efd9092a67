/*
 * Tests LoadDWG's drawing readers and its DVG writer. Read wraps LoadDWG.GetDWGData with fixed
 * flags: .dwg, .dgn and .pdf files here contain line-based records, .dvg files are XML, and .dwfx
 * files are zip packages of XPS pages, possibly unpacked into a folder. Each result is a list of
 * DWGElement objects plus a layer list from the out parameter, and Area sums mesh triangles so
 * filled regions can be compared by size. Writer tests read their own output back through the same
 * loader. Every test works in a fresh temporary directory that Dispose removes with everything in
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using Calbedex.Shared.DWG;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;
using Xunit;

namespace Calbedex.Tests
{
    /// <summary>
    /// The drawing readers (LoadDWG.GetDWGData by extension) and the DVG writer. DWG and PDF go through
    /// the native stand-ins, which hand back the file's own text as the loader's records.
    /// </summary>
    public class DrawingReaderTests : IDisposable
    {
        /// <summary>
        /// The random suffix keeps repeated or parallel runs from sharing a directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "drawtest" + Guid.NewGuid().ToString("N"));

        public DrawingReaderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            var file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Every test passes the same positional flags except the unpacked-folder test;
        /// getPolylines false makes polyline parts come back as loose elements.
        /// </summary>
        private static List<DWGElement> Read(string file, out List<LoadDWG.DWGLayer> layers, bool getPolylines = true)
        {
            return LoadDWG.GetDWGData(file, false, false, true, out layers, getPolylines, true, new Dictionary<string, string[]>());
        }

        /// <summary>
        /// Triangles is a flat index list read three at a time; each triangle adds half the
        /// absolute cross product of two edges, so winding does not matter.
        /// </summary>
        private static double Area(Mesh m)
        {
            double a = 0;
            for (int i = 0; i < m.Triangles.Count; i += 3)
            {
                Double2 p = m.Vertices[m.Triangles[i]], q = m.Vertices[m.Triangles[i + 1]], r = m.Vertices[m.Triangles[i + 2]];
                // For p (0,0), q (1,0), r (0,1): |1·1 − 0·0| / 2 = 0.5; two such halves of a unit
                // square give 1.
                a += Math.Abs((q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X)) / 2;
            }
            return a;
        }

        /// <summary>
        /// Coordinates are multiplied by the InsUnitScale factor, so the Text at 1000 2000 lands at
        /// (1, 2) and the 1000-unit Mesh square has area 1. Of the two loose Line records, the one
        /// ending at 5000 stays inside the 10000 Extents and becomes (5, 5); the one ending at
        /// 50000 is dropped.
        /// </summary>
        private const string Records =
            "Layer 0 0 0 :Walls\n" +
            "Layer 1 1 0 :Hidden Things\n" +
            "InsUnitScale 0.001\n" +
            "Text 1000 2000 0 500 0 255 0 :Hi\\Pthere\n" +
            "Mesh 0 255 100 0 4 5 0 0 1000 0 1000 1000 0 1000 4 0 1 2 3\n" +
            "PolylineStart\n" +
            "Line 0 0 1000 0 255 0\n" +
            "Arc 1000 0 0 1000 0 0 255 0\n" +
            "PolylineEnd\n" +
            "Extents 0 0 10000 10000\n" +
            "Line 0 0 5000 5000 16711680 1\n" +
            "Line 0 0 50000 50000 16711680 1\n" +
            "ClipPath 1 0 0 2000.0 0 2000.0 2000.0 0 2000.0\n" +
            "Mesh 0 255 100 1 4 5 0 0 4000 0 4000 4000 0 4000 4 0 1 2 3\n";

        [Fact]
        public void RecordFiles_GiveLayersAndScaledElementsInsideTheExtents()
        {
            List<LoadDWG.DWGLayer> layers;
            List<DWGElement> elements;
            // Records are read alike on a comma-decimal locale.
            var culture = Thread.CurrentThread.CurrentCulture;
            // nb-NO writes decimals with a comma, so a culture-sensitive parse would misread
            // values such as 0.001 and 2000.0; the finally block restores the culture even if Read
            // throws.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("nb-NO");
            try { elements = Read(Write("plan.dwg", Records), out layers); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            Assert.Equal(new[] { "Walls", "Hidden Things" }, layers.Select(l => l.name));
            // Layers come back in record order, and the second layer record reads as switched off.
            Assert.Equal(new[] { false, true }, layers.Select(l => l.off));

            var text = Assert.Single(elements.OfType<Text>());
            // The \P sequence inside a text record becomes a line break.
            Assert.Equal("Hi\nthere", text.text);
            Assert.Equal(new Double2(1, 2), text.pos);
            // 500 times the 0.001 scale.
            Assert.Equal(0.5f, text.scale);

            var meshes = elements.OfType<Mesh>().ToList();
            Assert.Equal(2, meshes.Count);
            Assert.Equal(1.0, Area(meshes[0]), 9);
            // The line width of 100 is scaled by 0.001 like the coordinates.
            Assert.Equal(0.1, meshes[0].LineWidth, 9);
            // The ClipPath cuts the second mesh down to its 2 x 2 corner.
            Assert.Equal(4.0, Area(meshes[1]), 6);

            var poly = Assert.Single(elements.OfType<Polyline>());
            // The Line and Arc records between PolylineStart and PolylineEnd are kept in order
            // inside one Polyline.
            Assert.IsType<Line>(poly.primitives[0]);
            var arc = Assert.IsType<Arc>(poly.primitives[1]);
            Assert.Equal(new Double2(0, 1), arc.end);

            // The line reaching past the extents is culled.
            var line = Assert.Single(elements.OfType<Line>());
            Assert.Equal(new Double2(5, 5), line.end);
            // Layer 1 is the switched-off layer, yet its line is still returned; being off is
            // reported on the layer, and the element is kept.
            Assert.Equal(1, line.layerid);

            // A DGN file, read without polylines, gives their parts as loose elements.
            elements = Read(Write("plan.dgn", Records), out layers, getPolylines: false);
            Assert.Empty(elements.OfType<Polyline>());
            // Two lines: the polyline's Line plus the kept loose Line, while the line past the
            // extents stays culled.
            Assert.Equal(2, elements.OfType<Line>().Count());
            Assert.Single(elements.OfType<Arc>());
        }

        [Fact]
        public void PdfRecords_GiveFontsAndTextsInTheirFont()
        {
            List<LoadDWG.DWGLayer> layers;
            // The Text record here carries one more field than the DWG one, and the text comes
            // back with the Arial font's name.
            var elements = Read(Write("sheet.pdf", "Font 1 :Arial\nText 1 2 0 0.5 0 255 0 1 :Hi\n"), out layers);

            Assert.Equal("Arial", Assert.Single(elements.OfType<Font>()).name);
            Assert.Equal("Arial", Assert.Single(elements.OfType<Text>()).fontname);
            // PDF reading produces no layer list at all, so layers is null rather than empty.
            Assert.Null(layers);

            // Converted to DVG with no layers, and read back.
            LoadDWG.DWG2DVG(Path.Combine(dir, "sheet.pdf"), Path.Combine(dir, "sheet.dvg"), false, true, false);
            Assert.Equal("Hi", Assert.Single(Read(Path.Combine(dir, "sheet.dvg"), out layers).OfType<Text>()).text);
            // WriteDVGToFile also accepts a null layer list.
            LoadDWG.WriteDVGToFile(elements, null, Path.Combine(dir, "file.dvg"));
            Assert.Equal("Hi", Assert.Single(Read(Path.Combine(dir, "file.dvg"), out layers).OfType<Text>()).text);
        }

        [Fact]
        public void DvgFile_ReadsLayersWithTheirElements()
        {
            var file = Write("plan.dvg",
                "<CalbedexVectorGraphics Version=\"2\">" +
                "<Layer name=\"A\" off=\"False\"><Line start=\"0 0\" end=\"1 0\" rgb=\"255\"/></Layer>" +
                "<Layer name=\"B\" off=\"True\"/>" +
                "<Mesh rgb=\"0\" fillrgb=\"255\" linewidth=\"0.1\" vertices=\"0 0,1 0,1 1\" triangles=\"0,1,2\" lines=\"0,1,1,2\" layer=\"1\"/>" +
                "<Text p=\"0.5 0.25\" rot=\"0\" scale=\"1\" align=\"True\" txt=\"Hi\" layer=\"0\"/>" +
                "<Unknown layer=\"0\"/>" +
                "</CalbedexVectorGraphics>");
            List<LoadDWG.DWGLayer> layers;
            var elements = Read(file, out layers);

            Assert.Equal(new[] { "A", "B" }, layers.Select(l => l.name));
            Assert.True(layers[1].off);
            // Three elements: the Line nested in layer A, then the top-level Mesh and Text; the
            // Unknown element is skipped, and the empty layer B adds a layer but no element.
            Assert.Equal(3, elements.Count);
            // A nested element takes its enclosing layer's index (0 for A), while top-level
            // elements use their layer attribute.
            Assert.Equal(0, Assert.IsType<Line>(elements[0]).layerid);
            Assert.Equal(new Double2(1, 1), Assert.IsType<Mesh>(elements[1]).Vertices[2]);
            Assert.Equal(1, elements[1].layerid);
            Assert.Equal(new Double2(0.5, 0.25), Assert.IsType<Text>(elements[2]).pos);
            // align="True" reads as Center alignment.
            Assert.Equal(Text.Alignment.Center, ((Text)elements[2]).align);
        }

        [Fact]
        public void WriteDvg_ReadsBackTheSameElements()
        {
            List<LoadDWG.DWGLayer> layers;
            var elements = Read(Write("plan.dwg", Records), out layers);
            // EllipticArc, CubicBezier and a Font with raw bytes are added because the record file
            // does not produce those types, so the writer is checked on them too.
            elements.Add(new EllipticArc(new Double2(1, 1), new Double2(2, 0), 0.5, 0, Math.PI, 7, 1));
            elements.Add(new CubicBezier(new Double2(0, 0), new Double2(0, 1), new Double2(1, 1), new Double2(1, 0), 8, 0));
            elements.Add(new Font("Mono", new byte[] { 1, 2, 3 }));
            // This character lies outside the Basic Multilingual Plane and is a surrogate pair in
            // a .NET string, which checks that layer names survive XML writing and parsing.
            layers[1].name += " \U0001D11E";

            // Going through ToString and Parse tests the serialized text, not just the in-memory
            // XElement tree.
            var dvg = XElement.Parse(LoadDWG.WriteDVG(elements, layers).ToString());
            List<LoadDWG.DWGLayer> readLayers;
            var read = LoadDWG.GetDVGData(dvg, out readLayers);

            Assert.Equal(layers.Select(l => l.name + l.off), readLayers.Select(l => l.name + l.off));
            Assert.Equal(elements.Select(e => e.GetType()), read.Select(e => e.GetType()));
            Assert.Equal(elements.Select(e => e.layerid), read.Select(e => e.layerid));
            // Comparing each element's WriteXml output checks every written field, not only type
            // and layer.
            Assert.Equal(elements.Select(e => e.WriteXml(true).ToString()), read.Select(e => e.WriteXml(true).ToString()));
        }

        [Fact]
        public void DwfxPackage_GivesPathsAndGlyphsInMetres()
        {
            var file = Path.Combine(dir, "sheet.dwfx");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                Action<string, string> add = (name, text) =>
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write(text);
                };
                // The package is a chain of references: the sequence names the manifest, whose
                // ePlot section lists the descriptor with its font resource and the page graphics;
                // every href is a rooted path into the zip.
                add("DWFDocumentSequence.dwfseq", "<DWFDocumentSequence><ManifestReference Source=\"/m.xml\"/></DWFDocumentSequence>");
                add("m.xml", "<dwf:Manifest xmlns:dwf=\"urn:dwf\"><dwf:Section type=\"com.autodesk.dwf.ePlot\"><dwf:Toc>" +
                    "<dwf:Resource role=\"descriptor\" href=\"/d.xml\"/>" +
                    "<dwf:Resource role=\"2d streaming graphics\" href=\"/p.fpage\"/></dwf:Toc></dwf:Section></dwf:Manifest>");
                add("d.xml", "<Descriptor><Resources><FontResource title=\"f\" logfontName=\"Arial\" href=\"/f.ttf\"><Properties/></FontResource></Resources></Descriptor>");
                add("f.ttf", "font");
                // XPS units are 1/96 inch, so 96 units is one inch (0.0254 m). The Canvas shifts
                // the page 96 units in X and Y comes out negated: the path corner (96, 96) lands
                // at (2 inch, −1 inch). The glyph origin (0, 96) lands at (1 inch, −1 inch).
                add("p.fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"960\" Height=\"960\">" +
                    "<Canvas RenderTransform=\"1,0,0,1,96,0\">" +
                    "<Path Data=\"F 1 M 0,0 L 96,0 96,96 0,96 Z M 24,24 L 72,24 72,72 24,72 Z\" Fill=\"#FF0000FF\"/>" +
                    "<Glyphs OriginX=\"0\" OriginY=\"96\" FontRenderingEmSize=\"12\" FontUri=\"/f.ttf\" UnicodeString=\"Room 1\" Fill=\"#FF00FF00\"/>" +
                    "</Canvas></FixedPage>");
            }
            List<LoadDWG.DWGLayer> layers;
            var elements = Read(file, out layers);

            // A package with no layer information yields a single layer named "default".
            Assert.Equal("default", Assert.Single(layers).name);
            var mesh = Assert.Single(elements.OfType<Mesh>());
            const double inch = 0.0254;
            // The fill's ARGB #FF0000FF loses its alpha byte and becomes RGB 0x0000FF.
            Assert.Equal(0x0000FF, mesh.FillRGB);
            // The outer square is one inch on a side and the inner one is 48 units (half an inch),
            // so the hole removes 0.25 square inch and 0.75 remains.
            Assert.Equal(inch * inch * (1 - 0.25), Area(mesh), 9);
            Assert.Contains(mesh.Vertices, v => Math.Abs(v.X - 2 * inch) < 1e-9 && Math.Abs(v.Y + inch) < 1e-9);
            var text = Assert.Single(elements.OfType<Text>());
            Assert.Equal("Room 1", text.text);
            Assert.Equal(0x00FF00, text.rgb);
            Assert.Equal(inch, text.pos.X, 9);
            Assert.Equal(-inch, text.pos.Y, 9);
            // The descriptor's font resource has a child element; its attributes are still read.
            Assert.Equal("Arial", Assert.Single(elements.OfType<Font>()).name);
            Assert.Equal("Arial", text.fontname);

            // Converted to DVG (with no arguments), and read back.
            LoadDWG.DWG2DVG(file, Path.Combine(dir, "sheet.dvg"), false, true, false);
            Assert.Equal("Room 1", Assert.Single(Read(Path.Combine(dir, "sheet.dvg"), out layers).OfType<Text>()).text);

            // A package that cannot be read fails the load.
            Assert.Throws<FileNotFoundException>(() => Read(Path.Combine(dir, "none.dwfx"), out layers));
        }

        [Fact]
        public void UnpackedDwfxFolder_KeepsItsFilesWhenImagesAreScaled()
        {
            var folder = Path.Combine(dir, "unpacked.dwfx");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "DWFDocumentSequence.dwfseq"), "<DWFDocumentSequence><ManifestReference Source=\"/m.xml\"/></DWFDocumentSequence>");
            File.WriteAllText(Path.Combine(folder, "m.xml"), "<dwf:Manifest xmlns:dwf=\"urn:dwf\"><dwf:Section type=\"com.autodesk.dwf.ePlot\"><dwf:Toc>" +
                "<dwf:Resource role=\"2d streaming graphics\" href=\"/p.fpage\"/></dwf:Toc></dwf:Section></dwf:Manifest>");
            File.WriteAllText(Path.Combine(folder, "p.fpage"), "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"96\" Height=\"96\">" +
                "<Path Data=\"M 0,0 L 9.6,0 9.6,9.6 0,9.6 Z\"><Path.Fill><ImageBrush ImageSource=\"/i.png\"/></Path.Fill></Path></FixedPage>");
            // 150 pixels over a tenth of an inch: 1500 pixels per inch, scaled down to 600.
            using (var image = new System.Drawing.Bitmap(150, 150))
                image.Save(Path.Combine(folder, "i.png"), System.Drawing.Imaging.ImageFormat.Png);
            List<LoadDWG.DWGLayer> layers;
            // The path is the folder itself, and the two trailing arguments appear only in this
            // call.
            var elements = LoadDWG.GetDWGData(folder, false, false, true, out layers, true, true, new Dictionary<string, string[]>(), false, true);

            Assert.NotNull(Assert.Single(elements.OfType<Mesh>()).TextureFile);
            Assert.True(File.Exists(Path.Combine(folder, "p.fpage")));
            // The path spans 9.6 units, a tenth of an inch; at 600 pixels per inch that is 60
            // pixels, and the image file is rewritten in place while p.fpage is left alone.
            using (var image = System.Drawing.Image.FromFile(Path.Combine(folder, "i.png")))
                Assert.Equal(60, image.Width);
        }

        [Fact]
        public void EvenOddPolygons_LeaveTheHoleUnfilled()
        {
            var mesh = new Mesh(0, 255, 0, 0);
            var outer = new List<Double2> { new Double2(0, 0), new Double2(4, 0), new Double2(4, 4), new Double2(0, 4), new Double2(0, 0) };
            var hole = new List<Double2> { new Double2(1, 1), new Double2(1, 3), new Double2(3, 3), new Double2(3, 1) };
            // The outer ring repeats its first point while the hole does not, and the two run in
            // opposite directions; even-odd filling has to handle both.
            mesh.AddEvenOddPolygons(new List<List<Double2>> { outer, hole }, false, true);

            // The 4 by 4 square is 16, less the 2 by 2 hole of 4, which gives 12.
            Assert.Equal(12.0, Area(mesh), 9);
            for (int i = 0; i < mesh.Triangles.Count; i += 3)
            {
                // A triangle whose centroid falls strictly inside the hole would mean the hole was
                // filled; triangles along its edges are allowed.
                var c = (mesh.Vertices[mesh.Triangles[i]] + mesh.Vertices[mesh.Triangles[i + 1]] + mesh.Vertices[mesh.Triangles[i + 2]]) * (1.0 / 3);
                Assert.False(c.X > 1 && c.X < 3 && c.Y > 1 && c.Y < 3);
            }
        }
    }
}

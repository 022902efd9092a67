/*
 * Drives DrawingPDFExporter three ways: from a DVG text written to a temp directory, from a DWG
 * text converted to DVG first, and straight into a caller's open iTextSharp page. Each test reads
 * page 1's content stream back as ASCII and looks for exact operator substrings. The assertions
 * therefore depend on the exporter's number formatting and operator order, not just on what is
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Calbedex.Shared.DWG;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;
using Calbedex.Utilities.DrawingPDFExporter;
using iTextSharp.text.pdf;
using Xunit;
using Exporter = Calbedex.Utilities.DrawingPDFExporter.DrawingPDFExporter;

namespace Calbedex.Tests
{
    public class PdfExportTests
    {
        // Layers A and B are on, C is off; a red line and "Hi" on A, "Bee" on B, "Off" on C.
        private const string Dvg = "<CalbedexVectorGraphics Version=\"2\"><Layer name=\"A\" off=\"False\"/><Layer name=\"B\" off=\"False\"/><Layer name=\"C\" off=\"True\"/>"
            + "<Line start=\"0 0\" end=\"10 10\" rgb=\"16711680\" layer=\"0\"/><Text p=\"1 1\" rot=\"0\" scale=\"1\" alignment=\"-1\" txt=\"Hi\" layer=\"0\"/>"
            + "<Text p=\"2 2\" rot=\"0\" scale=\"1\" alignment=\"-1\" txt=\"Bee\" layer=\"1\"/><Text p=\"3 3\" rot=\"0\" scale=\"1\" alignment=\"-1\" txt=\"Off\" layer=\"2\"/></CalbedexVectorGraphics>";

        /// <summary>
        /// Uses the two-argument overload when options is null. Otherwise it passes the options.
        /// The unique GUID directory keeps parallel runs apart, and it is deleted in the finally
        /// block even when export throws.
        /// </summary>
        private static string ExportDvg(PDFExporterOptions options)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string dvg = Path.Combine(dir, "plan.dvg"), pdf = Path.Combine(dir, "plan.pdf");
                File.WriteAllText(dvg, Dvg);
                if (options == null)
                    Exporter.ExportPDF(dvg, pdf);
                else
                    Exporter.ExportPDF(dvg, pdf, options);
                // The PDF is read into memory before the finally block deletes the directory.
                return PageContent(File.ReadAllBytes(pdf));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static string PageContent(byte[] pdf)
        {
            return Encoding.ASCII.GetString(new PdfReader(pdf).GetPageContent(1));
        }

        [Fact]
        public void ExportPDF_DvgFile_PageHoldsLinesAndTextOfShownLayers_OptionsHideClipAndBlacken()
        {
            string content = ExportDvg(null);

            // The line's rgb 16711680 is 0xFF0000, which is written as the stroke color "1 0 0
            // RG".
            Assert.Contains("1 0 0 RG", content);
            Assert.Contains(" l", content);
            Assert.Contains("(Hi)Tj", content);
            Assert.Contains("(Bee)Tj", content);
            // Layer C has off="True", so with default options its text is skipped.
            Assert.DoesNotContain("(Off)Tj", content);

            // HideLayer decides visibility by name alone and ignores the off flag, so B disappears
            // while C's "Off" now shows. Clip adds the "W n" clip-without-paint sequence, and
            // SetAllColorsBlack turns the red stroke into "0 0 0 RG".
            var options = new PDFExporterOptions { HideLayer = (name, off) => name == "B", SetAllColorsBlack = true };
            options.Clip(new Double2(0, 0), 5, 5);
            content = ExportDvg(options);

            Assert.Contains("(Hi)Tj", content);
            Assert.Contains("(Off)Tj", content);
            Assert.DoesNotContain("(Bee)Tj", content);
            Assert.Contains("W\nn", content);
            Assert.Contains("0 0 0 RG", content);
            Assert.DoesNotContain("1 0 0 RG", content);
        }

        [Fact]
        public void ExportPDF_EmbeddedImage_IsDrawnAsTheImageOnItsMesh_AlsoFromTheDvgWrittenOfIt()
        {
            // A one-pixel PNG on a 20 x 10 mesh whose corner (0, 10) has UV (0, 0), the image's top left.
            const string png = "89504E470D0A1A0A0000000D4948445200000001000000010802000000907753DE0000000C4944415478DA63F8CFC0000003010100F70341430000000049454E44AE426082";
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string dwg = Path.Combine(dir, "plan.dwg"), dvg = Path.Combine(dir, "plan.dvg"), pdf = Path.Combine(dir, "plan.pdf");
            Directory.CreateDirectory(dir);
            try
            {
                // Writes a one-line DWG text holding the embedded image and its PNG. It is then
                // converted to DVG so both files go through the same export and checks.
                File.WriteAllText(dwg, "EmbeddedImage 0 0 0 0 4 5 0 0 20 0 20 10 0 10 4 0 1 2 3 4 0 1 1 1 1 0 0 0 " + png);
                LoadDWG.DWG2DVG(dwg, dvg, false, true, false);
                foreach (var file in new[] { dwg, dvg })
                {
                    // The 200 x 200 target takes the 20 x 10 mesh at ten times its size, so it
                    // becomes 200 x 100. A y of 150 then leaves 50 above and below it inside the
                    // square.
                    Exporter.ExportPDF(file, pdf, new PDFExporterOptions { Rectangle = new AABS(new Double2(100, 100), new Double2(300, 300)) });
                    var reader = new PdfReader(pdf);
                    string content = Encoding.ASCII.GetString(reader.GetPageContent(1));

                    // Clipped to the mesh, the image's unit square goes upright onto the mesh's 200 x 100 at (100, 150); nothing is filled.
                    Assert.Contains("W\nn\nq 200 0 0 100 100 150 cm /img0 Do Q", content);
                    // No fill operator means the mesh itself is not painted, only the image.
                    Assert.DoesNotContain("f\n", content);
                    // The Do operator's img0 must resolve to an Image XObject in the page's
                    // resources.
                    var image = reader.GetPageN(1).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).GetAsStream(new PdfName("img0"));
                    Assert.Equal(PdfName.Image, image.GetAsName(PdfName.Subtype));
                    // Closing the reader releases the PDF before the next pass overwrites the same
                    // path.
                    reader.Close();
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Endpoints traced: Letterbox fits 1000 mm into 500 pt, giving 100+500=600. FixedScale 50
        /// makes it 20 mm, which is 56.69 pt, giving 156.69. FixedScale 1 makes it 2834.65 pt,
        /// giving 2934.65. ScaleOrGrow.Scale brings that oversize case back to 600.
        /// </summary>
        [Theory]
        [InlineData(ZoomBehavior.Letterbox, 50, ScaleOrGrow.None, "600 100 l")]
        [InlineData(ZoomBehavior.FixedScale, 50, ScaleOrGrow.None, "156.69 100 l")]
        [InlineData(ZoomBehavior.FixedScale, 1, ScaleOrGrow.None, "2934.65 100 l")]
        [InlineData(ZoomBehavior.FixedScale, 1, ScaleOrGrow.Scale, "600 100 l")]
        public void WriteDrawing2PDF_DrawsIntoCallersPageAreaAtTheZoomBehaviorsScale(ZoomBehavior zoom, int fixedScale, ScaleOrGrow scaleOrGrow, string end)
        {
            // A 1000 mm line into a 500 pt square at (100, 100) on the caller's page, placed bottom left.
            var elements = new List<DWGElement> { new Line(new Double2(0, 0), new Double2(1000, 0), 0, 0) };
            // BottomLeft keeps the line's start at the area's corner (100, 100) whatever the
            // scale.
            var options = new PDFExporterOptions { ZoomBehavior = zoom, fixedScale = fixedScale, ScaleOrGrow = scaleOrGrow, Placement = Placement.BottomLeft };
            var stream = new MemoryStream();
            var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4);
            var writer = PdfWriter.GetInstance(document, stream);
            document.Open();

            Exporter.WriteDrawing2PDF(elements, null, writer.DirectContent, writer, new AABS(new Double2(100, 100), new Double2(600, 600)), options);
            // Closing the document flushes the page into the stream before it is read.
            document.Close();

            Assert.Contains("100 100 m\n" + end, PageContent(stream.ToArray()));
        }
    }
}

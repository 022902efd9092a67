using Calbedex.Shared.DWG;
using static Calbedex.Shared.DWG.LoadDWG;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Calbedex.Utilities.DrawingPDFExporter.Drawing;
using iTextSharp.awt.geom;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;

namespace Calbedex.Utilities.DrawingPDFExporter
{
    /// <summary>
    /// Static entry points that each build a fresh Document, so no state is shared between calls.
    /// Files go through Export to an output path, and the WriteDrawing2PDF overloads draw into a
    /// caller-owned PDF content area.
    /// </summary>
    public class DrawingPDFExporter
    {
        /// <summary>
        /// Exports a DWG to a PDF file given a file path and export file path.
        /// </summary>                        
        /// <param name="drawingPath"></param>
        /// <param name="outputPath"></param>
        public static void ExportPDF(String drawingPath, String outputPath)
        {   
            // Without LoadOptions the Document keeps whatever defaults it has of its own. No
            // PDFExporterOptions instance is created here.
            Document doc = new Document();
            doc.LoadDrawing(drawingPath);
            doc.Export(outputPath);

        }

        /// <summary>
        /// Exports a DWG to a PDF file given a file path and export file path.
        /// </summary>                
        /// <param name="drawingPath"></param>
        /// <param name="outputPath"></param>
        /// <param name="options"></param>
        public static void ExportPDF(String drawingPath, String outputPath, PDFExporterOptions options)
        {
            Document doc = new Document();
            // Options are loaded before the drawing, so that loading the drawing can already see
            // them. Keep this order if the sequence changes.
            doc.LoadOptions(options);
            doc.LoadDrawing(drawingPath);
            doc.Export(outputPath);
        }     

        /// <summary>
        /// Exports a list of DWGElement to a PDF file given a path.
        /// </summary>    
        /// <param name="elements"></param>
        /// <param name="layers"></param>
        /// <param name="outputPath"></param>
        public static void ExportPDF(List<DWGElement> elements, List<DWGLayer> layers, String outputPath)
        {
            Document doc = new Document();
            // The caller's element and layer lists are handed straight to the Document. No file is
            // read on this path.
            doc.LoadDrawing(elements, layers);
            doc.Export(outputPath);

        }

        /// <summary>
        /// Exports a list of DWGElement to a PDF file given a path.
        /// </summary>    
        /// <param name="elements"></param>
        /// <param name="layers"></param>
        /// <param name="outputPath"></param>
        public static void ExportPDF(List<DWGElement> elements, List<DWGLayer> layers, String outputPath, PDFExporterOptions options)
        {
            Document doc = new Document();
            doc.LoadOptions(options);
            doc.LoadDrawing(elements, layers);
            doc.Export(outputPath);
        }


        /// <summary>
        /// Process a DWG document to it's drawing elements, builds and write it to graphic layer with the specified boundingbox.
        /// </summary>    
        /// <param name="drawingPath"></param>
        /// <param name="content"></param>
        /// <param name="writer"></param>
        /// <param name="drawingBB"></param>
        public static void WriteDrawing2PDF(String drawingPath, PdfContentByte content, PdfWriter writer, AABS drawingBB)
        {
            // Write draws onto the given content byte within drawingBB, and the document stays
            // open and owned by the caller. Export, by contrast, produces a whole file.
            Document doc = new Document();
            doc.LoadDrawing(drawingPath);
            doc.Write(content, writer, drawingBB);

        }

        /// <summary>
        /// Process a DWG document to it's drawing elements, builds and write it to graphic layer with the specified boundingbox.
        /// </summary>
        /// <param name="drawingPath"></param>
        /// <param name="content"></param>
        /// <param name="writer"></param>
        /// <param name="drawingBB"></param>
        public static void WriteDrawing2PDF(String drawingPath, PdfContentByte content, PdfWriter writer, AABS drawingBB, PDFExporterOptions options)
        {
            Document doc = new Document();
            // The same order applies as for Export: options go in first, then the drawing, then
            // the write into the caller's page area.
            doc.LoadOptions(options);
            doc.LoadDrawing(drawingPath);
            doc.Write(content, writer, drawingBB);

        }

        /// <summary>
        /// Process a DWG document to it's drawing elements, builds and write it to graphic layer with the specified boundingbox.
        /// </summary>    
        /// <param name="elements"></param>
        /// <param name="layers"></param>
        /// <param name="content"></param>
        /// <param name="writer"></param>
        /// <param name="drawingBB"></param>
        public static void WriteDrawing2PDF(List<DWGElement> elements, List<DWGLayer> layers, PdfContentByte content, PdfWriter writer, AABS drawingBB)
        {
            Document doc = new Document();
            doc.LoadDrawing(elements, layers);
            doc.Write(content, writer, drawingBB);

        }

        /// <summary>
        /// Process a DWG document to it's drawing elements, builds and write it to graphic layer with the specified boundingbox.
        /// </summary>    
        /// <param name="elements"></param>
        /// <param name="layers"></param>
        /// <param name="content"></param>
        /// <param name="writer"></param>
        /// <param name="drawingBB"></param>
        public static void WriteDrawing2PDF(List<DWGElement> elements, List<DWGLayer> layers, PdfContentByte content, PdfWriter writer, AABS drawingBB, PDFExporterOptions options)
        {
            // Each call builds and discards its own Document, so repeated calls on one writer do
            // not affect each other through this class.
            Document doc = new Document();
            doc.LoadOptions(options);
            doc.LoadDrawing(elements, layers);
            doc.Write(content, writer, drawingBB);

        }
    }
}

using System;
using System.IO;
using Exporter = Calbedex.Utilities.DrawingPDFExporter.DrawingPDFExporter;

namespace DrawingToPdf
{
    /// <summary>
    /// Exports a drawing file (e.g. a .dvg) to a PDF of the same name beside it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DrawingToPdf <drawing file>");
                return 2;
            }
            string output = Path.ChangeExtension(Path.GetFullPath(args[0]), ".pdf");
            Exporter.ExportPDF(args[0], output);
            Console.WriteLine(output);
            return 0;
        }
    }
}

/*
 * Copies files into a zip package: CreateFile starts a new package, and AddFile adds one file as a
 * part, streaming its bytes through CopyStream.
 */
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;

namespace RevitPlugin
{
    internal class ZipHelper
    {
        public static void CopyStream(Stream source, Stream target)
        {
            // ReSharper disable once RedundantAssignment
            int written = 0;

            // Each read moves at most 16384 bytes.
            const int bufsize = 0x4000;

            byte[] buf = new byte[bufsize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufsize)) > 0)
            {
                target.Write(buf, 0, bytesRead);
                written += bytesRead;

                // always flush, quickly
                if (written > 4000000) // 4 MB
                {
                    // The counter holds bytes written since the last flush, e.g. 245 full reads
                    // total 4,014,080 bytes, the first count above 4,000,000.
                    target.Flush();
                    written = 0;
                }
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at the path.
        /// </summary>
        internal static ZipPackage CreateFile(string path)
        {
            // Create or overwrite file
            return (ZipPackage)Package.Open(path, FileMode.Create);
        }

        internal static void AddFile(ZipPackage zip, string filePath, System.Uri packagePath,
            string mimeType, CompressionOption compressionOption)
        {
            // The source is opened before the part is created, so a missing file throws without
            // adding a part.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var packagePart = zip.CreatePart(packagePath, mimeType, compressionOption);
                using (var partStream = packagePart.GetStream())
                    CopyStream(fileStream, partStream);
            }
        }
    }
}

/*
 * Reads a DWFx package, either a zip file or a folder that is already unpacked, and turns its
 * first plotted page into a list of DWGElement objects plus one layer. GetDWFxData unpacks a file
 * into a new temporary folder, and ParseUnpackedDWFx follows the sequence and manifest XML to the
 * page resources. The role-specific parsers fill a shared GraphicsExtensions2D together with
 * object definitions, an image dictionary and fonts, which ParseStreamGraphics then uses to
 * convert the page and scale it into output units. When asked, PNG textures whose estimated
 * density is too high are downsampled on disk and the package is zipped back over the input file
 * before the temporary folder is deleted.
 */
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Calbedex.Shared.DWG
{
    /// <summary>
    /// Static-only parser: every member is static, and state passes between steps only through
    /// arguments and return values, such as the unpacked folder path and the shared
    /// GraphicsExtensions2D instance.
    /// </summary>
    class DWFxParser : LoadDWG
    {
        /// <summary>
        /// One oversized texture kept for resizing: its raw PNG bytes, its estimated pixels per
        /// inch, and its pixel size as read from the PNG header.
        /// </summary>
        private class LargeImage
        {
            public byte[] bytes;
            public double ppi;
            public int width;
            public int height;
            public LargeImage(byte[] bytes, double ppi, int width, int height)
            {
                this.bytes = bytes;
                this.ppi = ppi;
                this.width = width;
                this.height = height;
            }
        }


        /// <summary>
        /// Groups the PNG files on disk that have identical content. index points into the file
        /// array built in ScaleLargeImages and names the file that gets rewritten; identicalImages
        /// holds the indexes of the duplicates that receive a copy of it.
        /// </summary>
        private class fileData
        {
            public int index;
            public List<int> identicalImages = new List<int>();
            public fileData(int index)
            {
                this.index = index;
            }
        }



        /// <summary>
        /// Entry point. fileName may be a DWFx file, which is extracted to a temporary folder, or a
        /// folder, which is used and changed in place. Elements come back with fonts first, then
        /// page geometry. With scaleImages set, oversized PNG textures are rewritten, and for a
        /// file input the package is zipped back over fileName itself.
        /// </summary>
        public static List<DWGElement> GetDWFxData(string fileName, out List<DWGLayer> layers, Dictionary<string, string[]> arguments, bool scaleImages)
        {
            layers = new List<DWGLayer>();
            List<DWGElement> res = new List<DWGElement>();
            string path = null;
            try
            {
                // A missing path throws FileNotFoundException from here, before the try block has
                // set path, so the finally block sees a null path and its Cleanup call does
                // nothing.
                path = GetUnpackedPath(fileName);
                if (path == null)
                {
                    return null;
                }
                res = ParseUnpackedDWFx(path, out layers, arguments);

                // Image scaling has to run after parsing, because the texture bytes and mesh
                // vertices it measures come from the parsed Mesh elements.
                int scaledPNGs = scaleImages ? ScaleLargeImages(path, res) : 0;
                // Repacking happens only when at least one texture crossed the threshold and the
                // source was a zip file. A folder input already carries the rewritten PNGs, so
                // nothing is zipped.
                if (scaledPNGs > 0 && path != fileName)
                {
                    PackDWFx(path, fileName);
                }

            }
            catch (Exception)
            {
                // A failed load reaches the caller, after the cleanup below.
                throw;
            }
            finally
            {
                // Only the temporary extraction folder is deleted. A caller-supplied folder (path
                // == fileName) is left in place.
                if (path != fileName)
                {
                    Cleanup(path);
                }
            }
            return res;
        }



        /// <summary>
        /// Finds textured meshes whose texture is denser than 1000 pixels per inch and downsamples
        /// each one to about 600 pixels per inch. Textures are matched to PNG files in the unpacked
        /// folder purely by MD5 of their bytes. Returns how many distinct textures were over the
        /// threshold; that count can be higher than the number of files actually rewritten, because
        /// a resize that yields too few bytes, or a texture with no matching file, is skipped.
        /// </summary>
        static int ScaleLargeImages(string path, List<DWGElement> elements)
        {
            // Keyed by MD5 of the texture bytes, so a texture shared by several meshes is measured
            // once, on the first mesh that carries it.
            Dictionary<string, LargeImage> LargeImages = new Dictionary<string, LargeImage>();
            // Keyed by MD5 of the file bytes. The keys share a hash space with LargeImages, so a
            // texture finds its file by lookup.
            Dictionary<string, fileData> identicalPNGs = new Dictionary<string, fileData>();

            // Path.GetExtension is compared exactly, so a file ending in ".PNG" is not indexed and
            // its texture is never rewritten.
            List<string> extensions = new List<string>() { ".png" };

            //Get largest image for each texture
            foreach (var element in elements)
            {
                var mesh = element as Mesh;
                // Meshes without a texture or without vertices are skipped. An empty vertex set
                // would give no extent to estimate a density from.
                if (mesh?.TextureFile != null)
                {
                    if (mesh.Vertices?.Count > 0)
                    {
                        CollectLargeImage(mesh, 1000.0, LargeImages);
                    }
                }
            }

            if (LargeImages.Count > 0)
            {

                //index all files
                string[] allfiles = Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                .Where(f => extensions.IndexOf(Path.GetExtension(f)) >= 0).ToArray();
                // The first file seen with a given hash becomes the representative, and later
                // files with the same bytes are listed as its duplicates. For example, files
                // a.png, b.png and c.png where a and c match give a→{index 0, duplicates [2]} and
                // b→{index 1}.
                for (int i = 0; i < allfiles.Count(); i++)
                {
                    var md5 = MD5Tool.Calculate(File.ReadAllBytes(allfiles[i]));
                    if (identicalPNGs.ContainsKey(md5))
                    {
                        identicalPNGs[md5].identicalImages.Add(i);
                    }
                    else
                    {
                        fileData file = new fileData(i);
                        identicalPNGs.Add(md5, file);
                    }
                }

                //Resize image
                foreach (KeyValuePair<string, LargeImage> x in LargeImages)
                {
                    // Each texture over the threshold is scaled toward a target density of 600
                    // pixels per inch.
                    ResizeAndReplace(x, 600.0, identicalPNGs, allfiles);
                }
            }

            return LargeImages.Count;
        }


        /// <summary>
        /// Encodes the image in its own RawFormat and disposes the passed image, so the caller must
        /// not use it after this call.
        /// </summary>
        private static byte[] ImageToByteArray(System.Drawing.Image imageIn)
        {
            using (var ms = new MemoryStream())
            {
                imageIn.Save(ms, imageIn.RawFormat);
                imageIn.Dispose();

                return ms.ToArray();
            }
        }




        /// <summary>
        /// Checks that the texture starts with the expected 8 signature bytes, skips 4 bytes, and
        /// checks the next 4 marker bytes. It then reads width and height as big-endian 32-bit
        /// integers and records the texture only when its estimated density is above PPI_MAX. Bytes
        /// that are not PNG, and textures seen before, return without any change.
        /// </summary>
        static void CollectLargeImage(Mesh mesh, double PPI_MAX, Dictionary<string, LargeImage> LargeImages)
        {
            string md5 = MD5Tool.Calculate(mesh.TextureFile);
            // An MD5 that is already present means this texture was measured through an earlier
            // mesh, so it is not measured again.
            if (LargeImages.ContainsKey(md5))
            {
                return;
            }

            int index = 0;

            //Check the metadata of the png
            byte[] pngSig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            foreach (var b in pngSig)
            {
                if (mesh.TextureFile[index] != b)
                {
                    return;
                }
                index++;
            }
            // Skips the 4 bytes that sit between the signature and the next marker, so that index
            // reaches the marker.
            index += 4;

            //This must be the meat of the PNG
            sbyte[] imgHdr = { 73, 72, 68, 82 };
            foreach (var b in imgHdr)
            {
                if (mesh.TextureFile[index] != b)
                {
                    return;
                }
                index++;
            }

            //Get the pixel size of image
            int WidthPX = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(mesh.TextureFile, index)); index += 4;
            int HeightPX = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(mesh.TextureFile, index));
            double PPI = GetPPIResolution(mesh, WidthPX, HeightPX);
            // Written as a negated greater-than so that a NaN density also returns here and the
            // texture is not collected.
            if (!(PPI > PPI_MAX))
            {
                return;
            }

            LargeImage largeImg = new LargeImage(mesh.TextureFile, PPI, WidthPX, HeightPX);
            LargeImages.Add(md5, largeImg);
        }

        /// <summary>
        /// Target size is the current size times 600/ppi. For example, 4000x3000 pixels at 1016 ppi
        /// gives 2362x1771 as the requested box, and ResizeImage then keeps the aspect ratio inside
        /// that box. The resized PNG overwrites the matching file on disk, and each byte-identical
        /// duplicate is overwritten with a copy of that file.
        /// </summary>
        static void ResizeAndReplace(KeyValuePair<string, LargeImage> entry, double PPI_Scale, Dictionary<string, fileData> identicalPNGs, String[] files)
        {
            int width = (int)(entry.Value.width * (PPI_Scale / entry.Value.ppi));
            int height = (int)(entry.Value.height * (PPI_Scale / entry.Value.ppi));
            byte[] resizedBytes = ResizeImage(entry.Value.bytes, width, height, System.Drawing.Imaging.ImageFormat.Png);
            // A result shorter than 10 bytes is not treated as a usable PNG, so the file on disk
            // is left unchanged.
            if (resizedBytes.Length < 10)
            {
                return;
            }

            fileData value;
            if (identicalPNGs.TryGetValue(entry.Key, out value))
            {
                // The resized bytes are decoded into a Bitmap and saved again through
                // ReplaceImage, which deletes the old file first so the save writes a new file.
                using (var ms = new MemoryStream(resizedBytes))
                using (var img = new Bitmap(ms))
                {
                    ReplaceImage(files[value.index], img);
                }

                // Duplicates are copied from the file that was just rewritten, so all files that
                // held the same original texture end up with the same resized bytes.
                foreach (var i in value.identicalImages)
                {
                    File.Copy(files[value.index], files[i], true);
                }
            }
        }

        /// <summary>
        /// The old file is deleted first, and Cleanup hides any failure in that step. The save then
        /// writes PNG data to the same path.
        /// </summary>
        static void ReplaceImage(string file, Bitmap image)
        {
            Cleanup(file);
            image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Estimates density from the mesh's X/Y bounding box, with the extents taken as meters,
        /// divided by 0.0254 to get inches. For example, 4000x3000 pixels gives a 5000-pixel
        /// diagonal; on a 0.1 m by 0.075 m mesh the diagonal is 0.125 m, about 4.92 inches, which
        /// gives about 1016 pixels per inch. Z extent is ignored.
        /// </summary>
        static double GetPPIResolution(Mesh mesh, int pxwidth, int pxheight)
        {
            //Texture does not contain PPI information, must therefore estimate based on mesh
            AABS aabb = new AABS();
            aabb.Update(mesh.Vertices);

            double yMeters = Math.Abs(aabb.Max.Y - aabb.Min.Y);
            double xMeters = Math.Abs(aabb.Max.X - aabb.Min.X);

            double diagonalPixels = Math.Sqrt(pxheight * pxheight + pxwidth * pxwidth);
            double diagonalInches = Math.Sqrt(yMeters * yMeters + xMeters * xMeters) / 0.0254;


            return diagonalPixels / diagonalInches;
        }

        /// <summary>
        /// A file is extracted into a new temporary folder, which the caller then owns and must
        /// delete. A folder is returned unchanged. Anything else throws FileNotFoundException.
        /// </summary>
        protected static string GetUnpackedPath(string fileName)
        {
            if (File.Exists(fileName))
            {
                return Unpack(fileName);
            }
            else if (Directory.Exists(fileName))
            {
                return fileName;
            }
            throw new FileNotFoundException();
        }

        /// <summary>
        /// Deletes a folder recursively or deletes a single file, and swallows every exception. A
        /// path that does not exist makes GetAttributes throw, and that exception is swallowed too,
        /// so the call does nothing.
        /// </summary>
        static void Cleanup(string path)
        {
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Manifest resource roles that ParseRole can tell apart. Only some of them are acted on in
        /// ParseUnpackedDWFx; the rest are ignored there.
        /// </summary>
        enum DwfxResourceRole
        {
            GraphicsDictionary2D,
            GraphicsExtension2D,
            StreamingGraphics2D,
            RevitViewportData,
            ObjectDefinition,
            Font,
            StreamingGraphics3D,
            ContentDefinition,
            ContentPresentation,
            Thumbnail,
            Descriptor,
            Undefined
        }

        /// <summary>
        /// Matches role strings after lowercasing them, so the match is case-insensitive. Both the
        /// streaming-graphics and vector-markup roles map to StreamingGraphics2D, and unknown
        /// strings map to Undefined. A null value would throw.
        /// </summary>
        static DwfxResourceRole ParseRole(string value)
        {
            switch (value.ToLower())
            {
                case "2d graphics dictionary":
                    return DwfxResourceRole.GraphicsDictionary2D;
                case "2d graphics extension":
                    return DwfxResourceRole.GraphicsExtension2D;
                case "2d streaming graphics":
                case "2d vector markup":
                    return DwfxResourceRole.StreamingGraphics2D;
                case "revit viewport data":
                    return DwfxResourceRole.RevitViewportData;
                case "descriptor":
                    return DwfxResourceRole.Descriptor;
                case "object definition":
                    return DwfxResourceRole.ObjectDefinition;
                case "thumbnail":
                    return DwfxResourceRole.Thumbnail;
                case "3d streaming graphics":
                    return DwfxResourceRole.StreamingGraphics3D;
                case "content definition":
                    return DwfxResourceRole.ContentDefinition;
                case "content presentation":
                    return DwfxResourceRole.ContentPresentation;
                case "font":
                    return DwfxResourceRole.Font;
                default:
                    return DwfxResourceRole.Undefined;
            }
        }

        /// <summary>
        /// Handles two package layouts. If there is no DWF document sequence, the first page of the
        /// first fixed document is parsed as plain XPS, with no definitions, images or fonts.
        /// Otherwise the manifest's resources feed the shared parsers before the 2D stream is
        /// converted. Either way a single visible layer with id 0 is returned.
        /// </summary>
        private static List<DWGElement> ParseUnpackedDWFx(string path, out List<DWGLayer> layers, Dictionary<string, string[]> arguments)
        {
            List<DWGElement> res = new List<DWGElement>();

            string dwfseq = Path.Combine(path, "DWFDocumentSequence.dwfseq");
            if (!File.Exists(dwfseq))
            {
                // Fixed-document route: each XML hop takes the first matching element's Source
                // attribute, trimmed of leading and trailing slashes, and resolves it against the
                // package root.
                string fixedSeq = Path.Combine(path, "FixedDocumentSequence.fdseq");
                XmlTextReader readerFD = new XmlTextReader(fixedSeq) { DtdProcessing = DtdProcessing.Ignore };
                readerFD.ReadToFollowing("DocumentReference");
                readerFD.MoveToAttribute("Source");
                string firstDocumentPath = Path.Combine(path, readerFD.Value.Trim(new char[] { '/', '\\' }));
                readerFD.Close();

                readerFD = new XmlTextReader(firstDocumentPath) { DtdProcessing = DtdProcessing.Ignore };
                readerFD.ReadToFollowing("PageContent");
                readerFD.MoveToAttribute("Source");
                string firstPagePath = Path.Combine(path, readerFD.Value.Trim(new char[] { '/', '\\' }));
                readerFD.Close();
                res = ParseStreamGraphics(firstPagePath, new GraphicsExtensions2D(), null, null, null, arguments, basePath: path);
                
                layers = new List<DWGLayer>(1);
                layers.Add(new DWGLayer());
                layers[0].id = 0;
                layers[0].off = false;
                // With no manifest there is no view name, so the layer is named after the package
                // folder.
                layers[0].name = Path.GetFileName(path);
                return res;
            }

            XmlTextReader reader = new XmlTextReader(dwfseq) { DtdProcessing = DtdProcessing.Ignore };
            reader.ReadToFollowing("ManifestReference");
            reader.MoveToAttribute("Source");
            // Manifest hrefs use forward slashes and a leading slash. The leading slash is dropped
            // so that Path.Combine treats the href as relative to the package root rather than as
            // rooted.
            string alternateContent = reader.Value.Replace('/', '\\');
            if (alternateContent[0] == '\\')
            {
                alternateContent = alternateContent.Substring(1);
            }
            reader.Close();

            //switch to the selected alternate content
            reader = new XmlTextReader(Path.Combine(path, alternateContent)) { DtdProcessing = DtdProcessing.Ignore };

            bool found= false;
            // Advances to the first section whose type is the ePlot type and stops there, leaving
            // the reader inside that section for the Toc search that follows. When no such section
            // exists, the loop ends at the end of the document.
            while (reader.ReadToFollowing("dwf:Section") && reader.MoveToAttribute("type"))
            {
                if (reader.Value == "com.autodesk.dwf.ePlot")
                {
                    found = true;
                }
                if( found )
                {
                    break;
                }
            }

            if (!found)
            {
                reader.Close();
                throw new Exception("No valid ePlot found in dwfx");
            }

            string streamingGraphicsPath = null;
            ObjectDefinitions definitions = null;
            GraphicsExtensions2D extensions = new GraphicsExtensions2D();
            GraphicsDictionary resources = null;
            Dictionary<string, FontReference> fonts = new Dictionary<string, FontReference>();

            reader.ReadToFollowing("dwf:Toc");
            // ReadToFollowing goes forward in document order, so every dwf:Resource after this Toc
            // is visited. A role that appears more than once overwrites the earlier one, except
            // for extensions and viewport data, which add to the same object.
            while (reader.ReadToFollowing("dwf:Resource"))
            {
                reader.MoveToAttribute("role");
                DwfxResourceRole role = ParseRole(reader.Value);
                reader.MoveToAttribute("href");
                // Substring(1) assumes the href starts with a slash; its first character is
                // dropped before the path is combined.
                string resourcePath = Path.Combine(path, reader.Value.Replace('/', '\\').Substring(1));

                switch (role)
                {
                    case DwfxResourceRole.GraphicsExtension2D:
                        ParseGraphicsExtensions(resourcePath, extensions);
                        break;
                    case DwfxResourceRole.ObjectDefinition:
                        definitions = ParseObjectDefinitions(resourcePath);
                        break;
                    case DwfxResourceRole.StreamingGraphics2D:
                        streamingGraphicsPath = resourcePath;
                        break;
                    case DwfxResourceRole.GraphicsDictionary2D:
                        resources = ParseGraphicsDictionary(resourcePath);
                        break;
                    case DwfxResourceRole.RevitViewportData:
                        ParseViewportData(resourcePath, extensions);
                        break;
                    case DwfxResourceRole.Descriptor:
                        fonts = ParseDescriptor(resourcePath, path, extensions);
                        break;
                }
            }
            reader.Close();


            // Fonts are added ahead of the geometry, so each Font element comes before the text
            // that uses it.
            foreach (var font in fonts.Values)
            {
                res.Add(new Elements.Font(font.FamilyName, font.TTFFile));
            }
            // Conversion runs only after every resource has been read, because the stream parser
            // depends on the extensions, definitions, images and fonts gathered above.
            if(streamingGraphicsPath != null)
            {
                res.AddRange(ParseStreamGraphics(streamingGraphicsPath, extensions, definitions, resources, fonts, arguments, basePath: path));
            }
     
           

            layers = new List<DWGLayer>(1);
            layers.Add(new DWGLayer());
            layers[0].id = 0;
            layers[0].off = false;
            // ViewName falls back to "default" unless a Named_View element or a View line supplied
            // a value.
            layers[0].name = extensions.ViewName;
            return res;
        }


        /// <summary>
        /// Shared, changeable context filled by the extension, viewport and descriptor parsers and
        /// then read by the stream conversion. ParseStreamGraphics also writes the page size into
        /// it and rescales Origin.
        /// </summary>
        public class GraphicsExtensions2D
        {
            public class ObjectElement
            {
                public string Name;
            }
            public class PolygonElement
            {
            }
            public class RenditionSyncElement
            {
                public string StartPoint;
                public Double2 StartPointTransformed;
                public string Text_HAlign;
                public bool Bold;
                public bool Italic;
                public bool Underline;
            }

            public string ViewName = "default";
            public string ScaleLabel;
            public string NamePrefix;
            public bool RenderPaths;
            public double PageWidth;
            public double PageHeight;
            public double? Scale;
            public string PaperUnit;
            public Double3 Origin = new Double3(0.0, 0.0, 0.0);
            /// <summary>
            /// Maps an XPS element's refName to whatever the extensions said about it. A value can
            /// be an ObjectElement, a PolygonElement, a RenditionSyncElement, or a plain string
            /// holding an object name, so readers must check the type.
            /// </summary>
            public Dictionary<string, object> fpageNameLookup = new Dictionary<string, object>();

        }

        /// <summary>
        /// Image brushes keyed by their resource key. Path is resolved against the dictionary
        /// file's folder; Transform is kept as the raw attribute string.
        /// </summary>
        public class GraphicsDictionary
        {
            public class Resource
            {
                public string Path;
                public string Transform;
                public byte[] Data;
            }
            public Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();
        }

        public class FontReference
        {
            public string Title;
            public string FamilyName;
            public byte[] TTFFile;
        }



        /// <summary>
        /// Property name/value pairs for each object instance id, as read by
        /// ParseObjectDefinitions.
        /// </summary>
        public class ObjectDefinitions
        {
            public Dictionary<string, Dictionary<string, string>> InstanceProperties = new Dictionary<string, Dictionary<string, string>>();
        }

        

        /// <summary>
        /// Reads the ImageBrush children of the root after namespaces are stripped from element
        /// names. Attributes keep their namespaces, so the key is found by local name "Key". A
        /// brush without a key throws, and a repeated key replaces the earlier brush. Data is not
        /// filled here.
        /// </summary>
        static GraphicsDictionary ParseGraphicsDictionary(string path)
        {
            GraphicsDictionary res = new GraphicsDictionary();
            foreach (var e in RemoveAllNamespaces(XDocument.Load(path).Root).Elements("ImageBrush"))
            {
                var r = new GraphicsDictionary.Resource();
                res.Resources[e.Attributes().Where(x => x.Name.LocalName == "Key").FirstOrDefault().Value] = r;
                r.Path = Path.Combine(Path.GetDirectoryName(path), e.Attribute("ImageSource").Value);
                r.Transform = e.Attribute("Transform").Value;
            }
            return res;
        }

        /// <summary>
        /// Reads plain key=value lines. Lines with no '=' or with '=' first are skipped, and
        /// unknown keys are ignored. A later line overrides an earlier one, and Scale is parsed
        /// with the invariant culture, so it uses a '.' decimal point. A missing file leaves the
        /// output unchanged.
        /// </summary>
        static void ParseViewportData(string graphicsExtensionsPath, GraphicsExtensions2D output)
        {
            if (!File.Exists(graphicsExtensionsPath))
            {
                return;
            }
            string[] lines = File.ReadAllLines(graphicsExtensionsPath);
            foreach (var l in lines)
            {
                int pos = l.IndexOf('=');
                if (pos <= 0)
                {
                    continue;
                }


                string key = l.Substring(0, pos);
                string value = l.Substring(pos + 1);

                switch (key)
                {
                    case "View":
                        output.ViewName = value;
                        break;
                    case "Scale":
                        output.Scale = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "Origin":
                        output.Origin = Double3.Parse(value);
                        break;
                }
            }




        }

        static XDocument LoadXmlAddNameSpace(string file, params string[] namespaces)
        {
            var nameTable = new NameTable();
            XmlNamespaceManager nsManager = new XmlNamespaceManager(nameTable);
            foreach(var n in namespaces )
            {
                nsManager.AddNamespace(n, "http://" + n);
            }

            using (var stream = File.OpenRead(file))
            {
                var ctx = new XmlParserContext(null, nsManager, null, XmlSpace.Default);
                using (var reader = XmlReader.Create(stream, null, ctx))
                {
                    return XDocument.Load(reader);
                }
            }
        }

        /// <summary>
        /// Collects embedded fonts keyed by title: the title attribute, else canonicalName, and
        /// entries with neither are skipped. The family name prefers logfontName and falls back to
        /// the title. Each font's bytes are read from the package with the href's first character
        /// dropped. A repeated title keeps the last entry. Paper units are also recorded for the
        /// later scale calculation.
        /// </summary>
        private static Dictionary<string, FontReference> ParseDescriptor(string descriptorpath, string basepath, GraphicsExtensions2D output)
        {
            var res = new Dictionary<string, FontReference>();
            // The descriptor may use the "native" prefix without declaring it, so that prefix is
            // registered before parsing.
            XDocument doc = LoadXmlAddNameSpace(descriptorpath, "native");


            foreach (var e in RemoveAllNamespaces(doc.Root).Element("Resources").Elements("FontResource"))
            {

                string title = "";
                if (e.Attribute("title") != null)
                {
                    title = e.Attribute("title").Value;
                }
                else if (e.Attribute("canonicalName") != null)
                {
                    title = e.Attribute("canonicalName").Value;
                }
                else
                {
                    continue;
                }

                var familyName = title;
                if (e.Attribute("logfontName") != null)
                {
                    familyName = e.Attribute("logfontName").Value;
                }

                var href = e.Attribute("href").Value;
                var buf = File.ReadAllBytes(Path.Combine(basepath, href.Substring(1)));
                res[title] = new FontReference() { Title = title, FamilyName = familyName, TTFFile = buf };
            }

            var paper = RemoveAllNamespaces(doc.Root).Element("Paper");
            if( paper != null )
            {
                if(paper.Attribute("units") != null)
                {
                    output.PaperUnit = paper.Attribute("units").Value;
                }
            }
            

            return res;
        }

        static void ParseGraphicsExtensions(string graphicsExtensionsPath, GraphicsExtensions2D output )
        {
            Dictionary<string, object> nodes = new Dictionary<string, object>();

            var elem = XDocument.Load(graphicsExtensionsPath);
            // The root must carry NamePrefix; if it does not, reading .Value throws.
            output.NamePrefix = elem.Root.Attribute("NamePrefix").Value;
           
            // Two values carry across loop iterations: lastName is the most recent named
            // Object_Node, and fpageName is the refName of the most recent element that had one.
            // An Object_Node has no refName of its own, so it attaches to the element read just
            // before it.
            string lastName = "";
            string fpageName = "";

            foreach (var e in elem.Root.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "Named_View":
                        if (e.Attribute("Name") != null)
                        {
                            output.ViewName = e.Attribute("Name").Value;
                        }
                        break;
                    case "RenditionSync":
                        {
                            var vp = e.Element("Viewport");
                            if (vp != null && vp.Attribute("Label") != null)
                            {
                                output.ScaleLabel = vp.Attribute("Label").Value;
                            }

                            // RenditionSync elements are required to have refName; a missing one
                            // throws.
                            fpageName = e.Attribute("refName").Value;

                            string Text_HAlign = null;
                            // If several alignment children are present, the last one wins.
                            foreach (var elm in e.Elements("Text_HAlign"))
                            {
                                Text_HAlign = elm.Attribute("Value").Value;
                            }

                            bool IsBold = false;
                            bool IsItalic = false;
                            bool IsUnderline = false;

                            var font = e.Element("Font");
                            if( font != null )
                            {
                                var attr = font.Attribute("Bold");
                                IsBold = attr != null && attr.Value == "1";
                                attr = font.Attribute("Italic");
                                IsItalic = attr != null && attr.Value == "1";
                                attr = font.Attribute("Underline");
                                IsUnderline = attr != null && attr.Value == "1";

                            }

                            // A style entry is stored only when it carries alignment or a style
                            // flag, so a plain RenditionSync does not replace an existing entry.
                            if (Text_HAlign != null || IsUnderline || IsBold || IsItalic)
                            {
                                output.fpageNameLookup[fpageName] = new GraphicsExtensions2D.RenditionSyncElement()
                                {
                                    Text_HAlign = Text_HAlign,
                                    Bold = IsBold,
                                    Italic = IsItalic,
                                    Underline = IsUnderline,
                                };
                            }
                            break;
                        }
                    case "Text":
                        // A StartPoint is stored only on a RenditionSyncElement already registered
                        // under the same refName, so the RenditionSync element has to come before
                        // its Text element.
                        if (e.Attribute("StartPoint") != null)
                        {
                            fpageName = e.Attribute("refName").Value;
                            object opt;
                            if (output.fpageNameLookup.TryGetValue(fpageName, out opt))
                            {
                                var o = opt as GraphicsExtensions2D.RenditionSyncElement;
                                if (o != null)
                                {
                                    o.StartPoint = e.Attribute("StartPoint").Value;
                                }
                            }
                        }
                        break;
                    case "Polygon":
                        {
                            fpageName = e.Attribute("refName").Value;
                            // A Polygon always replaces whatever was stored for its refName.
                            output.fpageNameLookup[fpageName] = new GraphicsExtensions2D.PolygonElement();
                            break;
                        }
                    case "Contour_Set":
                        {
                            fpageName = e.Attribute("refName").Value;

                            // Add poly by name, if it does not already exist.
                            if (!output.fpageNameLookup.ContainsKey(fpageName))
                            {
                                output.fpageNameLookup[fpageName] = new GraphicsExtensions2D.ObjectElement()
                                {
                                    Name = lastName
                                };
                            }
                            break;
                        }
                    // A named node becomes the new lastName, is stored for the current element,
                    // and is remembered by Number so later nodes with the same Number share that
                    // same object. An unnamed node with a Number that was never seen throws
                    // KeyNotFoundException; an unnamed node without a Number stores just the
                    // lastName string.
                    case "Object_Node":
                        if (e.Attribute("Name") != null)
                        {
                            lastName = e.Attribute("Name").Value;
                            var anode = new GraphicsExtensions2D.ObjectElement() { Name = lastName };
                            output.fpageNameLookup[fpageName] = anode;
                            if (e.Attribute("Number") != null)
                            {
                                nodes[e.Attribute("Number").Value] = anode;
                            }
                        }
                        else // add by current element
                        {
                            if (e.Attribute("Number") != null)
                            {
                                output.fpageNameLookup[fpageName] = nodes[e.Attribute("Number").Value];
                            }
                            else
                            {
                                output.fpageNameLookup[fpageName] = lastName;
                            }
                        }
                        break;

                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Streams the file and groups each Property under the most recent Instance's object id.
        /// Properties that come before any Instance are saved under the empty-string key. Each
        /// Instance saves the previous group before starting its own, and the last group is saved
        /// after the loop. A repeated instance id or property name keeps the later value.
        /// </summary>
        static ObjectDefinitions ParseObjectDefinitions(string objectDefinitionPath)
        {
            using XmlTextReader reader = new XmlTextReader(objectDefinitionPath) { DtdProcessing = DtdProcessing.Ignore };
            ObjectDefinitions od = new ObjectDefinitions();

            Dictionary<string, string> AllProps = null;
            string CurrentInstance = "";

            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                switch (reader.Name)
                {
                    case "Instance":
                        {
                            if (AllProps != null)
                            {
                                // Allow for overwriting
                                od.InstanceProperties[CurrentInstance] = AllProps;
                            }
                            AllProps = new Dictionary<string, string>();
                            reader.MoveToAttribute("object");
                            CurrentInstance = reader.Value;
                            break;
                        }
                    case "Property":
                        {
                            if (AllProps == null)
                            {
                                AllProps = new Dictionary<string, string>();
                            }
                            reader.MoveToAttribute("name");
                            string Name = reader.Value;
                            reader.MoveToAttribute("value");
                            string Value = reader.Value;
                            AllProps[Name] = Value;
                            break;
                        }
                    default:
                        continue;
                }
            }

            if (AllProps != null)
            {
                od.InstanceProperties[CurrentInstance] = AllProps;
            }

            reader.Close();

            return od;
        }

        /// <summary>
        /// Reads the reader to its end and collects the name/value of every Property element into
        /// one flat dictionary; a repeated name keeps the last value.
        /// </summary>
        static Dictionary<string, string> ParseObjectProperties(XmlReader reader)
        {
            Dictionary<string, string> PropDic = new Dictionary<string, string>();

            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.Name != "Property")
                    continue;

                reader.MoveToAttribute("name");
                string Name = reader.Value;
                reader.MoveToAttribute("value");
                string Value = reader.Value;
                PropDic[Name] = Value;
            }

            return PropDic;
        }

        /// <summary>
        /// Rebuilds the tree with only local element names, recursively. Attributes are copied
        /// unchanged, so namespaced attributes keep their namespace. Leaf elements keep their text;
        /// an element that has child elements keeps only those children and loses any text of its
        /// own.
        /// </summary>
        static XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            if (!xmlDocument.HasElements)
            {
                XElement xElement = new XElement(xmlDocument.Name.LocalName);
                xElement.Value = xmlDocument.Value;

                foreach (XAttribute attribute in xmlDocument.Attributes())
                    xElement.Add(attribute);

                return xElement;
            }
            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Attributes(), xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }


        /// <summary>
        /// Converts one XPS-style page into DWG elements and then maps them from page units into
        /// output units. Recognised argument keys are matched case-insensitively: IDCOLORING
        /// switches id colouring on, VIEWSCALE multiplies the scale, and UVEC/VVEC set the
        /// projection axes, which default to (0,0,1) and (-1,0,0). Each value is read from the
        /// first string of its array. Writes PageWidth and PageHeight into extensions.
        /// </summary>
        private static List<DWGElement> ParseStreamGraphics(string streamingGraphicsPath, GraphicsExtensions2D extensions, ObjectDefinitions definitions, GraphicsDictionary resources, Dictionary<string, FontReference> fonts, Dictionary<string, string[]> arguments, string basePath = null)
        {
            bool idColoring = false;
            double viewScale = 1;
            Double3 u = new Double3(0, 0, 1);
            Double3 v = new Double3(-1, 0, 0);

            foreach (var arg in arguments ?? new Dictionary<string, string[]>())
            {
                switch (arg.Key.ToUpper())
                {
                    case "IDCOLORING":
                        idColoring = true;
                        break;
                    case "VIEWSCALE":
                        viewScale = double.Parse(arg.Value[0], CultureInfo.InvariantCulture);
                        break;
                    case "ORIGINROTATION":
                        double.Parse(arg.Value[0], CultureInfo.InvariantCulture);
                        break;
                    case "UVEC":
                        u = Double3.Parse(arg.Value[0]);
                        break;
                    case "VVEC":
                        v = Double3.Parse(arg.Value[0]);
                        break;
                }
            }

            List<DWGElement> elements = new List<DWGElement>();

            string path = streamingGraphicsPath;
            // Anything from the first '?' onward is cut off before the file is opened.
            if (streamingGraphicsPath.Contains("?"))
            {
                path = streamingGraphicsPath.Substring(0, streamingGraphicsPath.IndexOf('?'));
            }

            XDocument doc = null;
            // CheckCharacters is off so that page files containing characters XML does not allow
            // can still load.
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { CheckCharacters = false }))
            {
                doc = XDocument.Load(reader);
                reader.Close();
            }
            extensions.PageWidth = double.Parse(doc.Root.Attribute("Width").Value, CultureInfo.InvariantCulture);
            extensions.PageHeight = double.Parse(doc.Root.Attribute("Height").Value, CultureInfo.InvariantCulture);

            foreach (var e in doc.Root.Elements())
            {
                // Each top-level element is parsed from an identity transform. Nested transforms
                // are applied inside XpsDataParser, using the extensions, definitions, images and
                // fonts gathered earlier.
                List<XpsDataParser.XpsElement> xps = XpsDataParser.ParseElement(e, new XpsDataParser.RenderTransform("1,0,0,1,0,0", null, null), extensions, definitions, resources, fonts, basePath);
                
                // check if minimum
                double minPen = Double.MaxValue;
                foreach( var xpsElement in xps )
                {
                    if( xpsElement is XpsDataParser.XpsPath )
                    {
                        var sw = ((XpsDataParser.XpsPath)xpsElement).StrokeWidth;
                        if(sw.HasValue && sw.Value < minPen )
                        {
                            minPen = sw.Value;
                        }
                    }
                }

                foreach (var xpsElement in xps)
                {
                    var dwge = xpsElement.ToDWGElements(0, idColoring);                    
                    elements.AddRange(dwge);
                }
            }

            double invScale = 0.2645833333333333e-3;//25.4 / 96 * 0.001;
            Double2 offset = Double2.Zero;

            // Without a usable scale from the viewport data, the default page-unit factor is used
            // and no offset is applied. For example, with Scale 100, VIEWSCALE 1 and mm paper,
            // invScale is 6.7189e-5, and a PageHeight of 1000 adds about 0.0672 to offset.Y.
            if (extensions.Scale != null && extensions.Scale != 0.0)
            {
               
                invScale = viewScale / extensions.Scale.Value * 6.7189e-3;
                switch (extensions.PaperUnit)
                {
                    case "mm":
                        break;
                    case "in":
                        invScale = invScale / 25.4;
                        break;
                    default:
                        break;
                }
                // Overwrites Origin on the shared extensions object with the value scaled by
                // 0.3048.
                extensions.Origin = extensions.Origin * 0.3048;
                u = u.Normalize();
                v = v.Normalize();

                // The origin is swizzled to YZX and projected onto the normalized u and v axes. Y
                // is negated and then shifted by the scaled page height.
                offset.X = Double3.Dot(extensions.Origin.YZX, u);
                offset.Y = -Double3.Dot(extensions.Origin.YZX, v);
                offset.Y = (extensions.PageHeight * invScale) + offset.Y;
            }



            // Elements are scaled first and then translated, so the offset is applied in output
            // units and is not scaled itself.
            foreach (var element in elements)
            {
                element.Scale(invScale);
                element.Translate(offset);
            }

            return elements;

        }

        /// <summary>
        /// Deletes the destination and zips the folder's contents, without a wrapping base folder,
        /// to that path.
        /// </summary>
        static void PackDWFx(string source, string destination)
        {
            Cleanup(destination);

            ZipFile.CreateFromDirectory(source, destination, CompressionLevel.Optimal, false);
            return;
        }

        /// <summary>
        /// Extracts the archive into a new folder under the system temp path and returns that
        /// folder's path. When the temp path itself ends in a folder whose name is a GUID, the part
        /// of the path before that name is used instead. The folder name is the last 6 characters
        /// of a base64 GUID with '+', '=' and '/' removed, and a new name is drawn until no folder
        /// with that name exists.
        /// </summary>
        static string Unpack(string in_filename)
        {
            string tmpdir = null;
            string tmp = System.IO.Path.GetTempPath();
            var tmpDirInfo = new DirectoryInfo(tmp);
            Guid guid;
            if (Guid.TryParse(tmpDirInfo.Name, out guid))
            {
                tmpdir = tmp.Remove(tmp.IndexOf(tmpDirInfo.Name));
            }
            else
            {
                tmpdir = tmp;
            }

            string out_filename;
            do
            {
                string outname = System.Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                outname = outname.Replace("+", "");
                outname = outname.Replace("=", "");
                outname = outname.Replace("/", "");
                outname = outname.Substring(outname.Length - 6);
                out_filename = System.IO.Path.Combine(tmpdir, outname);
            } while (System.IO.Directory.Exists(out_filename));
            System.IO.Directory.CreateDirectory(out_filename);

            ExtractToDirectory(in_filename, out_filename, true);

            return out_filename;
        }

        /// <summary>
        /// With overwrite set, each entry is resolved to a full path; an entry that lands outside
        /// the destination folder throws IOException. Entries with an empty Name are folder entries
        /// and only create folders, and existing files are overwritten. Without overwrite, the
        /// framework extraction is used.
        /// </summary>
        static void ExtractToDirectory(string filename, string destinationDirectoryName, bool overwrite)
        {
            if (overwrite)
            {
                string destinationRoot = Path.GetFullPath(destinationDirectoryName);
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    destinationRoot += Path.DirectorySeparatorChar;
                }

                using (ZipArchive archive = ZipFile.OpenRead(filename))
                {
                    foreach (ZipArchiveEntry file in archive.Entries)
                    {
                        string completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryName, file.FullName));
                        if (!completeFileName.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Archive entry is outside the destination directory: " + file.FullName);
                        }
                        string directory = Path.GetDirectoryName(completeFileName);

                        if (!Directory.Exists(directory))
                            Directory.CreateDirectory(directory);

                        if (file.Name != "")
                            file.ExtractToFile(completeFileName, true);
                    }
                }
            }
            else
            {
                ZipFile.ExtractToDirectory(filename, destinationDirectoryName);
            }

        }

        /// <summary>
        /// Fits the image inside a width×height box while keeping its aspect ratio, using the
        /// smaller of the two ratios. For example, 4000x3000 into 2362x1771 gives ratios 0.5905 and
        /// 0.5903, so the result is 2361x1771. The image is drawn with bicubic interpolation onto a
        /// white background, which flattens any transparency, and the result is encoded in the
        /// requested format.
        /// </summary>
        public static byte[] ResizeImage(byte[] original, int width, int height, ImageFormat format)
        {
            ImageConverter _imageConverter = new ImageConverter();
            using (System.Drawing.Image image = (System.Drawing.Image)_imageConverter.ConvertFrom(original))
            {
                double ratioX = (double)width / image.Width;
                double ratioY = (double)height / image.Height;
                double ratio = Math.Min(ratioX, ratioY);


                using (var newImage = new Bitmap((int)(image.Width * ratio), (int)(image.Height * ratio)))
                {
                    using (Graphics gr = Graphics.FromImage(newImage))
                    {
                        gr.Clear(Color.White);
                        gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        gr.DrawImage(image, 0, 0, (float)(image.Width * ratio), (float)(image.Height * ratio));
                        gr.Flush();

                        using (var ms = new MemoryStream())
                        {
                            newImage.Save(ms, format);
                            return ms.ToArray();
                        }
                    }
                }
            }
        }
    }
}

/*
 * Loads embedded resources from an assembly by partial name and turns PNG or GIF resources into
 * WPF image sources. GetEmbeddedImage gets the stream from GetResourceStreamByName, picks a
 * decoder by file extension and returns the first frame. Any failure on that path yields null
 * instead of an exception, including a missing or ambiguous resource and an unsupported extension.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitPlugin {
    public class Common {
        public static Stream GetResourceStreamByName(Assembly assembly, string embeddedfile) {
            // Matching uses Contains, so a short name can hit several resources; anything other
            // than exactly one match throws.
            var resources = assembly.GetManifestResourceNames().Where(x => x.Contains(embeddedfile));

            if (resources.Count() != 1) {
                throw new IOException("Could not find embedded resource '" + embeddedfile + "'");
            }

            string file = resources.First();
            // The stream is returned open, and closing it is left to the caller.
            return assembly.GetManifestResourceStream(file);
        }

        public static ImageSource GetEmbeddedImage(Assembly assembly, string embeddedfile) {
            try {
                Stream s = GetResourceStreamByName(assembly, embeddedfile);

                BitmapDecoder decoder;

                // Only .png and .gif are decoded; the extension check ignores case.
                if (embeddedfile.ToLower().EndsWith(".png")) {
                    decoder = new PngBitmapDecoder(s,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.Default);
                }
                else if (embeddedfile.ToLower().EndsWith(".gif")) {
                    decoder = new GifBitmapDecoder(s,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.Default);
                }
                else {
                    throw new System.ArgumentException("file format");
                }

                // Only the first frame is returned, so an animated GIF gives just its first image.
                return decoder.Frames[0];
            }
            catch (System.Exception) { }

            // Reached only after an exception above was caught and discarded.
            return null;
        }
    }
}

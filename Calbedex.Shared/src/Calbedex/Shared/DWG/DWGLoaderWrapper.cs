using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Calbedex.Shared.DWG
{
    /// <summary>
    /// Managed side of the native DWG/DGN vectoriser (DWGLoader.dll). Each call hands back the
    /// drawing as text record streams (see LoadDWG.GetDWGData), one table of 50 slots; empty slots
    /// stay null, and a failed load gives null.
    /// </summary>
    public class DWGLoaderWrapper
    {
        private const int Slots = 50;

        [DllImport("DWGLoader.dll", EntryPoint = "LoadVectorizedGeometry")]
        private static extern IntPtr LoadVectorizedGeometry64(IntPtr fileName, int includeAllLayers, int option3, int simplifyCurves, int option5);

        [DllImport("DWGLoader.dll", EntryPoint = "LoadGeometry")]
        private static extern IntPtr LoadGeometry64(IntPtr fileName, int includeAllLayers);

        [DllImport("DWGLoader.dll", EntryPoint = "LoadDGNGeometry")]
        private static extern IntPtr LoadDGNGeometry64(IntPtr fileName);

        [DllImport("DWGLoader.dll", EntryPoint = "FreeTextBuffer")]
        private static extern void FreeTextBuffer64(IntPtr buffer);

        private static object threadsafety = new object();

        /// <summary>
        /// A DWG vectorised by the native library. option3 and option5 are passed through to it as they are.
        /// </summary>
        public static StringReader[] LoadVectorizedGeometry(string fileName, bool includeAllLayers, bool option3, bool simplifyCurves, bool option5)
        {
            return Load(fileName, f => LoadVectorizedGeometry64(f, includeAllLayers ? 1 : 0, option3 ? 1 : 0, simplifyCurves ? 1 : 0, option5 ? 1 : 0));
        }

        /// <summary>
        /// A DWG read as geometry without vectorising; includeAllLayers is 1 for all layers, 0 for the visible ones.
        /// </summary>
        public static StringReader[] LoadGeometry(string fileName, int includeAllLayers)
        {
            return Load(fileName, f => LoadGeometry64(f, includeAllLayers));
        }

        public static StringReader[] LoadDGNGeometry(string fileName)
        {
            return Load(fileName, f => LoadDGNGeometry64(f));
        }

        private static StringReader[] Load(string fileName, Func<IntPtr, IntPtr> load)
        {
            lock (threadsafety)
            {
                IntPtr file = Marshal.StringToHGlobalAnsi(fileName);
                try
                {
                    IntPtr list = load(file);
                    if (list == IntPtr.Zero)
                        return null;
                    var values = new IntPtr[Slots];
                    Marshal.Copy(list, values, 0, Slots);
                    var result = new StringReader[Slots];
                    for (int i = 0; i < Slots; i++)
                    {
                        if (values[i] != IntPtr.Zero)
                        {
                            result[i] = new StringReader(Marshal.PtrToStringAnsi(values[i]));
                            FreeTextBuffer64(values[i]);
                        }
                    }
                    FreeTextBuffer64(list);
                    return result;
                }
                finally
                {
                    Marshal.FreeHGlobal(file);
                }
            }
        }
    }
}

/*
 * Calls the native LoadVectorizedPDF export, which returns an array of 100 ANSI text pointers.
 * Each non-null pointer is copied into a StringReader, and every native buffer is handed back to
 * FreeTextBuffer.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace PDFLoaderDotNet
{
    public class PDFLoaderWrapper
    {
        [DllImport("pdfium.dll", EntryPoint = "LoadVectorizedPDF")]
        private static extern IntPtr LoadVectorizedPDF64(IntPtr fileName);
        
        [DllImport("pdfium.dll", EntryPoint = "FreeTextBuffer")]
        private static extern void FreeTextBuffer64(IntPtr buffer);

        private static object threadsafety = new object();
        //IN
        //fileName of vector pdf to read 
        //OUT
        //buffers of textual data found in the pdf file

        public static StringReader[] LoadVectorizedPDF(string fileName)
        {
            // The lock lets only one thread at a time into the native calls.
            lock (threadsafety)
            {
                try
                {
                    StringReader[] returnValue = new StringReader[100];
                    IntPtr file = Marshal.StringToHGlobalAnsi(fileName);
                    IntPtr list = LoadVectorizedPDF64(file);
                    // A null pointer from the native call means no text was found, and the method
                    // returns null.
                    if (list == IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(file);
                        return null;
                    }
                    IntPtr[] values = new IntPtr[100];
                    Marshal.Copy(list, values, 0, 100);
                    for (int i = 0; i < 100; i++)
                    {
                        // Empty slots stay null in the returned array, so callers must check each
                        // of the 100 entries.
                        if (values[i] != IntPtr.Zero)
                        {
                            returnValue[i] = new StringReader(Marshal.PtrToStringAnsi(values[i]));
                            FreeTextBuffer64(values[i]);
                        }
                    }
                    // The list itself is freed only after all of its strings have been copied and
                    // released.
                    FreeTextBuffer64(list);
                    Marshal.FreeHGlobal(file);
                    return returnValue;
                }
                catch(System.OutOfMemoryException)
                {
                    return null;
                }
            }
        }
    }
}

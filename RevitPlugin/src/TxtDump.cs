using System;
using System.IO;

namespace RevitPlugin
{
    /// <summary>
    /// Process-wide text log. Each line gets the local time and a CRLF ending.
    /// </summary>
    public class TxtDump
    {
        static string path;
        static readonly object sync = new object();

        /// <summary>
        /// You *must* call SetPath first.
        /// </summary>
        /// <returns></returns>
        public static string GetLog()
        {
            // Empty string when no path is set or the file is gone.
            if (path == null || !File.Exists(path))
            {
                return "";
            }

            return File.ReadAllText(path);
        }

        public static void SetPath(string path)
        {
            // Null picks a fixed file in the temp folder and deletes it first, so a default log
            // starts empty. An explicit path is appended to as it is.
            if (path == null)
            {
                // Default to system tmp directory if no path specified
                string baseDir = System.IO.Path.GetTempPath();
                string fileName = "CalbedexBIM-Revit-log.txt";
                path = System.IO.Path.Combine(baseDir, fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            TxtDump.path = path;
        }

        public static void WriteLine(string line)
        {
            // One lock over the default setup and the write, so a second first line cannot
            // delete the file the first one was written to.
            lock (sync)
            {
                if (path == null)
                {
                    SetPath(null);
                }
                File.AppendAllText(path, DateTime.Now + " " + line + "\r\n");
            }
        }
    }
}

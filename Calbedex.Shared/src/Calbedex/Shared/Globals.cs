using System;
using System.Globalization;
using System.IO;

namespace Calbedex.Shared
{
    public static class Globals
    {
        /// <summary>
        /// Number format with "." as decimal separator, used for every number in drawing text and XML.
        /// </summary>
        public static readonly NumberFormatInfo nfi = new NumberFormatInfo { NumberDecimalSeparator = "." };

        /// <summary>
        /// Returns a new unique path in the temporary folder ending with the given extension (without dot).
        /// </summary>
        public static string GetTempFileName(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + ext.TrimStart('.'));
        }
    }
}

/*
 * Reads a Revit or family file wholly into memory once, at construction. It then pulls text fields
 * out of it by searching the raw bytes for a UTF-16 keyword and decoding a fixed-size window that
 * starts at the match. DecodeRevitBuildBinaries is the entry point, and GetRevitVersion and
 * CompareGUIDStrings post-process what it returns. A read failure is stored, rethrown by each
 * decode call, and turned into a message through that call's out parameter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

/**
     * @category: utils
     * This class is to decode the native bytes of Revit /RFA file
     * Reference: https://knowledge.autodesk.com/search-result/caas/sfdcarticles/sfdcarticles/Description-of-Building-Information-Modeling-BIM-file-formats.html
     */
namespace RevitPlugin.Bim
{
    public class RevitBinaryDecoder
    {
        public RevitBinaryDecoder(string file)
        {
            // ReadBinaries returns null on any read failure and keeps the error, which every later
            // decode call reports.
            this.file = file;
            rbytes = ReadBinaries(file);
        }

        /// <summary>
        /// Keywords searched for in the file's UTF-16 text; the GUID keyword also selects the GUID
        /// post-processing in DecodeRevitBuildBinaries.
        /// </summary>
        public const string DOCUMENT_UNIQUE_ID = "Unique Document GUID";
        public const string DOCUMENT_BUILD_VERSION = "Build";
        private string file;
        private byte[] rbytes;
        /// <summary>
        /// Set only when ReadBinaries fails, and rbytes is then null; DecodeRevitBuildBinaries
        /// rethrows it so the catch blocks below can classify it.
        /// </summary>
        private Exception readError;

        /// <summary>
        /// offset counts bytes, not characters: UTF-16 uses two bytes per character here, so an
        /// offset of 200 yields at most 100 characters, and an odd offset leaves a trailing half
        /// character. The decoded window begins with kwarg itself. Returns null when the keyword is
        /// absent, when it is found at byte zero, and on any error; only directory, file-not-found
        /// and other IO errors set exception.
        /// </summary>
        public string DecodeRevitBuildBinaries(string kwarg, int offset, out string exception)
        {
            exception = null;
            try
            {                
                // Encoding.Unicode is UTF-16 little-endian, so the keyword is searched for in that
                // byte form.
                byte[] bytearray = Encoding.Unicode.GetBytes(kwarg);
                if (rbytes == null)
                    throw readError;
                int position = ByteSearch(rbytes, bytearray);
                if (position > 0)
                {
                    UnicodeEncoding decoder = new UnicodeEncoding();
                    //Takes N-bytes of the content after the found position
                    byte[] window = rbytes.Skip(position).Take(offset).ToArray();
                    // For the GUID keyword the first line of the window reads as 'Unique Document
                    // GUID: value', and ExtractGUID returns just the value part.
                    if (kwarg == DOCUMENT_UNIQUE_ID)
                        return ExtractGUID(decoder.GetString(window));
                    else
                        return decoder.GetString(window);
                }
                return null;
            }
            catch (DirectoryNotFoundException exp)
            {
                exception = "Directory: " + file + " was not found\nMessage: " + exp.Message;
                return null;
            }
            catch (FileNotFoundException ex)
            {
                exception = "File: " + Path.GetFileName(file) + " was not found\nMessage: " + ex.Message;
                return null;
            }
            catch (IOException io)
            {
                exception = "File: " + Path.GetFileName(file) + " " + io.Message;
                return null;
            }
            catch (Exception)
            {
                // Other failures, such as ExtractGUID finding no colon, return null and leave
                // exception null.
                return null;
            }
        }

        /// <summary>
        /// Returns the four characters after the first space, so 'x 1234abc' gives '1234'; with no
        /// space, IndexOf returns -1 and the cut starts at index zero.
        /// </summary>
        public string GetRevitVersion(string version)
        {
            if (version == null) return null;
            return version.Substring(version.IndexOf(" ") + 1, 4);
        }

        /// <summary>
        /// Drops the last '-' and everything after it from externalId, then compares exactly:
        /// 'a-b-c' becomes 'a-b' and matches an internalId of 'a-b'. Blank input on either side
        /// gives false.
        /// </summary>
        public bool CompareGUIDStrings(string internalId, string externalId)
        {
            if (string.IsNullOrWhiteSpace(internalId) || string.IsNullOrWhiteSpace(externalId))
            {
                return false;
            }
            return internalId == externalId.Substring(0, externalId.LastIndexOf('-'));
        }

        /// <summary>
        /// Reads the whole file in one call, with the stream length cast to int. Any exception is
        /// kept in readError instead of propagating.
        /// </summary>
        private byte[] ReadBinaries(string file)
        {
            try
            {
                using (BinaryReader breader = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read)))
                {
                    return breader.ReadBytes((int)breader.BaseStream.Length);
                }
            }
            catch (Exception ex)
            {
                readError = ex;
                return null;
            }
        }

        /// <summary>
        /// Takes the first line, splits it on ':', and returns the trimmed second piece; any text
        /// after a second colon on that line is dropped.
        /// </summary>
        private string ExtractGUID(string decodeBytes)
        {
            if (decodeBytes == null) return null;
            string[] parts = decodeBytes.Split('\n')[0].Split(':');
            return parts[1].Trim();
        }

        /**
         * http://stackoverflow.com/questions/283456/byte-array-pattern-search
         **/
        private int ByteSearch(byte[] haystack, byte[] needle)
        {
            // Scans every start offset in turn and returns the first one where needle matches, or
            // -1; the cost grows with haystack length times needle length.
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                if (Match(haystack, needle, i))
                {
                    return i;
                }
            }
            return -1;
        }

        private bool Match(byte[] haystack, byte[] needle, int start)
        {
            // Keeps the comparison from reading past the end; ByteSearch's loop bound already
            // keeps start within this range.
            if (needle.Length + start > haystack.Length)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < needle.Length; i++)
                {
                    if (needle[i] != haystack[i + start])
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}

using System;
using System.Security.Cryptography;

namespace Calbedex.Shared.Util
{
    public static class MD5Tool
    {
        /// <summary>
        /// MD5 of the bytes as lower-case hex, 32 characters.
        /// </summary>
        public static string Calculate(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

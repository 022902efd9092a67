using System;
using System.Security.Cryptography;
using System.Text;

namespace NordeBex
{
    /// <summary>
    /// Protects a stored secret (the login token kept in the settings file) with the Windows user's
    /// data protection key, so only the same user on the same machine can read it back.
    /// </summary>
    public class EncryptionUtilities
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RevitPlugin.Settings");

        /// <summary>
        /// Base64 text of the protected UTF-8 bytes. Null stays null.
        /// </summary>
        public string EncryptToString(string text)
        {
            if (text == null)
                return null;
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses EncryptToString. Null or empty text gives an empty string.
        /// </summary>
        public string DecryptString(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return "";
            var data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}

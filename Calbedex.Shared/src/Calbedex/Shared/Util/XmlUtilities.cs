using System.Text;
using System.Xml;

namespace Calbedex.Shared.Util
{
    public static class XmlUtilities
    {
        /// <summary>
        /// Drops the characters XML 1.0 cannot hold (control characters, lone surrogates), keeping valid surrogate pairs.
        /// Null stays null.
        /// </summary>
        public static string MakeXmlSafe(string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    sb.Append(c).Append(value[++i]);
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}

/*
 * Small helpers for hex formatting, byte-array comparison and quoting XPath string literals.
 */
using System;
using System.Linq;
using System.Text;

namespace Norvatec.Crypto
{
    public static class Utils
    {
        /// <summary>
        /// Writes two upper-case hex digits per byte, so {0x0A, 0xFF} gives 0AFF, and an empty
        /// array gives an empty string.
        /// </summary>
        public static string ToHexString(byte[] data)
        {
            if (data == null)
                return null;
            StringBuilder builder = new StringBuilder();
            foreach (byte b in data)
            {
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// A null array throws instead of being treated as equal.
        /// </summary>
        public static bool ArrayEquals(byte[] arr1, byte[] arr2)
        {
            if (arr1 == null)
                throw new ArgumentNullException("arr1");
            if (arr2 == null)
                throw new ArgumentNullException("arr2");
            if (arr1.Length != arr2.Length)
                return false;
            for (int i = 0; i < arr1.Length; i++)
                if (arr1[i] != arr2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// XPath 1.0 literals have no escape character. A string without ' is wrapped in single
        /// quotes, one without " in double quotes, and otherwise it is split at each apostrophe
        /// inside concat, so a'b"c becomes concat('a',"'",'b"c').
        /// </summary>
        public static string EscapeXPathStringLiteral (string s) {
            if (s == null)
                return null;

            if (!s.Contains("'"))
                return "'" + s + "'";
            if (!s.Contains("\""))
                return "\"" + s + "\"";

            return "concat('" + s.Replace("'", "',\"'\",'") + "')";
        }


    }
}

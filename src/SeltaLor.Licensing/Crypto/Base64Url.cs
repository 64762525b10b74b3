/*
 * Converts bytes to and from the URL-safe base64 alphabet with no padding. Encode runs the
 * standard encoder, removes the trailing '=' and maps '+' and '/' to '-' and '_'. Decode reverses
 * that mapping, rejects any '=' or any character outside the alphabet, and adds back the padding
 * that Convert.FromBase64String requires.
 */
using System;

namespace SeltaLor.Licensing.Crypto
{
    /// <summary>Base64url sans padding ('=' interdit au décodage).</summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // The standard output length is a multiple of 4 and ends in zero to two '='. For
            // example, a single byte 0x01 encodes as "AQ==", which becomes "AQ".
            var s = Convert.ToBase64String(data);
            // On supprime le padding '=' de fin.
            int len = s.Length;
            while (len > 0 && s[len - 1] == '=') len--;
            // Only the first len characters are copied, so the padding is dropped while '+' and
            // '/' are remapped in the same pass.
            var chars = new char[len];
            for (int i = 0; i < len; i++)
            {
                char c = s[i];
                if (c == '+') c = '-';
                else if (c == '/') c = '_';
                chars[i] = c;
            }
            return new string(chars);
        }

        /// <summary>Décode une chaîne base64url sans padding ; rejette les caractères hors alphabet et les longueurs invalides.</summary>
        public static byte[] Decode(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            // Anti-padding : '=' interdit dans l'entrée ; seuls les caractères base64 sont admis.
            var buf = new char[text.Length + 3];
            // buf was sized text.Length + 3 so the padding appended below always fits. At most two
            // '=' are ever added.
            int bufLen = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '-') c = '+';
                else if (c == '_') c = '/';
                else if (c == '=') throw new FormatException("base64url: padding explicite interdit");
                else if (!IsBase64Char(c)) throw new FormatException("base64url: caractere invalide");
                buf[bufLen++] = c;
            }
            // Each full 3-byte group gives 4 characters. A trailing 1 byte gives 2 characters and
            // a trailing 2 bytes give 3. A remainder of 1 cannot come from any byte count and is
            // rejected. For example, "AQ" has remainder 2, becomes "AQ==" and decodes to one byte.
            int rem = bufLen % 4;
            if (rem == 1) throw new FormatException("base64url: longueur invalide");
            if (rem == 2)
            {
                buf[bufLen++] = '=';
                buf[bufLen++] = '=';
            }
            else if (rem == 3)
                buf[bufLen++] = '=';
            return Convert.FromBase64String(new string(buf, 0, bufLen));
        }

        /// <summary>
        /// Only the ASCII standard alphabet passes. '-' and '_' are already mapped to '+' and '/'
        /// before this test runs, so they are accepted.
        /// </summary>
        private static bool IsBase64Char(char c)
            => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/';
    }
}

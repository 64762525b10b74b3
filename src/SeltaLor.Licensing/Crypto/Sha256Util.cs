/*
 * Computes SHA-256 digests as lowercase hex strings, either of raw bytes or of a salt, label and
 * value framed with length prefixes, and converts strings to UTF-8 without a BOM. SaltedHashHex
 * builds one buffer from three WriteSegment calls in order, then ToHex formats the 32-byte digest
 * as 64 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SeltaLor.Licensing.Crypto
{
    public static class Sha256Util
    {
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public static string HashHex(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(data));
            }
        }

        /// <summary>
        /// Hash salé d'un champ : prefixe de longueur BIG-ENDIAN 4 octets avant
        /// salt, label et value.
        /// </summary>
        public static string SaltedHashHex(byte[] salt, string label, string value)
        {
            if (salt == null) throw new ArgumentNullException("salt");
            if (label == null) throw new ArgumentNullException("label");
            if (value == null) throw new ArgumentNullException("value");
            byte[] lb = Utf8NoBom.GetBytes(label);
            byte[] vb = Utf8NoBom.GetBytes(value);
            using (var sha = SHA256.Create())
            {
                // The size is three 4-byte prefixes plus each segment, so a 16-byte salt, the
                // label "os" and the value "7" give 12+16+2+1 = 31 bytes.
                byte[] buf = new byte[4 + salt.Length + 4 + lb.Length + 4 + vb.Length];
                int o = 0;
                // The prefixes keep segment boundaries unambiguous: label "ab" with value "c"
                // hashes differently from label "a" with value "bc".
                o = WriteSegment(buf, o, salt);
                o = WriteSegment(buf, o, lb);
                o = WriteSegment(buf, o, vb);
                return ToHex(sha.ComputeHash(buf));
            }
        }

        /// <summary>
        /// Writes the length as four big-endian bytes, then copies the segment and returns the
        /// offset just past it; a length of 2 writes 00 00 00 02.
        /// </summary>
        private static int WriteSegment(byte[] buf, int offset, byte[] segment)
        {
            int len = segment.Length;
            buf[offset] = (byte)((len >> 24) & 0xFF);
            buf[offset + 1] = (byte)((len >> 16) & 0xFF);
            buf[offset + 2] = (byte)((len >> 8) & 0xFF);
            buf[offset + 3] = (byte)(len & 0xFF);
            Buffer.BlockCopy(segment, 0, buf, offset + 4, len);
            return offset + 4 + len;
        }

        public static byte[] Utf8(string s)
        {
            if (s == null) throw new ArgumentNullException("s");
            return Utf8NoBom.GetBytes(s);
        }

        private static string ToHex(byte[] bytes)
        {
            char[] hex = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i];
                hex[i * 2] = HexDigit(b >> 4);
                hex[i * 2 + 1] = HexDigit(b & 0x0F);
            }
            return new string(hex);
        }

        private static char HexDigit(int v)
        {
            // Maps 0..15 to a digit or a lowercase letter, so 11 becomes 'b'.
            return (char)(v < 10 ? '0' + v : 'a' + (v - 10));
        }
    }
}

/*
 * Turns a dictionary of string and integer fields into one deterministic UTF-8 JSON object, so
 * equal field sets always give identical bytes. Serialize drops null values, checks each remaining
 * key with GuardAsciiKey, sorts the keys ordinally, then writes every key and string value through
 * WriteJsonString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeltaLor.Licensing.Crypto
{
    public static class CanonicalJson
    {
        public static byte[] Serialize(IReadOnlyDictionary<string, object> fields)
        {
            if (fields == null) throw new ArgumentNullException("fields");
            var keys = new List<string>(fields.Count);
            foreach (var kv in fields)
            {
                // Null-valued entries are left out entirely, so {a:null,b:1} serializes the same
                // as {b:1}.
                if (kv.Value == null) continue;
                GuardAsciiKey(kv.Key);
                keys.Add(kv.Key);
            }
            // An ordinal sort on ASCII keys orders them by code point: the keys "b", "B" and "a"
            // come out as "B", "a", "b".
            keys.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder(256);
            sb.Append('{');
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                WriteJsonString(sb, keys[i]);
                sb.Append(':');
                object v = fields[keys[i]];
                string s = v as string;
                if (s != null)
                {
                    WriteJsonString(sb, s);
                }
                else if (v is long)
                {
                    // Invariant culture keeps digits and the minus sign free of locale formatting,
                    // and an int and a long with the same value write the same text.
                    sb.Append(((long)v).ToString(CultureInfo.InvariantCulture));
                }
                else if (v is int)
                {
                    sb.Append(((int)v).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Any other value type, such as bool or double, throws instead of being
                    // written.
                    throw new InvalidOperationException("CanonicalJson: type non supporte pour '" + keys[i]
                        + "' (string ou long seulement)");
                }
            }
            sb.Append('}');
            // Pas de BOM en prefixe.
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        /// <summary>
        /// Rejects null or empty keys and any key with a character above 127.
        /// </summary>
        private static void GuardAsciiKey(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("CanonicalJson: cle vide");
            for (int i = 0; i < key.Length; i++)
            {
                if (key[i] > 127)
                    throw new InvalidOperationException("CanonicalJson: cle non-ASCII '" + key
                        + "' (le tri par point de code n'est garanti que pour des cles ASCII)");
            }
        }

        private static void WriteJsonString(StringBuilder sb, string value)
        {
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}

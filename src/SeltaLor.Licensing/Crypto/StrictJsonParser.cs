/*
 * Parses UTF-8 bytes into a flat dictionary of string and long values and refuses anything outside
 * a narrow JSON subset. Parse rejects a BOM and invalid UTF-8, then walks the text with a Cursor;
 * it calls ParseString for keys and string values and ParseInteger for everything else, and any
 * malformed input throws StrictJsonException. Whitespace is never skipped, so only compact input
 * such as {"a":1,"b":"x"} parses. Both value types are ones CanonicalJson.Serialize accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeltaLor.Licensing.Crypto
{
    public sealed class StrictJsonException : Exception
    {
        public StrictJsonException(string message) : base(message) { }
    }

    /// <summary>
    /// Parser JSON restrictif : un objet unique de scalaires (chaines, entiers) avec cles uniques ;
    /// cle inconnue = echec.
    /// Pas de flottants, pas de zéros de tête, pas de BOM, UTF-8 strict, pas de contenu superflu.
    /// </summary>
    public static class StrictJsonParser
    {
        public static Dictionary<string, object> Parse(byte[] utf8, ISet<string> allowedKeys)
        {
            if (utf8 == null) throw new ArgumentNullException("utf8");
            if (allowedKeys == null) throw new ArgumentNullException("allowedKeys");

            if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
                throw new StrictJsonException("BOM interdit");

            string text;
            try
            {
                // The second constructor argument makes invalid byte sequences throw, and that is
                // turned into a parse error instead of being replaced silently.
                text = new UTF8Encoding(false, true).GetString(utf8);
            }
            catch (DecoderFallbackException)
            {
                throw new StrictJsonException("UTF-8 invalide");
            }

            var p = new Cursor(text);
            var result = new Dictionary<string, object>(StringComparer.Ordinal);

            p.Expect('{');
            // An empty object {} is accepted and yields an empty dictionary, as long as nothing
            // follows it.
            if (p.Peek() == '}')
            {
                p.Next();
                p.ExpectEnd();
                return result;
            }

            while (true)
            {
                string key = ParseString(p);
                // Duplicates are checked before the allow-list, and both checks run before the
                // value is read.
                if (result.ContainsKey(key)) throw new StrictJsonException("cle dupliquee: " + key);
                if (!allowedKeys.Contains(key)) throw new StrictJsonException("cle inconnue: " + key);
                p.Expect(':');

                // A quote starts a string; anything else must be an integer, so true, null, arrays
                // and nested objects fail in ParseInteger with "entier attendu".
                object value = p.Peek() == '"' ? ParseString(p) : (object)ParseInteger(p);
                result[key] = value;

                // A trailing comma before } fails, because the loop then expects another quoted
                // key.
                char sep = p.Next();
                if (sep == ',') continue;
                if (sep == '}') break;
                throw new StrictJsonException("attendu ',' ou '}'");
            }

            p.ExpectEnd();
            return result;
        }

        private static string ParseString(Cursor p)
        {
            p.Expect('"');
            var sb = new StringBuilder();
            while (true)
            {
                // AtEnd is checked here so that an unterminated string gets its own message
                // instead of the cursor's generic one.
                if (p.AtEnd) throw new StrictJsonException("chaine non terminee");
                char c = p.Next();
                if (c == '"') break;
                if (c == '\\')
                {
                    // A backslash as the last character makes Next throw "fin inattendue".
                    char e = p.Next();
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u': sb.Append(ParseHex4(p)); break;
                        default:
                            throw new StrictJsonException("echappement invalide: \\" + e);
                    }
                }
                else
                {
                    // Raw control characters below 0x20 must be escaped, which matches how
                    // WriteJsonString emits them.
                    if (c < 0x20) throw new StrictJsonException("caractere de controle non echappe dans une chaine");
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads exactly four hex digits in either case and combines them into one UTF-16 char, so
        /// 00e9 gives 0xE9.
        /// </summary>
        private static char ParseHex4(Cursor p)
        {
            int code = 0;
            for (int i = 0; i < 4; i++)
            {
                char c = p.Next();
                int v;
                if (c >= '0' && c <= '9') v = c - '0';
                else if (c >= 'a' && c <= 'f') v = c - 'a' + 10;
                else if (c >= 'A' && c <= 'F') v = c - 'A' + 10;
                else throw new StrictJsonException("sequence \\u invalide");
                code = (code << 4) | v;
            }
            return (char)code;
        }

        private static long ParseInteger(Cursor p)
        {
            // The start is taken before the sign so that Slice later includes the minus; "-42" is
            // sliced whole and parsed as -42.
            int start = p.Pos;
            bool negative = false;
            if (p.Peek() == '-')
            {
                negative = true;
                p.Next();
            }
            if (p.AtEnd || !IsDigit(p.Peek())) throw new StrictJsonException("entier attendu");
            char first = p.Next();
            if (first == '0')
            {
                // Un zero seul est valide ; '0' suivi d'un chiffre (zero de tete) = interdit.
                if (!p.AtEnd && IsDigit(p.Peek()))
                    throw new StrictJsonException("zero de tete interdit");
            }
            else
            {
                while (!p.AtEnd && IsDigit(p.Peek())) p.Next();
            }

            if (!p.AtEnd)
            {
                char c = p.Peek();
                // Only these characters are checked here; any other trailing character is left for
                // Parse, which rejects it unless it is , or }.
                if (c == '.' || c == 'e' || c == 'E' || c == '+')
                    throw new StrictJsonException("nombre non canonique (flottant/exposant interdit)");
            }

            string digits = p.Slice(start);
            // -0 passes the leading-zero rule, so it is rejected separately, while a plain 0 is
            // allowed.
            if (negative && digits == "-0") throw new StrictJsonException("'-0' interdit");

            // A value beyond long is refused like any other non-canonical number.
            if (!long.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
                throw new StrictJsonException("entier hors limites");
            return value;
        }

        private static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// Keeps a position over the decoded text. Peek and Next throw at the end, so callers test
        /// AtEnd only when they want a different message or an optional token.
        /// </summary>
        private sealed class Cursor
        {
            private readonly string _s;
            /// <summary>
            /// It is public so that ParseInteger can record where a number starts and pass that to
            /// Slice.
            /// </summary>
            public int Pos;

            public Cursor(string s)
            {
                _s = s;
                Pos = 0;
            }

            public bool AtEnd { get { return Pos >= _s.Length; } }

            public char Peek()
            {
                if (AtEnd) throw new StrictJsonException("fin inattendue");
                return _s[Pos];
            }

            public char Next()
            {
                if (AtEnd) throw new StrictJsonException("fin inattendue");
                return _s[Pos++];
            }

            public void Expect(char c)
            {
                if (Next() != c) throw new StrictJsonException("attendu '" + c + "'");
            }

            public void ExpectEnd()
            {
                if (!AtEnd) throw new StrictJsonException("contenu superflu apres l'objet");
            }

            public string Slice(int from)
            {
                return _s.Substring(from, Pos - from);
            }
        }
    }
}

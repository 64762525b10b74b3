/*
 * Defines the license payload model and its strict conversion. ToCanonicalDictionary emits long
 * and string values, writing optional fields only when set. FromCanonicalBytes first reads the
 * schema, rejects schemas above SupportedSchema or below 1, checks every key against the allowed
 * set for that schema, and then reads each field with a type check. Timestamps are stored as
 * strings, and ParseUtc is called only to validate them. The entitlements helpers build, validate
 * and split the sorted ';'-separated token list. Every rejection raises LicenseFormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Model
{
    /// <summary>
    /// Conversion entre une édition et son jeton texte.
    /// </summary>
    public static class EditionParse
    {
        /// <summary>
        /// The match is ordinal and case-sensitive, so "solo" fails. On failure edition is still
        /// set to Solo, and only the return value reports the error.
        /// </summary>
        public static bool TryParse(string value, out Edition edition)
        {
            if (string.Equals(value, "Solo", StringComparison.Ordinal)) { edition = Edition.Solo; return true; }
            if (string.Equals(value, "Cabinet", StringComparison.Ordinal)) { edition = Edition.Cabinet; return true; }
            edition = Edition.Solo; return false;
        }

        public static string ToToken(Edition edition)
        {
            // Every value other than Cabinet is written as "Solo".
            return edition == Edition.Cabinet ? "Cabinet" : "Solo";
        }
    }

    /// <summary>
    /// Payload de licence. Schéma <c>schema</c> versionné.
    /// </summary>
    public sealed class LicensePayload
    {
        /// <summary>
        /// Payloads with a higher schema are rejected in FromCanonicalBytes instead of being read
        /// partially.
        /// </summary>
        public const int SupportedSchema = 2;

        // ---- Valeurs « legacy » par défaut quand un champ optionnel est absent.
        public const int DefaultOfflineDays = 30;
        /// <summary>
        /// OfflineDays and GraceDays take these values (30 and 7) only when their keys are missing.
        /// A present key must hold a long.
        /// </summary>
        public const int DefaultGraceDays = 7;

        // ---- Clés (ordinal, sensibles à la casse)
        internal const string K_Schema = "schema";
        /// <summary>
        /// These strings are the keys on the wire. Lookups use ordinal comparison, so "Kid" would
        /// not match "kid".
        /// </summary>
        internal const string K_Kid = "kid";
        internal const string K_LicenseId = "licenseId";
        internal const string K_Edition = "edition";
        internal const string K_Seats = "seats";
        internal const string K_SeatIndex = "seatIndex";
        internal const string K_MajorVersion = "majorVersion";
        internal const string K_MachineFingerprint = "machineFingerprint";
        internal const string K_IssuedAtUtc = "issuedAtUtc";
        internal const string K_ServerTimeUtc = "serverTimeUtc";
        internal const string K_RevalidationNotAfterUtc = "revalidationNotAfterUtc";
        internal const string K_RevalidationSeq = "revalidationSeq";
        internal const string K_OfflineDays = "offlineDays";
        internal const string K_GraceDays = "graceDays";
        internal const string K_Nonce = "nonce";
        internal const string K_ClientNonce = "clientNonce";
        internal const string K_CustomerRef = "customerRef";
        // Champs v2 additifs (optionnels à la lecture, additifs à l'écriture)
        internal const string K_ExpiresAt = "expiresAt";
        /// <summary>
        /// These four keys exist only in AllowedKeysV2, so a schema 1 payload containing one of
        /// them is rejected.
        /// </summary>
        internal const string K_Entitlements = "entitlements";
        internal const string K_SupportValidUntil = "supportValidUntil";
        internal const string K_MinSchema = "minSchema";

        public int Schema { get; set; }
        public string Kid { get; set; }
        public string LicenseId { get; set; }
        public Edition Edition { get; set; }
        public int Seats { get; set; }
        /// <summary>
        /// The nullable type lets an absent seatIndex stay distinct from a seatIndex of 0.
        /// </summary>
        public int? SeatIndex { get; set; }
        public int MajorVersion { get; set; }
        public string MachineFingerprint { get; set; }
        /// <summary>
        /// Timestamps stay as strings, so the signed text is kept as written. The *Value properties
        /// parse them when needed.
        /// </summary>
        public string IssuedAtUtc { get; set; }
        public string ServerTimeUtc { get; set; }
        public string RevalidationNotAfterUtc { get; set; }
        public long RevalidationSeq { get; set; }
        public int OfflineDays { get; set; }
        public int GraceDays { get; set; }
        public string Nonce { get; set; }
        public string ClientNonce { get; set; }
        public string CustomerRef { get; set; }

        // ---- v2 (optionnels à la lecture)
        /// <summary>Expiration absolue <c>YYYY-MM-DDTHH:MM:SSZ</c> ; null = absente du payload.</summary>
        public string ExpiresAt { get; set; }
        /// <summary>Jetons d'autorisation de fonctionnalités (CSV canonique trié, séparateur <c>;</c>) ; null = absent.</summary>
        public string Entitlements { get; set; }
        /// <summary>Droit au support <c>YYYY-MM-DDTHH:MM:SSZ</c>, distinct des droits d'usage. Null = absent.</summary>
        public string SupportValidUntil { get; set; }
        /// <summary>Schéma mini requis (anti-downgrade) ; null ≡ 1.</summary>
        public int? MinSchema { get; set; }

        /// <summary>Champs autorisés pour un payload du schéma donné (rejet strict à la lecture).</summary>
        public static readonly HashSet<string> AllowedKeysV1 = new HashSet<string>(StringComparer.Ordinal)
        {
            K_Schema, K_Kid, K_LicenseId, K_Edition, K_Seats, K_SeatIndex,
            K_MajorVersion, K_MachineFingerprint, K_IssuedAtUtc, K_ServerTimeUtc,
            K_RevalidationNotAfterUtc, K_RevalidationSeq, K_OfflineDays, K_GraceDays,
            K_Nonce, K_ClientNonce, K_CustomerRef
        };

        /// <summary>
        /// This set starts as a copy of AllowedKeysV1 and adds the v2 keys, so AllowedKeysV1 itself
        /// is left unchanged.
        /// </summary>
        public static readonly HashSet<string> AllowedKeysV2 = new HashSet<string>(AllowedKeysV1, StringComparer.Ordinal)
        {
            K_ExpiresAt, K_Entitlements, K_SupportValidUntil, K_MinSchema
        };

        public static HashSet<string> AllowedKeysForSchema(int schema)
        {
            // Schema 2 or higher maps to V2, and anything lower maps to V1. Values below 1 never
            // reach this point, because FromCanonicalBytes rejects them first.
            if (schema >= 2) return AllowedKeysV2;
            return AllowedKeysV1;
        }

        /// <summary>Construit le dictionnaire du payload (valeurs JSON-compatibles : long, string, null).</summary>
        public IReadOnlyDictionary<string, object> ToCanonicalDictionary()
        {
            // Required fields are always written, even when a string is null. Integers are widened
            // to long, which is the integer type the readers expect back.
            var d = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { K_Schema, (long)Schema },
                { K_Kid, Kid },
                { K_LicenseId, LicenseId },
                { K_Edition, EditionParse.ToToken(Edition) },
                { K_Seats, (long)Seats },
                { K_MajorVersion, (long)MajorVersion },
                { K_ServerTimeUtc, ServerTimeUtc },
                { K_RevalidationNotAfterUtc, RevalidationNotAfterUtc },
                { K_RevalidationSeq, RevalidationSeq },
                { K_OfflineDays, (long)OfflineDays },
                { K_GraceDays, (long)GraceDays },
            };

            // Optional fields are written only when set. This keeps an absent field absent, so it
            // reads back as null instead of a default.
            if (SeatIndex.HasValue) d[K_SeatIndex] = (long)SeatIndex.Value;
            if (MachineFingerprint != null) d[K_MachineFingerprint] = MachineFingerprint;
            if (IssuedAtUtc != null) d[K_IssuedAtUtc] = IssuedAtUtc;
            if (Nonce != null) d[K_Nonce] = Nonce;
            if (ClientNonce != null) d[K_ClientNonce] = ClientNonce;
            if (CustomerRef != null) d[K_CustomerRef] = CustomerRef;
            // v2 : champs additifs écrits seulement s'ils sont présents.
            if (MinSchema.HasValue) d[K_MinSchema] = (long)MinSchema.Value;
            if (ExpiresAt != null) d[K_ExpiresAt] = ExpiresAt;
            if (Entitlements != null) d[K_Entitlements] = Entitlements;
            if (SupportValidUntil != null) d[K_SupportValidUntil] = SupportValidUntil;

            return d;
        }

        /// <summary>Décode et valide strictement ; exige un schéma supporté et des horodatages valides.</summary>
        public static LicensePayload FromCanonicalBytes(byte[] canonical)
        {
            // The schema is not known yet, so parsing uses the widest key set. The schema-specific
            // check below narrows it.
            var strict = StrictJsonParser.Parse(canonical, AllowedKeysV2);
            var p = new LicensePayload();

            p.Schema = (int)ReqLong(strict, K_Schema);
            // For example, schema 3 is rejected with a request to update the application. Both 1
            // and 2 are accepted.
            if (p.Schema > SupportedSchema)
                throw new LicenseFormatException("schema " + p.Schema + " non supporte (mettez l'application a jour)");
            if (p.Schema < 1)
                throw new LicenseFormatException("schema invalide");

            // A schema 1 payload carrying expiresAt passes the first parse, but it is rejected
            // here.
            var allowed = AllowedKeysForSchema(p.Schema);
            foreach (var k in strict.Keys)
                if (!allowed.Contains(k))
                    throw new LicenseFormatException("champ inconnu pour schema " + p.Schema + ": " + k);

            p.Kid = ReqString(strict, K_Kid);
            p.LicenseId = ReqString(strict, K_LicenseId);
            var ed = ReqString(strict, K_Edition);
            if (!EditionParse.TryParse(ed, out var editionEnum))
                throw new LicenseFormatException("edition invalide: " + ed);
            p.Edition = editionEnum;
            p.Seats = (int)ReqLong(strict, K_Seats);
            // A license must cover at least one seat. RevalidationSeq below may be 0 but never
            // negative.
            if (p.Seats < 1) throw new LicenseFormatException("seats < 1");
            p.MajorVersion = (int)ReqLong(strict, K_MajorVersion);
            p.RevalidationSeq = ReqLong(strict, K_RevalidationSeq);
            if (p.RevalidationSeq < 0) throw new LicenseFormatException("revalidationSeq < 0");

            p.ServerTimeUtc = ReqString(strict, K_ServerTimeUtc);
            // The parsed value is discarded. The call only rejects a badly formatted timestamp,
            // and the raw string is kept.
            ParseUtc(p.ServerTimeUtc, K_ServerTimeUtc);
            p.RevalidationNotAfterUtc = ReqString(strict, K_RevalidationNotAfterUtc);
            ParseUtc(p.RevalidationNotAfterUtc, K_RevalidationNotAfterUtc);

            p.OfflineDays = (int)OptLong(strict, K_OfflineDays, DefaultOfflineDays);
            p.GraceDays = (int)OptLong(strict, K_GraceDays, DefaultGraceDays);
            if (p.OfflineDays < 0 || p.GraceDays < 0) throw new LicenseFormatException("offlineDays/graceDays negatif");

            // SeatIndex is set only when the key exists, so the default of 0 passed to OptLong is
            // never actually used.
            if (strict.ContainsKey(K_SeatIndex))
                p.SeatIndex = (int)OptLong(strict, K_SeatIndex, 0);

            p.MachineFingerprint = OptString(strict, K_MachineFingerprint);
            p.IssuedAtUtc = OptString(strict, K_IssuedAtUtc);
            // issuedAtUtc is optional, but when it is present it must use the same strict format.
            if (p.IssuedAtUtc != null) ParseUtc(p.IssuedAtUtc, K_IssuedAtUtc);

            p.Nonce = OptString(strict, K_Nonce);
            p.ClientNonce = OptString(strict, K_ClientNonce);
            p.CustomerRef = OptString(strict, K_CustomerRef);

            // v2 : champs optionnels (null ≡ attribut absent — sémantique de legacy).
            if (strict.TryGetValue(K_MinSchema, out var minSchemaRaw))
            {
                // This is checked by hand because MinSchema is nullable. Its value must be a long
                // from 1 to the schema. For example, schema 2 accepts minSchema 1 or 2 and rejects
                // 3.
                if (!(minSchemaRaw is long ml)) throw new LicenseFormatException("champ " + K_MinSchema + " : entier attendu");
                if (ml < 1) throw new LicenseFormatException("minSchema < 1");
                if (ml > p.Schema) throw new LicenseFormatException("minSchema > schema");
                p.MinSchema = (int)ml;
            }
            p.ExpiresAt = OptString(strict, K_ExpiresAt);
            if (p.ExpiresAt != null) ParseUtc(p.ExpiresAt, K_ExpiresAt);
            p.SupportValidUntil = OptString(strict, K_SupportValidUntil);
            if (p.SupportValidUntil != null) ParseUtc(p.SupportValidUntil, K_SupportValidUntil);

            p.Entitlements = OptString(strict, K_Entitlements);
            // A present entitlements value must already be canonical. The reader does not re-sort
            // or deduplicate it.
            if (p.Entitlements != null) ValidateEntitlementsCsv(p.Entitlements);

            return p;
        }

        /// <summary>Parse une date ISO-8601 UTC strictement au format <c>YYYY-MM-DDTHH:MM:SSZ</c> avec kind Utc.
        /// Seul format accepté : rejette tout format non canonique.</summary>
        public static DateTime ParseUtc(string value, string field)
        {
            // The message names the field, so a missing timestamp points to its key.
            if (value == null) throw new LicenseFormatException(field + " manquant");
            // The pattern allows only two-digit fields after a four-digit year and a literal 'Z'.
            // Fractional seconds, offsets such as "+00:00" and a missing 'T' all fail.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                throw new LicenseFormatException(field + " : date ISO-8601 UTC invalide (" + value + ")");
            // The Kind is forced to Utc, so callers can compare the result with other UTC values.
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        /// <summary>Valide strictement un entitlements CSV : jetons séparés par <c>;</c>, alphabet [a-z0-9_] (pas de <c>-</c>), tri ordinal ascendant, sans doublon.</summary>
        public static void ValidateEntitlementsCsv(string csv)
        {
            if (null == csv) throw new LicenseFormatException("entitlements null");
            // An empty string is the canonical form for no entitlements and is accepted.
            if (csv.Length == 0) return; // chaîne vide canonique.
            // Leading, trailing or doubled ';' produce an empty token, which is rejected below.
            // For example, "a;;b" fails.
            var tokens = csv.Split(';');
            string lastSorted = null;
            foreach (var t in tokens)
            {
                if (t.Length == 0) throw new LicenseFormatException("entitlements : jeton vide (separateur en trop ou en bord)");
                foreach (var ch in t)
                {
                    // Uppercase letters, '-' and spaces fail, so "Export" and "pro-mode" are
                    // rejected.
                    bool ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_';
                    if (!ok) throw new LicenseFormatException("entitlements : jeton non canonique '" + t + "' (attendu [a-z0-9_]+)");
                }
                if (null != lastSorted)
                {
                    // Each token must sort strictly after the one before it, which also rules out
                    // duplicates. "a;b" passes, "b;a" is unsorted and "a;a" is a duplicate.
                    int c = string.CompareOrdinal(lastSorted, t);
                    if (c == 0) throw new LicenseFormatException("entitlements : doublon '" + t + "'");
                    if (c > 0) throw new LicenseFormatException("entitlements : non trie ('" + lastSorted + "' avant '" + t + "')");
                }
                lastSorted = t;
            }
        }

        /// <summary>Découpe un CSV d'entitlements en jetons (null ou vide → tableau vide).</summary>
        public static string[] SplitEntitlements(string csv)
        {
            // No validation happens here. The split is only as canonical as the string passed in.
            if (string.IsNullOrEmpty(csv)) return Array.Empty<string>();
            return csv.Split(';');
        }

        /// <summary>Construit un CSV canonique depuis une collection de jetons (tri ordinal, jetons validés).</summary>
        public static string BuildEntitlementsCsv(IEnumerable<string> tokens)
        {
            // The ordinal SortedSet orders the tokens and drops repeats, so {"b","a","b"} becomes
            // "a;b".
            var sorted = new SortedSet<string>(StringComparer.Ordinal);
            if (null != tokens)
                foreach (var t in tokens)
                {
                    // Null or empty tokens are rejected at once. Bad characters are caught by
                    // ValidateEntitlementsCsv below.
                    if (string.IsNullOrEmpty(t)) throw new LicenseFormatException("entitlements : jeton vide ou null cote emetteur");
                    sorted.Add(t);
                }
            // With no tokens, the join yields an empty string, which validates as the canonical
            // empty list.
            var csv = string.Join(";", sorted);
            ValidateEntitlementsCsv(csv);
            return csv;
        }

        /// <summary>
        /// The Req helpers throw when the key is missing. Every helper throws when the value has
        /// the wrong type, and a key holding null also fails the type test.
        /// </summary>
        private static long ReqLong(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v)) throw new LicenseFormatException("champ requis manquant: " + k);
            if (!(v is long l)) throw new LicenseFormatException("champ " + k + " : entier attendu");
            return l;
        }
        /// <summary>
        /// A missing key returns def, but a present non-long value still throws instead of falling
        /// back to the default.
        /// </summary>
        private static long OptLong(Dictionary<string, object> d, string k, long def)
        {
            if (!d.TryGetValue(k, out var v)) return def;
            if (!(v is long l)) throw new LicenseFormatException("champ " + k + " : entier attendu");
            return l;
        }
        private static string ReqString(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v)) throw new LicenseFormatException("champ requis manquant: " + k);
            if (!(v is string s)) throw new LicenseFormatException("champ " + k + " : chaine attendue");
            return s;
        }
        /// <summary>
        /// A missing key returns null, which is the same result FromCanonicalBytes uses to mean an
        /// optional field is absent.
        /// </summary>
        private static string OptString(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v)) return null;
            if (!(v is string s)) throw new LicenseFormatException("champ " + k + " : chaine attendue");
            return s;
        }

        /// <summary><c>serverTimeUtc</c> parsé.</summary>
        public DateTime ServerTimeUtcValue => ParseUtc(ServerTimeUtc, K_ServerTimeUtc);

        /// <summary>Schéma mini résolu avec défaut legacy.</summary>
        public int MinSchemaValue => MinSchema ?? 1;

        /// <summary>Expiration absolue résolue (null si absente).</summary>
        public DateTime? ExpiresAtValue => ExpiresAt != null ? (DateTime?)ParseUtc(ExpiresAt, K_ExpiresAt) : null;

        /// <summary>Droit au support résolu (null si absent).</summary>
        public DateTime? SupportValidUntilValue => SupportValidUntil != null ? (DateTime?)ParseUtc(SupportValidUntil, K_SupportValidUntil) : null;
    }

    /// <summary>
    /// This one exception type covers schema, key, type, timestamp and entitlements errors, as well
    /// as token envelope errors.
    /// </summary>
    public sealed class LicenseFormatException : Exception
    {
        public LicenseFormatException(string message) : base(message) { }
    }
}

/*
 * Holds a signed license as raw payload bytes plus signature bytes, and converts it to and from
 * the text form "YMHL1.payload.signature" with base64url segments. Parse turns every decoding
 * failure into a LicenseFormatException, so callers handle a single exception type.
 */
using System;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Model
{
    /// <summary>
    /// Jeton de licence : enveloppe <c>YMHL{n}.&lt;payloadB64&gt;.&lt;sigB64&gt;</c> (Base64url sans padding).
    /// <c>n</c> est la version d'<b>enveloppe</b> (YMHL1), distincte du <c>schema</c> interne au payload ;
    /// une enveloppe inconnue est rejetée.
    /// </summary>
    public sealed class LicenseToken
    {
        /// <summary>
        /// This must match the first segment exactly, using an ordinal comparison. "ymhl1" or
        /// "YMHL2" is rejected.
        /// </summary>
        public const string EnvelopeV1 = "YMHL1";

        public byte[] CanonicalPayload { get; }
        public byte[] Signature { get; }

        /// <summary>
        /// Instances come only from FromParts or Parse. FromParts checks for null only, while Parse
        /// also rejects empty segments.
        /// </summary>
        private LicenseToken(byte[] canonicalPayload, byte[] signature)
        {
            CanonicalPayload = canonicalPayload;
            Signature = signature;
        }

        public static LicenseToken FromParts(byte[] canonicalPayload, byte[] signature)
        {
            if (canonicalPayload == null) throw new ArgumentNullException(nameof(canonicalPayload));
            if (signature == null) throw new ArgumentNullException(nameof(signature));
            return new LicenseToken(canonicalPayload, signature);
        }

        /// <summary>
        /// The base64url alphabet contains no '.', so the two dots are the only separators in the
        /// output.
        /// </summary>
        public string Format() => EnvelopeV1 + "." + Base64Url.Encode(CanonicalPayload) + "." + Base64Url.Encode(Signature);

        /// <summary>Parse un jeton complet. Rejette segments manquants / enveloppe inconnue / base64url invalide / segment vide.</summary>
        public static LicenseToken Parse(string token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            // A fourth dot anywhere yields four parts, and that count is rejected.
            var parts = token.Split('.');
            if (parts.Length != 3) throw new LicenseFormatException("jeton: 3 segments attendus");
            if (parts[0] != EnvelopeV1) throw new LicenseFormatException("jeton: enveloppe inconnue '" + parts[0] + "'");
            byte[] payload;
            // Only FormatException from Base64Url.Decode is translated here. The message names the
            // segment that failed.
            try { payload = Base64Url.Decode(parts[1]); }
            catch (FormatException) { throw new LicenseFormatException("jeton: payload base64url invalide"); }
            byte[] sig;
            try { sig = Base64Url.Decode(parts[2]); }
            catch (FormatException) { throw new LicenseFormatException("jeton: signature base64url invalide"); }
            // An empty segment such as "YMHL1..sig" decodes to zero bytes and is rejected here.
            if (payload.Length == 0 || sig.Length == 0) throw new LicenseFormatException("jeton: segment vide");
            return new LicenseToken(payload, sig);
        }
    }
}

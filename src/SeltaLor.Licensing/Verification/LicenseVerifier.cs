using System;
using SeltaLor.Licensing.Crypto;
using SeltaLor.Licensing.Keys;
using SeltaLor.Licensing.Model;

namespace SeltaLor.Licensing.Verification
{
    /// <summary>
    /// Vérificateur de jetons de licence. Composé de :
    /// <see cref="IPublicKeyProvider"/> (résolution kid), <see cref="IRevokedKids"/>
    /// et <see cref="ISignatureVerifier"/> (RSA-PSS). N'impose aucune
    /// politique d'activation (dates, grâce).
    /// 
    /// Ordre des vérifications : format → kid révoqué → kid inconnu →
    /// signature → version majeure. Un jeton dont le kid est révoqué est rejeté AVANT même la
    /// recherche de clé, et un jeton inconnu AVANT la vérification RSA.
    /// </summary>
    public sealed class LicenseVerifier
    {
        /// <summary>
        /// Kid lookup, revocation list and signature check are separate so each can be substituted
        /// independently in tests.
        /// </summary>
        private readonly IPublicKeyProvider _keys;
        private readonly IRevokedKids _revokedKids;
        private readonly ISignatureVerifier _verifier;

        public LicenseVerifier(IPublicKeyProvider keys, IRevokedKids revokedKids, ISignatureVerifier verifier)
        {
            // All three collaborators are mandatory; a missing one fails at construction rather
            // than on the first token.
            _keys = keys ?? throw new ArgumentNullException(nameof(keys));
            _revokedKids = revokedKids ?? throw new ArgumentNullException(nameof(revokedKids));
            _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        }

        /// <summary>
        /// <paramref name="appMajorVersion"/> : version majeure de l'application ; une licence
        /// d'une version majeure inférieure est refusée.
        /// </summary>
        public LicenseVerificationResult Verify(string? tokenString, int appMajorVersion)
        {
            LicenseToken token;
            LicensePayload payload;
            try
            {
                // Parse and decoding share one try block so any format problem ends as Malformed
                // or SchemaUnsupported before any key work.
                token = LicenseToken.Parse(tokenString);
                payload = LicensePayload.FromCanonicalBytes(token.CanonicalPayload);
            }
            catch (LicenseFormatException ex)
            {
                // Un schema non supporté a un code distinct
                // (« Mise à jour requise » plutôt que « invalide »).
                if (ex.Message.IndexOf("schema", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    ex.Message.IndexOf("non supporte", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The schema case is recognised only by message text, so rewording that
                    // exception's message silently turns it into Malformed.
                    return Fail(LicenseVerificationStatus.SchemaUnsupported, ex.Message);
                }
                return Fail(LicenseVerificationStatus.Malformed, ex.Message);
            }
            catch (StrictJsonException ex)
            {
                return Fail(LicenseVerificationStatus.Malformed, ex.Message);
            }
            catch (FormatException ex)
            {
                return Fail(LicenseVerificationStatus.Malformed, ex.Message);
            }

            // Kid révoqué : rejeté avant même la recherche de clé.
            if (_revokedKids.IsRevoked(payload.Kid))
            {
                return Fail(LicenseVerificationStatus.KeyRevoked, "kid revoque: " + payload.Kid);
            }
            // Revocation is checked first, so a revoked kid reports KeyRevoked even when it is
            // also absent from the key provider.
            if (!_keys.TryGet(payload.Kid, out var key))
            {
                return Fail(LicenseVerificationStatus.UnknownKid, "kid inconnu: " + payload.Kid);
            }

            // Signature RSA-PSS sur les OCTETS CANONIQUES exacts du payload
            // (aucune re-sérialisation avant vérification).
            var sigResult = _verifier.VerifyPss(token.CanonicalPayload, token.Signature, key);
            // CryptoUnavailable is tested before Invalid so a platform without the required
            // algorithms is never reported as a forged token.
            if (sigResult == VerifyResult.CryptoUnavailable)
            {
                // Ce n'est PAS un jeton forgé — c'est une version
                // Windows dépourvue de la crypto requise. On le dit tel quel
                // et on n'invite surtout pas l'utilisateur à réactiver une licence.
                return Fail(
                    LicenseVerificationStatus.CryptoUnavailable,
                    "Mise a jour de securite Windows requise (CNG/SHA-2).");
            }
            if (sigResult == VerifyResult.Invalid)
            {
                return Fail(LicenseVerificationStatus.SignatureInvalid, "signature invalide");
            }

            // Version majeure du logiciel : licence trop ancienne vis-à-vis de l'app.
            if (payload.MajorVersion < appMajorVersion)
            {
                // Only older majors are refused; a licence for a newer major than the app is
                // accepted.
                return Fail(
                    LicenseVerificationStatus.MajorVersionTooOld,
                    "licence pour une version anterieure (v" + payload.MajorVersion +
                    " < v" + appMajorVersion + ")");
            }

            // The payload is returned only after all checks pass, including the major version.
            return new LicenseVerificationResult(LicenseVerificationStatus.Valid, payload, null);
        }

        /// <summary>
        /// Failures never carry a payload, which keeps IsValid and a non-null Payload in step.
        /// </summary>
        private static LicenseVerificationResult Fail(LicenseVerificationStatus s, string msg)
        {
            return new LicenseVerificationResult(s, null, msg);
        }
    }
}

/*
 * Checks an RSA-PSS SHA-256 signature over a payload against a public key and reports Valid,
 * Invalid or CryptoUnavailable.
 */
using System;
using System.Security.Cryptography;

namespace SeltaLor.Licensing.Crypto
{
    /// <summary>
    /// Verification RSA-PSS SHA-256 via RSACng.
    /// </summary>
    public sealed class RsaPssVerifier : ISignatureVerifier
    {
        public VerifyResult VerifyPss(byte[] canonicalPayload, byte[] signature, RSAParameters publicKey)
        {
            // A null payload or signature is a caller error, so it throws instead of becoming a
            // result.
            if (canonicalPayload == null) throw new ArgumentNullException("canonicalPayload");
            if (signature == null) throw new ArgumentNullException("signature");
            try
            {
                // A fresh RSACng is created, loaded with the key and disposed on every call, so no
                // key state is kept between calls.
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(publicKey);
                    bool ok = rsa.VerifyData(canonicalPayload, signature, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pss);
                    // VerifyData returns false for a wrong signature, and that maps to Invalid
                    // rather than to an exception.
                    return ok ? VerifyResult.Valid : VerifyResult.Invalid;
                }
            }
            catch (CryptographicException)
            {
                // API CNG indisponible / cle invalide => crypto indisponible (fail-closed, pas un
                // faux "signature invalide" donnant l'impression d'un fichier corrompu).
                return VerifyResult.CryptoUnavailable;
            }
            catch (PlatformNotSupportedException)
            {
                return VerifyResult.CryptoUnavailable;
            }
        }
    }
}

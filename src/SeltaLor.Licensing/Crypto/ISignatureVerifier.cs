/*
 * Declares the three outcomes of a signature check and the verification contract; the default
 * VerifyResult is Valid.
 */
using System.Security.Cryptography;

namespace SeltaLor.Licensing.Crypto
{
    public enum VerifyResult
    {
        Valid,
        Invalid,
        CryptoUnavailable,
    }

    /// <summary>
    /// Verification de signature RSA-PSS SHA-256.
    /// </summary>
    public interface ISignatureVerifier
    {
        VerifyResult VerifyPss(byte[] canonicalPayload, byte[] signature, RSAParameters publicKey);
    }
}

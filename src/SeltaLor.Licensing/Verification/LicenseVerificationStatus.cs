/*
 * Lists eight verification outcomes with Valid first, so Valid is the default value.
 */
namespace SeltaLor.Licensing.Verification
{
    public enum LicenseVerificationStatus
    {
        Valid,
        Malformed,
        SchemaUnsupported,
        KeyRevoked,
        UnknownKid,
        SignatureInvalid,
        CryptoUnavailable,
        MajorVersionTooOld
    }
}

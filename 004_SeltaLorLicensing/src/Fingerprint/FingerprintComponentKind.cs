namespace SeltaLor.Licensing.Fingerprint
{
    /// <summary>
    /// Kinds of machine data that can be included in a fingerprint.
    /// </summary>
    public enum FingerprintComponentKind
    {
        Bios,
        Volume,
        ProductId,
        InstallDate
    }
}

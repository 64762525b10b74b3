namespace SeltaLor.Licensing.Keys
{
    /// <summary>
    /// Liste de revocation des kids.
    /// </summary>
    public interface IRevokedKids
    {
        /// <summary>
        /// Revocation applies per kid, independent of whether the key is still known.
        /// </summary>
        bool IsRevoked(string kid);
    }
}

namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// Etat de coherence des ancres.
    /// </summary>
    public enum AnchorIntegrity
    {
        Consistent,
        Diverged,
        /// <summary>
        /// AllMissing differs from Diverged: no slot was readable at all.
        /// </summary>
        AllMissing
    }
}

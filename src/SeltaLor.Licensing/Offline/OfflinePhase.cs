namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// Projection UX des dimensions offline :
    /// <see cref="None"/>, <see cref="Normal"/> (Phase 1), <see cref="Alert"/> (Phase 2),
    /// <see cref="Blocked"/> (Phase 3 blocage total).
    /// </summary>
    public enum OfflinePhase
    {
        /// <summary>
        /// Order follows severity: Normal, Alert, then Blocked at 3, the full block.
        /// </summary>
        None = 0,
        Normal = 1,
        Alert = 2,
        Blocked = 3
    }

    /// <summary>Urgence de revalidation.</summary>
    public enum RevalidationUrgency
    {
        /// <summary>
        /// Ordered by severity, so higher means more urgent.
        /// </summary>
        None = 0,
        Recommended = 1,
        Required = 2
    }
}

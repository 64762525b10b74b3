namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// Signal d'horloge interne : <see cref="MinorSkewTolerated"/> = skew bénin,
    /// <see cref="MajorRollback"/> = rembobinage majeur. <see cref="None"/> = horloge non en cause.
    /// </summary>
    public enum ClockSignal
    {
        None,
        MinorSkewTolerated,
        /// <summary>
        /// Only MajorRollback signals tampering; MinorSkewTolerated is a benign skew.
        /// </summary>
        MajorRollback
    }
}

namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// Etat offline : <see cref="NotActivated"/>=0,
    /// <see cref="Active"/>=1, <see cref="Blocked"/>=2, <see cref="Revoked"/>=3,
    /// <see cref="TrialExpired"/>=4, <see cref="TamperSuspected"/>=5, <see cref="Uninitialized"/>=6.
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// Explicit values; the numbering is listed in the summary, so keep both in sync.
        /// </summary>
        NotActivated = 0,
        Active = 1,
        Blocked = 2,
        Revoked = 3,
        TrialExpired = 4,
        TamperSuspected = 5,
        /// <summary>
        /// Not evaluated yet: the app's licence service has not loaded its stored licence.
        /// </summary>
        Uninitialized = 6
    }

    /// <summary>Cles i18n offline.</summary>
    public static class OfflineMessageKey
    {
        /// <summary>
        /// Null means no message shown, not an empty key.
        /// </summary>
        public const string None = null;
        public const string NotActivated = "Lic.State.NotActivated";
        public const string Revoked = "Lic.State.Revoked";
        public const string Phase1 = "Lic.State.Active";
        public const string Phase2Alert = "Lic.Banner.Alert";
        public const string Blocked = "Lic.Banner.Blocked";
        /// <summary>
        /// Tamper, replay and schema downgrade share one key, so the UI cannot distinguish them.
        /// </summary>
        public const string TamperClock = "Lic.Banner.Tamper";
        /// <summary>
        /// Same string as TamperClock; changing one does not change the other.
        /// </summary>
        public const string ReplayDetected = "Lic.Banner.Tamper"; // clé partagée avec TamperClock
        public const string SchemaDowngrade = "Lic.Banner.Tamper"; // partagée aussi
        public const string TrialExpired = "Lic.Banner.TrialExpired";
    }
}

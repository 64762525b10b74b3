namespace SeltaLor.App.Services
{
    /// <summary>What a page with no free zone gets (the name is persisted in preferences.xml and profiles.xml).</summary>
    public enum NoSafeZoneBehavior
    {
        /// <summary>The stamp goes on the least dense zone and the page is flagged for validation.</summary>
        ProposeLeastDense,
        /// <summary>The page is left for manual placement.</summary>
        ManualPlacement
    }

    /// <summary>Former stamp-size setting of the preferences, read only to migrate them to a profile.</summary>
    public enum StampSizeMode
    {
        Preset,
        Centimeters
    }

    /// <summary>Former preset sizes (used when <see cref="StampSizeMode"/> is Preset).</summary>
    public enum StampSizePreset
    {
        Petit,
        Moyen,
        Grand
    }

    /// <summary>Answer of the close confirmation; closing the window is Cancel.</summary>
    public enum CloseChoice
    {
        Cancel,
        Save,
        DontSave
    }
}

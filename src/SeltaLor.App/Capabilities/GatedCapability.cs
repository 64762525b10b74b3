namespace SeltaLor.App.Capabilities
{
    /// <summary>Optional capabilities the user switches on or off; the name is the persisted key.</summary>
    public enum GatedCapability
    {
        OfficeDocuments
    }
}

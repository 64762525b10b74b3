namespace SeltaLor.App.Capabilities
{
    /// <summary>Generation of the running Windows.</summary>
    public enum WindowsGeneration
    {
        Unknown,
        Windows7,
        Windows8,
        Windows10Plus
    }
}

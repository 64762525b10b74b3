/*
 * Declares the machine identity values an implementation exposes as strings, along with the
 * Windows family and application version; only the contract appears here.
 */
namespace SeltaLor.Licensing.Fingerprint
{
    public enum OsFamily
    {
        Unknown,
        Windows7,
        Windows8,
        Windows10Plus
    }

    /// <summary>
    /// Source d'identite machine.
    /// </summary>
    public interface IMachineIdentitySource
    {
        string MachineGuid { get; }
        string ProductId { get; }
        string InstallDate { get; }
        string BiosSerial { get; }
        string SystemVolumeSerial { get; }
        OsFamily Os { get; }
        string AppVersion { get; }
    }
}

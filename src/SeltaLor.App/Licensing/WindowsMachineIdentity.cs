/*
 * Collects identity values of this Windows installation once, in the constructor, and exposes them
 * as read-only properties through IMachineIdentitySource. Registry values come from
 * RegistryString, which tries the 64-bit and then the 32-bit view of HKLM and turns a DWORD into
 * decimal text. DetectOs builds on that same helper. The volume serial comes from kernel32
 * GetVolumeInformation on the root of the system folder. Each reader turns the failures it catches
 * into null.
 */
#nullable disable
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SeltaLor.Licensing.Fingerprint;

namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// Identity values of this Windows installation, read from the registry and the system
    /// volume. A value that cannot be read is null; the fingerprint computer skips it.
    /// </summary>
    public sealed class WindowsMachineIdentity : IMachineIdentitySource
    {
        /// <summary>
        /// Shared by ProductId, InstallDate and both OS-version lookups in DetectOs.
        /// </summary>
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public WindowsMachineIdentity(string appVersion)
        {
            MachineGuid = RegistryString(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            ProductId = RegistryString(CurrentVersionKey, "ProductId");
            InstallDate = RegistryString(CurrentVersionKey, "InstallDate");
            // No registry value holds the firmware serial (it needs WMI), so the component is left out.
            BiosSerial = null;
            SystemVolumeSerial = ReadSystemVolumeSerial();
            Os = DetectOs();
            AppVersion = appVersion;
        }

        public string MachineGuid { get; }
        public string ProductId { get; }
        public string InstallDate { get; }
        public string BiosSerial { get; }
        public string SystemVolumeSerial { get; }
        public OsFamily Os { get; }
        public string AppVersion { get; }

        /// <summary>Reads the 64-bit view first, so a 32-bit process still sees the machine's values.</summary>
        private static string RegistryString(string subKey, string name)
        {
            // The first view that yields a usable value wins; if neither does, the result is null.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Access and I/O failures on one view are swallowed so the other view is still
                // tried; any other exception propagates to the constructor.
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hklm.OpenSubKey(subKey))
                    {
                        // key is null when the subkey is missing, and GetValue returns null when
                        // the name is absent; in both cases nothing is returned and the next view
                        // is tried.
                        var value = key?.GetValue(name);
                        // A DWORD arrives as int, so 10 becomes "10"; other value types and empty
                        // strings fall through to the next view.
                        if (value is int i) return i.ToString(CultureInfo.InvariantCulture);
                        if (value is string s && s.Length > 0) return s;
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
                {
                }
            }
            return null;
        }

        /// <summary>Windows 10 and later have CurrentMajorVersionNumber; older ones only "6.1"/"6.2"/"6.3".</summary>
        private static OsFamily DetectOs()
        {
            // RegistryString hands the DWORD back as text, so it is parsed again here: "10" gives
            // 10 and Windows10Plus, while a missing, unparsable or smaller value falls back to
            // CurrentVersion.
            var major = RegistryString(CurrentVersionKey, "CurrentMajorVersionNumber");
            if (major != null && int.TryParse(major, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m >= 10)
                return OsFamily.Windows10Plus;
            // A null result (value unreadable) lands in default and gives Unknown.
            switch (RegistryString(CurrentVersionKey, "CurrentVersion"))
            {
                case "6.1": return OsFamily.Windows7;
                case "6.2":
                case "6.3": return OsFamily.Windows8;
                default: return OsFamily.Unknown;
            }
        }

        private static string ReadSystemVolumeSerial()
        {
            try
            {
                // A system folder of C:\Windows\System32 gives the root "C:\".
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                if (string.IsNullOrEmpty(root)) return null;
                // The name buffers are null with size 0 because only the serial is wanted; a false
                // return gives null.
                if (!GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)) return null;
                // Eight upper-case hex digits with leading zeros, so serial 0xABC becomes
                // "00000ABC".
                return serial.ToString("X8", CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Reached only when kernel32 or its entry point cannot be bound.
                return null;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
    }
}

/*
 * Detects which Office conversion engines the machine has and caches the answer for the process.
 * OfficeEngineDetector.Detect builds one OfficeCapabilities from a search for soffice.exe and
 * three COM ProgID checks, all read through RegistryProbe. Any exception during detection yields
 * OfficeCapabilities.None instead. Passing refresh as true probes again and replaces the cached
 * value; otherwise the first result is returned. The lock serialises concurrent calls, so only one
 * probe runs at a time.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SeltaLor.App.Capabilities
{
    /// <summary>Engine that converted an Office document.</summary>
    public enum OfficeEngineKind
    {
        LibreOffice,
        MicrosoftOffice
    }

    /// <summary>Office engines found on the machine: LibreOffice's soffice and the Microsoft Office applications.</summary>
    public sealed class OfficeCapabilities
    {
        /// <summary>
        /// The all-absent value has no soffice path and no Microsoft application, so Any is false.
        /// Detect falls back to it when a probe throws.
        /// </summary>
        public static OfficeCapabilities None { get; } = new OfficeCapabilities(null, false, false, false);

        public OfficeCapabilities(string? libreOfficePath, bool hasWord, bool hasExcel, bool hasPowerPoint)
        {
            LibreOfficePath = libreOfficePath;
            HasWord = hasWord;
            HasExcel = hasExcel;
            HasPowerPoint = hasPowerPoint;
        }

        /// <summary>Full path of soffice.exe, or null.</summary>
        public string? LibreOfficePath { get; }
        public bool HasWord { get; }
        public bool HasExcel { get; }
        public bool HasPowerPoint { get; }

        /// <summary>
        /// An empty path counts as absent, just as null does.
        /// </summary>
        public bool HasLibreOffice => !string.IsNullOrEmpty(LibreOfficePath);
        public bool HasMicrosoftOffice => HasWord || HasExcel || HasPowerPoint;
        /// <summary>
        /// True when at least one engine of either kind was found. For example, with only Excel
        /// registered, HasMicrosoftOffice and Any are true and HasLibreOffice is false.
        /// </summary>
        public bool Any => HasLibreOffice || HasMicrosoftOffice;
    }

    /// <summary>Finds the Office engines (registry and files); the result is cached for the process.</summary>
    public static class OfficeEngineDetector
    {
        private static OfficeCapabilities? _cached;
        private static readonly object _lock = new object();

        public static OfficeCapabilities Detect(bool refresh)
        {
            lock (_lock)
            {
                // The cached result is reused unless refresh is asked. A refresh always probes
                // again and overwrites the cache, even when the new result is None.
                if (_cached != null && !refresh) return _cached;
                try
                {
                    _cached = new OfficeCapabilities(FindSoffice(),
                        HasComServer("Word.Application"),
                        HasComServer("Excel.Application"),
                        HasComServer("PowerPoint.Application"));
                }
                catch
                {
                    _cached = OfficeCapabilities.None;
                }
                return _cached;
            }
        }

        /// <summary>
        /// The search order is the App Paths registration, then the UNO InstallPath value in the
        /// machine hive and then the user hive, then the default LibreOffice folder under both
        /// Program Files folders. The first candidate that exists as a file wins, and if none
        /// exists the result is null.
        /// </summary>
        private static string? FindSoffice()
        {
            string? appPath = RegistryProbe.AppPath("soffice.exe");
            // FileExists returns false for null, so a missing App Paths entry falls through to the
            // next source.
            if (RegistryProbe.FileExists(appPath)) return appPath;

            // LibreOffice records its program folder as the default value of UNO\InstallPath.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                string? dir = RegistryProbe.Value(hive, @"SOFTWARE\LibreOffice\UNO\InstallPath", "");
                if (string.IsNullOrEmpty(dir)) continue;
                string exe = Path.Combine(dir, "soffice.exe");
                if (RegistryProbe.FileExists(exe)) return exe;
            }

            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root)) continue;
                string exe = Path.Combine(root, "LibreOffice", "program", "soffice.exe");
                if (RegistryProbe.FileExists(exe)) return exe;
            }
            return null;
        }

        // The conversion creates the application through its ProgID, so a registered ProgID is what counts.
        private static bool HasComServer(string progId)
            => !string.IsNullOrEmpty(RegistryProbe.Value(RegistryHive.ClassesRoot, progId + @"\CLSID", ""));
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SeltaLor.Engine.Imaging;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Maps string reference ids to stamp rasters and keeps the index of imported stamps in
    /// library.xml under the app data folder. Every change rereads the index from disk, so there is
    /// no cached copy to go stale.
    /// </summary>
    public static class StampLibraryService
    {
        private const string DemoRefId = "demo";
        private const string TextPrefix = "text:";
        private const string CustomPrefix = "custom:";
        private const string LegalPrefix = "legal:";

        /// <summary>
        /// Neutral mentions can be used as "text:" references with no legal right.
        /// </summary>
        public static readonly IReadOnlyList<string> NeutralMentions = new[]
        {
            "ORIGINAL", "COPIE", "DUPLICATA", "ANNULÉ", "CONFIDENTIEL",
            "URGENT", "BROUILLON", "PAYÉ", "REÇU", "APPROUVÉ"
        };

        public static readonly IReadOnlyList<string> LegalMentions = new[]
        {
            "CERTIFIÉ CONFORME", "COPIE CERTIFIÉE CONFORME", "POUR EXTRAIT CONFORME",
            "VU POUR LÉGALISATION", "CERTIFIÉ SINCÈRE ET VÉRITABLE"
        };

        private static readonly IImageCodec Codec = new ImageSharpCodec();
        /// <summary>
        /// Ordinal lookup, so a mention is protected only when it matches exactly, with the same
        /// case and accents.
        /// </summary>
        private static readonly HashSet<string> LegalSet = new HashSet<string>(LegalMentions, StringComparer.Ordinal);

        private static string Dir { get { return Path.Combine(PreferencesService.AppDataDir, "stamps"); } }
        private static string IndexPath { get { return Path.Combine(Dir, "library.xml"); } }

        public static string DemoRef { get { return DemoRefId; } }
        public static string TextRef(string mention) { return TextPrefix + mention; }
        public static string CustomRef(string id) { return CustomPrefix + id; }
        public static string LegalRef(string mention) { return LegalPrefix + mention; }
        public static bool IsLegalRef(string refId) { return refId != null && refId.StartsWith(LegalPrefix, StringComparison.Ordinal); }
        public static bool IsKnownLegalMention(string mention) { return mention != null && LegalSet.Contains(mention); }

        /// <summary>True when a reference carries a legally protected mention.</summary>
        public static bool RequiresLegalRight(string refId)
        {
            if (refId == null) return false;
            if (refId.StartsWith(LegalPrefix, StringComparison.Ordinal)) return true;
            // A "text:" reference spelling a protected mention still needs the right, so the legal
            // list can't be reached through the plain text prefix.
            return refId.StartsWith(TextPrefix, StringComparison.Ordinal) && IsKnownLegalMention(refId.Substring(TextPrefix.Length));
        }

        /// <summary>
        /// Never throws, except when <paramref name="forUpdate"/> is set and the index can't be
        /// read (locked or denied), so Add and Remove can't save an empty index over it. A missing
        /// or corrupt index gives an empty one, and null entries are dropped so callers can read
        /// Stamps without null checks.
        /// </summary>
        public static StampLibraryIndex Load(bool forUpdate = false)
        {
            try
            {
                if (File.Exists(IndexPath))
                {
                    using (var fs = File.OpenRead(IndexPath))
                    {
                        var idx = new XmlSerializer(typeof(StampLibraryIndex)).Deserialize(fs) as StampLibraryIndex;
                        if (idx != null)
                        {
                            idx.Stamps = (idx.Stamps ?? new List<CustomStamp>()).Where(s => s != null).ToList();
                            return idx;
                        }
                    }
                }
            }
            catch (Exception e) when (forUpdate && (e is IOException || e is UnauthorizedAccessException)) { throw; }
            catch { /* corrupt index: start empty */ }
            return new StampLibraryIndex();
        }

        private static void Save(StampLibraryIndex index)
        {
            // A failed write throws, so Add and Remove never report a change that isn't saved.
            Directory.CreateDirectory(Dir);
            // Written through the atomic helper so an interrupted save can't leave a
            // half-written index that Load would then throw away.
            PreferencesService.WriteXmlAtomic(IndexPath, typeof(StampLibraryIndex), index);
        }

        /// <summary>Import a custom stamp: decode the source and store it as PNG.</summary>
        public static CustomStamp Add(string sourcePath)
        {
            // The source is decoded before anything is written, so a file that can't be decoded
            // throws and leaves no stray PNG and no index entry.
            if (string.IsNullOrEmpty(sourcePath)) throw new ArgumentNullException("sourcePath");
            var raster = Codec.Decode(sourcePath);
            Directory.CreateDirectory(Dir);
            // A GUID in "N" format has 32 hex digits and no dashes, so it is a safe file name and
            // never clashes with an earlier import.
            string id = Guid.NewGuid().ToString("N");
            string file = id + ".png";
            string png = Path.Combine(Dir, file);
            Codec.Encode(raster, png);
            var stamp = new CustomStamp
            {
                Id = id,
                Name = SafeName(Path.GetFileNameWithoutExtension(sourcePath)),
                FileName = file
            };
            // The index is reloaded just before adding, so the new stamp is appended to what is on
            // disk now. If it can't be read or saved, the PNG is deleted and the error thrown.
            try
            {
                var index = Load(true);
                index.Stamps.Add(stamp);
                Save(index);
            }
            catch
            {
                try { File.Delete(png); } catch { }
                throw;
            }
            return stamp;
        }

        public static void Remove(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var index = Load(true);
            var s = index.Stamps.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            if (s == null) return;
            // The entry is saved as removed before the file goes, so a failed save throws and
            // leaves both. A failed file delete is ignored, so the library can't hold a stamp that
            // can't be deleted.
            index.Stamps.Remove(s);
            Save(index);
            try
            {
                string file = Path.Combine(Dir, s.FileName);
                if (File.Exists(file)) File.Delete(file);
            }
            catch { }
        }

        public static string PathOf(CustomStamp s) { return s == null ? null : Path.Combine(Dir, s.FileName); }

        /// <summary>Localized/derived name for a reference id.</summary>
        public static string DisplayName(string refId)
        {
            // Empty, null and "demo" all mean the built-in demo stamp.
            if (string.IsNullOrEmpty(refId) || refId == DemoRefId) return LocalizationManager.L("Lib.DemoStamp");
            if (refId.StartsWith(LegalPrefix, StringComparison.Ordinal))
            {
                string known = refId.Substring(LegalPrefix.Length);
                // A "legal:" reference whose mention isn't on the list shows as the demo stamp,
                // which matches what Resolve draws for it.
                return IsKnownLegalMention(known) ? known : LocalizationManager.L("Lib.DemoStamp");
            }
            if (refId.StartsWith(TextPrefix, StringComparison.Ordinal)) return refId.Substring(TextPrefix.Length);
            if (refId.StartsWith(CustomPrefix, StringComparison.Ordinal))
            {
                string id = refId.Substring(CustomPrefix.Length);
                var s = Load().Stamps.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
                return s == null ? LocalizationManager.L("Lib.CustomStamp") : s.Name;
            }
            return LocalizationManager.L("Lib.DemoStamp");
        }

        /// <summary>Resolve a reference to raster + display name (never throws; falls back to demo).</summary>
        public static ResolvedStamp Resolve(string refId)
        {
            try
            {
                if (string.IsNullOrEmpty(refId) || refId == DemoRefId)
                {
                    return new ResolvedStamp(StampGraphics.CreateDemoStamp(560, 320, 0xC0, 0x1C, 0x24), LocalizationManager.L("Lib.DemoStamp"));
                }
                if (refId.StartsWith(LegalPrefix, StringComparison.Ordinal))
                {
                    string known = refId.Substring(LegalPrefix.Length);
                    if (IsKnownLegalMention(known))
                        return new ResolvedStamp(TextStampGenerator.Create(known, 64, 0xC0, 0x1C, 0x24, true), known);
                }
                else if (refId.StartsWith(TextPrefix, StringComparison.Ordinal))
                {
                    string mention = refId.Substring(TextPrefix.Length);
                    // Legal mentions are refused here and must come through "legal:", which keeps
                    // the legal-right check tied to the prefix.
                    if (!string.IsNullOrWhiteSpace(mention) && !IsKnownLegalMention(mention))
                        return new ResolvedStamp(TextStampGenerator.Create(mention, 64, 0xC0, 0x1C, 0x24, true), mention);
                }
                else if (refId.StartsWith(CustomPrefix, StringComparison.Ordinal))
                {
                    string id = refId.Substring(CustomPrefix.Length);
                    var s = Load().Stamps.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
                    string file = PathOf(s);
                    // s is not null here, because PathOf returns null for a missing entry.
                    if (file != null && File.Exists(file))
                        return new ResolvedStamp(Codec.Decode(file), s.Name);
                }
            }
            catch { /* fall through to demo */ }
            return new ResolvedStamp(StampGraphics.CreateDemoStamp(560, 320, 0xC0, 0x1C, 0x24), LocalizationManager.L("Lib.DemoStamp"));
        }

        /// <summary>Raster of a rendered word/sentence mention.</summary>
        public static PageRaster RenderMention(string mention)
        {
            return TextStampGenerator.Create(mention, 64, 0xC0, 0x1C, 0x24, true);
        }

        /// <summary>
        /// A blank file name gives the default name "Cachet".
        /// </summary>
        private static string SafeName(string n)
        {
            if (string.IsNullOrWhiteSpace(n)) return "Cachet";
            return n.Trim();
        }
    }
}

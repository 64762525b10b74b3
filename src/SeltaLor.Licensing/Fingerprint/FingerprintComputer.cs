/*
 * Derives a salted machine fingerprint from an IMachineIdentitySource. Each raw value is first
 * cleaned: blank values become null, the GUID and the volume serial are lower-cased, and
 * placeholder BIOS serials are dropped. Every remaining value becomes a component hashed with the
 * salt and its kind token. The primary id hashes the machine GUID, or a sorted seed of the other
 * values when the GUID is missing. The composite id then hashes the primary id together with the
 * sorted kind:hash parts. The same inputs and salt give the same ids, and a different salt gives
 * unrelated ones.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Fingerprint
{
    /// <summary>
    /// Calcule le fingerprint machine (identifiant primaire, composantes, composite) en salant chaque hash.
    /// </summary>
    public static class MachineFingerprintComputer
    {
        public static MachineFingerprintModel Compute(IMachineIdentitySource source, byte[] salt)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (salt == null) throw new ArgumentNullException(nameof(salt));

            // Braces and case are removed, so "{AB-CD}" and "ab-cd" produce the same primary id.
            var machineGuid = NormalizeGuid(source.MachineGuid);
            var productId = Clean(source.ProductId);
            var installDate = Clean(source.InstallDate);
            // Only the volume serial and the GUID are lower-cased. ProductId and InstallDate keep
            // their case, so a change in case changes their hashes.
            var volumeSerial = Normalize(source.SystemVolumeSerial);
            var biosSerial = CleanBios(source.BiosSerial);

            // Degraded mode depends only on the GUID. The other values being present or absent
            // does not change it.
            var degraded = machineGuid == null;
            var components = new List<FingerprintComponent>();

            // Null values are skipped, so Components may hold zero to four entries. Their order
            // here is irrelevant to the ids, because the composite sorts them.
            AddComponent(components, FingerprintComponentKind.Bios, salt, biosSerial);
            AddComponent(components, FingerprintComponentKind.Volume, salt, volumeSerial);
            AddComponent(components, FingerprintComponentKind.ProductId, salt, productId);
            AddComponent(components, FingerprintComponentKind.InstallDate, salt, installDate);

            string primaryId;
            if (!degraded)
                primaryId = Sha256Util.SaltedHashHex(salt, "machineGuid", machineGuid);
            else
            {
                // Primaire dégradé : hash des composantes nettoyées quand la GUID machine manque.
                var seed = DegradedSeed(volumeSerial, productId, installDate, biosSerial);
                // The "degraded" label differs from "machineGuid", so the two kinds of primary id
                // are hashed under different labels.
                primaryId = Sha256Util.SaltedHashHex(salt, "degraded", seed);
            }

            // The composite includes primaryId, so a GUID change alters both ids even when every
            // component stays the same.
            var composite = ComputeComposite(salt, primaryId, components);

            return new MachineFingerprintModel(primaryId, composite, components, degraded, source.Os, source.AppVersion);
        }

        private static void AddComponent(List<FingerprintComponent> list, FingerprintComponentKind kind, byte[] salt, string value)
        {
            if (value == null) return;
            var token = FingerprintComponentKindToken.ToToken(kind);
            // The kind token acts as the hash label, so equal raw values under different kinds
            // give different hashes.
            list.Add(new FingerprintComponent(kind, Sha256Util.SaltedHashHex(salt, token, value)));
        }

        private static string ComputeComposite(byte[] salt, string primaryId, List<FingerprintComponent> components)
        {
            var parts = new List<string>(components.Count);
            foreach (var c in components)
                parts.Add(FingerprintComponentKindToken.ToToken(c.Kind) + ":" + c.Hash);
            // The parts are sorted by ordinal order. Tokens differ before the ':', so this orders
            // by kind: bios, installDate, productId, volume.
            parts.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            // The hashed text looks like "primaryId|bios:h1|volume:h2". With no components it is
            // just primaryId.
            sb.Append(primaryId);
            for (int i = 0; i < parts.Count; i++)
            {
                sb.Append('|');
                sb.Append(parts[i]);
            }
            return Sha256Util.SaltedHashHex(salt, "composite", sb.ToString());
        }

        /// <summary>
        /// Each value gets a prefix so its kind stays distinct, and sorting fixes the order. For
        /// example, volume "abcd" and bios "x1" give "b=x1|v=abcd".
        /// </summary>
        private static string DegradedSeed(string volume, string productId, string installDate, string bios)
        {
            var parts = new List<string>();
            if (volume != null) parts.Add("v=" + volume);
            if (productId != null) parts.Add("p=" + productId);
            if (installDate != null) parts.Add("i=" + installDate);
            if (bios != null) parts.Add("b=" + bios);
            parts.Sort(StringComparer.Ordinal);
            return string.Join("|", parts);
        }

        private static string NormalizeGuid(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // The value is trimmed, then braces are removed, then it is trimmed again. "{ }"
            // leaves an empty string and returns null.
            var t = raw.Trim().Trim('{', '}').Trim();
            if (t.Length == 0) return null;
            return t.ToLowerInvariant();
        }

        private static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var t = raw.Trim();
            return t.Length == 0 ? null : t.ToLowerInvariant();
        }

        private static string Clean(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var t = raw.Trim();
            return t.Length == 0 ? null : t;
        }

        /// <summary>
        /// The comparer ignores case, so "Default String" or "NONE" also counts as a placeholder.
        /// The whole cleaned value must match an entry.
        /// </summary>
        private static readonly HashSet<string> GenericBios = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "to be filled by o.e.m.", "default string", "none", "system serial number",
            "0", "na", "n/a", "not applicable", "not specified", "invalid"
        };

        private static string CleanBios(string raw)
        {
            var t = Clean(raw);
            if (t == null) return null;
            return GenericBios.Contains(t.Trim()) ? null : t;
        }
    }

    /// <summary>Jeton stable d'une composante (salage et rendu).</summary>
    public static class FingerprintComponentKindToken
    {
        /// <summary>
        /// These tokens serve as both hash labels and composite prefixes. Renaming one changes
        /// every stored hash for that kind. Any value outside the four cases maps to "unknown".
        /// </summary>
        public static string ToToken(FingerprintComponentKind kind)
        {
            switch (kind)
            {
                case FingerprintComponentKind.Bios: return "bios";
                case FingerprintComponentKind.Volume: return "volume";
                case FingerprintComponentKind.ProductId: return "productId";
                case FingerprintComponentKind.InstallDate: return "installDate";
                default: return "unknown";
            }
        }
    }
}

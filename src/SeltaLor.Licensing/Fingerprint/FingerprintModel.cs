using System;
using System.Collections.Generic;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Fingerprint
{
    /// <summary>
    /// Composante du fingerprint composite. Le token (<see cref="FingerprintComponentKindToken.ToToken"/>)
    /// est stable ; l'enum ordinal ne l'est pas.
    /// </summary>
    public enum FingerprintComponentKind
    {
        Bios,
        Volume,
        ProductId,
        InstallDate
    }

    /// <summary>Composante hachée d'un fingerprint, immuable.</summary>
    public sealed class FingerprintComponent
    {
        public FingerprintComponentKind Kind { get; }
        public string Hash { get; }

        public FingerprintComponent(FingerprintComponentKind kind, string hash)
        {
            Kind = kind;
            // A null hash is rejected; the kind is not checked.
            Hash = hash ?? throw new ArgumentNullException(nameof(hash));
        }
    }

    /// <summary>
    /// Fingerprint machine, immuable. <br/>
    /// <see cref="PrimaryId"/> = hash salé de la GUID machine ; si elle est indisponible : dégradé.<br/>
    /// <see cref="CompositeId"/> = hash salé de <c>PrimaryId + "|" + composantes triées kind:hash joinées "|"</c>.<br/>
    /// <see cref="Components"/> peut être vide.
    /// </summary>
    public sealed class MachineFingerprintModel
    {
        public string PrimaryId { get; }
        public string CompositeId { get; }
        public IReadOnlyList<FingerprintComponent> Components { get; }
        public bool Degraded { get; }
        public OsFamily Os { get; }
        public string AppVersion { get; }

        public MachineFingerprintModel(
            string primaryId,
            string compositeId,
            IReadOnlyList<FingerprintComponent> components,
            bool degraded,
            OsFamily os,
            string appVersion)
        {
            PrimaryId = primaryId ?? throw new ArgumentNullException(nameof(primaryId));
            CompositeId = compositeId ?? throw new ArgumentNullException(nameof(compositeId));
            // Null components become an empty list, so RenderComponents never sees null.
            Components = components ?? new List<FingerprintComponent>();
            Degraded = degraded;
            Os = os;
            AppVersion = appVersion;
        }

        /// <summary>Champs wire pour une requête de revalidation (dictionnaire à clés ordinales).</summary>
        public IReadOnlyDictionary<string, object> ToWireFields()
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "primaryId", PrimaryId },
                { "compositeId", CompositeId },
                { "degraded", Degraded ? 1L : 0L },
                { "os", OsFamilyToken.ToToken(Os) },
                { "components", RenderComponents() }
            };
            if (AppVersion != null) d["appVersion"] = AppVersion;
            return d;
        }

        /// <summary>CSV canonique des composantes : <c>kind:hash;...</c>, tri ordinal.</summary>
        public string RenderComponents()
        {
            var parts = new List<string>(Components.Count);
            foreach (var c in Components)
                parts.Add(FingerprintComponentKindToken.ToToken(c.Kind) + ":" + c.Hash);
            parts.Sort(StringComparer.Ordinal);
            // Uses ';' as separator while the composite hash input uses '|'; the two strings are
            // not interchangeable.
            return string.Join(";", parts);
        }
    }

    /// <summary>Jeton canonique d'une famille d'OS (stable vis-à-vis de <c>Enum.ToString()</c>).</summary>
    public static class OsFamilyToken
    {
        public static string ToToken(OsFamily os)
        {
            switch (os)
            {
                case OsFamily.Windows7: return "Windows7";
                case OsFamily.Windows8: return "Windows8";
                case OsFamily.Windows10Plus: return "Windows10Plus";
                default: return "Unknown";
            }
        }
    }
}

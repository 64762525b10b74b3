using System;
using System.Collections.Generic;
using SeltaLor.Licensing.Model;

namespace SeltaLor.App.Licensing
{
    /// <summary>Feature rights of the verified licence, from its payload's entitlements list.</summary>
    public sealed class EntitlementCenter
    {
        public const string LegalMentions = "legal_mentions";

        public static readonly EntitlementCenter Empty = new EntitlementCenter(null);

        private readonly HashSet<string> _tokens;

        /// <summary>A null payload (no verified licence) holds no entitlement.</summary>
        public EntitlementCenter(LicensePayload? payload)
        {
            _tokens = new HashSet<string>(LicensePayload.SplitEntitlements(payload?.Entitlements!), StringComparer.Ordinal);
        }

        public bool HasEntitlement(string key) => key != null && _tokens.Contains(key);
    }
}

using System;

namespace SeltaLor.App.Licensing
{
    /// <summary>What a write needs beyond a licence that can process: an entitlement, or nothing.</summary>
    public sealed class WriteRequirements
    {
        public static readonly WriteRequirements None = new WriteRequirements(null);
        /// <summary>A stamp layer uses a legal mention, which needs the "legal_mentions" entitlement.</summary>
        public static readonly WriteRequirements RequireLegalMentions = new WriteRequirements(EntitlementCenter.LegalMentions);

        private WriteRequirements(string? entitlement)
        {
            Entitlement = entitlement;
        }

        /// <summary>Entitlement the write needs; null when it needs none.</summary>
        public string? Entitlement { get; }

        public bool IsEmpty => Entitlement == null;
    }

    /// <summary>Outcome of <see cref="ILicenseGate.AuthorizeWrite"/>.</summary>
    public sealed class WriteAuthorization
    {
        public static readonly WriteAuthorization Allowed = new WriteAuthorization(true, null);

        public WriteAuthorization(bool granted, string? denyReasonKey)
        {
            Granted = granted;
            DenyReasonKey = denyReasonKey;
        }

        public bool Granted { get; }
        /// <summary>Localisation key of the refusal; null when granted.</summary>
        public string? DenyReasonKey { get; }

        public static WriteAuthorization Denied(string reasonKey) => new WriteAuthorization(false, reasonKey);
    }

    /// <summary>Thrown by a write path the licence gate refuses; nothing has been written.</summary>
    public sealed class LicenseWriteDeniedException : Exception
    {
        public LicenseWriteDeniedException(string reasonKey)
            : base("Licence refuses the write: " + reasonKey)
        {
            ReasonKey = reasonKey;
        }

        public string ReasonKey { get; }
    }
}

using SeltaLor.Licensing.Model;

namespace SeltaLor.Licensing.Verification
{
    /// <summary>
    /// Résultat de la vérification cryptographique d'un jeton de licence.
    /// Cette couche ne gère PAS les dates (expiration, grâce) : elle ne répond
    /// qu'à « le jeton est-il authentique et bien formé ? ». Le contrôle des
    /// dates relève de la logique d'activation (dossier Offline).
    /// </summary>
    public sealed class LicenseVerificationResult
    {
        /// <summary>
        /// Every failure code is reachable only through Verify's fixed check order, so a single
        /// token yields exactly one status.
        /// </summary>
        public LicenseVerificationStatus Status { get; }

        /// <summary>Payload décodé — non nul uniquement si <see cref="Status"/> == Valid.</summary>
        public LicensePayload? Payload { get; }

        /// <summary>Détail technique pour journal / dépannage (jamais affiché tel quel à l'utilisateur).</summary>
        public string? Message { get; }

        /// <summary>
        /// Only Valid counts as success; every other status comes with a null payload and a
        /// diagnostic message.
        /// </summary>
        public bool IsValid => Status == LicenseVerificationStatus.Valid;

        public LicenseVerificationResult(
            LicenseVerificationStatus status,
            LicensePayload? payload,
            string? message)
        {
            // No cross-check between status and payload happens here; LicenseVerifier pairs Valid
            // with a payload and every failure with null.
            Status = status;
            Payload = payload;
            Message = message;
        }
    }
}

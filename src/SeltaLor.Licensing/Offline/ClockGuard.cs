using System;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>Résultat de l'évaluation hors-ligne.</summary>
    public sealed class OfflineDecision
    {
        /// <summary>
        /// Terminal states always have Phase None and CanProcess false.
        /// </summary>
        public LicenseState State { get; }
        public OfflinePhase Phase { get; }
        public bool CanProcess { get; }
        /// <summary>Jours écoulés depuis <c>ServerTimeUtc</c> (borné à 0).</summary>
        public double DaysSinceServer { get; }
        /// <summary>Jours restants avant Blocked, arrondis vers le haut et bornés à 0.</summary>
        public int DaysUntilBlock { get; }
        /// <summary>Jours d'essai restants avant l'expiration (0 hors essai).</summary>
        public int TrialDaysLeft { get; }
        /// <summary>Signal d'horloge. <c>MajorRollback</c> emporte le rejet.</summary>
        public ClockSignal Clock { get; }
        /// <summary>Cohérence des emplacements d'ancrage, remontée telle que reçue.</summary>
        public AnchorIntegrity Integrity { get; }
        public RevalidationUrgency Revalidation { get; }
        /// <summary>Clé de bannière/dialogue à afficher.</summary>
        public string MessageKey { get; }
        /// <summary>
        /// Ancrage à persister. Pour un état terminal, l'ancrage reçu tel quel.
        /// </summary>
        public AnchorState? NextAnchor { get; }

        public OfflineDecision(
            LicenseState state,
            OfflinePhase phase,
            bool canProcess,
            double daysSinceServer,
            int daysUntilBlock,
            ClockSignal clock,
            AnchorIntegrity integrity,
            RevalidationUrgency revalidation,
            string messageKey,
            AnchorState? nextAnchor,
            int trialDaysLeft = 0)
        {
            State = state;
            Phase = phase;
            CanProcess = canProcess;
            DaysSinceServer = daysSinceServer;
            DaysUntilBlock = daysUntilBlock;
            Clock = clock;
            Integrity = integrity;
            Revalidation = revalidation;
            MessageKey = messageKey;
            NextAnchor = nextAnchor;
            TrialDaysLeft = trialDaysLeft;
        }
    }

    /// <summary>
    /// Réglages de l'évaluation hors-ligne.
    /// </summary>
    public sealed class OfflineSettings
    {
        /// <summary>
        /// Each access returns a new instance, so a caller changing its settings never affects
        /// others.
        /// </summary>
        public static OfflineSettings Default { get { return new OfflineSettings(); } }

        /// <summary>
        /// Recul max toléré entre l'horloge locale et l'ancrage. Au-delà → rollback majeur.
        /// </summary>
        public double ClockSkewToleranceHours { get; set; } = 48.0;
        /// <summary>
        /// Nombre de jours hors-ligne de repli.
        /// </summary>
        public int FallbackOfflineDays { get; set; } = 30;
        /// <summary>
        /// Nombre de jours de grâce de repli.
        /// </summary>
        public int FallbackGraceDays { get; set; } = 7;
        /// <summary>Seuil de rappel doux avant la phase d'alerte.</summary>
        public int NudgeThresholdDays { get; set; } = 21;
    }

    /// <summary>
    /// Résultat de l'application d'une activation ou d'une revalidation.
    /// </summary>
    public sealed class ApplyResult
    {
        public ApplyOutcome Outcome { get; }
        public AnchorState? NewAnchor { get; }
        /// <summary>
        /// Only Accepted counts; stale outcomes still return the current anchor, which is not a new
        /// one.
        /// </summary>
        public bool Accepted { get { return Outcome == ApplyOutcome.Accepted; } }

        public ApplyResult(ApplyOutcome outcome, AnchorState? newAnchor)
        {
            Outcome = outcome;
            NewAnchor = newAnchor;
        }
    }

    /// <summary>
    /// Logique pure d'application d'une activation ou revalidation — testable sans serveur.
    /// Une revalidation en retrait de l'ancrage (seq ou date serveur) est refusée et l'ancrage
    /// actuel est rendu intact.
    /// </summary>
    public static class RevalidationApplier
    {
        /// <summary>Première activation — amorce l'ancrage.</summary>
        public static ApplyResult ApplyActivation(Model.LicensePayload verifiedPayload)
        {
            // Activation seeds every date field with the server time, so the local clock cannot
            // push the first anchor forward.
            if (verifiedPayload == null)
            {
                throw new ArgumentNullException(nameof(verifiedPayload));
            }
            var t = verifiedPayload.ServerTimeUtcValue;
            // Le plancher de schéma de l'ancrage part de celui du payload accepté.
            return new ApplyResult(ApplyOutcome.Accepted,
                new AnchorState(t, t, verifiedPayload.RevalidationSeq, verifiedPayload.MinSchemaValue));
        }

        /// <summary>
        /// Producteur d'ancrage en revalidation. <paramref name="current"/> null = pas encore
        /// d'ancrage → amorçage comme pour une activation.
        /// </summary>
        public static ApplyResult ApplyRevalidation(AnchorState? current, Model.LicensePayload verifiedPayload)
        {
            if (verifiedPayload == null)
            {
                throw new ArgumentNullException(nameof(verifiedPayload));
            }
            // A null current anchor is treated exactly like an activation.
            if (current == null)
            {
                return ApplyActivation(verifiedPayload);
            }

            var t = verifiedPayload.ServerTimeUtcValue;
            // Seq is checked before server time, so a payload stale on both reports StaleSeq.
            if (verifiedPayload.RevalidationSeq < current.MaxRevalSeqSeen)
            {
                // The current anchor is returned unchanged so a caller can persist the result
                // without losing progress.
                return new ApplyResult(ApplyOutcome.StaleSeq, current);
            }
            if (t < current.MaxServerDateSeen)
            {
                return new ApplyResult(ApplyOutcome.StaleServerTime, current);
            }

            // Both maxima keep the anchor monotonic; equal seq and equal server time are accepted.
            var newMaxDate = current.MaxDateSeen > t ? current.MaxDateSeen : t;
            var newMaxDateServeur = current.MaxServerDateSeen > t ? current.MaxServerDateSeen : t;
            var newMaxSeq = current.MaxRevalSeqSeen > verifiedPayload.RevalidationSeq
                ? current.MaxRevalSeqSeen : verifiedPayload.RevalidationSeq;
            // Le plancher de schéma ne redescend jamais.
            var newMinSchema = current.MaxMinSchemaSeen > verifiedPayload.MinSchemaValue
                ? current.MaxMinSchemaSeen : verifiedPayload.MinSchemaValue;

            return new ApplyResult(ApplyOutcome.Accepted,
                new AnchorState(newMaxDate, newMaxDateServeur, newMaxSeq, newMinSchema));
        }
    }
}

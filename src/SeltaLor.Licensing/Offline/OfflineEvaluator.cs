/*
 * Turns a verified payload, the reconciled anchor and the current UTC time into an
 * OfflineDecision. Evaluate checks in this order: missing payload, revocation, replay against the
 * anchor, clock rollback and trial expiry. It then picks the Normal, Alert or Blocked phase from
 * the days elapsed since the payload's server time. Terminal builds the non-processing outcomes,
 * and AdvanceAnchor computes the anchor to persist, which only moves forward through MergeMax.
 */
using System;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>Entrées de <see cref="OfflineEvaluator.Evaluate"/>.</summary>
    public sealed class OfflineEvaluationInput
    {
        public Model.LicensePayload? Payload { get; set; }
        public bool Revoked { get; set; }
        public AnchorState? Anchor { get; set; }
        public DateTime UtcNow { get; set; }
        /// <summary>
        /// Defaults to AllMissing when the caller sets nothing; the value is only passed through to
        /// the decision.
        /// </summary>
        public AnchorIntegrity Integrity { get; set; } = AnchorIntegrity.AllMissing;
        public OfflineSettings Settings { get; set; } = OfflineSettings.Default;
    }

    /// <summary>
    /// Évaluation de l'état hors-ligne : rejeu, recul d'horloge, expiration d'essai, puis
    /// phases normale / alerte / bloquée selon les jours écoulés depuis l'heure serveur.
    /// </summary>
    public static class OfflineEvaluator
    {
        public static OfflineDecision Evaluate(OfflineEvaluationInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            var settings = input.Settings ?? OfflineSettings.Default;
            // SpecifyKind relabels the value as UTC without converting it, so a local time passed
            // in is treated as UTC unchanged.
            var now = DateTime.SpecifyKind(input.UtcNow, DateTimeKind.Utc);
            var anchor = input.Anchor;

            if (input.Payload == null)
            {
                // Checked before revocation, so a null payload reports NotActivated even when
                // Revoked is set; the received anchor is returned unchanged.
                return Terminal(LicenseState.NotActivated, input.Integrity, "Lic.State.NotActivated", anchor);
            }
            if (input.Revoked)
            {
                return Terminal(LicenseState.Revoked, input.Integrity, "Lic.State.Revoked", anchor);
            }

            var payload = input.Payload;
            var serverTime = payload.ServerTimeUtcValue;

            // Rejeu : payload en retrait de ce que l'ancrage a déjà vu.
            if (anchor != null)
            {
                // Any field behind the anchor means an older payload is being replayed, for
                // example seq 2 against MaxRevalSeqSeen 7. This check fires before the clock
                // checks.
                if (payload.RevalidationSeq < anchor.MaxRevalSeqSeen
                    || serverTime < anchor.MaxServerDateSeen
                    || payload.Schema < anchor.MaxMinSchemaSeen)
                {
                    return Terminal(LicenseState.TamperSuspected, input.Integrity, "Lic.Banner.Tamper", anchor);
                }
            }

            // The reference is the later of the payload's server time and the latest local time
            // the anchor recorded.
            var reference = serverTime;
            if (anchor != null && anchor.MaxDateSeen > reference)
            {
                reference = anchor.MaxDateSeen;
            }
            // Un recul d'horloge ne fait jamais reculer le temps de référence.
            var effectiveNow = now > reference ? now : reference;

            var clock = ClockSignal.None;
            if (now < reference)
            {
                // With the default 48 h, a clock 24 h behind the reference is tolerated and one 49
                // h behind is a major rollback. This also applies with no anchor when the clock is
                // behind the server time.
                if ((reference - now).TotalHours <= settings.ClockSkewToleranceHours)
                {
                    clock = ClockSignal.MinorSkewTolerated;
                }
                else
                {
                    return Terminal(LicenseState.TamperSuspected, input.Integrity, "Lic.Banner.Tamper", anchor, ClockSignal.MajorRollback);
                }
            }

            // Expiry uses effectiveNow, so moving the clock back within tolerance cannot reopen a
            // trial. Unlike the other terminal cases, the advanced anchor is kept.
            if (payload.ExpiresAt != null && effectiveNow >= payload.ExpiresAtValue.Value)
            {
                var expiredAnchor = AdvanceAnchor(anchor, effectiveNow, serverTime, payload.RevalidationSeq, payload.MinSchemaValue);
                return Terminal(LicenseState.TrialExpired, input.Integrity, "Lic.Banner.TrialExpired", expiredAnchor, clock, RevalidationUrgency.Recommended);
            }

            int trialDaysLeft = 0;
            if (payload.ExpiresAt != null)
            {
                double remaining = (payload.ExpiresAtValue.Value - effectiveNow).TotalDays;
                // Rounded up, so 2.1 days remaining shows as 3.
                trialDaysLeft = remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
            }

            int offlineDays = payload.OfflineDays;
            int graceDays = payload.GraceDays;
            int windowDays = offlineDays + graceDays;

            double daysSinceServer = (effectiveNow - serverTime).TotalDays;
            if (daysSinceServer < 0)
            {
                daysSinceServer = 0;
            }
            // For example, a 37-day window with 36.2 days elapsed gives ceiling(0.8) = 1; at 38
            // days the value would be -1, which is clamped to 0.
            int daysUntilBlock = (int)Math.Ceiling(windowDays - daysSinceServer);
            if (daysUntilBlock < 0)
            {
                daysUntilBlock = 0;
            }

            // Computed for every non-terminal phase, Blocked included, so MaxDateSeen reaches at
            // least effectiveNow and a later backward clock is measured from it.
            var nextAnchor = AdvanceAnchor(anchor, effectiveNow, serverTime, payload.RevalidationSeq, payload.MinSchemaValue);

            LicenseState state;
            OfflinePhase phase;
            bool canProcess;
            RevalidationUrgency urgency;
            string messageKey;
            // Both bounds are inclusive: day 30 of 30 stays Normal, and day 37 of a 37-day window
            // stays Alert.
            if (daysSinceServer <= offlineDays)
            {
                state = LicenseState.Active;
                phase = OfflinePhase.Normal;
                canProcess = true;
                urgency = clock == ClockSignal.MinorSkewTolerated ? RevalidationUrgency.Recommended : RevalidationUrgency.None;
                // From NudgeThresholdDays (21 by default), the Normal phase already shows the
                // alert banner while processing continues.
                messageKey = daysSinceServer >= settings.NudgeThresholdDays ? "Lic.Banner.Alert" : "Lic.State.Active";
            }
            else if (daysSinceServer <= windowDays)
            {
                state = LicenseState.Active;
                phase = OfflinePhase.Alert;
                canProcess = true;
                urgency = RevalidationUrgency.Required;
                messageKey = "Lic.Banner.Alert";
            }
            else
            {
                state = LicenseState.Blocked;
                phase = OfflinePhase.Blocked;
                canProcess = false;
                urgency = RevalidationUrgency.Required;
                messageKey = "Lic.Banner.Blocked";
            }

            return new OfflineDecision(state, phase, canProcess, daysSinceServer, daysUntilBlock, clock,
                input.Integrity, urgency, messageKey, nextAnchor, trialDaysLeft);
        }

        private static AnchorState AdvanceAnchor(AnchorState? anchor, DateTime referenceNow, DateTime serverTime, long seq, long minSchema)
        {
            // AnchorState raises the candidate's schema floor to 1 if it is lower. MergeMax keeps
            // each field's maximum, so the returned anchor never falls behind the received one.
            var advanced = new AnchorState(referenceNow, serverTime, seq, minSchema);
            if (anchor != null)
            {
                return anchor.MergeMax(advanced);
            }
            return advanced;
        }

        private static OfflineDecision Terminal(
            LicenseState state,
            AnchorIntegrity integrity,
            string msg,
            AnchorState? anchor,
            ClockSignal clock = ClockSignal.None,
            RevalidationUrgency? urgencyOverride = null)
        {
            // An explicit override wins; otherwise Blocked and TamperSuspected require
            // revalidation and the other states need none. Every terminal decision has phase None
            // and refuses processing.
            RevalidationUrgency urgency;
            if (urgencyOverride.HasValue)
            {
                urgency = urgencyOverride.Value;
            }
            else if (state == LicenseState.Blocked || state == LicenseState.TamperSuspected)
            {
                urgency = RevalidationUrgency.Required;
            }
            else
            {
                urgency = RevalidationUrgency.None;
            }
            return new OfflineDecision(state, OfflinePhase.None, false, 0, 0, clock, integrity, urgency, msg, anchor, 0);
        }
    }
}

using System;
using System.Collections.Generic;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>Résultat de <see cref="AnchorReconciler.Reconcile"/>.</summary>
    public sealed class AnchorReconciliation
    {
        /// <summary>
        /// Ancrage retenu (max-fold de tous les emplacements valides trouvés). Null si aucun
        /// emplacement n'était valide.
        /// </summary>
        public AnchorState? State { get; }
        /// <summary>
        /// Integrity is reported alongside the state; a Tampering result may still hold a usable
        /// retained anchor.
        /// </summary>
        public AnchorIntegrity Integrity { get; }

        public AnchorReconciliation(AnchorState? state, AnchorIntegrity integrity)
        {
            State = state;
            Integrity = integrity;
        }
    }

    /// <summary>
    /// Résolution multi-emplacements de l'ancrage : l'ancrage retenu est le
    /// max-fold de tous les emplacements valides ; l'intégrité est marquée suspecte quand un
    /// emplacement manque ou est corrompu, ou quand un valide est en retrait de l'ancrage retenu.
    /// Ne rejette jamais l'ensemble des emplacements.
    /// </summary>
    public static class AnchorReconciler
    {
        /// <param name="slots">Lectures des emplacements du coffre (tous les emplacements configurés).</param>
        /// <param name="dateTolerance">
        /// Retrait de date toléré entre un emplacement valide et l'ancrage retenu avant de marquer
        /// l'intégrité suspecte.
        /// </param>
        public static AnchorReconciliation Reconcile(IReadOnlyList<AnchorSlotReading> slots, TimeSpan dateTolerance)
        {
            // An empty list is accepted and gives a null state with AllMissing.
            if (slots == null)
            {
                throw new ArgumentNullException(nameof(slots));
            }

            var validSlots = new List<AnchorState>();
            bool anyPresent = false;
            // Un emplacement nul, absent ou corrompu rend l'intégrité suspecte.
            bool anyMissedAValidAnchor = false;
            foreach (var slot in slots)
            {
                // A null entry counts as a missed slot but not as present.
                if (slot == null)
                {
                    anyMissedAValidAnchor = true;
                    continue;
                }
                if (slot.Present)
                {
                    anyPresent = true;
                }
                // Present, Valid and a non-null Value are all required before a reading joins the
                // fold.
                if (slot.Present && slot.Valid && slot.Value != null)
                {
                    validSlots.Add(slot.Value);
                }
                else
                {
                    anyMissedAValidAnchor = true;
                }
            }

            // With no valid slot, at least one present-but-corrupt slot yields Tampering; only
            // all-absent yields AllMissing.
            if (validSlots.Count == 0)
            {
                return new AnchorReconciliation(null, anyPresent ? AnchorIntegrity.Diverged : AnchorIntegrity.AllMissing);
            }

            // Ancrage retenu : max-fold pessimiste (cf. AnchorState.MergeMax).
            var retained = validSlots[0];
            // The fold starts from the first valid slot; slot order does not change the result
            // because MergeMax is field-wise.
            for (int i = 1; i < validSlots.Count; i++)
            {
                retained = retained.MergeMax(validSlots[i]);
            }

            // Any missing, null or corrupt slot already forces Tampering, even if every valid slot
            // agrees.
            bool tamperSuspected = anyMissedAValidAnchor;
            // Seq and schema floor must match exactly; only the two dates get dateTolerance. E.g.
            // with a 1-day tolerance, a slot 12 hours behind passes and one 2 days behind does
            // not.
            foreach (var s in validSlots)
            {
                // Un valide en retrait de l'ancrage retenu (seq, plancher de schéma, ou dates au-delà
                // de la tolérance) est divergent.
                if (s.MaxRevalSeqSeen < retained.MaxRevalSeqSeen || s.MaxDateSeen < retained.MaxDateSeen - dateTolerance ||
                    s.MaxServerDateSeen < retained.MaxServerDateSeen - dateTolerance ||
                    s.MaxMinSchemaSeen < retained.MaxMinSchemaSeen)
                {
                    tamperSuspected = true;
                    break;
                }
            }

            // The retained anchor is returned even under Tampering, so later checks still use the
            // most advanced state.
            return new AnchorReconciliation(retained, tamperSuspected ? AnchorIntegrity.Diverged : AnchorIntegrity.Consistent);
        }
    }
}

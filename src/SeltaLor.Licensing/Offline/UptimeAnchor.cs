using System;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// État d'ancrage de l'uptime accumulé entre deux revalidations serveur. Immuable.
    /// </summary>
    public sealed class UptimeAnchorState
    {
        /// <summary>
        /// Uptime cumulé depuis la dernière revalidation serveur, en ticks.
        /// </summary>
        public long CumulativeUptimeTicks { get; }

        /// <summary>
        /// Nombre de lancements de processus depuis la dernière revalidation serveur.
        /// </summary>
        public int LaunchCountSinceReval { get; }

        public UptimeAnchorState(long cumulativeUptimeTicks, int launchCountSinceReval)
        {
            // Negative inputs are clamped to 0 so a corrupt stored value cannot reduce the total.
            CumulativeUptimeTicks = cumulativeUptimeTicks < 0 ? 0 : cumulativeUptimeTicks;
            LaunchCountSinceReval = launchCountSinceReval < 0 ? 0 : launchCountSinceReval;
        }

        /// <summary>
        /// État vierge (aucun uptime, aucun lancement).
        /// </summary>
        public static UptimeAnchorState Empty { get { return new UptimeAnchorState(0, 0); } }

        /// <summary>
        /// Uptime cumulé en heures (paramètre de décision, non affiché directement).
        /// </summary>
        public double CumulativeUptimeHours { get { return TimeSpan.FromTicks(CumulativeUptimeTicks).TotalHours; } }
    }

    /// <summary>
    /// Seuils de décision de l'ancrage d'uptime.
    /// </summary>
    public sealed class UptimeSettings
    {
        /// <summary>
        /// Réglages par défaut.
        /// </summary>
        public static UptimeSettings Default { get { return new UptimeSettings(); } }

        /// <summary>
        /// Seuil sur le nombre de lancements depuis la dernière revalidation.
        /// </summary>
        public int MaxLaunchesSinceReval { get; set; } = 40;
        /// <summary>
        /// Seuil sur l'uptime accumulé depuis la dernière revalidation, en heures.
        /// </summary>
        public double MaxUptimeHoursSinceReval { get; set; } = 240.0;
    }

    /// <summary>
    /// Logique pure de l'ancrage d'uptime — sans E/S.
    /// </summary>
    public static class UptimeAnchor
    {
        /// <summary>
        /// Ajoute la durée d'une session close à l'uptime cumulé et compte un lancement de plus.
        /// </summary>
        public static UptimeAnchorState Accumulate(UptimeAnchorState? state, long sessionTicks)
        {
            // A null state starts from empty, so the first session counts as launch 1.
            if (state == null)
            {
                state = UptimeAnchorState.Empty;
            }
            if (sessionTicks < 0)
            {
                // A negative session length adds nothing but still counts the launch.
                sessionTicks = 0; // jamais de recul
            }
            // No overflow guard: the sum relies on realistic tick totals staying far below
            // long.MaxValue.
            return new UptimeAnchorState(state.CumulativeUptimeTicks + sessionTicks, state.LaunchCountSinceReval + 1);
        }

        /// <summary>
        /// Remet l'ancrage d'uptime à zéro — à appeler après une revalidation serveur.
        /// </summary>
        public static UptimeAnchorState Reset() { return UptimeAnchorState.Empty; }

        /// <summary>
        /// Décide s'il faut forcer une revalidation : jamais sans état ni quand l'horloge locale a
        /// déjà dépassé l'heure serveur (<paramref name="clockProgressedBeyondServer"/>) ; sinon dès
        /// que le nombre de lancements OU l'uptime cumulé atteint son seuil. Sans
        /// <paramref name="settings"/>, les réglages par défaut s'appliquent.
        /// </summary>
        public static bool ShouldForceRevalidation(UptimeAnchorState? state, bool clockProgressedBeyondServer, UptimeSettings? settings)
        {
            // No recorded state never forces a revalidation.
            if (state == null)
            {
                return false; // aucun uptime accumulé : rien à contrôler.
            }
            // Horloge au-delà de l'heure serveur : plus d'écart à contrôler.
            if (clockProgressedBeyondServer)
            {
                return false;
            }
            // Thresholds are inclusive: 40 launches or 240.0 hours is enough; either one alone
            // triggers.
            settings = settings ?? UptimeSettings.Default;
            if (state.LaunchCountSinceReval >= settings.MaxLaunchesSinceReval)
            {
                return true;
            }
            if (state.CumulativeUptimeHours >= settings.MaxUptimeHoursSinceReval)
            {
                return true;
            }
            return false;
        }
    }
}

/*
 * Runs named scenarios through OfflineEvaluator.Evaluate and records one pass or fail line per
 * scenario, so a regression in the day thresholds, clock-skew tolerance or replay detection shows
 * up as a failed case. Each scenario builds its input with the Payload, Anchor and Input helpers,
 * all offset from the fixed Base instant, so results never depend on the real clock. Check runs
 * each scenario body and turns an exception into a failure. Run folds every result into one flag,
 * then puts a PASS or FAIL header at the top of the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>Rapport de l'auto-test de licence.</summary>
    public sealed class SelfTestReport
    {
        public bool Passed { get; }
        /// <summary>
        /// The header line comes first, then one indented line per check in the order Run performs
        /// them.
        /// </summary>
        public IReadOnlyList<string> Lines { get; }

        public SelfTestReport(bool passed, IReadOnlyList<string> lines)
        {
            Passed = passed;
            Lines = lines;
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, Lines);
        }
    }

    /// <summary>
    /// Auto-test : protège l'arithmétique de dates et les seuils de
    /// <see cref="OfflineEvaluator"/> contre les régressions. Ne reproduit pas les formules, il
    /// en asserte l'issue sur des cas nommés.
    /// </summary>
    public static class LicenseSelfTest
    {
        /// <summary>
        /// Fixed UTC origin for every scenario; the expected phase for each day offset below is
        /// worked out from it, not from the system clock.
        /// </summary>
        private static readonly DateTime Base = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static SelfTestReport Run()
        {
            var lines = new List<string>();
            // Combined with &=, which evaluates its right side every time, so every check runs and
            // adds its line even after an earlier failure.
            bool ok = true;

            ok &= Check(lines, "NotActivated", () =>
            {
                var d = OfflineEvaluator.Evaluate(Input(null, null, Base));
                return d.State == LicenseState.NotActivated && !d.CanProcess;
            });

            ok &= Check(lines, "Phase1 (j+10)", () =>
            {
                var d = OfflineEvaluator.Evaluate(Input(Payload(Base, 1), Anchor(Base, 1), Base.AddDays(10)));
                return d.State == LicenseState.Active && d.Phase == OfflinePhase.Normal && d.CanProcess;
            });

            // With the default 30 offline days, day 30 is still Normal because the evaluator tests
            // daysSinceServer <= OfflineDays inclusively.
            ok &= Check(lines, "Bord j=30 = Phase1", () =>
            {
                var d = OfflineEvaluator.Evaluate(Input(Payload(Base, 1), Anchor(Base, 1), Base.AddDays(30)));
                return d.State == LicenseState.Active && d.Phase == OfflinePhase.Normal && d.CanProcess;
            });

            ok &= Check(lines, "Phase2 alerte (j+33)", () =>
            {
                var d = OfflineEvaluator.Evaluate(Input(Payload(Base, 1), Anchor(Base, 1), Base.AddDays(33)));
                return d.State == LicenseState.Active && d.Phase == OfflinePhase.Alert && d.CanProcess
                       && d.Revalidation == RevalidationUrgency.Required;
            });

            ok &= Check(lines, "Bord j=37 = Phase2", () =>
            {
                var d = OfflineEvaluator.Evaluate(Input(Payload(Base, 1), Anchor(Base, 1), Base.AddDays(37)));
                return d.State == LicenseState.Active && d.Phase == OfflinePhase.Alert && d.CanProcess;
            });

            // The window is 30 + 7 = 37 days; at day 38 daysSinceServer exceeds it and the state
            // becomes Blocked.
            ok &= Check(lines, "Bord j=38 = Bloque", () =>
            {
                var d = OfflineEvaluator.Evaluate(Input(Payload(Base, 1), Anchor(Base, 1), Base.AddDays(38)));
                return d.State == LicenseState.Blocked && !d.CanProcess;
            });

            // The anchor has already seen day 10 and the clock reads day 9. The 24 h gap is within
            // the default 48 h tolerance, so evaluation continues from day 10 with the skew
            // flagged and revalidation recommended.
            ok &= Check(lines, "Recul leger (-24h) tolere", () =>
            {
                var p = Payload(Base, 1);
                var a = Anchor(Base.AddDays(10), 1);
                var d = OfflineEvaluator.Evaluate(Input(p, a, Base.AddDays(9))); // 24 h avant MaxDateSeen
                return d.State == LicenseState.Active && d.Clock == ClockSignal.MinorSkewTolerated
                       && d.Revalidation == RevalidationUrgency.Recommended;
            });

            // Three years behind the anchor is far past 48 h, so the evaluator stops with
            // TamperSuspected and MajorRollback.
            ok &= Check(lines, "Recul massif (annees) = Tamper", () =>
            {
                var p = Payload(Base, 1);
                var a = Anchor(Base.AddDays(10), 1);
                var d = OfflineEvaluator.Evaluate(Input(p, a, Base.AddYears(-3)));
                return d.State == LicenseState.TamperSuspected && !d.CanProcess && d.Clock == ClockSignal.MajorRollback;
            });

            // Sequence 2 is below the anchor's 7, which the replay check catches before any clock
            // logic runs.
            ok &= Check(lines, "Rejeu vieux blob (seq regress) = Tamper", () =>
            {
                var p = Payload(Base, 2); // seq 2, mais l'ancrage a deja vu seq 7
                var a = Anchor(Base.AddDays(5), 7);
                var d = OfflineEvaluator.Evaluate(Input(p, a, Base.AddDays(6)));
                return d.State == LicenseState.TamperSuspected && !d.CanProcess;
            });

            // Un recul léger tombe dans la bande de tolérance d'horloge, mais ne doit PAS prolonger
            // la fenêtre hors-ligne : l'horloge est signalée et l'état reste bloqué.
            ok &= Check(lines, "Recul leger ne prolonge pas la fenetre (reste bloque)", () =>
            {
                var p = Payload(Base, 1); // fenêtre effective = OfflineDays+GraceDays = 37 jours
                var a = Anchor(Base.AddDays(40), 1);
                var d = OfflineEvaluator.Evaluate(Input(p, a, Base.AddDays(39))); // 24 h avant MaxDateSeen
                return d.State == LicenseState.Blocked && !d.CanProcess
                       && d.Clock == ClockSignal.MinorSkewTolerated;
            });

            lines.Insert(0, ok ? "SELFTEST-LICENSE: PASS" : "SELFTEST-LICENSE: FAIL");
            return new SelfTestReport(ok, lines);
        }

        /// <summary>
        /// Runs one scenario. An exception is recorded with its type name and counted as a failure
        /// instead of stopping the rest of the run.
        /// </summary>
        private static bool Check(List<string> lines, string name, Func<bool> body)
        {
            bool ok;
            try { ok = body(); }
            catch (Exception ex) { lines.Add("  [FAIL] " + name + " : " + ex.GetType().Name); return false; }
            lines.Add((ok ? "  [ OK ] " : "  [FAIL] ") + name);
            return ok;
        }

        /// <summary>
        /// Integrity follows the anchor: AllMissing when none is given, Consistent otherwise.
        /// </summary>
        private static OfflineEvaluationInput Input(
            Model.LicensePayload? p, AnchorState? anchor, DateTime utcNow)
        {
            return new OfflineEvaluationInput
            {
                Payload = p,
                Anchor = anchor,
                Integrity = anchor == null ? AnchorIntegrity.AllMissing : AnchorIntegrity.Consistent,
                UtcNow = utcNow,
                Settings = OfflineSettings.Default,
            };
        }

        /// <summary>
        /// MaxServerDateSeen is pinned to Base and the schema floor defaults to 1. Payloads built
        /// with server time Base and schema 1 therefore pass the replay check unless their sequence
        /// is lower.
        /// </summary>
        private static AnchorState Anchor(DateTime maxDateSeen, long seq)
        {
            return new AnchorState(maxDateSeen, Base, seq);
        }

        /// <summary>
        /// Builds a payload whose ServerTimeUtc is the given instant as second-precision UTC text.
        /// With the defaults the offline window is 30 + 7 = 37 days, which the border cases rely
        /// on.
        /// </summary>
        private static Model.LicensePayload Payload(DateTime serverTime, long seq, int offline = 30, int grace = 7)
        {
            return new Model.LicensePayload
            {
                Schema = 1, Kid = "zaltetia-selftest", LicenseId = "01J8Z6SELFTEST0000000000000",
                Edition = Model.Edition.Solo, Seats = 1, MajorVersion = 1,
                ServerTimeUtc = serverTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                RevalidationNotAfterUtc = serverTime.AddDays(offline).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                RevalidationSeq = seq, OfflineDays = offline, GraceDays = grace,
            };
        }
    }
}

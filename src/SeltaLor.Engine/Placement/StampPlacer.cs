using System;
using System.Collections.Generic;
using System.Globalization;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Placement;

/// <summary>
/// Cases 1-3 of the stamping engine: a free zone at the original size, then
/// at a reduced size, then the least overlapping placement.
///
/// Case 4 (a true overlay) lives in <see cref="OverprintPlacer"/>; this class
/// only decides that a page is full, it does not draw on top.
/// </summary>
public sealed class StampPlacer
{
    private readonly FreeZoneFinder _finder = new();
    private readonly PlacementScorer _scorer = new();

    /// <summary>
    /// Every size the stamp is allowed to take, biggest first: the original
    /// size, then one <c>ReductionStep</c> smaller at a time, landing exactly
    /// on <c>MinScale</c>. The arithmetic is done in integer permille, so the
    /// scales come out exact (not 0.9699999999999999 from a chained
    /// subtraction of 0.03).
    /// </summary>
    private static IEnumerable<(double Scale, bool IsMax)> EnumerateScales(StampDefinition stamp)
    {
        yield return (1.0, true);

        if (stamp.MinScale >= 1.0) yield break;

        // Permille rounding keeps the step list exact. For example, step 0.03 down to MinScale 0.5
        // gives 970, 940, …, 520, then 500.
        var minPermille = (int)Math.Round(stamp.MinScale * 1000.0, MidpointRounding.AwayFromZero);
        // A step rounding to 0 permille is forced to 1, otherwise the loop would never end.
        var stepPermille = Math.Max(1, (int)Math.Round(stamp.ReductionStep * 1000.0, MidpointRounding.AwayFromZero));

        var lastEmitted = 1000;
        for (var permille = 1000 - stepPermille; permille >= minPermille; permille -= stepPermille)
        {
            yield return (permille / 1000.0, false);
            lastEmitted = permille;
        }

        // Emits MinScale when the step does not land on it exactly. In the example, 520 is
        // followed by 500.
        if (lastEmitted > minPermille)
            yield return (minPermille / 1000.0, false);
    }

    public PlacementResult Place(
        ContentMask mask,
        StampDefinition stamp,
        BusinessProfile profile,
        IntRect? previousPlacement = null,
        bool proposeLeastDense = true,
        IntRect? zone = null,
        System.Threading.CancellationToken cancel = default)
    {
        if (mask is null) throw new ArgumentNullException(nameof(mask));
        if (stamp is null) throw new ArgumentNullException(nameof(stamp));
        if (profile is null) throw new ArgumentNullException(nameof(profile));

        // The integral image is built once and shared by every scale and both passes.
        var integral = new IntegralImage(mask);
        var pageW = mask.Width;
        var pageH = mask.Height;

        var ctx = new ScoringContext(
            pageWidth: pageW,
            pageHeight: pageH,
            edgeMargin: profile.EdgeMarginPx,
            anchor: profile.PreferredAnchor,
            previous: previousPlacement,
            cornerWeight: profile.CornerWeight,
            consistencyWeight: profile.ConsistencyWeight,
            anchorRegion: zone);

        // Cachet sans masque d'encre = plein.
        var shape = stamp.ShapeMask;

        // Case 1, at the original size first: any free zone at full size wins over a smaller stamp.
        foreach (var (scale, isMax) in EnumerateScales(stamp))
        {
            var w = ScaleRound(stamp.DesiredWidth, scale);
            var h = ScaleRound(stamp.DesiredHeight, scale);
            // Very small scales on small stamps can round to 0 pixels. Those sizes are skipped
            // instead of scanned.
            if (w <= 0 || h <= 0) continue;

            var scan = _finder.Scan(integral, w, h, profile.SafetyMarginPx,
                                    profile.EdgeMarginPx, profile.SearchStep, _scorer, in ctx,
                                    shape, computeLeastDense: false, zone, cancel);
            // The first scale with any zero-overlap spot wins. Scales are visited from the
            // largest, so the biggest fitting size is chosen.
            if (scan.ZeroOverlapBest is { } rect)
                return isMax ? PlacementResult.FullSize(rect) : PlacementResult.Reduced(rect, scale);
        }

        if (!proposeLeastDense)
            return PlacementResult.Manual(
                "Page pleine : aucune zone libre. À placer manuellement " +
                "(proposition de moindre recouvrement désactivée).");

        // Case 3: the page is full. Keep the least dense spot instead of
        // giving up, at the biggest scale that fits at all.
        foreach (var (scale, _) in EnumerateScales(stamp))
        {
            var w = ScaleRound(stamp.DesiredWidth, scale);
            var h = ScaleRound(stamp.DesiredHeight, scale);
            if (w <= 0 || h <= 0) continue;

            var scan = _finder.Scan(integral, w, h, profile.SafetyMarginPx,
                                    profile.EdgeMarginPx, profile.SearchStep, _scorer, in ctx,
                                    shape, computeLeastDense: true, zone, cancel);
            if (scan.LeastDenseBest is { } best)
            {
                var fraction = scan.LeastDenseFraction;
                var message = string.Format(
                    CultureInfo.InvariantCulture,
                    "Page pleine : aucune zone libre. Placement de moindre recouvrement proposé " +
                    "({0:P0} de l'empreinte du cachet sur du contenu). À valider ou corriger manuellement.",
                    fraction);

                return PlacementResult.LeastDense(best, scale, scan.LeastDenseOverlap, fraction, message);
            }
        }

        // Only reached when every scale was too big or rounded to zero.
        return PlacementResult.Manual(
            "Le cachet ne tient pas dans la page, même à la taille réduite minimale. À placer manuellement.");
    }

    /// <summary>
    /// MULTI-CACHET : plusieurs cachets distincts sur une même page, au plus
    /// <paramref name="maxStamps"/>. Chaque cachet, dans l'ordre, est placé
    /// par <see cref="Place"/>, puis son rectangle est marqué occupé pour les
    /// suivants. Un cachet non placé laisse le masque intact.
    /// </summary>
    public IReadOnlyList<PlacementResult> PlaceMany(
        ContentMask mask,
        IReadOnlyList<StampDefinition> stamps,
        BusinessProfile profile,
        IntRect? previousPlacement = null,
        bool proposeLeastDense = true,
        IntRect? zone = null,
        int maxStamps = 5,
        System.Threading.CancellationToken cancel = default)
    {
        if (mask is null) throw new ArgumentNullException(nameof(mask));
        if (stamps is null) throw new ArgumentNullException(nameof(stamps));
        if (profile is null) throw new ArgumentNullException(nameof(profile));

        // A negative maxStamps counts as 0, and fewer stamps than the cap are all placed.
        var capped = Math.Min(stamps.Count, Math.Max(0, maxStamps));
        var results = new List<PlacementResult>(capped);
        if (capped == 0) return results;

        // Cumul de masquage seulement à plusieurs : le chemin mono reste
        // exactement le masque de l'appelant.
        var working = capped > 1
            ? new ContentMask(mask.Width, mask.Height, mask.Cells)
            : mask;

        for (var i = 0; i < capped; i++)
        {
            var stamp = stamps[i] ?? throw new ArgumentException("Définition de cachet nulle.", nameof(stamps));

            var placement = Place(working, stamp, profile, previousPlacement,
                proposeLeastDense, zone, cancel);
            results.Add(placement);

            // After the last stamp there is no one left to mark the mask for.
            if (i >= capped - 1) continue;

            // Cas Manual : le masque est INCHANGE pour le suivant.
            if (placement.Rectangle is not { } rect) continue;

            // With no safety margin, the placed rectangle is inflated by 1 pixel so the next stamp
            // does not touch it edge to edge. With a margin, the next scan's own margin keeps the
            // spacing.
            var margin = profile.SafetyMarginPx <= 0 ? 1 : 0;
            working.Fill(margin > 0 ? rect.Inflate(margin) : rect, value: true);
        }

        return results;
    }

    /// <summary>
    /// Rounds half away from zero, so 0.5 px sizes round up.
    /// </summary>
    private static int ScaleRound(int value, double scale)
        => (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
}

using System;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Placement;

/// <summary>
/// Case 3. The page is full: no free zone fits `cachet + marges`. The best
/// available compromise is the single placement overlapping the content the
/// LEAST.
///
/// Two answers are computed in the same scan:
/// - <see cref="FreeZoneScan.ZeroOverlapBest"/>: a free cell still exists
/// - <see cref="FreeZoneScan.LeastDenseBest"/> : none does, so the
///   placement that overlaps the content the least, measured on the INK,
///   not on the bounding rectangle.
///
/// A stamp bitmap leaves corners, or a band of white, inside its bounding
/// rectangle, and a rectangle count would treat all of it as overlap. The
/// placement whose hidden INK area is the smallest wins. With a null/solid
/// shape the rectangle semantics hold.
/// </summary>
public sealed class FreeZoneFinder
{
    /// <summary>Meilleure zone sans recouvrement (rectangle sûr), ou null.</summary>
    public IntRect? FindBest(
        IntegralImage integral,
        int stampWidth,
        int stampHeight,
        int safetyMargin,
        int edgeMargin,
        int searchStep,
        PlacementScorer scorer,
        in ScoringContext ctx)
        => Scan(integral, stampWidth, stampHeight, safetyMargin, edgeMargin,
                searchStep, scorer, in ctx, shape: null, computeLeastDense: false).ZeroOverlapBest;

    /// <summary>
    /// Scans every grid position for the best zero-overlap placement and, when computeLeastDense is
    /// set, the least-overlapping one. Candidates are stamp rectangles whose top-left steps by
    /// searchStep from the edge margin, optionally confined to zone.
    /// </summary>
    public FreeZoneScan Scan(
        IntegralImage integral,
        int stampWidth,
        int stampHeight,
        int safetyMargin,
        int edgeMargin,
        int searchStep,
        PlacementScorer scorer,
        in ScoringContext ctx,
        StampShapeMask? shape,
        bool computeLeastDense,
        IntRect? zone = null,
        System.Threading.CancellationToken cancel = default)
    {
        if (integral is null) throw new ArgumentNullException(nameof(integral));
        if (scorer is null) throw new ArgumentNullException(nameof(scorer));
        if (safetyMargin < 0) throw new ArgumentOutOfRangeException(nameof(safetyMargin));
        if (edgeMargin < 0) throw new ArgumentOutOfRangeException(nameof(edgeMargin));
        // An empty stamp size is not an error: it is reported as not fitting, with FitsPage false.
        if (stampWidth <= 0 || stampHeight <= 0) return FreeZoneScan.NotFitting;

        // A step of 0 or below would never advance the loops, so it is raised to 1.
        var step = Math.Max(1, searchStep);
        var pageW = integral.Width;
        var pageH = integral.Height;

        var minX = edgeMargin;
        var minY = edgeMargin;
        // maxX is the last top-left X that keeps the stamp's right edge edgeMargin inside the
        // page. For example, page 1000, margin 24, stamp 200 gives 776.
        var maxX = pageW - edgeMargin - stampWidth;
        var maxY = pageH - edgeMargin - stampHeight;

        // The zone only narrows the page range and never widens it. The edge margin still applies
        // inside the zone.
        if (zone.HasValue)
        {
            var z = zone.GetValueOrDefault();
            if (z.X > minX) minX = z.X;
            if (z.Y > minY) minY = z.Y;
            var zMaxX = z.Right - stampWidth;
            var zMaxY = z.Bottom - stampHeight;
            if (zMaxX < maxX) maxX = zMaxX;
            if (zMaxY < maxY) maxY = zMaxY;
        }

        // Also covers a stamp wider or taller than the usable page or zone. The result is then
        // NotFitting, not an empty scan.
        if (maxX < minX || maxY < minY) return FreeZoneScan.NotFitting;

        // Plein = chemin rectangulaire seul.
        var fullInk = shape is null || shape.IsFullyInked;

        IntRect? zeroBest = null;
        var zeroBestCost = long.MaxValue;

        IntRect? fallback = null;
        // Coût dominant = CHEVAUCHEMENT, puis coût secondaire = SCORE.
        var fallbackOverlap = long.MaxValue;
        var fallbackScore = long.MaxValue;
        // Scan order is row by row, left to right, and ties only replace on strictly lower cost.
        // So among equal costs the first candidate in this order wins, which keeps the output
        // deterministic.
        for (var y = minY; y <= maxY; y += step)
        {
            // Cancellation is checked once per row, so one row of candidates may still run after a
            // cancel request.
            cancel.ThrowIfCancellationRequested();
            for (var x = minX; x <= maxX; x += step)
            {
                var rect = new IntRect(x, y, stampWidth, stampHeight);

                bool clear;
                // The inflated rectangle test is a quick accept. If the bounding rectangle plus
                // margin is empty, the ink cells are empty too.
                if (integral.IsRegionEmpty(rect.Inflate(safetyMargin)))
                {
                    clear = true;
                }
                else if (fullInk)
                {
                    // For a solid stamp the rectangle test is exact, so a failure means real
                    // overlap.
                    clear = false;
                }
                else
                {
                    // La SÉCURITÉ est elle aussi dessinée par la forme : une
                    // marge n'est requise que là où le PLACEMENT est de l'encre.
                    clear = InkClear(integral, rect, shape!, safetyMargin);
                }

                if (clear)
                {
                    var score = scorer.ComputeCost(rect, in ctx);
                    if (score < zeroBestCost)
                    {
                        zeroBestCost = score;
                        zeroBest = rect;
                    }

                    // A clear spot has overlap 0, which no overlapping spot can beat. Once one
                    // exists the fallback always has zero overlap, and only the score decides
                    // among clear spots.
                    if (computeLeastDense && Better(0L, score, fallbackOverlap, fallbackScore))
                    {
                        fallbackOverlap = 0L;
                        fallbackScore = score;
                        fallback = rect;
                    }
                }
                else if (computeLeastDense)
                {
                    // Only a placement with no more overlap than the current fallback can win, so
                    // this cap lets InkOverlap stop early.
                    var cap = fallback.HasValue ? fallbackOverlap : long.MaxValue;
                    // The solid path counts the bare rectangle without the safety margin: overlap
                    // means hidden content, not margin breach.
                    var cost = fullInk
                        ? integral.CountInRegion(rect)
                        : InkOverlap(integral, rect, shape!, cap);

                    // Scoring is skipped for candidates already worse on overlap, since overlap
                    // dominates.
                    if (cost <= cap)
                    {
                        var score = scorer.ComputeCost(rect, in ctx);
                        if (Better(cost, score, fallbackOverlap, fallbackScore))
                        {
                            fallbackOverlap = cost;
                            fallbackScore = score;
                            fallback = rect;
                        }
                    }
                }
            }
        }

        // Empreinte de l'encre retenue.
        long fallbackInkArea = 0;
        // The ink area is computed once, only for the chosen placement, not per candidate.
        if (computeLeastDense && fallback is { } chosen)
            fallbackInkArea = fullInk ? chosen.Area : InkFootprintArea(chosen, shape!);

        // When no fallback was found, the overlap is reported as 0 rather than long.MaxValue.
        // FitsPage is true because the stamp fit the scan range.
        return new FreeZoneScan(
            zeroBest,
            fallback,
            fallbackOverlap == long.MaxValue ? 0L : fallbackOverlap,
            fallbackInkArea,
            true);
    }

    /// <summary>
    /// Lexicographic order: overlap first, score only breaks ties.
    /// </summary>
    private static bool Better(long cost, long score, long bestCost, long bestScore)
        => cost < bestCost || (cost == bestCost && score < bestScore);

    /// <summary>
    /// True when no INK pixel of the placed stamp is within
    /// <paramref name="margin"/> of existing ink: each ink cell, inflated by
    /// the margin, must cover no content.
    /// </summary>
    private static bool InkClear(IntegralImage ii, in IntRect rect, StampShapeMask shape, int margin)
    {
        var stampGridW = shape.GridWidth;
        var gridH = shape.GridHeight;

        for (var gy = 0; gy < gridH; gy++)
        for (var gx = 0; gx < stampGridW; gx++)
        {
            if (!shape.IsInk(gx, gy)) continue;

            // The margin is applied around each ink cell, so blank corners of the stamp may sit
            // next to content.
            var cell = Tile(rect, gx, gy, stampGridW, gridH).Inflate(margin);
            if (!ii.IsRegionEmpty(cell)) return false;
        }
        return true;
    }

    /// <summary>
    /// Overlap of the INK against the content, not the bounding rectangle:
    /// the hidden surface of a non-rectangular stamp is its real ink area.
    /// Stops as soon as the count exceeds <paramref name="cap"/>: such a
    /// placement can no longer win.
    /// </summary>
    private static long InkOverlap(IntegralImage ii, in IntRect rect, StampShapeMask shape, long cap)
    {
        var stampGridW = shape.GridWidth;
        var gridH = shape.GridHeight;

        long total = 0;
        for (var gy = 0; gy < gridH; gy++)
        for (var gx = 0; gx < stampGridW; gx++)
        {
            if (!shape.IsInk(gx, gy)) continue;

            total += ii.CountInRegion(Tile(rect, gx, gy, stampGridW, gridH));
            // The returned total is only guaranteed to exceed cap, not to be the full count.
            // Callers must discard it, as the cost <= cap check does.
            if (total > cap) return total;
        }
        return total;
    }

    /// <summary>Total area of the INK cells under the chosen placement: what
    /// the stamp actually hides, and the denominator of
    /// <see cref="FreeZoneScan.LeastDenseFraction"/>.</summary>
    private static long InkFootprintArea(in IntRect rect, StampShapeMask shape)
    {
        long total = 0;
        var stampGridW = shape.GridWidth;
        var gridH = shape.GridHeight;
        for (var gy = 0; gy < gridH; gy++)
        for (var gx = 0; gx < stampGridW; gx++)
            if (shape.IsInk(gx, gy)) total += Tile(rect, gx, gy, stampGridW, gridH).Area;
        return total;
    }

    /// <summary>Mask cell (gx,gy) projected onto the rectangle: cell i spans
    /// [i*rw/gw, (i+1)*rw/gw). Adjacent integer division leaves no gap
    /// anywhere, and a fully solid shape maps exact X..Right / Y..Bottom
    /// rectangles, so the ink loop counts the rectangle exactly.</summary>
    private static IntRect Tile(in IntRect rect, int gx, int gy, int gw, int gh)
    {
        // The product is computed in long so gx * width cannot overflow int. For example, width 10
        // on 3 cells gives bounds 0, 3, 6, 10.
        var x0 = rect.X + (int)((long)gx * rect.Width / gw);
        var x1 = rect.X + (int)((long)(gx + 1) * rect.Width / gw);
        var y0 = rect.Y + (int)((long)gy * rect.Height / gh);
        var y1 = rect.Y + (int)((long)(gy + 1) * rect.Height / gh);
        // When the grid is finer than the rectangle, some cells get width 0. Max keeps them empty
        // instead of negative.
        return new IntRect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }
}

/// <summary>
/// What a single scan returned.
/// </summary>
public readonly struct FreeZoneScan
{
    public IntRect? ZeroOverlapBest { get; }
    public IntRect? LeastDenseBest { get; }

    /// <summary>Overlap of <see cref="LeastDenseBest"/>, in content pixels:
    /// how buried it is.</summary>
    public long LeastDenseOverlap { get; }

    /// <summary>
    /// Area of the chosen placement's INK footprint. This is what actually
    /// gets hidden, so <see cref="LeastDenseFraction"/> divides by it: a solid
    /// stamp counts its full rectangle, while a bitmap whose corners merely
    /// overlap the content is not reported as engulfed for the lack of being
    /// a rectangle.
    /// </summary>
    public long LeastDenseInkArea { get; }

    /// <summary>False when even the original size does not fit the page.</summary>
    public bool FitsPage { get; }

    public FreeZoneScan(IntRect? zeroOverlapBest, IntRect? leastDenseBest,
        long leastDenseOverlap, long leastDenseInkArea, bool fitsPage)
    {
        ZeroOverlapBest = zeroOverlapBest;
        LeastDenseBest = leastDenseBest;
        LeastDenseOverlap = leastDenseOverlap;
        LeastDenseInkArea = leastDenseInkArea;
        FitsPage = fitsPage;
    }

    /// <summary>
    /// Used when the stamp size is empty or the stamp cannot fit the page or zone.
    /// </summary>
    public static FreeZoneScan NotFitting => new(null, null, 0, 0, false);

    /// <summary>Share of the <i>placed ink</i> hidden by content.
    /// Measured on the stamp's own footprint and never on the empty space it
    /// drags along.</summary>
    public double LeastDenseFraction => LeastDenseInkArea > 0
        ? (double)LeastDenseOverlap / LeastDenseInkArea
        : 0;
}

/*
 * Scores a candidate rectangle for the placement search, where the lower cost wins. The cost adds
 * two weighted squared distances. One runs from the candidate's anchor point to a target point,
 * which is inset by EdgeMargin inside AnchorRegion or the whole page. The other runs from the
 * candidate's top-left corner to the previous placement's top-left corner. ScoringContext carries
 * the page geometry, the anchor, the previous rectangle and both weights for one recipe.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Placement;

/// <summary>
/// Scoring of a candidate zone for a preferred anchor + deterministic output:
/// lower score wins.
/// </summary>
public sealed class PlacementScorer
{
    /// <summary>
    /// Squared distance between the candidate's preferred corner and the
    /// target anchor corner + squared distance to the previous position, both
    /// weighted.
    /// </summary>
    public long ComputeCost(in IntRect candidate, in ScoringContext ctx)
    {
        long anchorDistance = 0;

        // With Indifferent the anchor term stays 0, so only consistency with the previous
        // placement ranks candidates.
        if (ctx.Anchor != PreferredAnchor.Indifferent)
        {
            var (targetX, targetY) = TargetAnchor(in ctx);
            var (candidateX, candidateY) = CandidateAnchor(candidate, ctx.Anchor);
            long dx = candidateX - targetX;
            long dy = candidateY - targetY;
            // The deltas are widened to long so the squares cannot overflow int. For a 1000x800
            // page with margin 24, the BottomRight target is (976,776). A candidate
            // (800,600,150,100) has its corner at (950,700), which gives 26²+76² = 6452.
            anchorDistance = dx * dx + dy * dy;
        }

        long consistencyDistance = 0;
        // This term compares top-left corners, not anchor points. With no previous placement it
        // stays 0.
        if (ctx.Previous is { } previous)
        {
            long dx = candidate.X - previous.X;
            long dy = candidate.Y - previous.Y;
            consistencyDistance = dx * dx + dy * dy;
        }

        return ctx.CornerWeight * anchorDistance + ctx.ConsistencyWeight * consistencyDistance;
    }

    private static (int x, int y) TargetAnchor(in ScoringContext ctx)
    {
        // A null AnchorRegion means the anchor is taken on the whole page.
        var rect = ctx.AnchorRegion ?? new IntRect(0, 0, ctx.PageWidth, ctx.PageHeight);

        int left = rect.X + ctx.EdgeMargin;
        int top = rect.Y + ctx.EdgeMargin;
        int right = rect.Right - ctx.EdgeMargin;
        int bottom = rect.Bottom - ctx.EdgeMargin;
        // The center target ignores EdgeMargin. Only the sides are inset.
        int centerX = (rect.X + rect.Right) / 2;
        int centerY = (rect.Y + rect.Bottom) / 2;

        return ctx.Anchor switch
        {
            PreferredAnchor.BottomRight => (right, bottom),
            PreferredAnchor.BottomLeft => (left, bottom),
            PreferredAnchor.TopRight => (right, top),
            PreferredAnchor.TopLeft => (left, top),
            PreferredAnchor.Center => (centerX, centerY),
            PreferredAnchor.Indifferent => (centerX, centerY),
            PreferredAnchor.BottomCenter => (centerX, bottom),
            _ => (right, bottom)
        };
    }

    /// <summary>
    /// The candidate point must match the target point chosen for the same anchor. An unknown
    /// anchor falls back to bottom right on both sides.
    /// </summary>
    private static (int x, int y) CandidateAnchor(in IntRect c, PreferredAnchor anchor) => anchor switch
    {
        PreferredAnchor.BottomRight => (c.Right, c.Bottom),
        PreferredAnchor.BottomLeft => (c.X, c.Bottom),
        PreferredAnchor.TopRight => (c.Right, c.Y),
        PreferredAnchor.TopLeft => (c.X, c.Y),
        PreferredAnchor.Center => (c.CenterX, c.CenterY),
        PreferredAnchor.Indifferent => (c.CenterX, c.CenterY),
        PreferredAnchor.BottomCenter => (c.CenterX, c.Bottom),
        _ => (c.Right, c.Bottom)
    };
}

/// <summary>Geometry + scoring weights of one recipe.</summary>
public readonly struct ScoringContext
{
    public int PageWidth { get; }
    public int PageHeight { get; }
    public int EdgeMargin { get; }
    public PreferredAnchor Anchor { get; }
    public IntRect? Previous { get; }
    public long CornerWeight { get; }
    public long ConsistencyWeight { get; }
    public IntRect? AnchorRegion { get; }

    public ScoringContext(int pageWidth, int pageHeight, int edgeMargin,
        PreferredAnchor anchor, IntRect? previous,
        long cornerWeight, long consistencyWeight, IntRect? anchorRegion = null)
    {
        PageWidth = pageWidth;
        PageHeight = pageHeight;
        EdgeMargin = edgeMargin;
        Anchor = anchor;
        Previous = previous;
        CornerWeight = cornerWeight;
        ConsistencyWeight = consistencyWeight;
        AnchorRegion = anchorRegion;
    }
}

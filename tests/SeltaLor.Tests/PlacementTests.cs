/*
 * Checks the stamp placement search and the helpers that size a stamp, place an overprint and
 * resolve a scope zone, mostly on a 200×150 ContentMask in which true marks content. Place is
 * expected to end in one of four outcomes: full size, reduced, a least-covered proposal left
 * uncomposited, or manual placement. PlaceMany places stamps in turn, each avoiding those before
 * it. Expected rectangles are worked by hand from the default 24 px edge margin and 12 px safety
 * margin, or from profiles with both margins at zero.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Placement;
using Xunit;

namespace SeltaLor.Tests;

public class PlacementTests
{
    private static readonly StampPlacer Placer = new();

    /// <summary>
    /// Unpacks a placement rectangle so one assertion checks all four numbers; a null rectangle
    /// makes Value throw instead of failing the assertion.
    /// </summary>
    private static (int, int, int, int) Box(IntRect? r) => (r!.Value.X, r.Value.Y, r.Value.Width, r.Value.Height);

    /// <summary>A 200×150 page, content everywhere except the given free rectangles.</summary>
    private static ContentMask FullExcept(params IntRect[] free)
    {
        // Starts fully covered and then clears each free rectangle; called with no arguments it
        // yields a page with no free cell at all.
        var mask = ContentMask.FromContentRects(200, 150, new[] { new IntRect(0, 0, 200, 150) });
        foreach (var f in free) mask.Fill(f, false);
        return mask;
    }

    private static BusinessProfile NoMargins(PreferredAnchor anchor = PreferredAnchor.BottomRight)
        => new() { SafetyMarginPx = 0, EdgeMarginPx = 0, PreferredAnchor = anchor };

    // ---- StampPlacer: the four outcomes ---------------------------------------------------

    [Fact]
    public void Place_OnAFreePage_FullSizeInTheAnchorCornerInsideTheEdgeMargin()
    {
        var result = Placer.Place(new ContentMask(200, 150), new StampDefinition(40, 20), BusinessProfile.Default);

        Assert.Equal(PlacementStatus.PlacedFullSize, result.Status);
        Assert.Equal((136, 106, 40, 20), Box(result.Rectangle));   // 200-24-40, 150-24-20
        Assert.Equal(1.0, result.AppliedScale);
        Assert.True(result.IsAutoComposited);
    }

    [Fact]
    public void Place_WhenOnlyASmallerStampFits_TheBiggestReducedSizeThatFits()
    {
        // Scales 1, 0.75, 0.5: a 31×16 hole takes the 30×15 stamp, not the 20×10 one.
        var mask = FullExcept(new IntRect(10, 20, 31, 16));
        // The hole spans x 10..40 and y 20..35. The 40 px stamp is too wide, but the 30×15 one
        // fits, placed at 41 − 30 = 11 and 36 − 15 = 21.
        var result = Placer.Place(mask, new StampDefinition(40, 20, minScale: 0.5, reductionStep: 0.25), NoMargins());

        Assert.Equal(PlacementStatus.PlacedReducedSize, result.Status);
        Assert.Equal(0.75, result.AppliedScale);
        Assert.Equal((11, 21, 30, 15), Box(result.Rectangle));    // bottom-right of the hole
    }

    [Fact]
    public void Place_OnAFullPage_ProposesTheLeastCoveredSpotWithoutCompositing()
    {
        // A 50×20 hole: a 60×20 stamp always hides at least 10×20 content cells.
        var mask = FullExcept(new IntRect(100, 60, 50, 20));
        var result = Placer.Place(mask, new StampDefinition(60, 20, minScale: 1.0), NoMargins());

        Assert.Equal(PlacementStatus.PlacedLeastDense, result.Status);
        // At x = 100 the stamp covers the hole plus 10 content columns of 20 rows each. Those 200
        // cells over its 60 × 20 = 1200 cells give the fraction. Every x from 90 to 100 covers as
        // much, hence the tie.
        Assert.Equal(200, result.OverlapCells);
        Assert.Equal(200.0 / 1200, result.OverlapFraction, 6);
        Assert.Equal((100, 60, 60, 20), Box(result.Rectangle));   // of the equally covered spots, nearest the anchor
        Assert.False(result.IsAutoComposited);
    }

    [Theory]
    [InlineData(false, 40)]   // the page is full and least-dense proposals are off
    [InlineData(true, 300)]   // the stamp is wider than the page even at its minimum size
    public void Place_LeavesItToTheUserWhenNothingCanBeProposed(bool proposeLeastDense, int stampWidth)
    {
        // In the second case the minimum size is still 300 × 0.7 = 210 px, wider than the 200 px
        // page.
        var result = Placer.Place(FullExcept(), new StampDefinition(stampWidth, 20, minScale: 0.7), NoMargins(),
            proposeLeastDense: proposeLeastDense);

        Assert.Equal(PlacementStatus.ManualPlacementRequired, result.Status);
        Assert.Null(result.Rectangle);
        Assert.False(result.IsPlaced);
        Assert.False(string.IsNullOrEmpty(result.Reason));
    }

    // ---- the rules the search rests on ----------------------------------------------------

    [Theory]
    [InlineData(PreferredAnchor.BottomRight, 136, 106)]
    [InlineData(PreferredAnchor.BottomLeft, 24, 106)]
    [InlineData(PreferredAnchor.TopRight, 136, 24)]
    [InlineData(PreferredAnchor.TopLeft, 24, 24)]
    [InlineData(PreferredAnchor.Center, 80, 65)]
    [InlineData(PreferredAnchor.Indifferent, 24, 24)]   // no anchor: the first free spot in scan order
    public void Place_LandsOnThePreferredAnchor(PreferredAnchor anchor, int x, int y)
    {
        // Right and bottom anchors give 200 − 24 − 40 = 136 and 150 − 24 − 20 = 106, while left
        // and top give 24. Center gives (200 − 40) / 2 = 80 and (150 − 20) / 2 = 65.
        var profile = BusinessProfile.Default;
        profile.PreferredAnchor = anchor;
        var result = Placer.Place(new ContentMask(200, 150), new StampDefinition(40, 20), profile);
        Assert.Equal((x, y, 40, 20), Box(result.Rectangle));
    }

    [Fact]
    public void Place_SafetyMarginKeepsTheStampAwayFromContent()
    {
        // Content from x=170: the stamp must end 12 px before it.
        var mask = ContentMask.FromContentRects(200, 150, new[] { new IntRect(170, 0, 30, 150) });
        // The right edge 138 + 20 = 158 stops 12 px short of the content at 170, while y = 106
        // still comes from the edge margin.
        var result = Placer.Place(mask, new StampDefinition(20, 20), BusinessProfile.Default);

        Assert.Equal((138, 106, 20, 20), Box(result.Rectangle));
    }

    [Fact]
    public void Place_PreviousPlacementPullsTheStampByTheConsistencyWeight()
    {
        // Cost = 1·|anchor|² + 4·|previous|²: the optimum is (anchor + 4·previous) / 5.
        var result = Placer.Place(new ContentMask(200, 150), new StampDefinition(40, 20), BusinessProfile.Default,
            previousPlacement: new IntRect(36, 26, 40, 20));
        // The anchor corner is (136, 106) and the previous placement is (36, 26): (136 + 4·36) / 5
        // = 56 and (106 + 4·26) / 5 = 42.
        Assert.Equal((56, 42, 40, 20), Box(result.Rectangle));
    }

    [Fact]
    public void Place_AnInkShapeMaySitWithItsBlankCornerOverContent()
    {
        // Content in the page corner, just where the stamp's inkless bottom-right quarter falls.
        var mask = ContentMask.FromContentRects(200, 150, new[] { new IntRect(170, 130, 30, 20) });
        // Two by two cells with the last one blank; on a 60×40 stamp each cell is 30×20, the same
        // size as the content block.
        var shape = new StampShapeMask(2, 2, new[] { true, true, true, false });
        var profile = NoMargins();

        var shaped = Placer.Place(mask, new StampDefinition(60, 40, minScale: 1.0, shapeMask: shape), profile);
        var solid = Placer.Place(mask, new StampDefinition(60, 40, minScale: 1.0), profile);

        // At (140, 110) the blank cell lies exactly over the content, so the shaped stamp keeps
        // the corner at full size. The solid one rises to y = 90, its bottom touching the content
        // at 130.
        Assert.Equal((140, 110, 60, 40), Box(shaped.Rectangle));
        Assert.Equal(PlacementStatus.PlacedFullSize, shaped.Status);
        Assert.Equal((140, 90, 60, 40), Box(solid.Rectangle));
    }

    [Fact]
    public void Place_ShapedStampOnAFullPage_OverlapCountsOnlyItsInk()
    {
        // Only the left 20×20 half of a 40×20 stamp is ink, so 400 cells count. On a full page all
        // of them overlap, and the fraction is 400 over the ink, not over the 800-cell box.
        var shape = new StampShapeMask(2, 1, new[] { true, false });
        var result = Placer.Place(FullExcept(), new StampDefinition(40, 20, minScale: 1.0, shapeMask: shape), NoMargins());

        Assert.Equal(PlacementStatus.PlacedLeastDense, result.Status);
        Assert.Equal(400, result.OverlapCells);
        Assert.Equal(1.0, result.OverlapFraction);
    }

    [Fact]
    public void Place_ScopeZoneConfinesTheSearchAndAnchorsInIt()
    {
        var zone = new StampScope { Zone = ScopeZone.QuarterTopLeft }.Resolve(200, 150);
        var result = Placer.Place(new ContentMask(200, 150), new StampDefinition(40, 20), BusinessProfile.Default, zone: zone);

        Assert.Equal((0, 0, 100, 75), Box(zone));
        Assert.Equal((36, 31, 40, 20), Box(result.Rectangle));   // 100-24-40, 75-24-20
    }

    [Fact]
    public void Place_ACancelledSearchThrows()
    {
        // The token is cancelled before the call, so Place must throw rather than return a result.
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        Assert.Throws<OperationCanceledException>(() =>
            Placer.Place(new ContentMask(200, 150), new StampDefinition(40, 20), BusinessProfile.Default, cancel: cts.Token));
    }

    // ---- PlaceMany ------------------------------------------------------------------------

    [Theory]
    [InlineData(12, 12)]
    [InlineData(0, 1)]   // without a safety margin the next stamp still keeps 1 px away
    public void PlaceMany_EachStampAvoidsThoseBeforeIt(int safety, int gap)
    {
        var mask = new ContentMask(200, 150);
        var profile = new BusinessProfile { SafetyMarginPx = safety, EdgeMarginPx = 0 };
        var stamps = new[] { new StampDefinition(40, 20), new StampDefinition(30, 20), new StampDefinition(20, 20) };

        var results = Placer.PlaceMany(mask, stamps, profile, maxStamps: 2);

        Assert.Equal(2, results.Count);
        Assert.Equal((160, 130, 40, 20), Box(results[0].Rectangle));
        // With no edge margin the first stamp takes 200 − 40 = 160 and 150 − 20 = 130. The second
        // is right-aligned at 170 and lifted by the gap: 130 − 12 − 20 = 98, or 130 − 1 − 20 =
        // 109. maxStamps drops the third.
        Assert.Equal((170, 130 - gap - 20, 30, 20), Box(results[1].Rectangle));   // just above the first
        // Cell (170, 140) lies inside the first stamp, so it stays false only if PlaceMany marks
        // its placements on a copy.
        Assert.False(mask[170, 140]);   // the caller's mask is left as it was
    }

    [Fact]
    public void PlaceMany_AStampLeftForManualPlacementFreesNothingAndTakesNothing()
    {
        // The 300 px stamp cannot shrink below the page width, so the second stamp still gets the
        // corner it would take on an empty page.
        var stamps = new[] { new StampDefinition(300, 20, minScale: 1.0), new StampDefinition(40, 20) };
        var results = Placer.PlaceMany(new ContentMask(200, 150), stamps, BusinessProfile.Default);

        Assert.Equal(PlacementStatus.ManualPlacementRequired, results[0].Status);
        Assert.Equal((136, 106, 40, 20), Box(results[1].Rectangle));
    }

    // ---- OverprintPlacer ------------------------------------------------------------------

    [Fact]
    public void Overprint_CentresTheMarkOnThePageAlongTheDiagonal()
    {
        // 0.7 × 800×600 = 560×420, centred at (120, 90). The angle atan(600 / 800) ≈ 36.87°, here
        // negative, follows the page diagonal.
        var result = new OverprintPlacer().Place(800, 600, OverprintOptions.Default);

        Assert.Equal(PlacementStatus.PlacedOverprint, result.Status);
        Assert.Equal((120, 90, 560, 420), Box(result.Rectangle));
        Assert.Equal(-36.87, result.OverprintAngleDegrees, 2);
        Assert.True(result.IsAutoComposited);
    }

    [Theory]
    [InlineData(OverprintLayout.Diagonal, 20.0, 20.0)]
    [InlineData(OverprintLayout.Centered, 20.0, 0.0)]
    public void Overprint_AngleIsTheGivenOneOnlyForTheDiagonalLayout(OverprintLayout layout, double angle, double expected)
        => Assert.Equal(expected, OverprintPlacer.ResolveAngle(800, 600,
            new OverprintOptions { Layout = layout, AngleDegrees = angle }));

    [Theory]
    [InlineData(0.0, 120, 90, 560, 420)]   // no scale: the default 0.7
    [InlineData(1.5, 0, 0, 800, 600)]      // capped to the page
    public void Overprint_ScaleFallsBackOrIsCapped(double scale, int x, int y, int w, int h)
    {
        // A scale of 0 falls back to 0.7, while 1.5 is limited to the whole page.
        var result = new OverprintPlacer().Place(800, 600, new OverprintOptions { ScaleToPage = scale });
        Assert.Equal((x, y, w, h), Box(result.Rectangle));
    }

    // ---- StampSizing ----------------------------------------------------------------------

    [Theory]
    [InlineData(StampSizingMode.AdaptiveBounded, 300, 650, 325, 0.4543)]   // from 55 mm, may shrink to 25 mm
    [InlineData(StampSizingMode.FixedCm, 300, 472, 236, 1.0)]              // 4 cm, never shrunk
    [InlineData(StampSizingMode.AdaptiveBounded, 0, 446, 223, 0.6)]        // no dpi: 18 % of the page width
    [InlineData(StampSizingMode.FixedCm, 0, 446, 223, 1.0)]
    public void Sizing_ResolvesTheStampInPagePixels(StampSizingMode mode, int dpi, int w, int h, double minScale)
    {
        var baseDef = new StampDefinition(200, 100, minScale: 0.6, reductionStep: 0.05, opacity: 0.8, rotationDegrees: 5);
        // A 2480×3508 page with a 2:1 base. At 300 dpi, 55 mm is 55 / 25.4 × 300 ≈ 650 px and 4 cm
        // ≈ 472 px; without dpi both modes use 0.18 × 2480 ≈ 446 px. Adaptive sizing at 300 dpi
        // may shrink to about 25 / 55, FixedCm pins the scale at 1.0, and adaptive sizing without
        // dpi keeps the base 0.6.
        var def = new StampSizing { Mode = mode }.Resolve(baseDef, 2480, 3508, dpi);

        Assert.Equal((w, h), (def.DesiredWidth, def.DesiredHeight));
        Assert.Equal(minScale, def.MinScale, 3);
        Assert.Equal((0.05, 0.8, 5.0), (def.ReductionStep, def.Opacity, def.RotationDegrees));
    }

    [Theory]
    [InlineData(600, 3508, 300, 150)]   // the width cap: half the page width
    [InlineData(2480, 500, 400, 200)]   // the height cap: 40 % of the page height, the aspect kept
    public void Sizing_CapsTheStampToThePage(int pageW, int pageH, int w, int h)
    {
        // At 300 dpi the stamp would be 650 px wide. A 600 px page halves that to 300×150; on a
        // 500 px tall page, 40 % gives 200 px high and the aspect gives 400 wide.
        var def = StampSizing.Default.Resolve(new StampDefinition(200, 100), pageW, pageH, 300);
        Assert.Equal((w, h), (def.DesiredWidth, def.DesiredHeight));
    }

    [Theory]
    [InlineData(2480, 30, 50)]
    [InlineData(100, 2, 2)]   // never under MinMarginPx
    public void Sizing_ProfileMarginsFollowThePageWidth(int pageW, int safety, int edge)
    {
        var baseProfile = new BusinessProfile { Name = "x", SafetyMarginPx = 99, EdgeMarginPx = 99, PreferredAnchor = PreferredAnchor.TopLeft, SearchStep = 3 };
        // Only the margins follow the page width; the 99 px values are replaced and every other
        // setting is copied.
        var p = StampSizing.Default.ResolveProfile(baseProfile, pageW);

        Assert.Equal((safety, edge), (p.SafetyMarginPx, p.EdgeMarginPx));
        Assert.Equal(("x", PreferredAnchor.TopLeft, 3), (p.Name, p.PreferredAnchor, p.SearchStep));
    }

    // ---- StampScope -----------------------------------------------------------------------

    [Theory]
    [InlineData(ScopeZone.TopHalf, 0, 0, 200, 75)]
    [InlineData(ScopeZone.BottomHalf, 0, 75, 200, 75)]
    [InlineData(ScopeZone.QuarterTopRight, 100, 0, 100, 75)]
    [InlineData(ScopeZone.QuarterBottomLeft, 0, 75, 100, 75)]
    [InlineData(ScopeZone.QuarterBottomRight, 100, 75, 100, 75)]
    [InlineData(ScopeZone.Band, 0, 50, 200, 50)]
    public void Scope_NamedZonesAreFractionsOfThePage(ScopeZone zone, int x, int y, int w, int h)
        => Assert.Equal((x, y, w, h), Box(new StampScope { Zone = zone }.Resolve(200, 150)));

    [Theory]
    [InlineData(0.8, 0.1, 0.5, 0.2, 160, 15, 40, 30)]   // cut at the right edge
    [InlineData(-0.5, 0.5, 0.3, 2.0, 0, 75, 60, 75)]    // fractions clamped to [0,1]
    [InlineData(0.5, 0.5, 0.0, 0.5, 100, 75, 0, 75)]    // zero width: nothing fits
    public void Scope_CustomZoneIsClampedToThePage(double cx, double cy, double cw, double ch, int x, int y, int w, int h)
    {
        // First case: 0.8 × 200 = 160 and 0.1 × 150 = 15, with the 100 px width cut to 40. Second:
        // x clamps to 0, the width is 60, and a height of 2 clamps to 1 and is then cut to 150 −
        // 75 = 75. A zero width still gives a rectangle, not null.
        var scope = new StampScope { Zone = ScopeZone.Custom, CustomX = cx, CustomY = cy, CustomWidth = cw, CustomHeight = ch };
        Assert.Equal((x, y, w, h), Box(scope.Resolve(200, 150)));
    }

    [Fact]
    public void Scope_FullPageIsNoZone()
        => Assert.Null(StampScope.Default.Resolve(200, 150));
}

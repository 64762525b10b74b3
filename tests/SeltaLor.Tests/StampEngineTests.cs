/*
 * Runs the whole StampEngine, as built by TestInputs, on generated PNGs and PDFs written to a
 * per-test temporary folder, and checks the route, status and placement of each stamped page. A
 * burnt-in stamp is detected by sampling its flat colour at the centre of its rectangle. The cases
 * cover an image page in each placement outcome, native and scanned PDFs, overprint, several
 * stamps, a scope zone, consistency across pages, cancellation and a raster processed in memory.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Placement;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.Processing;
using SixLabors.ImageSharp;
using Xunit;
using static SeltaLor.Tests.TestInputs;

namespace SeltaLor.Tests;

public class StampEngineTests : TempFolderTest
{
    private readonly StampEngine _engine = TestInputs.Engine();

    public static TheoryData<string, bool, PlacementStatus> ImagePages => new()
    {
        // Page 320×320; the stamp is 80×40.
        { "corner", true, PlacementStatus.PlacedFullSize },
        { "hole", true, PlacementStatus.PlacedReducedSize },
        { "full", true, PlacementStatus.PlacedLeastDense },
        { "full", false, PlacementStatus.ManualPlacementRequired },
    };

    [Theory]
    [MemberData(nameof(ImagePages))]
    public void StampsAnImage_FreeCornerReducedLeastDenseOrManual(string page, bool proposeLeastDense, PlacementStatus expected)
    {
        // Free rectangles lift the dots; the full page has none, so only a least-dense proposal or
        // manual placement is left.
        Rectangle[] free = page switch
        {
            "corner" => [new Rectangle(180, 180, 140, 140)],
            "hole" => [new Rectangle(120, 120, 88, 72)],
            _ => [],
        };
        string path = Write(Dir, "page.png", DottedPng(320, 320, free));
        var job = Job();
        job.ProposeLeastDense = proposeLeastDense;

        StampedPage sp = Assert.Single(_engine.ProcessFile(path, job));

        Assert.Equal(PageRoute.Image, sp.Route);
        Assert.Equal(expected, sp.Status);
        // Manual placement yields neither an image nor a placement to check.
        if (expected == PlacementStatus.ManualPlacementRequired)
        {
            Assert.Null(sp.Image);
            Assert.Null(sp.PagePlacement);
            return;
        }
        IntRect r = sp.PagePlacement!.Value;
        Assert.Equal(sp.Placement.Rectangle, r);
        // The stamp visual is solid red, so its exact colour at the centre shows whether it was
        // composited.
        bool burnt = IsColour(sp.Image!, r.CenterX, r.CenterY, Red);
        // Only clean placements are burnt in; a least-dense proposal waits for validation.
        Assert.Equal(expected != PlacementStatus.PlacedLeastDense, burnt);
        if (expected == PlacementStatus.PlacedFullSize)
        {
            Assert.Equal((80, 40), (r.Width, r.Height));
            // A full-size stamp stays wholly inside the free 140×140 corner.
            Assert.True(r.X >= 180 && r.Y >= 180 && r.Right <= 320 && r.Bottom <= 320, r.ToString());
        }
        if (expected == PlacementStatus.PlacedReducedSize)
            Assert.True(r.Width < 80 && r.X >= 120 && r.Right <= 220, r.ToString());
    }

    [Theory]
    [InlineData(false, PageRoute.PdfNative)]
    [InlineData(true, PageRoute.PdfScanned)]
    public void StampsAPdf_NativeOrScanned_InRasterPixels(bool scanned, PageRoute route)
    {
        // 200×200 pt at 144 dpi is a 400×400 raster; the top half holds the content.
        byte[] pdf = scanned ? ScannedPdf(DottedPng(320, 320, new Rectangle(0, 160, 320, 160))) : TextPdf();
        // The scanned PNG keeps its dots only above y = 160, and the text starts 14 pt below the
        // page top, since PDF coordinates count up from the bottom.
        string path = Write(Dir, "doc.pdf", pdf);
        var job = Job();
        job.PdfRenderDpi = 144;
        job.Sizing = StampSizing.Default;

        StampedPage sp = Assert.Single(_engine.ProcessFile(path, job));

        Assert.Equal(route, sp.Route);
        Assert.Equal(PlacementStatus.PlacedFullSize, sp.Status);
        Assert.Equal((400, 400, 144), (sp.Image!.Width, sp.Image.Height, sp.Image.Dpi));
        // The stamp is sized on the raster: 55 mm at 144 dpi capped at half the page width.
        StampDefinition sized = job.Sizing.Resolve(job.Stamp, 400, 400, 144);
        IntRect r = sp.PagePlacement!.Value;
        // 55 mm at 144 dpi is about 312 px, so the half-width cap sets 200; the check accepts 4 px
        // either way.
        Assert.InRange(r.Width, sized.DesiredWidth - 4, sized.DesiredWidth + 4);
        // The stamp sits in the bottom half, toward the right: the free area nearest the
        // bottom-right anchor.
        Assert.True(r.Y >= 200 && r.Right > 300 && r.Bottom <= 400, r.ToString());
        Assert.True(IsColour(sp.Image, r.CenterX, r.CenterY, Red));
    }

    [Fact]
    public void Overprint_CentresThePrimaryStampOverTheContent()
    {
        string path = Write(Dir, "photo.png", DottedPng(200, 100));
        var job = Job();
        job.Mode = StampMode.Overprint;
        job.Stamps = [new StampLayer(job.Stamp, Red), new StampLayer(job.Stamp, Blue)];

        StampedPage sp = Assert.Single(_engine.ProcessFile(path, job));

        Assert.Equal(PlacementStatus.PlacedOverprint, sp.Status);
        // Several stamps are ignored in overprint: only the primary is placed.
        Assert.Single(sp.Placements);
        // The fully dotted 200×100 page gets 0.7 of its size, 140×70, centred at (30, 15). The
        // centre pixel is only expected to lean red, not to equal it.
        Assert.Equal(new IntRect(30, 15, 140, 70), sp.PagePlacement);
        Assert.Equal(OverprintPlacer.ResolveAngle(200, 100, job.Overprint), sp.Placement.OverprintAngleDegrees);
        var (r, g, b, _) = sp.Image!.GetPixel(100, 50);
        Assert.True(r > g && r > b, $"{r},{g},{b}");
    }

    [Fact]
    public void SeveralStamps_EachPlacedApartAndBurntIn()
    {
        string path = Write(Dir, "blank.png", BlankPng(320, 320));
        var job = Job();
        job.Stamps = [new StampLayer(job.Stamp, Red), new StampLayer(job.Stamp, Blue)];

        StampedPage sp = Assert.Single(_engine.ProcessFile(path, job));

        Assert.Equal(2, sp.Placements.Count);
        IntRect a = sp.Placements[0].Rectangle!.Value, b = sp.Placements[1].Rectangle!.Value;
        Assert.All(sp.Placements, p => Assert.Equal(PlacementStatus.PlacedFullSize, p.Status));
        // The two rectangles must be disjoint on at least one axis.
        Assert.True(a.Right <= b.X || b.Right <= a.X || a.Bottom <= b.Y || b.Bottom <= a.Y, $"{a} {b}");
        Assert.True(IsColour(sp.Image!, a.CenterX, a.CenterY, Red));
        Assert.True(IsColour(sp.Image!, b.CenterX, b.CenterY, Blue));
    }

    [Fact]
    public void Scope_ConfinesThePlacementToItsZone()
    {
        string path = Write(Dir, "blank.png", BlankPng(320, 320));
        var job = Job();
        job.Scope = new StampScope { Zone = ScopeZone.TopHalf };

        // TopHalf of a 320 px page ends at y = 160, so the bottom-right anchor puts the stamp just
        // above that line and near the right edge.
        IntRect r = Assert.Single(_engine.ProcessFile(path, job)).PagePlacement!.Value;

        // Still anchored bottom right, but of the top half.
        Assert.True(r.Bottom <= 160 && r.Bottom > 100 && r.Right > 240, r.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeepPageConsistency_PullsTheNextPageTowardThePreviousPlacement(bool keep)
    {
        // Page 1 is free only top left; page 2 is free everywhere.
        string path = Write(Dir, "two.pdf", ScannedPdf(DottedPng(320, 320, new Rectangle(0, 0, 160, 120)), BlankPng(320, 320)));
        var job = Job();
        job.PdfRenderDpi = 144;
        job.KeepPageConsistency = keep;

        // This overload takes a job per page index; here both pages share one job.
        IReadOnlyList<StampedPage> pages = _engine.ProcessFile(path, i => job);

        Assert.Equal(2, pages.Count);
        Assert.True(pages[0].PagePlacement!.Value.Right < 200);
        Assert.Equal(keep, pages[1].PagePlacement!.Value.X < 200);
    }

    [Fact]
    public void Streaming_HonoursCancellationAndRejectsUnsupportedInput()
    {
        string path = Write(Dir, "doc.pdf", TextPdf());
        var visited = 0;
        // The token is already cancelled, so the engine throws before reaching any page and the
        // per-page callback never runs; a .txt file is rejected outright.
        Assert.ThrowsAny<OperationCanceledException>(() => _engine.ProcessFileStreaming(path, Job(),
            BatchNumberingContext.Single, (p, n) => visited++, new CancellationToken(true)));
        Assert.Equal(0, visited);
        Assert.Throws<NotSupportedException>(() => _engine.ProcessFile(Write(Dir, "notes.txt", [1]), Job()));
    }

    [Fact]
    public void ScanRaster_LeavesTheInputRasterUnchanged()
    {
        PageRaster page = PageRaster.CreateFilled(320, 320, 255, 255, 255, 150);

        StampedPage sp = _engine.ProcessScanRaster(page, Job());

        IntRect r = sp.PagePlacement!.Value;
        Assert.True(IsColour(sp.Image!, r.CenterX, r.CenterY, Red));
        // The stamp appears in the output while the input raster is still white at that point, so
        // the engine draws on a separate image.
        Assert.Equal((255, 255, 255, 255), page.GetPixel(r.CenterX, r.CenterY));
    }
}

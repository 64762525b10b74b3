/*
 * Checks the batch plumbing around placement: output file naming, grouping stamped page images
 * into PDF deliverables and writing them, routing input files by extension, and tallying a batch
 * report. It also covers the render and grid budgets and reducing a stamp's alpha to an ink grid.
 * The planner works on plain paths; only the finalizer test touches disk, in its own temporary
 * folder.
 */
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;
using Xunit;

namespace SeltaLor.Tests;

public class ProcessingTests
{
    // ---- OutputNaming ---------------------------------------------------------------------

    [Theory]
    [InlineData("{name}-cachet", 2, 12, OutputImageFormat.Png, "scan-cachet-p03.png")]   // implicit page suffix
    [InlineData("{name}-cachet", 0, 1, OutputImageFormat.Jpeg, "scan-cachet.jpg")]       // one page: none
    [InlineData("  ", 4, 150, OutputImageFormat.Png, "scan-cachet-p005.png")]           // blank: the default
    [InlineData("{name}_{page2}_{status}", 2, 12, OutputImageFormat.Png, "scan_03_reduced.png")]
    [InlineData("{ Name }-{pages}-{foo}", 0, 3, OutputImageFormat.Png, "scan-3-{foo}.png")]
    [InlineData("{profile}/{name}", 0, 1, OutputImageFormat.Png, "legal_scan.png")]     // no folder escape
    public void OutputNaming_ExpandsTheTemplate(string template, int page, int pages, OutputImageFormat format, string expected)
        => Assert.Equal(expected, OutputNaming.ResolveFileName(template, Path.Combine("in", "scan.pdf"), page, pages,
            PlacementStatus.PlacedReducedSize, format, "legal"));

    /// <summary>
    /// In the template cases above, the page index is zero-based and padded to the page count's
    /// digits, so page 2 of 12 is p03 and page 4 of 150 is p005. A single page, or a template with
    /// {page2} or {pages}, gets no automatic suffix. Tokens ignore case and inner spaces, unknown
    /// ones stay as written, and the slash becomes an underscore.
    /// </summary>
    [Theory]
    [InlineData(PlacementStatus.PlacedFullSize, "full")]
    [InlineData(PlacementStatus.PlacedReducedSize, "reduced")]
    [InlineData(PlacementStatus.ManualPlacementRequired, "manual")]
    [InlineData(PlacementStatus.PlacedLeastDense, "na")]
    public void OutputNaming_StatusTokens(PlacementStatus status, string token)
        => Assert.Equal(token, OutputNaming.StatusToken(status));

    // ---- DeliverablePlanner ---------------------------------------------------------------

    private static readonly string Out = Path.Combine("work", "out");
    private static readonly string Sub = Path.Combine(Out, "sub");
    private static string O(string f) => Path.Combine(Out, f);
    private static string S(string f) => Path.Combine(Sub, f);

    // Arrival order is not page order.
    private static readonly DeliverablePageEntry[] Entries =
    {
        new("in/b.pdf", 1, O("b-2.png")),
        new("in/a.pdf", 0, O("a-1.png")),
        new("in/b.pdf", 0, O("b-1.png")),
        new("in/c.png", 0, S("c.png")),
    };

    /// <summary>
    /// Flattens each planned PDF into one string so a single assertion checks both paths and page
    /// order.
    /// </summary>
    private static string[] Pdfs(DeliverablePlan plan)
        => plan.Pdfs.Select(p => Pdf(p.OutputPath, p.PageImagePaths.ToArray())).ToArray();

    private static string Pdf(string path, params string[] images) => path + ": " + string.Join(", ", images);

    [Fact]
    public void Planner_PdfPerDocument_OnePdfPerSourceInPageOrder()
    {
        // Each source gives one PDF named after it, placed in its images' folder, so c's lands in
        // sub. Pages follow page index, so b-1 comes before b-2 even though b-2 arrived first.
        // Every image is listed as intermediate, in ordinal order.
        var plan = DeliverablePlanner.Plan(Entries, DeliverableFormat.PdfPerDocument, "ignored");

        Assert.Equal(new[]
        {
            Pdf(O("a-cachet.pdf"), O("a-1.png")),
            Pdf(O("b-cachet.pdf"), O("b-1.png"), O("b-2.png")),
            Pdf(S("c-cachet.pdf"), S("c.png")),
        }, Pdfs(plan));
        Assert.Equal(Entries.Select(e => e.ImagePath).OrderBy(p => p, StringComparer.Ordinal), plan.IntermediateImages);
    }

    [Fact]
    public void Planner_PdfPerFolder_OnePdfPerImageFolderNamedAfterIt()
    {
        // Each PDF is named after its image folder, out or sub. Images within a folder follow
        // source and then page, and the root is unused.
        var plan = DeliverablePlanner.Plan(Entries, DeliverableFormat.PdfPerFolder, null!);

        Assert.Equal(new[]
        {
            Pdf(O("out-cachet.pdf"), O("a-1.png"), O("b-1.png"), O("b-2.png")),
            Pdf(S("sub-cachet.pdf"), S("c.png")),
        }, Pdfs(plan));
    }

    [Theory]
    [InlineData("result")]
    [InlineData("")]   // no root: the folder of the first image
    public void Planner_PdfSingleFile_OnePdfForTheBatch(string root)
    {
        var plan = DeliverablePlanner.Plan(Entries, DeliverableFormat.PdfSingleFile, root);

        // With a root, the PDF goes into it under the root's name; without one, it falls back to
        // the out folder.
        var expected = root.Length > 0 ? Path.Combine(root, "result-cachet.pdf") : O("out-cachet.pdf");
        Assert.Equal(new[]
        {
            Pdf(expected, O("a-1.png"), O("b-1.png"), O("b-2.png"), S("c.png")),
        }, Pdfs(plan));
    }

    [Fact]
    public void Planner_ImageFormatsPlanNoPdf()
        => Assert.Empty(DeliverablePlanner.Plan(Entries, DeliverableFormat.ImagePng, "result").Pdfs);

    // ---- DeliverableFinalizer -------------------------------------------------------------

    private sealed class FileComposer : IPdfComposer
    {
        public void Compose(string pdfPath, IReadOnlyList<string> pageImagePaths)
        {
            // Fails any PDF that includes bad.png and otherwise writes the page file names, so the
            // finalizer sees one success and one failure.
            if (pageImagePaths.Any(p => p.EndsWith("bad.png"))) throw new IOException("cannot read");
            File.WriteAllText(pdfPath, string.Join(",", pageImagePaths.Select(Path.GetFileName)));
        }
    }

    [Fact]
    public void Finalizer_NeverOverwritesAndDeletesOnlyImagesOfWrittenPdfs()
    {
        var dir = Path.Combine(Path.GetTempPath(), "seltalor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string P(string f) => Path.Combine(dir, f);
            foreach (var f in new[] { "a.png", "bad.png" }) File.WriteAllText(P(f), "img");
            // A file already at a-cachet.pdf forces the finalizer to pick another name.
            File.WriteAllText(P("a-cachet.pdf"), "an earlier deliverable");
            var plan = new DeliverablePlan(
                new[] { new PlannedPdf(P("a-cachet.pdf"), new[] { P("a.png") }), new PlannedPdf(P("b-cachet.pdf"), new[] { P("bad.png") }) },
                new[] { P("a.png"), P("bad.png") });

            var result = DeliverableFinalizer.Finalize(plan, new FileComposer());

            // The clash is resolved as a-cachet-1.pdf, and the earlier file keeps its content. The
            // failing PDF is reported by its path and marks the run unsuccessful. a.png is deleted
            // because its PDF was written; bad.png is kept because its PDF was not.
            Assert.Equal(new[] { P("a-cachet-1.pdf") }, result.WrittenPdfs);
            Assert.Equal("an earlier deliverable", File.ReadAllText(P("a-cachet.pdf")));
            Assert.Equal(P("b-cachet.pdf"), Assert.Single(result.Failures).Key);
            Assert.False(result.Succeeded);
            Assert.False(File.Exists(P("a.png")));
            Assert.True(File.Exists(P("bad.png")));
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- InputRouting ---------------------------------------------------------------------

    [Theory]
    [InlineData("SCAN.TIF", InputKind.Image, false)]
    [InlineData("a/doc.Pdf", InputKind.Pdf, false)]
    [InlineData("report.DOCX", InputKind.Unsupported, true)]
    [InlineData("noextension", InputKind.Unsupported, false)]
    [InlineData("", InputKind.Unsupported, false)]
    public void InputRouting_ClassifiesByExtension(string path, InputKind kind, bool office)
    {
        // Extensions match regardless of case. A .docx file is unsupported yet recognised as an
        // office document, and a path without an extension is neither.
        Assert.Equal(kind, InputRouting.FromPath(path));
        Assert.Equal(office, InputRouting.IsOfficeDocument(path));
    }

    // ---- BatchReport ----------------------------------------------------------------------

    [Fact]
    public void BatchReport_CountsPagesByStatusAndFailedFiles()
    {
        var r = new SeltaLor.Engine.Geometry.IntRect(0, 0, 1, 1);
        var pages = new[]
        {
            PlacementResult.FullSize(r), PlacementResult.Reduced(r, 0.9),
            PlacementResult.LeastDense(r, 1, 1, 0.5, "x"), PlacementResult.Manual("y"),
        }.Select((p, i) => new PageResult(i, PageRoute.Image, p, null!, 0)).ToList();
        var report = new BatchReport();
        report.Add(new DocumentResult("a.pdf", pages));
        report.Add(DocumentResult.Failed("b.pdf", "corrupt"));

        // The failed file counts as a file but adds no pages. Full and reduced pages count as
        // placed, with the least-dense proposal kept apart, so the rate is 2 / 4 = 0.5.
        Assert.Equal((2, 1, 4), (report.FileCount, report.FailedFileCount, report.TotalPages));
        Assert.Equal((2, 1, 1), (report.PlacedPages, report.LeastDensePages, report.ManualPages));
        Assert.Equal(0.5, report.PlacementRate);
        Assert.Equal((2, 1, 1), (report.Documents[0].PlacedCount, report.Documents[0].LeastDenseCount, report.Documents[0].ManualCount));
    }

    // ---- RenderBudget ---------------------------------------------------------------------

    [Theory]
    [InlineData(200, 595, 842, 200)]      // A4 stays as asked
    [InlineData(300, 2400, 2400, 240)]    // 10,000² px: the area cap
    [InlineData(200, 14400, 10, 100)]     // 40,000 px long: the edge cap
    public void RenderBudget_ClampsTheDpiBeforeRendering(int dpi, double wPt, double hPt, int expected)
        => Assert.Equal(expected, RenderBudget.ClampDpiForPagePoints(dpi, wPt, hPt));

    /// <summary>
    /// 4000×2500 is 10 million cells, and halving both sides brings it to 2.5 million, while
    /// 2000×2000 is left as it is.
    /// </summary>
    [Theory]
    [InlineData(2000, 2000, 1)]
    [InlineData(4000, 2500, 2)]
    public void RenderBudget_PlacementDownscaleBringsTheGridUnderItsCap(int w, int h, int factor)
        => Assert.Equal(factor, RenderBudget.PlacementDownscale(w, h));

    /// <summary>
    /// For the dpi cases above: 2400 pt at 300 dpi is 10,000 px a side, and 240 dpi gives 8,000;
    /// 14400 pt at 200 dpi is 40,000 px long, and 100 dpi gives 20,000. Here 20,000 × (1 + 1/64) =
    /// 20,312.5 is the edge limit, and 8,000² × (1 + 1/64) = 65,000,000 the area limit, which 8000
    /// × 8126 = 65,008,000 passes.
    /// </summary>
    [Theory]
    [InlineData(20312, 10, false)]   // the 1/64 tolerance
    [InlineData(20313, 10, true)]
    [InlineData(8000, 8126, true)]
    public void RenderBudget_ExceedsBudgetPastTheTolerance(int w, int h, bool exceeds)
        => Assert.Equal(exceeds, RenderBudget.ExceedsBudget(w, h));

    // ---- StampShapeMask -------------------------------------------------------------------

    [Fact]
    public void ShapeMask_ACellIsInkFromSixPercentOfVisiblePixels()
    {
        // 4×2 source on a 2×1 grid: the left cell has 1 of 4 pixels visible, the right none over the threshold.
        var alpha = new byte[] { 255, 0, 31, 31, 0, 0, 31, 0 };
        // The alpha is row-major: the left cell holds 255, 0, 0, 0 and the right holds 31, 31, 31,
        // 0. So alpha 31 counts as not visible, and one pixel in four is enough for ink.
        var mask = StampShapeMask.FromAlpha(4, 2, alpha, 2, 1);

        Assert.Equal((true, false), (mask.IsInk(0, 0), mask.IsInk(1, 0)));
        // The longer side gets the 16 cells, and the other side keeps the 4:1 aspect.
        Assert.Equal((16, 4), StampShapeMask.ChooseGrid(400, 100, 16));
        Assert.Equal((4, 16), StampShapeMask.ChooseGrid(100, 400, 16));
    }
}

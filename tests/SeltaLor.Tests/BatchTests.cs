/*
 * Drives BatchProcessor end to end over files written into a temporary folder. It checks which
 * sources are picked, how outputs are named and placed, how failures and cancellation show in the
 * BatchReport, how stamp, numbering and timestamp layer on a page, and how Estimate counts pages.
 * The deliverable tests turn the report's pages into DeliverablePageEntry records. They pass these
 * to DeliverablePlanner and DeliverableFinalizer, which assemble PDFs with PdfSharpComposer and
 * delete the page images of each PDF written.
 */
using SeltaLor.App.Services;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Modules;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.Processing;
using UglyToad.PdfPig;
using Xunit;
using static SeltaLor.Tests.TestInputs;

namespace SeltaLor.Tests;

public class BatchTests : TempFolderTest
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh processor.
    /// </summary>
    private readonly BatchProcessor _batch = new(TestInputs.Engine(), new ImageSharpCodec());

    private string In => Path.Combine(Dir, "in");
    private string Out => Path.Combine(Dir, "out");

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a synchronization context or the thread pool.
    /// Calling the callback inline lets the cancellation test cancel while the batch is still at
    /// the reported page.
    /// </summary>
    private sealed class SyncProgress(Action<BatchProgress> report) : IProgress<BatchProgress>
    {
        public void Report(BatchProgress value) => report(value);
    }

    [Fact]
    public void Process_NamesByTemplate_KeepsTheTree_SuffixesCollisions_SkipsAndReportsFailures()
    {
        Write(In, "a.png", BlankPng(200, 200));
        Write(In, "broken.pdf", "not a pdf"u8.ToArray());
        Write(In, "notes.txt", [1]);
        Write(In, "Thumbs.db", [1]);
        Write(In, "sub/c.pdf", ScannedPdf(BlankPng(100, 100), BlankPng(100, 100)));
        Write(Out, "a-out.png", [1]);
        var options = new BatchOptions { OutputDirectory = Out, NamingTemplate = "{name}-out" };

        BatchReport report = _batch.Process(In, Job(), options);

        // The three counted sources are a.png, broken.pdf and sub/c.pdf; notes.txt and Thumbs.db
        // are not among them.
        Assert.Equal(3, report.FileCount);
        Assert.Equal(1, report.SkippedInBatchCount);
        DocumentResult broken = Assert.Single(report.Documents, d => !d.Succeeded);
        Assert.EndsWith("broken.pdf", broken.SourcePath);
        // One page comes from a.png and two from c.pdf; the failed PDF places none.
        Assert.Equal(3, report.PlacedPages);
        string[] written = Directory.GetFiles(Out, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Out, f)).Order(StringComparer.Ordinal).ToArray();
        // Ordinal order puts a-out-1.png first, since '-' sorts before '.'. The existing a-out.png
        // is left in place and the new output takes the -1 suffix. The two-page PDF gets -p01 and
        // -p02 inside the mirrored sub folder.
        Assert.Equal(["a-out-1.png", "a-out.png", "sub/c-out-p01.png", "sub/c-out-p02.png"], written);
        // A width of 200 shows the suffixed file holds the real output rather than the one-byte
        // placeholder.
        Assert.Equal(200, new ImageSharpCodec().Decode(Path.Combine(Out, "a-out-1.png")).Width);
    }

    [Fact]
    public void Process_CancelledMidDocument_LeavesNoPartialOutput()
    {
        string pdf = Write(In, "c.pdf", ScannedPdf(BlankPng(100, 100), BlankPng(100, 100)));
        using var cts = new CancellationTokenSource();
        // Cancels as soon as the first of the PDF's two pages is reported done.
        var progress = new SyncProgress(p => { if (p.PageDone == 1) cts.Cancel(); });

        BatchReport report = _batch.Process(pdf, Job(), new BatchOptions { OutputDirectory = Out }, progress, cts.Token);

        // The half-processed PDF is not counted. Out may never have been created, hence the Exists
        // guard.
        Assert.Equal(0, report.FileCount);
        Assert.Empty(Directory.Exists(Out) ? Directory.GetFiles(Out, "*", SearchOption.AllDirectories) : []);
    }

    [Fact]
    public void Modules_NumberPiecesAcrossTheBatchAndTimestamp_AroundTheReservedStamp()
    {
        foreach (string name in new[] { "a.png", "b.png", "c.png" }) Write(In, name, BlankPng(400, 300));
        var numbering = new PageNumberingModule(new NumberingOptions
            { Unit = NumberingUnit.Piece, Position = OverlayPosition.BottomRight, SizeMode = OverlaySizeMode.Fixed });
        var timestamp = new TimestampModule(new TimestampOptions(new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero))
            { Position = OverlayPosition.BottomLeft, SizeMode = OverlaySizeMode.Fixed });
        var job = Job();
        // The expectation below draws numbering, then timestamp, over the stamp, and pixel
        // equality holds only if the batch layers them in that same way.
        job.Modules = [numbering, timestamp];

        BatchReport report = _batch.Process(In, job, new BatchOptions { OutputDirectory = Out });

        // The second document carries "Pièce 2 / 3" and the date, drawn after the stamp, which
        // keeps clear of the numbering it would otherwise sit on (bottom right).
        PageResult page = report.Documents[1].Pages[0];
        var codec = new ImageSharpCodec();
        PageRaster blank = codec.Decode(Path.Combine(In, "b.png"));
        // Rebuilds the context for this page with the placed stamp rectangle, so the modules
        // reproduce the same reserved box and drawing as in the batch.
        var ctx = new ModuleContext(0, 1, 400, 300, blank.Dpi, page.Placement.Rectangle, 1, 3, 1, 0);
        IntRect stamp = page.Placement.Rectangle!.Value, text = numbering.ReserveFootprint(in ctx)!.Value;
        // The stamp must end left of or above the numbering's reserved box, which shows it was
        // placed clear of the text.
        Assert.True(stamp.Right <= text.X || stamp.Bottom <= text.Y, $"{stamp} {text}");
        // Full opacity and no rotation, composited exactly into the placement rectangle the batch
        // reported.
        PageRaster expected = new ImageSharpCompositor().Composite(blank, Red, in stamp, 1, 0);
        expected = timestamp.Apply(numbering.Apply(expected, in ctx), in ctx);
        Assert.Equal(expected.ToBgra32(), codec.Decode(page.OutputPath).ToBgra32());
    }

    [Fact]
    public void Estimate_CountsPagesOfSupportedFilesWithoutStamping()
    {
        Write(In, "a.png", [1]);
        Write(In, "broken.pdf", [1]);
        Write(In, "notes.txt", [1]);
        Write(In, "sub/c.pdf", TextPdf(3));

        BatchEstimate e = BatchProcessor.Estimate(In, new BatchOptions());

        // Five pages include c.pdf's three, so the one-byte a.png and broken.pdf add two between
        // them even though neither holds readable content. The largest document has three pages.
        Assert.Equal((3, 5, 3), (e.FileCount, e.TotalPages, e.MaxPagesPerDoc));
    }

    private List<DeliverablePageEntry> RunBatch()
    {
        Write(In, "a.png", BlankPng(200, 200));
        Write(In, "sub/c.pdf", ScannedPdf(BlankPng(100, 100), BlankPng(100, 100)));
        BatchReport report = _batch.Process(In, Job(), new BatchOptions { OutputDirectory = Out });
        // One entry per composed page: a.png's single page and c.pdf's two, in report order.
        return report.Documents.SelectMany(d => d.Pages.Select(p => new DeliverablePageEntry(d.SourcePath, p.PageIndex, p.OutputPath))).ToList();
    }

    /// <summary>
    /// Each expected item is a PDF path relative to Out plus its page count, in the order
    /// WrittenPdfs lists them. Per folder, the top PDF is named after the folder "out" and the
    /// nested one after "sub". A single file gathers all three pages.
    /// </summary>
    [Theory]
    [InlineData(DeliverableFormat.PdfPerDocument, "a-cachet.pdf:1", "sub/c-cachet.pdf:2")]
    [InlineData(DeliverableFormat.PdfPerFolder, "out-cachet.pdf:1", "sub/sub-cachet.pdf:2")]
    [InlineData(DeliverableFormat.PdfSingleFile, "out-cachet.pdf:3")]
    public void Deliverables_AssemblePdfsAndDeleteTheComposedPageImages(DeliverableFormat format, params string[] expected)
    {
        List<DeliverablePageEntry> entries = RunBatch();

        DeliverablePlan plan = DeliverablePlanner.Plan(entries, format, Out);
        FinalizeResult result = DeliverableFinalizer.Finalize(plan, new PdfSharpComposer());

        Assert.True(result.Succeeded);
        string[] pdfs = result.WrittenPdfs.Select(p =>
        {
            using var doc = PdfDocument.Open(p);
            return Path.GetRelativePath(Out, p) + ":" + doc.NumberOfPages;
        }).ToArray();
        Assert.Equal(expected, pdfs);
        // Every composed page image is gone once its PDF has been written.
        Assert.All(entries, e => Assert.False(File.Exists(e.ImagePath)));
    }

    [Fact]
    public void Deliverables_KeepThePageImagesOfAPdfThatFailedToCompose()
    {
        List<DeliverablePageEntry> entries = RunBatch();
        DeliverablePageEntry a = entries.Single(e => e.SourcePath.EndsWith("a.png"));
        // Three bytes are not an image, so composing a-cachet.pdf fails while c-cachet.pdf still
        // succeeds.
        File.WriteAllBytes(a.ImagePath, [1, 2, 3]);

        FinalizeResult result = DeliverableFinalizer.Finalize(
            DeliverablePlanner.Plan(entries, DeliverableFormat.PdfPerDocument, Out), new PdfSharpComposer());

        Assert.EndsWith("a-cachet.pdf", Assert.Single(result.Failures).Key);
        Assert.EndsWith("c-cachet.pdf", Assert.Single(result.WrittenPdfs));
        // Only a's image survives; c's two images are deleted along with its written PDF.
        Assert.All(entries, e => Assert.Equal(e == a, File.Exists(e.ImagePath)));
    }
}

/*
 * Tests for the engine's vision and PDF parts, all run on inputs built in memory: a noisy grey
 * raster that looks like a scan, a two-page PDF with one text page and one picture page, and a
 * hand-assembled PNG for that picture. The OpenCV backend tests check mask size, where ink is
 * found, removal of the edge band and straightening. The PdfPig tests check text and image masks
 * and the scanned-page check. The Docnet tests render temporary files, which are always deleted in
 * finally blocks.
 */
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.OpenCv;
using SeltaLor.Engine.Pdf;
using SeltaLor.Engine.PdfRaster;
using SeltaLor.Engine.Vision;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace SeltaLor.Tests;

public class VisionPdfTests
{
    // ---- generated inputs ----------------------------------------------------------------

    /// <summary>A grey, slightly uneven, noisy page with lines of dark "words" in a block
    /// (40..210, 30..150), turned by skewDegrees about the page centre, and, optionally, a dark
    /// scanner band along the left edge.</summary>
    private static PageRaster ScanLikePage(bool withText, int borderWidth = 0, double skewDegrees = 0)
    {
        const int w = 320, h = 440;
        // A fixed seed makes the noise identical on every run, so the tight cell ranges asserted
        // below stay stable.
        var rnd = new Random(7);
        var px = new byte[w * h * 4];
        double cos = Math.Cos(skewDegrees * Math.PI / 180), sin = Math.Sin(skewDegrees * Math.PI / 180);
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            // The background is 238 plus a left-to-right rise of 0..9 (x * 10 / 320), plus noise
            // of -3..3, because the upper bound of Next is exclusive. That keeps every plain pixel
            // between 235 and 250.
            var v = 238 + x * 10 / w + rnd.Next(-3, 4);
            if (x < borderWidth) v = 10;
            // This maps each output pixel back into the unturned frame about the centre (160,
            // 220), so the text pattern tested next appears turned by skewDegrees on the page.
            int tx = (int)Math.Floor(cos * (x - 160) + sin * (y - 220) + 160), ty = (int)Math.Floor(-sin * (x - 160) + cos * (y - 220) + 220);
            // Rows of ink are 4 px tall every 12 px, giving ten lines in 30..150. Words are 24 px
            // wide every 29 px, giving six words starting at 40, 69, …, 185, the last ending at
            // 208.
            if (withText && ty >= 30 && ty < 150 && (ty - 30) % 12 < 4 && tx >= 40 && tx < 210 && (tx - 40) % 29 < 24) v = 35;
            var i = (y * w + x) * 4;
            // The grey value goes into R, G and B, and alpha 255 makes the pixel opaque.
            px[i] = px[i + 1] = px[i + 2] = (byte)v;
            px[i + 3] = 255;
        }
        return new PageRaster(w, h, px, 100);
    }

    /// <summary>
    /// Returns the bounding box and count of set cells. On an empty mask Count is 0, Min is
    /// int.MaxValue and Max is -1, so callers should check Count first.
    /// </summary>
    private static (int MinX, int MinY, int MaxX, int MaxY, int Count) Occupied(ContentMask m)
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1, n = 0;
        for (var y = 0; y < m.Height; y++)
        for (var x = 0; x < m.Width; x++)
        {
            if (!m[x, y]) continue;
            n++;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }
        return (minX, minY, maxX, maxY, n);
    }

    /// <summary>Page 1: a text line (Helvetica 20 pt, baseline at 150 pt on a 300×200 pt page).
    /// Page 2: only a coloured picture over (100,50)-(200,150) pt, as a scanner would produce.</summary>
    private static byte[] TextAndScannedPdf(string text = "StampHere")
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(300, 200).AddText(text, 20, new PdfPoint(50, 150), font);
        // A 30×20 px picture of one colour (200, 90, 30) is stretched over a 100×100 pt rectangle;
        // the page has no text.
        builder.AddPage(300, 200).AddPng(PlainPng(30, 20, 200, 90, 30), new PdfRectangle(100, 50, 200, 150));
        return builder.Build();
    }

    /// <summary>A plain 8-bit RGB PNG of one colour.</summary>
    private static byte[] PlainPng(int w, int h, byte r, byte g, byte b)
    {
        var raw = new MemoryStream();
        // leaveOpen is true so raw can still be read after disposing the stream flushes the
        // compressed data.
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, true))
            for (var y = 0; y < h; y++)
            {
                // Each PNG scanline starts with a filter-type byte; 0 means the bytes that follow
                // are unfiltered.
                z.WriteByte(0);
                for (var x = 0; x < w; x++) z.Write(new[] { r, g, b });
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // Standard CRC-32 with the reflected polynomial 0xEDB88320, computed over the chunk
            // type and data as PNG requires. The final inversion happens when it is written.
            uint crc = 0xFFFFFFFF;
            foreach (var c in body)
            {
                crc ^= c;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            // The length field counts only the data, not the four type bytes.
            png.Write(BigEndian((uint)data.Length));
            png.Write(body);
            png.Write(BigEndian(~crc));
        }
        // IHDR: width, height, bit depth 8, colour type 2 (RGB), then compression, filter and
        // interlace all 0.
        Chunk("IHDR", BigEndian((uint)w).Concat(BigEndian((uint)h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    private static string TempPdf(byte[] bytes)
    {
        // A GUID in the name keeps parallel tests from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), "seltalor-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // ---- OpenCV backend -------------------------------------------------------------------

    [Fact]
    public void OpenCvBackend_FindsTheInkOfAScanAndNoneOnABlankPage()
    {
        var backend = new OpenCvVisionBackend();
        // With factor 4 the 320×440 page gives an 80×110 mask.
        var options = new VisionOptions { DownscaleFactor = 4 };

        var mask = backend.Extract(ScanLikePage(withText: true).ToGrayPage(), options);
        var blank = backend.Extract(ScanLikePage(withText: false).ToGrayPage(), options);

        Assert.Equal((80, 110), (mask.Width, mask.Height));
        var ink = Occupied(mask);
        Assert.True(ink.Count > 100);
        // The text block spans 40..210 × 30..150 px, i.e. 10..52 × 7..37 cells.
        Assert.InRange(ink.MinX, 8, 11);
        Assert.InRange(ink.MinY, 6, 8);
        Assert.InRange(ink.MaxX, 50, 54);
        Assert.InRange(ink.MaxY, 34, 38);
        // The gradient and noise alone must leave no ink.
        Assert.Equal(0, Occupied(blank).Count);
    }

    /// <summary>
    /// Factor 0 leaves the page at full size. Factor 3 truncates: 320/3 = 106 and 440/3 = 146.
    /// </summary>
    [Theory]
    [InlineData(0, 320, 440)]
    [InlineData(3, 106, 146)]
    public void OpenCvBackend_MaskIsThePageDividedByTheDownscaleFactor(int factor, int w, int h)
    {
        var mask = new OpenCvVisionBackend().Extract(ScanLikePage(withText: true).ToGrayPage(),
            new VisionOptions { DownscaleFactor = factor });
        Assert.Equal((w, h), (mask.Width, mask.Height));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void OpenCvBackend_ScannerBandAlongTheEdgeIsRemovedOnlyWhenAsked(bool removeBorders, bool bandSeen)
    {
        // An 8 px band covers mask columns 0..1 at factor 4, which the scan of columns 0..2 below
        // covers.
        var mask = new OpenCvVisionBackend().Extract(ScanLikePage(withText: true, borderWidth: 8).ToGrayPage(),
            new VisionOptions { DownscaleFactor = 4, RemoveScanBorders = removeBorders });

        var inBand = 0;
        for (var y = 0; y < mask.Height; y++)
        for (var x = 0; x < 3; x++)
            if (mask[x, y]) inBand++;
        Assert.Equal(bandSeen, inBand > 0);
        // Cell (12, 8) covers pixels 48..51 × 32..35, inside the first word of the first text
        // line.
        Assert.True(mask[12, 8]);   // the text stays
    }

    [Theory]
    [InlineData(4.0, 10.0, 0)]
    [InlineData(-4.0, 10.0, 0)]
    [InlineData(4.0, 3.0, 11)]   // past the allowed correction: left as it is
    public void OpenCvBackend_StraightensASkewedScanWithinTheAllowedAngle(double skew, double maxAngle, int drop)
    {
        var mask = new OpenCvVisionBackend().Extract(ScanLikePage(withText: true, skewDegrees: skew).ToGrayPage(),
            new VisionOptions { MaxDeskewAngleDegrees = maxAngle });

        // Finds the first mask row with ink in a 16-column strip starting at x0, or -1 if there is
        // none. The strips at 40 and 194 lie in the first and last word columns.
        int TopInk(int x0)
        {
            for (var y = 0; y < mask.Height; y++)
            for (var x = x0; x < x0 + 16; x++)
                if (mask[x, y]) return y;
            return -1;
        }
        // The first text line across the block: level once straightened, 154·tan 4° ≈ 11 px apart if not.
        Assert.InRange(Math.Abs(TopInk(194) - TopInk(40)), drop - 1, drop + 1);
    }

    [Fact]
    public void ToGrayPage_BlendsAlphaOverWhiteAndKeepsTheDpi()
    {
        var raster = new PageRaster(3, 1, new byte[]
        {
            255, 0, 0, 255,      // opaque red
            0, 0, 0, 0,          // transparent black: white
            0, 0, 0, 128         // half-transparent black: mid grey
        }, 150);

        var gray = raster.ToGrayPage();

        Assert.Equal((3, 1, 150), (gray.Width, gray.Height, gray.Dpi));
        // A fully transparent pixel becomes white (255). Black at alpha 128 blends to 255 − 128 =
        // 127.
        Assert.Equal(new byte[] { 53, 255, 127 }, new[] { gray[0, 0], gray[1, 0], gray[2, 0] });
    }

    // ---- PdfPig content -------------------------------------------------------------------

    [Fact]
    public void PdfPigExtractor_MasksTheTextAndTellsAScannedPage()
    {
        using var doc = PdfDocument.Open(TextAndScannedPdf());
        var extractor = new PdfPigContentExtractor();
        var textPage = doc.GetPage(1);
        var scanPage = doc.GetPage(2);

        // 144 dpi is 2 px per point, so the 300×200 pt page gives 600×400 px.
        var mask = extractor.ExtractPage(textPage, 144, out var w, out var h);

        Assert.Equal((600, 400), (w, h));
        Assert.Equal((600, 400), (mask.Width, mask.Height));
        // Baseline at 150 pt of 200 pt: 100 px from the top at 144 dpi; caps rise ~28 px above it.
        var text = Occupied(mask);
        // The text starts at x = 50 pt, which is 100 px.
        Assert.InRange(text.MinX, 98, 102);
        Assert.InRange(text.MinY, 66, 76);
        Assert.InRange(text.MaxY, 96, 108);
        Assert.InRange(text.MaxX, 300, 420);
        Assert.False(extractor.IsLikelyScanned(textPage));

        // At 72 dpi one point is one pixel. Flipping the picture's PDF y range 50..150 against the
        // 200 pt height gives top rows 50..149, and the max columns are exclusive of 200.
        var scan = Occupied(extractor.ExtractPage(scanPage, 72, out _, out _));
        Assert.Equal((100, 50, 199, 149), (scan.MinX, scan.MinY, scan.MaxX, scan.MaxY));
        Assert.True(extractor.IsLikelyScanned(scanPage));
    }

    [Theory]
    [InlineData("Abcd", true)]
    [InlineData("Abcde", false)]
    public void PdfPigExtractor_APageWithFewerThanFiveLettersLooksScanned(string text, bool scanned)
    {
        using var doc = PdfDocument.Open(TextAndScannedPdf(text));
        Assert.Equal(scanned, new PdfPigContentExtractor().IsLikelyScanned(doc.GetPage(1)));
    }

    // ---- Docnet rasterizer ----------------------------------------------------------------

    [Fact]
    public void DocnetRasterizer_RendersAPageAtTheAskedDpiOnWhite()
    {
        var path = TempPdf(TextAndScannedPdf());
        try
        {
            using var handle = new DocnetPdfRasterizer().Open(path);
            Assert.Equal(2, handle.PageCount);

            // Page indices start at 0, so index 1 is the picture page.
            var big = handle.RenderPage(0, 144);
            var small = handle.RenderPage(1, 72);   // another dpi reopens the reader

            Assert.Equal((600, 400, 144), (big.Width, big.Height, big.Dpi));
            Assert.Equal((300, 200, 72), (small.Width, small.Height, small.Dpi));
            // (5, 5) is well clear of the text, so it shows the white background.
            Assert.Equal((255, 255, 255, 255), big.GetPixel(5, 5));
            var darkInText = 0;
            // This region covers the glyphs between about 28 px above the baseline and the
            // baseline at 100 px.
            for (var y = 70; y < 100; y++)
            for (var x = 100; x < 300; x++)
                if (big.GetPixel(x, y).r < 128) darkInText++;
            Assert.True(darkInText > 200);
            // At 72 dpi, (150, 100) is the centre of the 100..200 pt picture.
            Assert.Equal((200, 90, 30, 255), small.GetPixel(150, 100));   // inside the picture, in RGBA order
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DocnetRasterizer_APageOverTheEdgeBudgetIsRenderedAtALowerDpi()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(14400, 10);
        var path = TempPdf(builder.Build());
        try
        {
            using var handle = new DocnetPdfRasterizer().Open(path);
            // For example, at 95 dpi the width would be 14400 × 95 / 72 = 19000, the lower bound
            // asserted.
            var raster = handle.RenderPage(0, 144);   // 28,800 px wide at 144 dpi

            Assert.InRange(raster.Dpi, 90, 100);
            Assert.InRange(raster.Width, 19000, RenderBudget.MaxEdgePixels);
            // The ±1 allows for rounding, since the test uses integer division.
            Assert.InRange(raster.Width, 14400 * raster.Dpi / 72 - 1, 14400 * raster.Dpi / 72 + 1);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DocnetRasterizer_RefusesAMissingFileAndAPageOutOfRange()
    {
        var rasterizer = new DocnetPdfRasterizer();
        // A path with a fresh GUID cannot exist, so Open must throw before any rendering.
        Assert.Throws<FileNotFoundException>(() => rasterizer.Open(Path.Combine(Path.GetTempPath(), "absent-" + Guid.NewGuid() + ".pdf")));

        var path = TempPdf(TextAndScannedPdf());
        try
        {
            using var handle = rasterizer.Open(path);
            // With two pages only indices 0 and 1 are valid.
            Assert.Throws<ArgumentOutOfRangeException>(() => handle.RenderPage(2, 72));
            // The same handle must still render page 0 after the failed call.
            Assert.Equal(300, handle.RenderPage(0, 72).Width);   // the gate was released
        }
        finally { File.Delete(path); }
    }
}

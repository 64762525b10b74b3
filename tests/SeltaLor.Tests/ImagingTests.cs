/*
 * Checks the imaging layer pixel by pixel: the text stamp's border, padding and ink; the codec's
 * round trip of pixels and dpi and its file replacement; the compositor's fitting, rotation,
 * opacity and clamping; and the shape analyzer. Rasters are built in memory with
 * PageRaster.CreateFilled or the Gradient helper and read back through GetPixel as (r, g, b, a)
 * tuples. Codec tests work in a fresh temporary folder that is deleted in a finally block.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SeltaLor.Tests;

public class ImagingTests
{
    [Fact]
    public void TextStamp_IsARedFramedMentionOnATransparentGround()
    {
        // 32 px: border 2, padding 14 x 10, so the text box starts at (16, 12).
        PageRaster stamp = TextStampGenerator.Create("COPIE CONFORME", 32f);
        // The same insets apply from the right and bottom edges, as the inText check below shows.
        const int border = 2, textX = 16, textY = 12;
        var red = (TextStampGenerator.DefaultR, TextStampGenerator.DefaultG, TextStampGenerator.DefaultB, (byte)255);

        for (int x = 0; x < stamp.Width; x++)
        {
            Assert.Equal(red, stamp.GetPixel(x, 0));
            // Height minus border is the upper of the two bottom border rows, just as x = 1 below
            // is the inner column of the left border.
            Assert.Equal(red, stamp.GetPixel(x, stamp.Height - border));
        }
        for (int y = 0; y < stamp.Height; y++)
        {
            Assert.Equal(red, stamp.GetPixel(1, y));
            Assert.Equal(red, stamp.GetPixel(stamp.Width - 1, y));
        }

        int textInk = 0, strayInk = 0;
        for (int y = border; y < stamp.Height - border; y++)
        {
            for (int x = border; x < stamp.Width - border; x++)
            {
                var p = stamp.GetPixel(x, y);
                bool inText = x >= textX && x < stamp.Width - textX && y >= textY && y < stamp.Height - textY;
                // Transparent pixels are skipped. Inked ones must lie inside the text box and be
                // pure red, whatever alpha anti-aliasing gave them.
                if (p.a == 0) { continue; }
                if (!inText) { strayInk++; continue; }
                textInk++;
                Assert.Equal((red.Item1, red.Item2, red.Item3), (p.r, p.g, p.b));
            }
        }
        Assert.Equal(0, strayInk);
        // Glyphs cover a fair share of their box, not just a few stray pixels.
        Assert.InRange(textInk, (stamp.Width - 2 * textX) * (stamp.Height - 2 * textY) / 6, int.MaxValue);
        // The generated stamp carries no resolution.
        Assert.Equal(0, stamp.Dpi);
    }

    [Fact]
    public void TextStamp_Rules()
    {
        PageRaster bare = TextStampGenerator.Create("X", 32f, drawBorder: false);
        // Without the border, both opposite corners are transparent.
        Assert.Equal(0, bare.GetPixel(0, 0).a);
        Assert.Equal(0, bare.GetPixel(bare.Width - 1, bare.Height - 1).a);

        PageRaster tiny = TextStampGenerator.Create("X", 1f);
        PageRaster negative = TextStampGenerator.Create("X", -5f);
        // Only equality is asserted: font sizes of 1 and -5 must yield stamps of one size.
        Assert.Equal((tiny.Width, tiny.Height), (negative.Width, negative.Height));

        // Whitespace-only text is refused.
        Assert.Throws<ArgumentException>(() => TextStampGenerator.Create("  "));
    }

    [Theory]
    [InlineData("page.png", 150)]
    [InlineData("page.jpg", 300)]
    public void Codec_RoundTripsThePixelsAndTheDpi(string name, int dpi)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string path = Path.Combine(dir, name);
            // A file already at the target path must be replaced, not kept beside the new output.
            File.WriteAllText(path, "an older file is replaced");
            PageRaster raster = Gradient(24, 16, dpi);
            var codec = new ImageSharpCodec();

            codec.Encode(raster, path);
            PageRaster back = codec.Decode(path);

            // Exactly one file remains, so no temporary file is left after a successful write.
            Assert.Equal(new[] { path }, Directory.GetFiles(dir));
            Assert.Equal((24, 16, dpi), (back.Width, back.Height, back.Dpi));
            // PNG is lossless and must match exactly; JPEG may drift by up to 24 per channel.
            int tolerance = name.EndsWith(".png") ? 0 : 24;
            for (int i = 0; i < raster.Pixels.Length; i++)
            {
                Assert.InRange(back.Pixels[i], raster.Pixels[i] - tolerance, raster.Pixels[i] + tolerance);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// 118.11 pixels per centimetre times 2.54 is 300.0 per inch, read as 300 dpi. A resolution of
    /// 1 per inch and a bare aspect ratio both read as 0.
    /// </summary>
    [Theory]
    [InlineData(PixelResolutionUnit.PixelsPerCentimeter, 118.11, 300)]
    [InlineData(PixelResolutionUnit.PixelsPerInch, 1.0, 0)]
    [InlineData(PixelResolutionUnit.AspectRatio, 1.0, 0)]
    public void Codec_ReadsTheDpiInTheFilesUnit(PixelResolutionUnit unit, double value, int expectedDpi)
    {
        using var image = new Image<Rgba32>(4, 4);
        image.Metadata.ResolutionUnits = unit;
        image.Metadata.HorizontalResolution = value;
        image.Metadata.VerticalResolution = value;
        using var stream = new MemoryStream();
        image.SaveAsJpeg(stream, new JpegEncoder());
        stream.Position = 0;

        Assert.Equal(expectedDpi, new ImageSharpCodec().Decode(stream).Dpi);
    }

    [Fact]
    public void Codec_AFailedWriteLeavesNoTemporaryFile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The temporary file is written, then cannot be moved onto a folder of that name.
            string target = Directory.CreateDirectory(Path.Combine(dir, "page.png")).FullName;
            // Any IOException subtype is accepted.
            Assert.ThrowsAny<IOException>(() => new ImageSharpCodec().Encode(Gradient(2, 2, 0), target));
            // GetFiles lists only files, so the page.png folder does not count, and no temporary
            // file may remain.
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Compositor_PutsTheStampInTheTargetWithOpacityAndRotation()
    {
        PageRaster page = PageRaster.CreateFilled(200, 200, 255, 255, 255, 150);
        PageRaster stamp = PageRaster.CreateFilled(40, 20, 255, 0, 0);

        // Fitted to 80x40, turned a quarter to 40x80, centred in the 80x80 target: x 70..109, y 50..129.
        PageRaster result = new ImageSharpCompositor().Composite(page, stamp, new IntRect(50, 50, 80, 80), 0.5, 90);

        // The result keeps the page's 150 dpi.
        Assert.Equal(150, result.Dpi);
        // (90, 55) lies in the turned stamp. Red over white at 0.5 keeps red at 255 and brings
        // green to about 127.5.
        var half = result.GetPixel(90, 55);
        Assert.Equal(255, half.r);
        Assert.InRange(half.g, 120, 135);
        Assert.Equal((255, 255, 255, 255), result.GetPixel(60, 90)); // where the unturned stamp would lie
        Assert.Equal((255, 255, 255, 255), result.GetPixel(90, 140));
        // The input page is unchanged, because Composite returns a new raster.
        Assert.Equal((255, 255, 255, 255), page.GetPixel(90, 55));
    }

    [Theory]
    [InlineData(2.0, 0.0, 180, 20, 120, 20, 80, 40)]   // opacity above 1 is full; a target past the edge is pulled in
    [InlineData(1.0, 720.0, -30, -30, 0, 0, 80, 40)]   // whole turns are no rotation; pulled in at the top left
    public void Compositor_ClampsOpacityAndKeepsTheStampInThePage(double opacity, double rotation, int tx, int ty,
                                                                  int x, int y, int w, int h)
    {
        PageRaster page = PageRaster.CreateFilled(200, 100, 255, 255, 255);
        PageRaster stamp = PageRaster.CreateFilled(40, 20, 0, 0, 255);

        // A 40x20 stamp fills an 80x40 target exactly at scale 2. In the first case, 180 plus 80
        // passes the 200-wide page, so x moves to 120, and opacity 2 acts as 1. In the second, 720
        // degrees is two whole turns, and (-30, -30) moves to (0, 0).
        PageRaster result = new ImageSharpCompositor().Composite(page, stamp, new IntRect(tx, ty, 80, 40), opacity, rotation);

        for (int py = 0; py < 100; py++)
        {
            for (int px = 0; px < 200; px++)
            {
                bool inside = px >= x && px < x + w && py >= y && py < y + h;
                // Every pixel is checked: solid blue inside the expected rectangle and untouched
                // white outside, so no blended edge may appear.
                Assert.Equal(inside ? (0, 0, 255, 255) : (255, 255, 255, 255), result.GetPixel(px, py));
            }
        }
    }

    [Fact]
    public void Compositor_RefusesAnEmptyTarget()
    {
        PageRaster page = PageRaster.CreateFilled(10, 10, 255, 255, 255);
        // A zero-width target is refused even though its height is 5.
        Assert.Throws<ArgumentException>(() => new ImageSharpCompositor().Composite(page, page, new IntRect(0, 0, 0, 5), 1, 0));
    }

    [Fact]
    public void ShapeAnalyzer_FindsTheInkOfTheDemoStampAndNoneInAnEmptyVisual()
    {
        PageRaster demo = StampGraphics.CreateDemoStamp(140, 80);
        // In the 140x80 demo, the corner is transparent and the centre (70, 40) is opaque.
        Assert.Equal(0, demo.GetPixel(0, 0).a);
        Assert.Equal(255, demo.GetPixel(70, 40).a);

        Assert.NotNull(StampShapeAnalyzer.FromVisual(demo));
        // An all-zero buffer is fully transparent, so no shape is found and the analyzer returns
        // null.
        Assert.Null(StampShapeAnalyzer.FromVisual(new PageRaster(8, 8, new byte[8 * 8 * 4])));
    }

    /// <summary>
    /// The first two channel bytes grow by 10 per x and 15 per y and stay below 256 for the sizes
    /// used here: x 23 gives 230 and y 15 gives 225. The fourth byte is always 255.
    /// </summary>
    private static PageRaster Gradient(int w, int h, int dpi)
    {
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                px[i] = (byte)(x * 10);
                px[i + 1] = (byte)(y * 15);
                px[i + 2] = 128;
                px[i + 3] = 255;
            }
        }
        return new PageRaster(w, h, px, dpi);
    }
}

/*
 * Checks the page-numbering and timestamp overlays against the shared text renderer. Each module
 * is applied to a filled raster with a ModuleContext giving page and document positions, and its
 * output is compared pixel for pixel with a direct renderer Draw of the text it should show. The
 * footprint a module reserves must enclose every pixel it changes. Further tests pin the automatic
 * font size rules, defaults and format errors, alpha blending over a halo, and how MeasureRect
 * treats empty input and text larger than the page.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Modules;
using Xunit;

namespace SeltaLor.Tests;

public class OverlayModuleTests
{
    /// <summary>
    /// A 400 by 200 page at 96 dpi; Margin is the edge gap, in pixels, that the position checks
    /// expect.
    /// </summary>
    private const int W = 400, H = 200, Dpi = 96, Margin = 24;

    // Page 2 of 3 in document 2 of 5, page 7 of 20 across the batch.
    private static readonly ModuleContext Batch = new ModuleContext(1, 3, W, H, Dpi, null, 1, 5, 6, 20);

    /// <summary>
    /// Fixed 12 pt stamp with a UTC+1 offset; the expected text shows 14:30, the hour as given, not
    /// one converted to UTC.
    /// </summary>
    private static TimestampOptions Stamped(OverlayPosition position) =>
        new TimestampOptions(new DateTimeOffset(2026, 3, 5, 14, 30, 0, TimeSpan.FromHours(1)))
        {
            Format = "dd/MM/yyyy HH:mm",
            Prefix = "Déposé le ",
            Position = position,
            SizeMode = OverlaySizeMode.Fixed,
            FontSizePt = 12,
        };

    [Theory]
    [InlineData(OverlayPosition.TopLeft)]
    [InlineData(OverlayPosition.TopCenter)]
    [InlineData(OverlayPosition.TopRight)]
    [InlineData(OverlayPosition.BottomLeft)]
    [InlineData(OverlayPosition.BottomCenter)]
    [InlineData(OverlayPosition.BottomRight)]
    public void Overlays_PaintAtThePositionGivenAndReserveWhatTheyPaint(OverlayPosition position)
    {
        // Both overlays share the row's position; each is checked on its own fresh page.
        var modules = new IPageModule[]
        {
            new PageNumberingModule(new NumberingOptions { Unit = NumberingUnit.Piece, Position = position, SizeMode = OverlaySizeMode.Fixed, FontSizePt = 12 }),
            new TimestampModule(Stamped(position)),
        };
        foreach (IPageModule module in modules)
        {
            // A flat non-white fill, so ink and any lighter halo both differ from the background
            // and count in the ink box.
            PageRaster page = PageRaster.CreateFilled(W, H, 200, 210, 220, Dpi);

            PageRaster painted = module.Apply(page, in Batch);
            IntRect ink = InkBox(page, painted);
            // Each module here also implements IReservesContent; painted pixels must lie inside
            // its reservation so reserved space covers everything drawn.
            IntRect reserved = ((IReservesContent)module).ReserveFootprint(in Batch)!.Value;

            Assert.True(ink.X >= reserved.X && ink.Y >= reserved.Y && ink.Right <= reserved.Right && ink.Bottom <= reserved.Bottom,
                        $"{module.Name}: ink {ink} outside {reserved}");
            // The column comes from the enum name: Left, Right, otherwise centre.
            string column = position.ToString().Contains("Left") ? "left" : position.ToString().Contains("Right") ? "right" : "centre";
            switch (column)
            {
                // Left ink starts from one pixel before to four after the margin; right ink
                // mirrors that; for centre, X + Right is twice the midpoint and must be within 6
                // of the page width.
                case "left": Assert.InRange(ink.X, Margin - 1, Margin + 4); break;
                case "right": Assert.InRange(ink.Right, W - Margin - 4, W - Margin + 1); break;
                default: Assert.InRange(ink.X + ink.Right, W - 6, W + 6); break;
            }
            // Top rows allow the ink to start up to 6 px below the margin, bottom rows to end up
            // to 8 px above it.
            if (position.ToString().StartsWith("Top")) { Assert.InRange(ink.Y, Margin - 1, Margin + 6); }
            else { Assert.InRange(ink.Bottom, H - Margin - 8, H - Margin + 1); }
        }
    }

    /// <summary>
    /// With the context below: document index 1 of 5 gives Pièce 2 / 5, page index 1 of 3 gives 2 /
    /// 3, global index 6 of 20 gives 7 / 20, a global count of 0 drops the total, and start 10 with
    /// pad 3 gives 011 over a last number of 3 + 9 = 12.
    /// </summary>
    [Theory]
    [InlineData(NumberingUnit.Piece, NumberingScope.PerDocument, 1, 0, true, 3, 20, "Pièce 2 / 5")]
    [InlineData(NumberingUnit.Page, NumberingScope.PerDocument, 1, 0, true, 3, 20, "Page 2 / 3")]
    [InlineData(NumberingUnit.Page, NumberingScope.Continuous, 1, 0, true, 3, 20, "Page 7 / 20")]
    [InlineData(NumberingUnit.Page, NumberingScope.Continuous, 1, 0, true, 3, 0, "Page 7")]
    [InlineData(NumberingUnit.Page, NumberingScope.PerDocument, 10, 3, true, 3, 20, "Page 011 / 12")]
    [InlineData(NumberingUnit.Page, NumberingScope.PerDocument, 1, 0, false, 3, 20, "Page 2")]
    public void Numbering_CountsPerDocumentOrAcrossTheBatch(NumberingUnit unit, NumberingScope scope, int start, int pad,
                                                           bool showTotal, int pageCount, int globalPageCount, string expected)
    {
        var options = new NumberingOptions
        {
            Prefix = unit == NumberingUnit.Piece ? "Pièce " : "Page ",
            Unit = unit, Scope = scope, StartNumber = start, PadWidth = pad, ShowTotal = showTotal,
            SizeMode = OverlaySizeMode.Fixed, FontSizePt = 12,
        };
        // Page index 1, document index 1 of 5, global page index 6; pageCount and the global count
        // vary by row.
        var context = new ModuleContext(1, pageCount, W, H, Dpi, null, 1, 5, 6, globalPageCount);
        PageRaster page = PageRaster.CreateFilled(W, H, 255, 255, 255, Dpi);

        PageRaster painted = new PageNumberingModule(options).Apply(page, in context);

        // The reference draws the expected string at bottom centre, 12 pt, with the options'
        // colour and margin; equal pixels show the module built exactly that string and that
        // bottom centre is the default position.
        PageRaster reference = new TextOverlayRenderer().Draw(page, expected, OverlayPosition.BottomCenter, 12, Dpi,
                                                              options.R, options.G, options.B, options.A, options.MarginPx);
        Assert.Equal(reference.Pixels, painted.Pixels);
    }

    [Fact]
    public void Timestamp_PaintsThePrefixAndTheDateInTheInvariantFormat()
    {
        TimestampOptions options = Stamped(OverlayPosition.BottomRight);
        PageRaster page = PageRaster.CreateFilled(W, H, 255, 255, 255, Dpi);

        // The format runs in the invariant culture, so / stays a slash whatever the machine's date
        // separator would be.
        PageRaster painted = new TimestampModule(options).Apply(page, in Batch);

        PageRaster reference = new TextOverlayRenderer().Draw(page, "Déposé le 05/03/2026 14:30", OverlayPosition.BottomRight, 12, Dpi,
                                                              options.R, options.G, options.B, options.A, options.MarginPx);
        Assert.Equal(reference.Pixels, painted.Pixels);
    }

    /// <summary>
    /// Auto size is 2.2 % of the width for numbering and 2 % for the date, capped at 28 and 26 pt,
    /// never below the size set; fixed size is at least 1 pt: 1000 px gives 22 and 20, 2000 px hits
    /// the caps.
    /// </summary>
    [Theory]
    [InlineData(false, OverlaySizeMode.Auto, 1000, 10.0, 22.0)]  // 2.2 % of the width
    [InlineData(false, OverlaySizeMode.Auto, 2000, 10.0, 28.0)]  // capped
    [InlineData(false, OverlaySizeMode.Auto, 100, 10.0, 10.0)]   // never below the size set
    [InlineData(false, OverlaySizeMode.Fixed, 1000, 0.5, 1.0)]   // at least 1 pt
    [InlineData(true, OverlaySizeMode.Auto, 1000, 9.0, 20.0)]    // 2 % for the date
    [InlineData(true, OverlaySizeMode.Auto, 2000, 9.0, 26.0)]
    [InlineData(true, OverlaySizeMode.Fixed, 1000, 0.5, 1.0)]
    public void Overlays_SizeTheirTextFromThePageWidthOrTheSizeSet(bool timestamp, OverlaySizeMode mode, int width, double sizePt, double expectedPt)
    {
        // At 72 dpi one point is one pixel, so the width percentages map straight to points.
        var context = new ModuleContext(0, 1, width, 300, 72, null);
        IReservesContent module = timestamp
            ? new TimestampModule(new TimestampOptions(DateTimeOffset.UnixEpoch) { SizeMode = mode, FontSizePt = sizePt })
            : new PageNumberingModule(new NumberingOptions { SizeMode = mode, FontSizePt = sizePt });
        string text = timestamp ? "01/01/1970" : "Page 1 / 1";
        OverlayPosition position = timestamp ? OverlayPosition.BottomRight : OverlayPosition.BottomCenter;

        // The expected rectangle measures the default text at the expected size, 24 px margin, on
        // a 300 px high page.
        IntRect expected = new TextOverlayRenderer().MeasureRect(text, position, expectedPt, 72, 24, width, 300);
        Assert.Equal(expected, module.ReserveFootprint(in context));
    }

    [Fact]
    public void Overlays_OptionsAndFormatErrors()
    {
        var context = new ModuleContext(0, 2, W, H, Dpi, null);
        // Null options reserve the same footprint as default options.
        Assert.Equal(new PageNumberingModule(new NumberingOptions()).ReserveFootprint(in context),
                     new PageNumberingModule(null!).ReserveFootprint(in context));
        // Default options count pages and label them as pages.
        var defaults = new NumberingOptions();
        PageRaster blank = PageRaster.CreateFilled(W, H, 255, 255, 255, Dpi);
        // Defaults draw Page 1 / 2 for page index 0 of 2 at 10 pt, bottom centre.
        Assert.Equal(new TextOverlayRenderer().Draw(blank, "Page 1 / 2", OverlayPosition.BottomCenter, 10, Dpi,
                                                    defaults.R, defaults.G, defaults.B, defaults.A, defaults.MarginPx).Pixels,
                     new PageNumberingModule(defaults).Apply(blank, in context).Pixels);
        // Unlike numbering, the timestamp module refuses null options at construction.
        Assert.Throws<ArgumentNullException>(() => new TimestampModule(null!));

        // A lone % is not a valid custom date format, and both measuring and painting format the
        // text, so both throw.
        var badFormat = new TimestampModule(new TimestampOptions(DateTimeOffset.UnixEpoch) { Format = "%" });
        Assert.Throws<FormatException>(() => badFormat.ReserveFootprint(in context));
        Assert.Throws<FormatException>(() => badFormat.Apply(PageRaster.CreateFilled(W, H, 255, 255, 255), in context));
    }

    [Fact]
    public void Renderer_BlendsTheInkWithItsAlphaOverALightHalo()
    {
        var renderer = new TextOverlayRenderer();
        PageRaster grey = PageRaster.CreateFilled(W, H, 128, 128, 128, Dpi);

        // Opaque black ink, then the same text with alpha 0.
        PageRaster solid = renderer.Draw(grey, "Pièce 1", OverlayPosition.TopLeft, 24, Dpi, 0, 0, 0, 255, Margin);
        PageRaster unseen = renderer.Draw(grey, "Pièce 1", OverlayPosition.TopLeft, 24, Dpi, 0, 0, 0, 0, Margin);

        int black = 0, lighter = 0;
        // Pixels are four bytes each with alpha at offset 3; only the first colour channel is
        // checked for ink and halo.
        for (int i = 0; i < solid.Pixels.Length; i += 4)
        {
            Assert.Equal(255, solid.Pixels[i + 3]);
            if (solid.Pixels[i] == 0) { black++; }
            if (solid.Pixels[i] > 128) { lighter++; }
        }
        // Enough pure black ink and enough pixels lighter than the grey show both the ink and its
        // halo.
        Assert.True(black > 50 && lighter > 50, $"black {black}, halo {lighter}");
        // Zero alpha leaves every pixel as it was, and empty text returns the very same raster
        // instance.
        Assert.Equal(grey.Pixels, unseen.Pixels);
        Assert.Same(grey, renderer.Draw(grey, "", OverlayPosition.TopLeft, 24, Dpi, 0, 0, 0, 255, Margin));
    }

    [Fact]
    public void Renderer_MeasureRectRules()
    {
        var renderer = new TextOverlayRenderer();
        // A dpi of 0 measures exactly like 96.
        Assert.Equal(renderer.MeasureRect("Pièce 1", OverlayPosition.TopLeft, 12, 96, 10, W, H),
                     renderer.MeasureRect("Pièce 1", OverlayPosition.TopLeft, 12, 0, 10, W, H));
        // Empty text or a page of zero width yields an empty rectangle.
        Assert.True(renderer.MeasureRect("", OverlayPosition.TopLeft, 12, 96, 10, W, H).IsEmpty);
        Assert.True(renderer.MeasureRect("Pièce 1", OverlayPosition.TopLeft, 12, 96, 10, 0, H).IsEmpty);

        // Wider and taller than the page: pinned at the margin, then cut at the page's edges.
        IntRect big = renderer.MeasureRect("Pièce 1 / 1", OverlayPosition.BottomCenter, 40, 96, 10, 100, 30);
        // The result, x 9 to 100 and y 9 to 30, ends exactly at the right and bottom edges of the
        // 100 by 30 page.
        Assert.Equal(new IntRect(9, 9, 91, 21), big);
    }

    /// <summary>
    /// Bounding box of every pixel that differs between the two rasters, turning inclusive minimum
    /// and maximum into width and height.
    /// </summary>
    private static IntRect InkBox(PageRaster before, PageRaster after)
    {
        // Sentinels that any differing pixel replaces; x1 stays -1 only when nothing differs.
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
        for (int y = 0; y < before.Height; y++)
        {
            for (int x = 0; x < before.Width; x++)
            {
                if (before.GetPixel(x, y) == after.GetPixel(x, y)) { continue; }
                x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
            }
        }
        // Fails the test instead of returning a box of negative size when nothing was painted.
        Assert.True(x1 >= 0, "nothing painted");
        return new IntRect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }
}

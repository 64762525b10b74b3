using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.OpenCv;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.PdfRaster;
using SeltaLor.Engine.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SeltaLor.Tests;

/// <summary>Small pages and documents generated for the engine tests, and the engine as the app joins it.</summary>
internal static class TestInputs
{
    public static readonly PageRaster Red = PageRaster.CreateFilled(80, 40, 255, 0, 0);
    public static readonly PageRaster Blue = PageRaster.CreateFilled(80, 40, 0, 0, 255);

    public static StampEngine Engine() =>
        new(new OpenCvVisionBackend(), new ImageSharpCodec(), new ImageSharpCompositor(), new DocnetPdfRasterizer());

    /// <summary>An 80×40 px stamp (no sizing), red unless told, with the job's defaults.</summary>
    public static StampJob Job(PageRaster? visual = null) =>
        new(new StampDefinition(80, 40, 0.5, 0.1)) { StampVisual = visual ?? Red };

    /// <summary>PNG of a white page covered with 6×6 black dots every 8 px, except inside the free rectangles.</summary>
    public static byte[] DottedPng(int w, int h, params Rectangle[] free)
    {
        using var img = new Image<Rgba32>(w, h, Color.White);
        for (int y = 0; y < h; y += 8)
            for (int x = 0; x < w; x += 8)
            {
                var dot = new Rectangle(x, y, 6, 6);
                if (free.Any(f => f.IntersectsWith(dot))) continue;
                for (int j = y; j < Math.Min(h, y + 6); j++)
                    for (int i = x; i < Math.Min(w, x + 6); i++)
                        img[i, j] = Color.Black;
            }
        using var ms = new MemoryStream();
        img.SaveAsPng(ms);
        return ms.ToArray();
    }

    public static byte[] BlankPng(int w, int h) => DottedPng(w, h, new Rectangle(0, 0, w, h));

    /// <summary>A 200×200 pt PDF page whose top half is lines of text.</summary>
    public static byte[] TextPdf(int pages = 1)
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        for (int p = 0; p < pages; p++)
        {
            var page = b.AddPage(200, 200);
            for (int y = 186; y > 100; y -= 10)
                page.AddText("Lorem ipsum dolor sit amet, consectetur adipiscing", 8, new PdfPoint(6, y), font);
        }
        return b.Build();
    }

    /// <summary>A PDF with no text: each page is one PNG drawn over the whole 200×200 pt page.</summary>
    public static byte[] ScannedPdf(params byte[][] pagePngs)
    {
        var b = new PdfDocumentBuilder();
        foreach (byte[] png in pagePngs)
            b.AddPage(200, 200).AddPng(png, new PdfRectangle(0, 0, 200, 200));
        return b.Build();
    }

    public static bool IsColour(PageRaster page, int x, int y, PageRaster colour)
    {
        var (r, g, b, _) = page.GetPixel(x, y);
        var (cr, cg, cb, _) = colour.GetPixel(0, 0);
        return (r, g, b) == (cr, cg, cb);
    }

    public static string Write(string dir, string name, byte[] bytes)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}

/// <summary>A fresh temporary folder per test, deleted afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("seltalor-").FullName;

    public void Dispose() => Directory.Delete(Dir, true);
}

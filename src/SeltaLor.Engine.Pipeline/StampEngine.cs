using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Modules;
using SeltaLor.Engine.Pdf;
using SeltaLor.Engine.Placement;
using SeltaLor.Engine.Processing;
using SeltaLor.Engine.Vision;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace SeltaLor.Engine.Pipeline
{
  /// <summary>
  /// Stamps every page of one input: route, render, content mask, sizing, placement on the mask,
  /// compositing, then the page modules. Every rectangle it returns is in page-raster pixels.
  /// It keeps no per-call state, so one instance serves the UI, the preview and the batch at once.
  /// </summary>
  public sealed class StampEngine
  {
    private readonly IContentMaskExtractor _vision;
    private readonly IImageCodec _codec;
    private readonly IImageCompositor _compositor;
    private readonly IPdfRasterizer _rasterizer;
    private readonly PdfPigContentExtractor _pdfContent = new PdfPigContentExtractor();
    private readonly StampPlacer _placer = new StampPlacer();
    private readonly OverprintPlacer _overprint = new OverprintPlacer();

    public StampEngine(IContentMaskExtractor vision, IImageCodec codec, IImageCompositor compositor, IPdfRasterizer rasterizer)
    {
      _vision     = vision     ?? throw new ArgumentNullException("vision");
      _codec      = codec      ?? throw new ArgumentNullException("codec");
      _compositor = compositor ?? throw new ArgumentNullException("compositor");
      _rasterizer = rasterizer ?? throw new ArgumentNullException("rasterizer");
    }

    /// <summary>
    /// Hands each page to <paramref name="visitor"/> (page, page count) as soon as it is done, in
    /// page order. Pages are rendered one at a time, so only one page raster is alive at once.
    /// </summary>
    public void ProcessFileStreaming(string path, StampJob job, BatchNumberingContext numbering,
                                     Action<StampedPage, int> visitor, CancellationToken cancellationToken)
      => Process(path, i => job, numbering, visitor, cancellationToken);

    public IReadOnlyList<StampedPage> ProcessFile(string path, StampJob job) => ProcessFile(path, i => job);

    /// <summary><paramref name="jobForPage"/> receives the 0-based page index.</summary>
    public IReadOnlyList<StampedPage> ProcessFile(string path, Func<int, StampJob> jobForPage)
    {
      var pages = new List<StampedPage>();
      Process(path, jobForPage, BatchNumberingContext.Single, (page, count) => pages.Add(page), CancellationToken.None);
      return pages;
    }

    /// <summary>A single raster already in memory (scan, preview). The input raster is left unchanged.</summary>
    public StampedPage ProcessScanRaster(PageRaster page, StampJob job, BatchNumberingContext? batch = null)
    {
      IntRect? previous = null;
      return StampPage(page, PageRoute.Image, null, 0, 1, job, batch ?? BatchNumberingContext.Single,
                       ref previous, Stopwatch.StartNew(), CancellationToken.None);
    }

    private void Process(string path, Func<int, StampJob> jobForPage, BatchNumberingContext numbering,
                         Action<StampedPage, int> visitor, CancellationToken ct)
    {
      // The previous placement is kept per document, for KeepPageConsistency.
      IntRect? previous = null;
      switch (InputRouting.FromPath(path))
      {
        case InputKind.Image:
          {
            ct.ThrowIfCancellationRequested();
            var sw = Stopwatch.StartNew();
            StampJob job = jobForPage(0);
            visitor(StampPage(_codec.Decode(path), PageRoute.Image, null, 0, 1, job, numbering, ref previous, sw, ct), 1);
            return;
          }
        case InputKind.Pdf:
          // PdfPig gives the page count and the native content; the rasterizer gives the pixels.
          using (PdfDocument doc = PdfDocument.Open(path))
          using (IPdfRasterHandle handle = _rasterizer.Open(path))
          {
            int count = doc.NumberOfPages;
            for (int i = 0; i < count; i++)
            {
              ct.ThrowIfCancellationRequested();
              var sw = Stopwatch.StartNew();
              StampJob job = jobForPage(i);
              Page pdfPage = doc.GetPage(i + 1);
              PageRoute route = _pdfContent.IsLikelyScanned(pdfPage) ? PageRoute.PdfScanned : PageRoute.PdfNative;
              int dpi = RenderBudget.ClampDpiForPagePoints(job.PdfRenderDpi, pdfPage.Width, pdfPage.Height);
              // A page that fails to render throws, and so fails its whole document.
              PageRaster raster = handle.RenderPage(i, dpi);
              visitor(StampPage(raster, route, route == PageRoute.PdfNative ? pdfPage : null, i, count, job,
                                numbering, ref previous, sw, ct), count);
            }
          }
          return;
        default:
          throw new NotSupportedException("Format d'entrée non pris en charge : " + path);
      }
    }

    private StampedPage StampPage(PageRaster raster, PageRoute route, Page? nativePage, int index, int count, StampJob job,
                                  BatchNumberingContext numbering, ref IntRect? previous, Stopwatch sw, CancellationToken ct)
    {
      // Layer 0 is the primary stamp, drawn first; a job without Stamps has the one layer Stamp/StampVisual.
      IReadOnlyList<StampLayer> layers = job.Stamps != null && job.Stamps.Count > 0
        ? job.Stamps
        : new[] { new StampLayer(job.Stamp, job.StampVisual) };

      // Overprint places only the primary stamp, centred over the content; no mask is needed.
      IReadOnlyList<PlacementResult> placed = job.Mode == StampMode.Overprint
        ? new[] { _overprint.Place(raster.Width, raster.Height, job.Overprint) }
        : PlaceOnMask(raster, nativePage, index, count, job, layers, numbering, previous, ct);

      PlacementResult primary = placed[0];
      if (!primary.IsPlaced) return StampedPage.Manual(index, route, primary.Reason);
      if (primary.IsCleanPlacement) previous = primary.Rectangle;

      // Only clean and overprint placements are burnt in; a least-dense one waits for validation.
      PageRaster image = raster;
      for (int i = 0; i < placed.Count; i++)
      {
        PlacementResult p = placed[i];
        PageRaster visual = layers[i].Visual;
        if (!p.IsAutoComposited || visual == null || p.Rectangle!.Value.IsEmpty) continue;
        IntRect rect = p.Rectangle.Value;
        image = p.Status == PlacementStatus.PlacedOverprint
          ? _compositor.Composite(image, visual, in rect, job.Overprint.Opacity, p.OverprintAngleDegrees)
          : _compositor.Composite(image, visual, in rect, layers[i].Definition.Opacity, layers[i].Definition.RotationDegrees);
      }

      ModuleContext ctx = Context(raster, index, count, numbering, primary.IsAutoComposited ? primary.Rectangle : null);
      foreach (IPageModule module in job.Modules) image = module.Apply(image, in ctx);

      return new StampedPage(index, route, primary, image, primary.Rectangle, sw.ElapsedMilliseconds,
                             placed.Count > 1 ? placed : null!);
    }

    /// <summary>
    /// Cases 1-3 on the page's content mask: native PDF pages are masked from PdfPig at the render
    /// dpi, scans and images by the vision backend. Sizes go from raster pixels to mask cells and
    /// the placements come back to raster pixels.
    /// </summary>
    private IReadOnlyList<PlacementResult> PlaceOnMask(PageRaster raster, Page? nativePage, int index, int count, StampJob job,
                                                       IReadOnlyList<StampLayer> layers, BatchNumberingContext numbering,
                                                       IntRect? previous, CancellationToken ct)
    {
      int rw = raster.Width, rh = raster.Height;
      ContentMask mask = nativePage != null
        ? _pdfContent.ExtractPage(nativePage, raster.Dpi, out _, out _)
        : _vision.Extract(raster.ToGrayPage(), job.Vision);
      int f = RenderBudget.PlacementDownscale(mask.Width, mask.Height);
      if (f > 1) mask = Decimate(mask, f);
      double sx = rw / (double)mask.Width, sy = rh / (double)mask.Height;

      // Module footprints (numbering, timestamp) are reserved, rounded outward, so the stamp avoids them.
      ModuleContext ctx = Context(raster, index, count, numbering, null);
      foreach (IPageModule module in job.Modules)
      {
        if (module is IReservesContent reserving && reserving.ReserveFootprint(in ctx) is { } fp && !fp.IsEmpty)
        {
          int x0 = (int)Math.Floor(fp.X / sx), y0 = (int)Math.Floor(fp.Y / sy);
          mask.Fill(new IntRect(x0, y0, (int)Math.Ceiling(fp.Right / sx) - x0, (int)Math.Ceiling(fp.Bottom / sy) - y0), true);
        }
      }

      var defs = new List<StampDefinition>(layers.Count);
      foreach (StampLayer layer in layers)
      {
        StampDefinition d = job.Sizing?.Resolve(layer.Definition, rw, rh, raster.Dpi) ?? layer.Definition;
        defs.Add(new StampDefinition(Math.Max(1, (int)Math.Round(d.DesiredWidth / sx)), Math.Max(1, (int)Math.Round(d.DesiredHeight / sy)),
                                     d.MinScale, d.ReductionStep, d.Opacity, d.RotationDegrees, d.ShapeMask));
      }
      BusinessProfile pp = job.Sizing?.ResolveProfile(job.Profile, rw) ?? job.Profile;
      double s = Math.Min(sx, sy);
      var profile = new BusinessProfile
      {
        Name = pp.Name,
        PreferredAnchor = pp.PreferredAnchor,
        SafetyMarginPx = (int)Math.Ceiling(pp.SafetyMarginPx / s),
        EdgeMarginPx = (int)Math.Ceiling(pp.EdgeMarginPx / s),
        SearchStep = pp.SearchStep,
        CornerWeight = pp.CornerWeight,
        ConsistencyWeight = pp.ConsistencyWeight
      };

      IntRect? zone = job.Scope?.Resolve(mask.Width, mask.Height);
      IntRect? prev = job.KeepPageConsistency && previous is { } pr ? Scale(pr, 1 / sx, 1 / sy) : (IntRect?)null;
      IReadOnlyList<PlacementResult> found = defs.Count == 1
        ? new[] { _placer.Place(mask, defs[0], profile, prev, job.ProposeLeastDense, zone, ct) }
        : _placer.PlaceMany(mask, defs, profile, prev, job.ProposeLeastDense, zone, 5, ct);

      var mapped = new PlacementResult[found.Count];
      for (int i = 0; i < found.Count; i++)
      {
        PlacementResult p = found[i];
        if (p.Rectangle is not { } r) { mapped[i] = p; continue; }
        IntRect rr = Scale(r, sx, sy).ClampTo(rw, rh);
        mapped[i] = p.Status == PlacementStatus.PlacedFullSize ? PlacementResult.FullSize(rr)
          : p.Status == PlacementStatus.PlacedReducedSize ? PlacementResult.Reduced(rr, p.AppliedScale)
          : PlacementResult.LeastDense(rr, p.AppliedScale, p.OverlapCells, p.OverlapFraction, p.Reason);
      }
      return mapped;
    }

    /// <summary>Page numbering of one page. A batch total of 0 is unknown; a single document's total is its page count.</summary>
    private static ModuleContext Context(PageRaster page, int index, int count, BatchNumberingContext b, IntRect? stampRect)
      => new ModuleContext(index, count, page.Width, page.Height, page.Dpi, stampRect,
                           b.DocumentIndex, b.DocumentCount, b.PageOffset + index,
                           b.GlobalPageCount > 0 ? b.GlobalPageCount : (b.DocumentCount <= 1 ? count : 0));

    /// <summary>Each edge scaled and rounded on its own.</summary>
    private static IntRect Scale(IntRect r, double sx, double sy)
    {
      int x = (int)Math.Round(r.X * sx), y = (int)Math.Round(r.Y * sy);
      return new IntRect(x, y, (int)Math.Round(r.Right * sx) - x, (int)Math.Round(r.Bottom * sy) - y);
    }

    /// <summary>A cell of the reduced grid is occupied when any cell it covers is.</summary>
    private static ContentMask Decimate(ContentMask mask, int f)
    {
      var reduced = new ContentMask((mask.Width + f - 1) / f, (mask.Height + f - 1) / f);
      for (int y = 0; y < mask.Height; y++)
        for (int x = 0; x < mask.Width; x++)
          if (mask[x, y]) reduced[x / f, y / f] = true;
      return reduced;
    }
  }
}

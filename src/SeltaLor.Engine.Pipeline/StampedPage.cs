using System.Collections.Generic;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;

namespace SeltaLor.Engine.Pipeline
{
  /// <summary>
  /// Single-page output consumed by the streaming visitor. Carries the
  /// per-page facts report/audit need; for pages that were not rendered
  /// (e.g. <see cref="Manual"/>) <see cref="Image"/> is null.
  /// </summary>
  public sealed class StampedPage
  {
    /// <summary>0-based page index within its source document.</summary>
    public int PageIndex { get; }

    /// <summary>
    /// Placement is the primary result. Status and ToPageResult read only this one, not the rest of
    /// Placements.
    /// </summary>
    public PageRoute Route { get; }
    public PlacementResult Placement { get; }

    /// <summary>All placement results of the page; a single-result page holds
    /// just <see cref="Placement"/>.</summary>
    public IReadOnlyList<PlacementResult> Placements { get; }

    /// <summary>Rasterised output page (with the stamp burnt in). Null when
    /// no image output is produced for the page.</summary>
    public PageRaster Image { get; }

    /// <summary>Page rectangle in raster pixels. Null when the page could not
    /// be rendered.</summary>
    public IntRect? PagePlacement { get; }

    /// <summary>
    /// Manual pages record 0 here.
    /// </summary>
    public long ElapsedMs { get; }

    public StampedPage(int pageIndex, PageRoute route, PlacementResult placement,
      PageRaster image, IntRect? pagePlacement, long elapsedMs,
      IReadOnlyList<PlacementResult> placements = null)
    {
      PageIndex = pageIndex; Route = route; Placement = placement;
      Image = image; PagePlacement = pagePlacement; ElapsedMs = elapsedMs;
      // When no list is given, Placements holds exactly the primary placement, so it is never
      // null.
      Placements = placements ?? new[] { placement };   // single-result pages unchanged
    }

    /// <summary>
    /// This requires a non-null Placement. Output naming passes it to OutputNaming for every
    /// rendered page.
    /// </summary>
    public SeltaLor.Engine.Model.PlacementStatus Status { get { return Placement.Status; } }

    /// <summary>Never-accepted page: Manual, image null.</summary>
    public static StampedPage Manual(int pageIndex, PageRoute route, string reason)
      => new StampedPage(pageIndex, route, PlacementResult.Manual(reason), null, null, 0);

    /// <summary>Page facts → report/audit vocabulary. <paramref name="outputPath"/>
    /// is null when no image was written for the page.</summary>
    public PageResult ToPageResult(string outputPath)
      => new PageResult(PageIndex, Route, Placement, outputPath, ElapsedMs);
  }
}

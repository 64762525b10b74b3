using System;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Placement;

/// <summary>
/// Case 4: the mark cannot physically be placed (e.g. a photograph or a
/// scanned receipt), so it is drawn <i>on top</i> of the existing content,
/// centered on the page and recorded as an explicit result.
///
/// Sits in the same chain as <see cref="StampPlacer"/> but never searches for a free rectangle.
/// </summary>
public sealed class OverprintPlacer
{
    public PlacementResult Place(int pageWidth, int pageHeight, OverprintOptions options)
    {
        if (pageWidth <= 0) throw new ArgumentOutOfRangeException(nameof(pageWidth));
        if (pageHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pageHeight));
        if (options is null) throw new ArgumentNullException(nameof(options));

        // A non-positive scale falls back to 0.7, matching the options default. A scale above 1 is
        // capped so the overlay never exceeds the page.
        var scale = options.ScaleToPage <= 0 ? 0.7 : options.ScaleToPage;
        if (scale > 1) scale = 1;

        // Width and height stay in [1, page size], so a tiny page or scale still gives a drawable
        // rectangle.
        var w = Math.Max(1, Math.Min(pageWidth, (int)Math.Round(scale * pageWidth, MidpointRounding.AwayFromZero)));
        var h = Math.Max(1, Math.Min(pageHeight, (int)Math.Round(scale * pageHeight, MidpointRounding.AwayFromZero)));

        // Integer halving puts any odd leftover pixel on the right or bottom side.
        var x = (pageWidth - w) / 2;
        var y = (pageHeight - h) / 2;

        var rect = new IntRect(x, y, w, h);
        var angle = ResolveAngle(pageWidth, pageHeight, options);

        return PlacementResult.Overprint(rect, angle);
    }

    /// <summary>
    /// Angle actually applied. Only the diagonal layout is rotated: a
    /// diagonal banner with a 0 angle would be a plain horizontal band, so an
    /// angle of (almost) 0 there falls back to the page diagonal.
    /// </summary>
    public static double ResolveAngle(int pageWidth, int pageHeight, OverprintOptions options)
    {
        if (options.Layout != OverprintLayout.Diagonal)
            return 0;

        // The tolerance treats float noise around 0 as "no angle".
        if (Math.Abs(options.AngleDegrees) > 0.0001)
            return options.AngleDegrees;

        // Negative so the banner rises from bottom-left to top-right, taking the y-down page axes
        // as assumed. For example, 3:4 landscape (800×600) gives about −36.87°.
        return -Math.Atan2(pageHeight, pageWidth) * 180.0 / Math.PI;
    }
}

using System;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Placement;

/// <summary>
/// Summed-area table over a <see cref="ContentMask"/>: the number of content
/// pixels inside any rectangle in O(1). This is what lets placement compare
/// thousands of candidate positions without re-scanning the mask each time.
///
/// One 64-bit cell per pixel, plus a zero row and column.
/// </summary>
public sealed class IntegralImage
{
    /// <summary>
    /// Cell (x+1, y+1) holds the content count of the rectangle [0..x] by [0..y]. The extra zero
    /// row and column remove bounds checks for rectangles touching the top or left edge.
    /// </summary>
    private readonly long[] _sat;   // (width+1) x (height+1), zero on row/column 0
    private readonly int _w;
    private readonly int _h;
    private readonly int _stride;

    public IntegralImage(ContentMask mask)
    {
        if (mask is null) throw new ArgumentNullException(nameof(mask));

        _w = mask.Width;
        _h = mask.Height;
        _stride = _w + 1;

        // The whole array length must fit in an int index. Checking in long keeps the
        // multiplication itself from overflowing.
        if ((long)_stride * (_h + 1) > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(mask), "Masque trop grand pour une image intégrale managée.");

        _sat = new long[_stride * (_h + 1)];
        var cells = mask.Cells;

        for (var y = 0; y < _h; y++)
        {
            long rowSum = 0;
            var rowBase = (y + 1) * _stride;
            var prevBase = y * _stride;
            var cellBase = y * _w;
            for (var x = 0; x < _w; x++)
            {
                if (cells[cellBase + x]) rowSum++;
                // Each cell is the cell above plus the running sum of the current row, so a single
                // pass builds the table.
                _sat[rowBase + (x + 1)] = _sat[prevBase + (x + 1)] + rowSum;
            }
        }
    }

    public int Width => _w;
    public int Height => _h;

    /// <summary>Number of content pixels in <paramref name="rect"/> (clamped to page bounds).</summary>
    public long CountInRegion(in IntRect rect)
    {
        // Clamping lets callers pass margin-inflated rectangles that stick out of the page. The
        // part outside counts as empty.
        var r = rect.ClampTo(_w, _h);
        if (r.IsEmpty) return 0;

        var x0 = r.X;
        var y0 = r.Y;
        var x1 = r.Right;     // exclusive
        var y1 = r.Bottom;

        var a = _sat[y0 * _stride + x0];
        var b = _sat[y0 * _stride + x1];
        var c = _sat[y1 * _stride + x0];
        var d = _sat[y1 * _stride + x1];
        // Inclusion–exclusion: d minus the strips above (b) and to the left (c), plus the corner a
        // that was subtracted twice.
        return d - b - c + a;
    }

    public bool IsRegionEmpty(in IntRect rect) => CountInRegion(rect) == 0;
}

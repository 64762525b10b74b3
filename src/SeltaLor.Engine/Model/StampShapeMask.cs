/*
 * Represents a stamp's shape as a coarse row-major grid of cells that carry ink or not. FromAlpha
 * builds that grid from an 8-bit alpha channel by splitting the source into near-equal blocks and
 * marking a cell when enough of its pixels are opaque enough; ChooseGrid picks grid dimensions
 * that follow the source's aspect ratio. The constructor copies the cell array and counts inked
 * cells once, and nothing changes them afterwards.
 */
using System;

namespace SeltaLor.Engine.Model
{
    public sealed class StampShapeMask
    {
        private readonly bool[] _cells;

        public int GridWidth { get; }
        public int GridHeight { get; }

        public int InkCellCount { get; }

        public bool IsFullyInked
        {
            // True only when every cell is inked.
            get { return InkCellCount == GridWidth * GridHeight; }
        }

        public StampShapeMask(int gridWidth, int gridHeight, bool[] cells)
        {
            if (gridWidth <= 0) throw new ArgumentOutOfRangeException(nameof(gridWidth));
            if (gridHeight <= 0) throw new ArgumentOutOfRangeException(nameof(gridHeight));
            if (cells == null) throw new ArgumentNullException(nameof(cells));
            if (cells.Length != gridWidth * gridHeight)
                throw new ArgumentException("La longueur du tableau ne correspond pas à gridWidth*gridHeight.", nameof(cells));

            GridWidth = gridWidth;
            GridHeight = gridHeight;
            // Copied so later changes to the caller's array cannot alter the mask or make
            // InkCellCount stale.
            _cells = (bool[])cells.Clone();

            int count = 0;
            for (int i = 0; i < _cells.Length; i++)
            {
                if (_cells[i]) count++;
            }
            InkCellCount = count;
        }

        public bool IsInk(int gx, int gy)
        {
            // Cells are row-major: (gx, gy) reads index gy*GridWidth + gx.
            return _cells[(gy * GridWidth) + gx];
        }

        public static StampShapeMask FromAlpha(
            int srcWidth,
            int srcHeight,
            byte[] alpha,
            int gridWidth,
            int gridHeight,
            byte alphaThreshold = 32,
            double minCoverage = 0.06)
        {
            if (srcWidth <= 0) throw new ArgumentOutOfRangeException(nameof(srcWidth));
            if (srcHeight <= 0) throw new ArgumentOutOfRangeException(nameof(srcHeight));
            if (alpha == null) throw new ArgumentNullException(nameof(alpha));
            if (alpha.Length != srcWidth * srcHeight)
                throw new ArgumentException("La longueur du canal alpha ne correspond pas à srcWidth*srcHeight.", nameof(alpha));
            if (gridWidth <= 0) throw new ArgumentOutOfRangeException(nameof(gridWidth));
            if (gridHeight <= 0) throw new ArgumentOutOfRangeException(nameof(gridHeight));
            if (minCoverage < 0.0 || minCoverage > 1.0) throw new ArgumentOutOfRangeException(nameof(minCoverage));

            var cells = new bool[gridWidth * gridHeight];

            for (int gy = 0; gy < gridHeight; gy++)
            {
                // Block edges use long arithmetic so gy*srcHeight cannot overflow; each block
                // spans rows y0 up to but not including y1.
                int y0 = (int)((long)gy * srcHeight / gridHeight);
                int y1 = (int)((long)(gy + 1) * srcHeight / gridHeight);
                // When the grid is finer than the source a block would be empty, so it is widened
                // to one pixel: srcHeight 3 and gridHeight 5 give y0 = 0 and y1 = 3/5 = 0 for gy =
                // 0, so y1 becomes 1, and several cells read the same row.
                if (y1 <= y0) y1 = Math.Min(srcHeight, y0 + 1);

                for (int gx = 0; gx < gridWidth; gx++)
                {
                    int x0 = (int)((long)gx * srcWidth / gridWidth);
                    int x1 = (int)((long)(gx + 1) * srcWidth / gridWidth);
                    if (x1 <= x0) x1 = Math.Min(srcWidth, x0 + 1);

                    long total = 0;
                    long ink = 0;

                    for (int py = y0; py < y1; py++)
                    {
                        int rowOff = py * srcWidth;
                        for (int px = x0; px < x1; px++)
                        {
                            total++;
                            if (alpha[rowOff + px] >= alphaThreshold)
                            {
                                ink++;
                            }
                        }
                    }

                    // With the defaults a pixel counts as ink at alpha 32 or more, and a cell is
                    // inked once 6 percent of its pixels are: 6 of a 10x10 block suffice, 5 do
                    // not.
                    cells[(gy * gridWidth) + gx] = total > 0 && ((double)ink / total) >= minCoverage;
                }
            }

            return new StampShapeMask(gridWidth, gridHeight, cells);
        }

        public static (int gridWidth, int gridHeight) ChooseGrid(int srcWidth, int srcHeight, int longSide)
        {
            if (srcWidth <= 0) throw new ArgumentOutOfRangeException(nameof(srcWidth));
            if (srcHeight <= 0) throw new ArgumentOutOfRangeException(nameof(srcHeight));
            if (longSide <= 0) throw new ArgumentOutOfRangeException(nameof(longSide));

            // The longer source side gets longSide cells and the other is scaled and rounded, at
            // least 1: 2000x1000 with longSide 64 gives (64, 32), and 5000x10 gives (64, 1).
            if (srcWidth >= srcHeight)
            {
                int gw = longSide;
                int gh = Math.Max(1, (int)Math.Round((double)longSide * srcHeight / srcWidth, MidpointRounding.AwayFromZero));
                return (gw, Math.Min(gh, longSide));
            }

            int gh2 = longSide;
            int gw2 = Math.Max(1, (int)Math.Round((double)longSide * srcWidth / srcHeight, MidpointRounding.AwayFromZero));
            return (Math.Min(gw2, longSide), gh2);
        }
    }
}

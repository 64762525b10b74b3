using System;
using System.Collections.Generic;
using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Model;

/// <summary>
/// Occupied/free grid over a page, one flag per pixel. The caller builds this
/// grid once per page, and the placer works out occupancy by plain
/// arithmetic over it instead of re-scanning pixels per candidate position.
///
/// Storage is one array with no nested arrays, so marking a region stays
/// cache-friendly.
/// </summary>
public sealed class ContentMask
{
    private readonly bool[] _cells;

    public ContentMask(int width, int height)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        // The product is checked in long so that the array size cannot silently overflow int.
        if ((long)width * height > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "Masque trop grand pour un tableau managé.");

        Width = width;
        Height = height;
        _cells = new bool[width * height];
    }

    /// <summary>
    /// Copie d'un masque existant : le tableau est recopié, l'original n'est
    /// jamais modifié. La longueur est vérifiée.
    /// </summary>
    public ContentMask(int width, int height, bool[] cells) : this(width, height)
    {
        if (cells is null) throw new ArgumentNullException(nameof(cells));
        if (cells.Length != width * height)
            throw new ArgumentException("La longueur du tableau ne correspond pas à width*height.", nameof(cells));
        // The base constructor has already allocated and validated the size, so this only checks
        // the source length before copying.
        Array.Copy(cells, _cells, _cells.Length);
    }

    public int Width { get; }
    public int Height { get; }

    public bool this[int x, int y]
    {
        // There are no bounds checks beyond the array's own: x past Width wraps onto the next row
        // instead of throwing.
        get => _cells[y * Width + x];
        set => _cells[y * Width + x] = value;
    }

    /// <summary>The underlying grid, for tight loops inside the same assembly.</summary>
    internal bool[] Cells => _cells;

    /// <summary>Sets every cell of <paramref name="rect"/> to <paramref name="value"/> (clamped to the page).</summary>
    public void Fill(in IntRect rect, bool value)
    {
        // Clamping makes rectangles partly or wholly outside the page safe. An empty result fills
        // nothing.
        var r = rect.ClampTo(Width, Height);
        for (var y = r.Y; y < r.Bottom; y++)
        {
            var rowBase = y * Width;
            for (var x = r.X; x < r.Right; x++) _cells[rowBase + x] = value;
        }
    }

    /// <summary>Builds a mask from a sequence of occupied rectangles.</summary>
    public static ContentMask FromContentRects(int width, int height, IEnumerable<IntRect> contentRects)
    {
        var mask = new ContentMask(width, height);
        // A null sequence gives an all-free mask.
        if (contentRects is not null)
            foreach (var r in contentRects) mask.Fill(r, true);
        return mask;
    }
}

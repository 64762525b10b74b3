using System;
using System.Globalization;

namespace SeltaLor.Engine.Geometry;

/// <summary>
/// Integer pixel rectangle. Right and Bottom are exclusive edges.
/// </summary>
public readonly struct IntRect
{
    public IntRect(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }

    public int Right => X + Width;
    public int Bottom => Y + Height;
    public int CenterX => X + Width / 2;
    public int CenterY => Y + Height / 2;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public long Area => IsEmpty ? 0 : (long)Width * Height;

    /// <summary>Grows the rectangle by <paramref name="margin"/> on every side.</summary>
    public IntRect Inflate(int margin) => new IntRect(X - margin, Y - margin, Width + 2 * margin, Height + 2 * margin);

    /// <summary>Intersection with [0,width)×[0,height); a rectangle wholly outside becomes empty.</summary>
    public IntRect ClampTo(int width, int height)
    {
        var x0 = Math.Min(Math.Max(X, 0), width);
        var y0 = Math.Min(Math.Max(Y, 0), height);
        var x1 = Math.Min(Math.Max(Right, 0), width);
        var y1 = Math.Min(Math.Max(Bottom, 0), height);
        return new IntRect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0},{1} {2}x{3})", X, Y, Width, Height);
}

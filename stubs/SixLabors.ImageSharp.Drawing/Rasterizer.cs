// Replacement for SixLabors.ImageSharp.Drawing (not served): scanline fill of polygons with the non-zero
// winding rule, anti-aliased by coverage and blended source-over onto the image.
using System;
using System.Collections.Generic;
using System.Numerics;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    internal sealed class Rasterizer
    {
        private const int SubScanlines = 16;

        private readonly List<Vector4> _edges = new List<Vector4>(); // (x0, y0, x1, y1), horizontal edges left out
        private readonly List<Vector2> _figure = new List<Vector2>();

        public void MoveTo(Vector2 point)
        {
            CloseFigure();
            _figure.Add(point);
        }

        public void LineTo(Vector2 point)
        {
            if (_figure.Count == 0) { _figure.Add(point); return; }
            AddEdge(_figure[_figure.Count - 1], point);
            _figure.Add(point);
        }

        public void QuadraticTo(Vector2 control, Vector2 end)
        {
            Vector2 start = Current();
            // Chord error of n segments is |p0 - 2p1 + p2| / (4 n^2); kept under a tenth of a pixel.
            int n = Segments((start - 2 * control + end).Length() * 2.5f);
            for (int i = 1; i <= n; i++)
            {
                float t = i / (float)n, u = 1 - t;
                LineTo(u * u * start + 2 * u * t * control + t * t * end);
            }
        }

        public void CubicTo(Vector2 c1, Vector2 c2, Vector2 end)
        {
            Vector2 start = Current();
            float dd = Math.Max((start - 2 * c1 + c2).Length(), (c1 - 2 * c2 + end).Length());
            int n = Segments(dd * 7.5f);
            for (int i = 1; i <= n; i++)
            {
                float t = i / (float)n, u = 1 - t;
                LineTo(u * u * u * start + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * end);
            }
        }

        public void CloseFigure()
        {
            if (_figure.Count > 1) { AddEdge(_figure[_figure.Count - 1], _figure[0]); }
            _figure.Clear();
        }

        public void AddPolygon(params Vector2[] points)
        {
            MoveTo(points[0]);
            for (int i = 1; i < points.Length; i++) { LineTo(points[i]); }
            CloseFigure();
        }

        /// <summary>Fills what was added with <paramref name="color"/>, over the existing pixels.</summary>
        public void Fill(IImageProcessingContext context, Color color)
        {
            CloseFigure();
            Size size = context.GetCurrentSize();
            if (_edges.Count == 0) { return; }
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector4 e in _edges)
            {
                minX = Math.Min(minX, Math.Min(e.X, e.Z)); maxX = Math.Max(maxX, Math.Max(e.X, e.Z));
                minY = Math.Min(minY, Math.Min(e.Y, e.W)); maxY = Math.Max(maxY, Math.Max(e.Y, e.W));
            }
            int left = Math.Max(0, (int)Math.Floor(minX)), right = Math.Min(size.Width, (int)Math.Ceiling(maxX));
            int top = Math.Max(0, (int)Math.Floor(minY)), bottom = Math.Min(size.Height, (int)Math.Ceiling(maxY));
            if (left >= right || top >= bottom) { return; }

            int w = right - left;
            float[] coverage = new float[w * (bottom - top)];
            var crossings = new List<KeyValuePair<float, int>>();
            for (int y = top; y < bottom; y++)
            {
                for (int s = 0; s < SubScanlines; s++)
                {
                    float sy = y + (s + 0.5f) / SubScanlines;
                    crossings.Clear();
                    foreach (Vector4 e in _edges)
                    {
                        // Half-open in y, so a vertex shared by two edges is crossed once.
                        if ((sy >= e.Y && sy < e.W) || (sy >= e.W && sy < e.Y))
                        {
                            float x = e.X + (sy - e.Y) * (e.Z - e.X) / (e.W - e.Y);
                            crossings.Add(new KeyValuePair<float, int>(x, e.W > e.Y ? 1 : -1));
                        }
                    }
                    crossings.Sort((a, b) => a.Key.CompareTo(b.Key));
                    int winding = 0;
                    float spanStart = 0;
                    foreach (KeyValuePair<float, int> c in crossings)
                    {
                        int before = winding;
                        winding += c.Value;
                        if (before == 0 && winding != 0) { spanStart = c.Key; }
                        else if (before != 0 && winding == 0) { AddSpan(coverage, (y - top) * w, w, spanStart - left, c.Key - left); }
                    }
                }
            }

            Vector4 src = color.ToPixel<Rgba32>().ToVector4();
            // This blends plain source-over and ignores any GraphicsOptions set on the context,
            // unlike ImageSharp.Drawing, whose fills follow the context's blending mode, alpha
            // composition and antialias setting.
            context.ProcessPixelRowsAsVector4((row, origin) =>
            {
                int offset = (origin.Y - top) * w;
                for (int x = 0; x < row.Length; x++)
                {
                    float a = Math.Min(1f, coverage[offset + x]) * src.W;
                    if (a <= 0f) { continue; }
                    Vector4 dst = row[x];
                    float outA = a + dst.W * (1 - a);
                    Vector3 rgb = (new Vector3(src.X, src.Y, src.Z) * a + new Vector3(dst.X, dst.Y, dst.Z) * dst.W * (1 - a)) / outA;
                    row[x] = new Vector4(rgb, outA);
                }
            }, new Rectangle(left, top, w, bottom - top));
        }

        private static void AddSpan(float[] coverage, int rowOffset, int width, float from, float to)
        {
            from = Math.Max(0, from);
            to = Math.Min(width, to);
            const float weight = 1f / SubScanlines;
            for (int x = (int)from; x < to; x++)
            {
                float overlap = Math.Min(to, x + 1) - Math.Max(from, x);
                coverage[rowOffset + x] += overlap * weight;
            }
        }

        private static int Segments(float squared)
        {
            return Math.Max(1, Math.Min(64, (int)Math.Ceiling(Math.Sqrt(squared))));
        }

        private Vector2 Current()
        {
            return _figure.Count > 0 ? _figure[_figure.Count - 1] : Vector2.Zero;
        }

        private void AddEdge(Vector2 a, Vector2 b)
        {
            if (a.Y != b.Y) { _edges.Add(new Vector4(a.X, a.Y, b.X, b.Y)); }
        }
    }
}

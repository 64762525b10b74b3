// Replacement for SixLabors.ImageSharp.Drawing (not served): hands the glyph outlines SixLabors.Fonts lays out
// to the rasterizer.
using System.Numerics;
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    internal sealed class GlyphOutlines : IGlyphRenderer
    {
        private readonly Rasterizer _rasterizer;

        public GlyphOutlines(Rasterizer rasterizer)
        {
            _rasterizer = rasterizer;
        }

        public void BeginText(in FontRectangle bounds) { }
        public void EndText() { }
        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
        public void EndGlyph() { }
        public void BeginFigure() { }
        public void EndFigure() => _rasterizer.CloseFigure();
        public void MoveTo(Vector2 point) => _rasterizer.MoveTo(point);
        public void LineTo(Vector2 point) => _rasterizer.LineTo(point);
        public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point) => _rasterizer.QuadraticTo(secondControlPoint, point);
        public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point) => _rasterizer.CubicTo(secondControlPoint, thirdControlPoint, point);
        public TextDecorations EnabledDecorations() => TextDecorations.None;
        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
    }
}

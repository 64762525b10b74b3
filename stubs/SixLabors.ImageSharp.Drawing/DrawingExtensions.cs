// Replacement for SixLabors.ImageSharp.Drawing (not served): the drawing calls SeltaLor.Engine.Imaging makes.
using System;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public static class DrawingExtensions
    {
        public static IImageProcessingContext DrawText(this IImageProcessingContext context, string text, Font font, Color color, PointF location)
            => throw new NotImplementedException();

        public static IImageProcessingContext Draw(this IImageProcessingContext context, Color color, float thickness, IPath path)
            => throw new NotImplementedException();
    }
}

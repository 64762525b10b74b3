/*
 * Maps output image formats to file extensions and back, falling back to PNG whenever a format or
 * extension is not recognized.
 */
using System;

namespace SeltaLor.Engine.Imaging
{
    public enum OutputImageFormat
    {
        Png = 0,

        Jpeg = 1,

        /// <summary>The source's own format (JPEG for a JPEG source, PNG otherwise); output naming resolves it per source.</summary>
        Original = 2
    }

    public static class OutputImageFormatExtensions
    {
        /// <summary>
        /// Only Jpeg gives .jpg; Png, Original and any unlisted value fall through to .png, so
        /// Original yields a PNG name here.
        /// </summary>
        public static string FileExtension(this OutputImageFormat format)
        {
            switch (format)
            {
                case OutputImageFormat.Jpeg:
                    return ".jpg";
                case OutputImageFormat.Png:
                default:
                    return ".png";
            }
        }

        public static OutputImageFormat FromExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return OutputImageFormat.Png;
            }

            // All leading dots are trimmed and case is ignored, so ".JPEG" and "jpg" both give
            // Jpeg; null, empty and any other extension give Png.
            string normalized = extension.TrimStart('.').ToLowerInvariant();
            switch (normalized)
            {
                case "jpg":
                case "jpeg":
                    return OutputImageFormat.Jpeg;
                case "png":
                default:
                    return OutputImageFormat.Png;
            }
        }
    }
}

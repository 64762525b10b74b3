/*
 * Converts between ImageSharp images and PageRaster, whose pixels are a flat RGBA32 byte array
 * carrying a width, a height and a DPI where 0 means unknown. Decoding loads the image as Rgba32,
 * copies its pixels into a new array and reads the resolution, converted to pixels per inch.
 * Encoding to a path chooses the format from the file extension, writes through the stream
 * overload into a uniquely named temporary file beside the target, then moves it over the target.
 * The stream overload writes JPEG at quality 92 when asked for Jpeg and PNG otherwise, and writes
 * DPI metadata only when the raster has one.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;

namespace SeltaLor.Engine.Imaging
{
    /// <summary>
    /// Codec d'image multiplateforme (ImageSharp, famille SixLabors 2.x).
    /// Écriture via un fichier temporaire puis déplacement.
    /// </summary>
    public sealed class ImageSharpCodec : IImageCodec
    {
        public string CodecName
        {
            get { return "imagesharp-2.1"; }
        }

        public PageRaster Decode(string path)
        {
            // An empty path is rejected the same way as a null one, with ArgumentNullException.
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            using (Image<Rgba32> img = Image.Load<Rgba32>(path))
            {
                return ToRaster(img);
            }
        }

        public PageRaster Decode(Stream input)
        {
            if (input == null) { throw new ArgumentNullException("input"); }
            using (Image<Rgba32> img = Image.Load<Rgba32>(input))
            {
                return ToRaster(img);
            }
        }

        /// <summary>Écrit dans un .tmp puis déplace (pas de demi-fichier).</summary>
        public void Encode(PageRaster raster, string path)
        {
            if (raster == null) { throw new ArgumentNullException("raster"); }
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            OutputImageFormat format = OutputImageFormatExtensions.FromExtension(Path.GetExtension(path));
            // The temporary name is the target path plus a 32-hex-digit GUID ("N" format) plus
            // ".tmp", for example "out.png.<guid>.tmp". It therefore sits in the target's
            // directory, and two concurrent writes cannot share it.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream fs = File.Create(tmp))
                {
                    Encode(raster, fs, format);
                }
                // File.Move(string, string) throws when the destination already exists, so an
                // existing target is deleted first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            catch
            {
                // On any failure the temporary file is removed if possible. Errors during that
                // cleanup are swallowed, so `throw;` rethrows the original exception.
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
                throw;
            }
        }

        public void Encode(PageRaster raster, Stream output, OutputImageFormat format)
        {
            if (raster == null) { throw new ArgumentNullException("raster"); }
            if (output == null) { throw new ArgumentNullException("output"); }
            using (Image<Rgba32> img = Image.LoadPixelData<Rgba32>(raster.Pixels, raster.Width, raster.Height))
            {
                // A DPI of zero or less leaves ImageSharp's default resolution metadata unchanged.
                if (raster.Dpi > 0)
                {
                    ImageMetadata meta = img.Metadata;
                    meta.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
                    meta.HorizontalResolution = raster.Dpi;
                    meta.VerticalResolution = raster.Dpi;
                }
                // Every format other than Jpeg is written as PNG, which keeps the alpha channel.
                if (format == OutputImageFormat.Jpeg)
                {
                    img.SaveAsJpeg(output, new JpegEncoder { Quality = 92 });
                }
                else
                {
                    img.SaveAsPng(output, new PngEncoder());
                }
            }
        }

        private static PageRaster ToRaster(Image<Rgba32> img)
        {
            int w = img.Width;
            int h = img.Height;
            // The size is computed in long. For example, 30000 × 30000 × 4 is 3.6 billion, which
            // would overflow int.
            byte[] px = new byte[((long)w) * h * 4];
            img.CopyPixelDataTo(px);
            return new PageRaster(w, h, px, ReadDpi(img.Metadata));
        }

        /// <summary>Résolution lue dans les métadonnées (0 = inconnue).</summary>
        private static int ReadDpi(ImageMetadata meta)
        {
            // Only the horizontal resolution is read. A zero or negative value means unknown.
            double dpi = meta.HorizontalResolution;
            if (dpi <= 0)
            {
                return 0;
            }
            double ppi;
            switch (meta.ResolutionUnits)
            {
                case PixelResolutionUnit.PixelsPerInch: ppi = dpi; break;
                // Each unit is converted to pixels per inch. For example, 118.11 px/cm × 2.54
                // gives 300, and 11811 px/m × 0.0254 also gives 300.
                case PixelResolutionUnit.PixelsPerCentimeter: ppi = dpi * 2.54; break;
                case PixelResolutionUnit.PixelsPerMeter: ppi = dpi * 0.0254; break;
                default: return 0;
            }
            // After rounding, a result of 0 or 1 ppi is reported as 0, meaning unknown.
            int rounded = (int)Math.Round(ppi);
            return rounded > 1 ? rounded : 0;
        }
    }
}

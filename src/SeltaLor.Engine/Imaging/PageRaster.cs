/*
 * Holds one page image as a row-major RGBA buffer, four bytes per pixel, with its size and a
 * resolution that defaults to 0. The constructor checks the buffer length against width*height*4
 * and keeps the caller's array, which the internal Pixels property returns as is. GetPixel reads
 * one pixel, ToBgra32 copies the buffer with red and blue swapped, and ToGrayPage flattens it onto
 * white into a GrayPage.
 */
using System;

namespace SeltaLor.Engine.Imaging
{
    public sealed class PageRaster
    {
        public const int BytesPerPixel = 4;

        private readonly byte[] _pixels;

        public int Width { get; }

        public int Height { get; }

        public int Dpi { get; }

        public PageRaster(int width, int height, byte[] rgba, int dpi = 0)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (rgba == null) throw new ArgumentNullException(nameof(rgba));
            // The product is computed in long so large sizes cannot wrap: 30000 x 20000 x 4 =
            // 2.4e9 exceeds int.MaxValue and is rejected before the length check.
            if ((long)width * height * BytesPerPixel > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "Raster trop grand pour un tableau managé.");
            }
            if (rgba.Length != (long)width * height * BytesPerPixel)
                throw new ArgumentException("La longueur du tampon ne correspond pas à width*height*4.", nameof(rgba));
            if (dpi < 0) throw new ArgumentOutOfRangeException(nameof(dpi));

            Width = width;
            Height = height;
            Dpi = dpi;
            // The array is stored, not copied, so later writes through any other reference to it
            // change this raster.
            _pixels = rgba;
        }

        public static PageRaster CreateFilled(int width, int height, byte r, byte g, byte b, int dpi = 0)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

            byte[] pixels = new byte[(long)width * height * BytesPerPixel];
            for (int i = 0; i < pixels.Length; i += BytesPerPixel)
            {
                pixels[i] = r;
                pixels[i + 1] = g;
                pixels[i + 2] = b;
                // Alpha is set to 255, so the filled page is fully opaque.
                pixels[i + 3] = 0xFF;
            }

            return new PageRaster(width, height, pixels, dpi);
        }

        internal byte[] Pixels
        {
            get { return _pixels; }
        }

        public byte[] ToBgra32()
        {
            byte[] bgra = new byte[_pixels.Length];
            for (int i = 0; i < _pixels.Length; i += BytesPerPixel)
            {
                // Bytes 0 and 2 trade places while green and alpha stay put; the source buffer is
                // left unchanged.
                bgra[i] = _pixels[i + 2];
                bgra[i + 1] = _pixels[i + 1];
                bgra[i + 2] = _pixels[i];
                bgra[i + 3] = _pixels[i + 3];
            }

            return bgra;
        }

        public (byte r, byte g, byte b, byte a) GetPixel(int x, int y)
        {
            if (x < 0 || x >= Width) throw new ArgumentOutOfRangeException(nameof(x));
            if (y < 0 || y >= Height) throw new ArgumentOutOfRangeException(nameof(y));

            // Row-major offset: pixel (3, 2) on a raster 10 pixels wide starts at byte (2*10+3)*4
            // = 92.
            int index = (y * Width + x) * BytesPerPixel;
            return (_pixels[index], _pixels[index + 1], _pixels[index + 2], _pixels[index + 3]);
        }

        // Composite un fond blanc derrière la couverture alpha, puis convertit
        // en luminance BT.709 (entier, >> 8).
        public SeltaLor.Engine.Vision.GrayPage ToGrayPage()
        {
            int w = Width;
            int h = Height;
            var pixels = new byte[w * h];
            byte[] p = _pixels;
            int n = w * h;
            int idx = 0;
            int o = 0;
            while (idx < n)
            {
                int a = p[o + 3];
                int r = p[o];
                int g = p[o + 1];
                int b = p[o + 2];
                if (a < 255)
                {
                    // Each channel is blended toward white by the missing coverage: black at alpha
                    // 128 becomes (0 + 255*127)/255 = 127, and alpha 0 gives pure white.
                    int inv = 255 - a;
                    r = (r * a + 255 * inv) / 255;
                    g = (g * a + 255 * inv) / 255;
                    b = (b * a + 255 * inv) / 255;
                }
                // The weights 54, 183 and 19 sum to 256, so white maps to (255*256)>>8 = 255 and
                // the result always fits a byte.
                pixels[idx] = (byte)((r * 54 + g * 183 + b * 19) >> 8);
                idx++;
                o += BytesPerPixel;
            }
            return new SeltaLor.Engine.Vision.GrayPage(w, h, pixels, Dpi);
        }
    }
}

using System.Windows.Media;
using System.Windows.Media.Imaging;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Prévisualisation de la page courante : rendu du flux ORIGINAL uniquement (sans cachet),
    /// puis conversion Bgra32 pour l'affichage WPF. La rasterisation PDF passe par IPdfRasterizer.
    /// </summary>
    public sealed class PreviewRenderer
    {
        private readonly IImageCodec _codec;
        private readonly IPdfRasterizer _rasterizer;

        public PreviewRenderer(IImageCodec codec, IPdfRasterizer rasterizer)
        {
            _codec = codec;
            _rasterizer = rasterizer;
        }

        /// <summary>
        /// Conversion image pure (aucun accès bitmap GDI+) : utilisable hors thread UI.
        /// Freeze() obligatoire : créé sur un autre thread, le BitmapSource doit rester
        /// utilisable par le Binding WPF qui le consomme sur le thread UI.
        /// </summary>
        public static BitmapSource ToBitmap(PageRaster raster)
        {
            // The stride is Width*4 because Bgra32 uses 4 bytes per pixel with no row padding. For
            // example, 1240 px gives 4960 bytes.
            byte[] pixels = raster.ToBgra32();
            int stride = raster.Width * 4;
            BitmapSource source = BitmapSource.Create(raster.Width, raster.Height, 96.0, 96.0,
                PixelFormats.Bgra32, null, pixels, stride);
            // The bitmap must be frozen before it crosses threads. Without this, the UI binding
            // throws a cross-thread access error.
            source.Freeze();
            return source;
        }

        /// <summary>
        /// Rend la page source : image décodée directement, ou page PDF rasterisée au DPI demandé.
        /// </summary>
        public PageRaster RenderOriginal(string sourcePath, int pageIndex, PageRoute route, int pdfDpi)
        {
            // An image source has a single page, so pageIndex and pdfDpi are ignored here.
            if (route == PageRoute.Image)
            {
                return _codec.Decode(sourcePath);
            }
            // The PDF is reopened and disposed on every call. No handle is cached between
            // previews.
            using (IPdfRasterHandle pdf = _rasterizer.Open(sourcePath))
            {
                return pdf.RenderPage(pageIndex, pdfDpi);
            }
        }
    }
}

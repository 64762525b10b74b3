using System;
using System.IO;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using SeltaLor.Engine.Imaging;

namespace SeltaLor.Engine.PdfRaster
{
    /// <summary>Rastériseur PDF basé sur PDFium via Docnet.Core.</summary>
    public sealed class DocnetPdfRasterizer : IPdfRasterizer
    {
        public string RasterizerName => "docnet-pdfium";

        public IPdfRasterHandle Open(string path)
        {
            // An empty path is rejected the same way as null.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("PDF introuvable.", path);
            return new Handle(path);
        }

        /// <summary>
        /// Handles non thread-safe (reader par dpi) : sérialiser l'accès à la
        /// bibliothèque native PDFium, une seule tâche à la fois.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim RenderGate =
            new System.Threading.SemaphoreSlim(1, 1);

        private sealed class Handle : IPdfRasterHandle
        {
            private readonly string _path;
            private IDocReader? _reader;
            private int _readerDpi;
            private int _pageCount = -1;

            public Handle(string path) => _path = path;

            public int PageCount
            {
                get
                {
                    // Both the public getter and RenderPage take the gate, so RenderPage calls the
                    // unlocked variant to avoid waiting on the semaphore it already holds.
                    RenderGate.Wait();
                    try { return PageCountUnlocked(); }
                    finally { RenderGate.Release(); }
                }
            }

            private int PageCountUnlocked()
            {
                // The count is cached after the first read; -1 marks it as not yet known.
                if (_pageCount < 0)
                {
                    // Page count does not depend on DPI, so any open reader is reused; 72 DPI
                    // (scale 1.0) is used only when none has been opened yet.
                    EnsureReader(_readerDpi > 0 ? _readerDpi : 72);
                    _pageCount = _reader!.GetPageCount();
                }
                return _pageCount;
            }

            public PageRaster RenderPage(int pageIndex, int dpi)
            {
                // The DPI is checked before taking the gate so that invalid input never holds the
                // lock.
                if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));
                RenderGate.Wait();
                try
                {
                    EnsureReader(dpi);
                    int count = PageCountUnlocked();
                    if (pageIndex < 0 || pageIndex >= count)
                        throw new ArgumentOutOfRangeException(nameof(pageIndex),
                            $"Page {pageIndex} hors bornes (0..{count - 1}).");

                    // Le reader existant est réutilisé tant que le DPI ne change pas.
                    // Si la page rendue dépasse le budget de pixels, le DPI effectif
                    // est abaissé et la page est rendue de nouveau.
                    int w, h;
                    using (var pr = _reader!.GetPageReader(pageIndex))
                    {
                        w = pr.GetPageWidth();
                        h = pr.GetPageHeight();
                        if (!RenderBudget.ExceedsBudget(w, h))
                        {
                            return FromBgraOverWhite(w, h, pr.GetImage(), dpi);
                        }
                    }

                    // The first reader's dimensions exceeded the budget, so the page is
                    // re-rendered with a lowered DPI; the returned raster carries the clamped DPI,
                    // not the requested one.
                    int clamped = RenderBudget.ClampDpiForRenderedPixels(dpi, w, h);
                    // Switching DPI disposes the current reader and opens a new one, so a later
                    // call at the original DPI reopens the file again.
                    EnsureReader(clamped);
                    using (var pr2 = _reader!.GetPageReader(pageIndex))
                    {
                        w = pr2.GetPageWidth();
                        h = pr2.GetPageHeight();
                        return FromBgraOverWhite(w, h, pr2.GetImage(), clamped);
                    }
                }
                finally { RenderGate.Release(); }
            }

            private void EnsureReader(int dpi)
            {
                if (_reader != null && _readerDpi == dpi) return;
                _reader?.Dispose();
                _reader = null;
                // Scale factor is relative to 72 DPI: 144 DPI gives 2.0, so a 612x792 point page
                // renders at 1224x1584 pixels.
                _reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(dpi / 72.0));
                _readerDpi = dpi;
            }

            /// <summary>
            /// Composition explicite sur fond blanc :
            /// out = src * alpha/255 + 255 * (255-alpha)/255.
            /// PDFium rend les zones sans dessin en alpha 0 (transparent).
            /// Un PDF opaque (alpha 255) n'est pas altéré.
            /// </summary>
            private static PageRaster FromBgraOverWhite(int w, int h, byte[] bgra, int dpi)
            {
                // The length check is done in long so that w*h*4 cannot overflow before comparing.
                if (bgra.Length < (long)w * h * 4)
                    throw new InvalidOperationException("Tampon PDFium plus petit que la page rendue.");

                var rgba = new byte[(long)w * h * 4L];
                // w*h is computed in int here, so this loop assumes the budget keeps the pixel
                // count within int range.
                for (int p = 0; p < w * h; p++)
                {
                    int i = p * 4;
                    // PDFium returns pixels in BGRA order; channels are swapped to RGBA on output.
                    int b = bgra[i], g = bgra[i + 1], r = bgra[i + 2], a = bgra[i + 3];
                    int inv = 255 - a;                 // fond blanc (PDF transparent)
                    // Worked example: r=200, a=128 gives (200*128 + 255*127)/255 = 227, pulling
                    // partially transparent pixels toward white; a=255 leaves r unchanged.
                    rgba[i] = (byte)((r * a + 255 * inv) / 255);
                    rgba[i + 1] = (byte)((g * a + 255 * inv) / 255);
                    rgba[i + 2] = (byte)((b * a + 255 * inv) / 255);
                    rgba[i + 3] = 255;                 // opaque
                }
                return new PageRaster(w, h, rgba, dpi);
            }

            public void Dispose()
            {
                // Serialiser avec les rendus en cours : ne pas jeter un
                // reader qu'un render est en train d'utiliser, et lever le
                // verrou en fin de Dispose (sinon la prochaine rasterisation
                // deadlock sur le SemaphoreSlim).
                RenderGate.Wait();
                try
                {
                    _reader?.Dispose();
                    _reader = null;
                }
                finally { RenderGate.Release(); }
            }
        }
    }
}

/*
 * Declares a PDF rasterizer whose disposable handle reports the page count and renders one page at
 * a given dpi.
 */
using System;

namespace SeltaLor.Engine.Imaging
{
    public interface IPdfRasterizer
    {
        string RasterizerName { get; }

        IPdfRasterHandle Open(string path);
    }

    public interface IPdfRasterHandle : IDisposable
    {
        int PageCount { get; }

        PageRaster RenderPage(int pageIndex, int dpi);
    }
}

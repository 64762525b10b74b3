/*
 * Declares a named page step that takes a raster and a context and returns a raster.
 */
using SeltaLor.Engine.Imaging;

namespace SeltaLor.Engine.Modules
{
    public interface IPageModule
    {
        string Name { get; }

        PageRaster Apply(PageRaster page, in ModuleContext context);
    }
}

/*
 * Declares a codec that decodes an image file or stream into a PageRaster and encodes one back.
 */
using System.IO;

namespace SeltaLor.Engine.Imaging
{
    public interface IImageCodec
    {
        string CodecName { get; }

        PageRaster Decode(string path);
        PageRaster Decode(Stream input);

        void Encode(PageRaster raster, string path);
        void Encode(PageRaster raster, Stream output, OutputImageFormat format);
    }
}

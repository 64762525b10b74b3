using System;
using System.Collections.Generic;
using System.Threading;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Processing;
using SeltaLor.Engine.Vision;

namespace SeltaLor.Engine.Pipeline
{
    public sealed class StampEngine
    {
        public StampEngine(IContentMaskExtractor vision, IImageCodec codec, IImageCompositor compositor, IPdfRasterizer rasterizer)
        {
            throw new NotImplementedException();
        }

        public void ProcessFileStreaming(string path, StampJob job, BatchNumberingContext numbering,
                                         Action<StampedPage, int> visitor, CancellationToken cancellationToken)
            => throw new NotImplementedException();

        public IReadOnlyList<StampedPage> ProcessFile(string path, StampJob job) => throw new NotImplementedException();

        public IReadOnlyList<StampedPage> ProcessFile(string path, Func<int, StampJob> jobForPage) => throw new NotImplementedException();

        public StampedPage ProcessScanRaster(PageRaster page, StampJob job, BatchNumberingContext? batch = null)
            => throw new NotImplementedException();
    }
}

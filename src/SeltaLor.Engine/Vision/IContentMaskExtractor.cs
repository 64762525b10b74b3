/*
 * Declares a named backend that extracts a ContentMask from a grayscale page.
 */
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Vision
{
    public interface IContentMaskExtractor
    {
        string BackendName { get; }

        ContentMask Extract(GrayPage page, VisionOptions options);
    }
}

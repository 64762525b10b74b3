/*
 * Declares a composer that writes one PDF at a path from a list of page image paths.
 */
using System.Collections.Generic;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Modules;

namespace SeltaLor.Engine.Processing
{
    public interface IPdfComposer
    {
        void Compose(string pdfPath, IReadOnlyList<string> pageImagePaths);
    }
}

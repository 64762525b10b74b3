/*
 * Lists the routes a page can take and the kinds of input recognized.
 */
namespace SeltaLor.Engine.Processing
{
    public enum PageRoute
    {
        Image,
        PdfNative,
        PdfScanned
    }

    public enum InputKind
    {
        Image,
        Pdf,
        Unsupported
    }
}

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Output packaging for processed pages.
    /// </summary>
    public enum DeliverableFormat
    {
        ImagePng,
        ImageJpeg,
        PdfPerDocument,
        PdfPerFolder,
        PdfSingleFile
    }
}

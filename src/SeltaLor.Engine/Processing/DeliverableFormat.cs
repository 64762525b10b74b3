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
        PdfSingleFile,
        /// <summary>Images in the input's own format, renamed like the other outputs.</summary>
        SameAsInput
    }
}

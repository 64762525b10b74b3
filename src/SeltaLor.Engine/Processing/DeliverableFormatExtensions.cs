using SeltaLor.Engine.Imaging;

namespace SeltaLor.Engine.Processing
{
    /// <summary>Aides dérivées du DeliverableFormat.</summary>
    public static class DeliverableFormatExtensions
    {
        /// <summary>true pour les trois variantes PDF (PdfPerDocument/PdfPerFolder/PdfSingleFile).</summary>
        public static bool IsPdf(this DeliverableFormat format) =>
            format == DeliverableFormat.PdfPerDocument ||
            format == DeliverableFormat.PdfPerFolder ||
            format == DeliverableFormat.PdfSingleFile;

        /// <summary>
        /// Format des pages de travail intermédiaires produites par le pipeline : JPEG pour
        /// ImageJpeg, celui de la source pour SameAsInput, PNG sinon.
        /// </summary>
        public static OutputImageFormat WorkingImageFormat(this DeliverableFormat format) =>
            format == DeliverableFormat.ImageJpeg ? OutputImageFormat.Jpeg
            : format == DeliverableFormat.SameAsInput ? OutputImageFormat.Original
            : OutputImageFormat.Png;
    }
}

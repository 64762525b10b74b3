/*
 * Reports the outcome of converting an Office document to PDF as one of three statuses. A private
 * constructor means the fields are set only through the matching factory. Success carries the PDF
 * path and the engine used, NoEngine carries nothing, and Failed carries only an error text.
 */
namespace SeltaLor.App.Capabilities
{
    /// <summary>
    /// Office 文档转 PDF 的结果状态。
    /// </summary>
    public enum OfficeConvertStatus { Success, NoEngine, Failed }

    public sealed class OfficeConversionResult
    {
        public OfficeConvertStatus Status { get; }
        public string PdfPath { get; }               // Success 时为生成的 PDF 路径
        /// <summary>
        /// Nullable because only Success supplies an engine; NoEngine and Failed leave it null.
        /// </summary>
        public OfficeEngineKind? EngineUsed { get; }
        public string ErrorDetail { get; }

        private OfficeConversionResult(OfficeConvertStatus status, string pdfPath,
                                       OfficeEngineKind? engine, string error)
        {
            Status = status; PdfPath = pdfPath; EngineUsed = engine; ErrorDetail = error;
        }

        public static OfficeConversionResult Success(string pdfPath, OfficeEngineKind engine)
        {
            return new OfficeConversionResult(OfficeConvertStatus.Success, pdfPath, engine, null);
        }
        public static OfficeConversionResult NoEngine()
        {
            // Every field stays null, so callers should branch on Status before reading PdfPath or
            // ErrorDetail.
            return new OfficeConversionResult(OfficeConvertStatus.NoEngine, null, null, null);
        }
        public static OfficeConversionResult Failed(string error)
        {
            return new OfficeConversionResult(OfficeConvertStatus.Failed, null, null, error);
        }
    }
}

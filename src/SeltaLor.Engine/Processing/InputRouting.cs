using System;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Classification d'un fichier d'entrée par extension. Purement déclaratif : aucun
    /// chargement de bitmap ici, seulement la classification.
    /// </summary>
    public static class InputRouting
    {
        /// <summary>Extensions image reconnues.</summary>
        public static readonly string[] ImageExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp"
        };

        /// <summary>
        /// Extensions de documents bureautiques, reconnues pour être écartées du flux visuel.
        /// </summary>
        public static readonly string[] OfficeExtensions = new[]
        {
            ".docx", ".doc", ".docm", ".odt", ".rtf", ".xlsx", ".xls", ".xlsm",
            ".ods", ".pptx", ".ppt", ".pptm", ".odp"
        };

        public static bool IsOfficeDocument(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Lower-cased with the invariant culture so "SCAN.TIF" matches ".tif". A path without
            // an extension gives "" and matches nothing.
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            for (int i = 0; i < OfficeExtensions.Length; i++)
                if (OfficeExtensions[i] == ext) return true;
            return false;
        }

        /// <summary>Classe un chemin par son extension ; sans extension reconnue : Unsupported.</summary>
        public static InputKind FromPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return InputKind.Unsupported;
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // .pdf is tested before the image list. Office extensions fall through to Unsupported
            // here and are recognised only by IsOfficeDocument.
            if (ext == ".pdf") return InputKind.Pdf;
            for (int i = 0; i < ImageExtensions.Length; i++)
                if (ImageExtensions[i] == ext) return InputKind.Image;
            return InputKind.Unsupported;
        }

        /// <summary>true pour tout InputKind reconnu (Image ou Pdf) — complémentaire de FromPath == Unsupported.</summary>
        public static bool IsSupported(string path) => FromPath(path) != InputKind.Unsupported;
    }
}

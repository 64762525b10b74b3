using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Implémentation du contrat IPdfComposer (projet Engine) : réassemble les pages
    /// rasterisées cachetées en livrable PDF via PDFsharp, tout en gardant la lib
    /// hors du projet Engine.
    /// </summary>
    public sealed class PdfSharpComposer : IPdfComposer
    {
        /// <summary>
        /// Assemble les pages rasterisées en livrable PDF au chemin voulu : on écrit d'abord dans
        /// un fichier temporaire du même dossier (suffixe GUID unique), puis on le substitue au
        /// chemin final. Le chemin final ne reçoit ainsi jamais un PDF tronqué en plein assemblage.
        /// En cas d'échec, le fichier temporaire est supprimé.
        /// </summary>
        public void Compose(string pdfPath, IReadOnlyList<string> pageImagePaths)
        {
            // An empty path is rejected the same way as a null path.
            if (string.IsNullOrEmpty(pdfPath)) throw new ArgumentNullException(nameof(pdfPath));
            if (pageImagePaths == null || pageImagePaths.Count == 0) throw new ArgumentException("Aucune page à assembler.", nameof(pageImagePaths));

            // The temporary file sits in the same folder as the target, so the final Move stays on
            // one volume. The GUID keeps concurrent composes from colliding.
            string tempPath = pdfPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                ComposeCore(tempPath, pageImagePaths);
                // File.Move on .NET Framework fails if the target exists, so the old deliverable
                // is deleted first. Between the delete and the move there is briefly no file at
                // all.
                if (File.Exists(pdfPath)) File.Delete(pdfPath);
                File.Move(tempPath, pdfPath);
            }
            catch
            {
                // Cleanup errors are swallowed so that the original exception is the one rethrown.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
        }

        private static void ComposeCore(string pdfPath, IReadOnlyList<string> pageImagePaths)
        {
            using (PdfDocument doc = new PdfDocument())
            {
                doc.Info.Creator = "SELTALOR";
                // Titre annoncé par les lecteurs d'écran (à défaut « Sans titre »).
                doc.Info.Title = "Livrable cacheté, SELTALOR";

                foreach (string imagePath in pageImagePaths)
                {
                    using (XImage image = XImage.FromFile(imagePath))
                    {
                        PdfPage page = doc.AddPage();
                        // Page dimensionnée à la taille physique de l'image.
                        page.Width = XUnit.FromPoint(image.PointWidth);
                        page.Height = XUnit.FromPoint(image.PointHeight);
                        using (XGraphics g = XGraphics.FromPdfPage(page))
                        {
                            g.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                        }
                    }
                }
                doc.Save(pdfPath);
            }
        }
    }
}

using System.Collections.Generic;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Une ligne du registre des pages de travail : quel document source et quelle page,
    /// quelle image l'assemblage final doit y placer. Sert de seule source de vérité au
    /// DeliverablePlanner.
    /// </summary>
    public sealed class DeliverablePageEntry
    {
        /// <summary>Chemin du document source d'entrée.</summary>
        public string SourcePath { get; }

        /// <summary>Index de page dans le document source (indépendant de l'ordonnancement du lot).</summary>
        public int PageIndex { get; }

        /// <summary>Image de travail (PNG ou JPEG) — cf. DeliverableFormatExtensions.WorkingImageFormat.</summary>
        public string ImagePath { get; }

        /// <summary>
        /// PageIndex is not validated; it only serves as a sort key, so a negative value simply
        /// sorts first.
        /// </summary>
        public DeliverablePageEntry(string sourcePath, int pageIndex, string imagePath)
        {
            SourcePath = sourcePath ?? throw new System.ArgumentNullException(nameof(sourcePath));
            PageIndex = pageIndex;
            ImagePath = imagePath ?? throw new System.ArgumentNullException(nameof(imagePath));
        }
    }

    /// <summary>
    /// Un PDF planifié : chemin de sortie résolu et, dans l'ordre attendu, les images de
    /// travail composant ce PDF.
    /// </summary>
    public sealed class PlannedPdf
    {
        public string OutputPath { get; }

        /// <summary>
        /// Chemins des images de travail, ordre déterministe (cf. DeliverablePlanner) :
        /// PdfPerDocument = pages du document source dans l'ordre de page ;
        /// PdfPerFolder/PdfSingleFile = documents triés par chemin ordinal, pages en ordre
        /// de page ascendant.
        /// </summary>
        public IReadOnlyList<string> PageImagePaths { get; }

        public PlannedPdf(string outputPath, IReadOnlyList<string> pageImagePaths)
        {
            // Both values are stored without a null check; Finalize skips a PlannedPdf whose page
            // list is null or empty.
            OutputPath = outputPath;
            PageImagePaths = pageImagePaths;
        }
    }

    /// <summary>
    /// Plan de sortie d'un lot selon DeliverableFormat. Fonction pure des chemins d'entrée/sortie
    /// résolus : aucune lecture/écriture disque ici (cf. DeliverablePlanner.Plan).
    /// </summary>
    public sealed class DeliverablePlan
    {
        public IReadOnlyList<PlannedPdf> Pdfs { get; }

        /// <summary>
        /// Toutes les images de travail produites — supprimées après assemblage si demandé
        /// (cf. DeliverableFinalizer.Finalize).
        /// </summary>
        public IReadOnlyList<string> IntermediateImages { get; }

        public DeliverablePlan(IReadOnlyList<PlannedPdf> pdfs, IReadOnlyList<string> intermediateImages)
        {
            // Null lists become empty, so consumers can iterate without checks.
            Pdfs = pdfs ?? System.Array.Empty<PlannedPdf>();
            IntermediateImages = intermediateImages ?? System.Array.Empty<string>();
        }

        /// <summary>Plan vide — format non-PDF ou lot sans page produite.</summary>
        public static readonly DeliverablePlan Empty =
            new DeliverablePlan(System.Array.Empty<PlannedPdf>(), System.Array.Empty<string>());
    }
}

using System;
using System.Collections.Generic;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Résultat de traitement d'un fichier d'entrée (image ou PDF complet, une page =
    /// un PageResult). Error non nul signale un échec de lecture de ce fichier, qui
    /// n'interrompt pas le lot si ContinueOnError est activé côté appelant.
    /// </summary>
    public sealed class DocumentResult
    {
        public string SourcePath { get; }
        public IReadOnlyList<PageResult> Pages { get; }
        public string Error { get; }

        public DocumentResult(string sourcePath, IReadOnlyList<PageResult> pages, string error = null)
        {
            SourcePath = sourcePath;
            // Null pages become empty, so the counters below return 0 instead of throwing.
            Pages = pages ?? Array.Empty<PageResult>();
            Error = error;
        }

        /// <summary>
        /// Success depends only on Error being null; even an empty error string counts as a
        /// failure.
        /// </summary>
        public bool Succeeded => Error == null;

        /// <summary>
        /// Counts full-size and reduced placements together; least-dense and manual pages are
        /// excluded, matching BatchReport.PlacedPages.
        /// </summary>
        public int PlacedCount
        {
            get
            {
                int n = 0;
                foreach (PageResult p in Pages)
                    if (p.Status == PlacementStatus.PlacedFullSize || p.Status == PlacementStatus.PlacedReducedSize) n++;
                return n;
            }
        }

        public int LeastDenseCount
        {
            get
            {
                int n = 0;
                foreach (PageResult p in Pages)
                    if (p.Status == PlacementStatus.PlacedLeastDense) n++;
                return n;
            }
        }

        public int ManualCount
        {
            get
            {
                int n = 0;
                foreach (PageResult p in Pages)
                    if (p.Status == PlacementStatus.ManualPlacementRequired) n++;
                return n;
            }
        }

        /// <summary>Résultat d'échec : Succeeded=false, Pages vide, Error renseigné.</summary>
        public static DocumentResult Failed(string sourcePath, string error) =>
            new DocumentResult(sourcePath, Array.Empty<PageResult>(), error);
    }
}

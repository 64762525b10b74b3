using System.Collections.Generic;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Vue métier du résultat d'un lot. Façade pure au-dessus des DocumentResult déjà
    /// produits : pas de nouvelle donnée collectée par page, juste des ventilations par statut.
    /// </summary>
    public sealed class BatchReport
    {
        /// <summary>
        /// Results are kept in Add order; adding the same source twice keeps and counts both
        /// entries.
        /// </summary>
        private readonly List<DocumentResult> _documents = new List<DocumentResult>();

        public IReadOnlyList<DocumentResult> Documents => _documents;

        public void Add(DocumentResult document) => _documents.Add(document);

        /// <summary>
        /// Fichiers jamais tentés parce qu'un arrêt anticipé est survenu avant eux. Rattachés au
        /// rapport hors liste Documents pour ne pas fausser FileCount/FailedFileCount.
        /// </summary>
        public int SkippedInBatchCount { get; private set; }
        /// <summary>
        /// This replaces the previous value rather than adding to it, and a negative count is
        /// clamped to 0.
        /// </summary>
        public void MarkSkipped(int count) => SkippedInBatchCount = count < 0 ? 0 : count;

        public int FileCount => _documents.Count;
        public int FailedFileCount
        {
            // A document counts as failed only when its Error is set; a document with empty Pages
            // but no Error is not failed.
            get { int n = 0; foreach (DocumentResult d in _documents) if (!d.Succeeded) n++; return n; }
        }

        public int TotalPages
        {
            // Failed documents carry no pages, so they lower neither TotalPages nor PlacementRate.
            // For example, 3 placed pages out of 4 gives a rate of 0.75.
            get { int n = 0; foreach (DocumentResult d in _documents) n += d.Pages.Count; return n; }
        }

        /// <summary>
        /// Walks every page of every document on each call, so PlacedPages makes two full passes.
        /// </summary>
        public int CountByStatus(PlacementStatus status)
        {
            int n = 0;
            foreach (DocumentResult d in _documents)
                foreach (PageResult page in d.Pages)
                    if (page.Status == status) n++;
            return n;
        }

        /// <summary>Raccourci : placé à plein format ou à taille réduite.</summary>
        public int PlacedPages =>
            CountByStatus(PlacementStatus.PlacedFullSize) + CountByStatus(PlacementStatus.PlacedReducedSize);

        /// <summary>Raccourci : pages placées sur la zone la moins dense (PlacedLeastDense).</summary>
        public int LeastDensePages => CountByStatus(PlacementStatus.PlacedLeastDense);

        /// <summary>
        /// Raccourci : pages laissées ManualPlacementRequired.
        /// </summary>
        public int ManualPages => CountByStatus(PlacementStatus.ManualPlacementRequired);

        /// <summary>Taux de placement réussi (proportion de pages sur TotalPages).</summary>
        public double PlacementRate => TotalPages == 0 ? 0.0 : (double)PlacedPages / TotalPages;
    }
}

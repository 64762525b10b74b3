using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Résultat de traitement d'une page d'un document : le statut est lu depuis le
    /// PlacementResult sans être dupliqué.
    /// </summary>
    public sealed class PageResult
    {
        /// <summary>Index de page (base 0) dans le document traité.</summary>
        public int PageIndex { get; }
        public PageRoute Route { get; }
        /// <summary>
        /// Status reads through Placement, so a null Placement makes Status throw.
        /// </summary>
        public PlacementResult Placement { get; }
        public string OutputPath { get; }
        public long ElapsedMs { get; }

        /// <summary>
        /// All values are stored as given; nothing is validated here.
        /// </summary>
        public PageResult(int pageIndex, PageRoute route, PlacementResult placement, string outputPath,
                          long elapsedMs)
        {
            PageIndex = pageIndex;
            Route = route;
            Placement = placement;
            OutputPath = outputPath;
            ElapsedMs = elapsedMs;
        }

        /// <summary>Statut de placement dérivé de Placement (source unique — pas de champ dupliqué).</summary>
        public PlacementStatus Status => Placement.Status;
    }
}

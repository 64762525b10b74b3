using System.Collections.Generic;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Modules;
using SeltaLor.Engine.Vision;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Descripteur d'un cachet à poser : sa définition et, éventuellement, son visuel.
    /// </summary>
    public sealed class StampLayer
    {
        public StampDefinition Definition { get; }
        public PageRaster Visual { get; }

        public StampLayer(StampDefinition definition, PageRaster visual = null)
        {
            // The definition is required, while Visual may stay null.
            Definition = definition ?? throw new System.ArgumentNullException(nameof(definition));
            Visual = visual;
        }
    }

    /// <summary>
    /// Descripteur de tout ce que le pipeline sait faire pour un fichier : un cachet ou plus
    /// (Stamp ou Stamps), portée (StampScope), surimpression (OverprintOptions), redressement
    /// et nettoyage (VisionOptions), modules ordonnés (IPageModule), puis réglages de sortie.
    /// </summary>
    public sealed class StampJob
    {
        /// <summary>
        /// Unlike StampLayer, this may be null; the constructor does not check it.
        /// </summary>
        public StampDefinition Stamp { get; set; }

        /// <summary>Portée du cachet (pages concernées).</summary>
        public StampScope Scope { get; set; } = StampScope.Default;

        /// <summary>
        /// Descripteurs des cachets à poser, ordonnés d'arrière en avant (index 0 = fond).
        /// </summary>
        public IReadOnlyList<StampLayer> Stamps { get; set; }

        public StampSizing Sizing { get; set; }
        /// <summary>
        /// Sizing and Mode start at their enum default values unless set.
        /// </summary>
        public StampMode Mode { get; set; }

        /// <summary>
        /// Visuel du cachet.
        /// </summary>
        public PageRaster StampVisual { get; set; }

        /// <summary>Format des sorties d'images.</summary>
        public OutputImageFormat OutputFormat { get; set; }

        /// <summary>
        /// Profil métier complet.
        /// </summary>
        public BusinessProfile Profile { get; set; } = BusinessProfile.Default;

        /// <summary>
        /// Comportement de surimpression — cf. OverprintOptions.cs pour les seuils par défaut.
        /// </summary>
        public OverprintOptions Overprint { get; set; } = OverprintOptions.Default;

        /// <summary>Réglages de vision et de pré-traitement : redressement, nettoyage post-binarisation, effacement des rastres.</summary>
        public SeltaLor.Engine.Vision.VisionOptions Vision { get; set; } = new SeltaLor.Engine.Vision.VisionOptions { DownscaleFactor = 4 };

        /// <summary>
        /// Résolution cible (DPI) du rendu PDF→image quand l'entrée est un PDF. Défaut 200.
        /// </summary>
        public int PdfRenderDpi { get; set; } = 200;

        /// <summary>
        /// Conserver un placement cohérent entre les pages d'un même document.
        /// </summary>
        public bool KeepPageConsistency { get; set; } = true;

        /// <summary>
        /// Proposer la zone la moins dense quand le placement principal est refusé.
        /// </summary>
        public bool ProposeLeastDense { get; set; } = true;

        /// <summary>
        /// Modules métier actifs dans l'ordre de configuration. Vide par défaut.
        /// </summary>
        public IReadOnlyList<IPageModule> Modules { get; set; } = System.Array.Empty<IPageModule>();

        /// <summary>
        /// Vision defaults to DownscaleFactor 4, not VisionOptions' 1. With AdaptiveWindowRadius
        /// 15, the 31×31 Sauvola window therefore spans about 124×124 source pixels.
        /// </summary>
        public StampJob(StampDefinition stamp)
        {
            Stamp = stamp;
        }
    }
}

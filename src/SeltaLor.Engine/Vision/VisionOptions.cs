namespace SeltaLor.Engine.Vision
{
    /// <summary>
    /// Réglages du pré-traitement et de l'analyse. Chaque booléen est optionnel pour
    /// permettre d'isoler une étape donnée dans un test.
    /// </summary>
    public sealed class VisionOptions
    {
        /// <summary>
        /// Complétion morphologique de l'éclairage avant seuillage. Désactivable pour comparer.
        /// </summary>
        public bool NormalizeIllumination { get; set; } = true;

        /// <summary>Redressement du papier.</summary>
        public bool Deskew { get; set; } = true;

        /// <summary>
        /// Amplitude maximale de correction envisagée par le redressement, en degrés
        /// (défaut 10).
        /// </summary>
        public double MaxDeskewAngleDegrees { get; set; } = 10.0;

        /// <summary>Effacement des bords/traînées de scanner en marge.</summary>
        public bool RemoveScanBorders { get; set; } = true;

        /// <summary>
        /// Détection des lignes d'un tableau.
        /// </summary>
        public bool DetectTableLines { get; set; } = true;

        /// <summary>Débruitage des artefacts impulsionnels par médiane.</summary>
        public bool DenoiseSpeckle { get; set; } = true;

        /// <summary>
        /// Facteur k du seuillage de Sauvola avec borne de variance.
        /// </summary>
        public double SauvolaK { get; set; } = 0.3;

        /// <summary>
        /// Demi-rayon de la fenêtre glissante du seuillage de Sauvola, en pixels de l'image
        /// déjà réduite par <see cref="DownscaleFactor"/> (15 donne une fenêtre de 31×31).
        /// 0 ou négatif désactive la binarisation locale au profit du seul seuil global d'Otsu.
        /// </summary>
        public int AdaptiveWindowRadius { get; set; } = 15;

        /// <summary>
        /// Composantes de taille inférieure (en pixels, après réduction d'échelle) absorbées
        /// par l'étape de nettoyage après segmentation. 0 (défaut) ou négatif désactive le
        /// nettoyage final.
        /// </summary>
        public int MinComponentArea { get; set; }

        /// <summary>
        /// Facteur de réduction d'échelle appliqué avant la binarisation locale (une moyenne
        /// par bloc de pixels). 1 = aucune réduction.
        /// </summary>
        public int DownscaleFactor { get; set; } = 1;
    }
}

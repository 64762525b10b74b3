using System;

namespace SeltaLor.Engine.Vision
{
    /// <summary>
    /// Page en niveaux de gris non signés (0 = noir … 255 = blanc) — la représentation
    /// canonique du moteur de vision, indépendante de tout codec. L'appelant fournit le
    /// tampon d'octets déjà décodé : GrayPage ne dépend d'aucun décodeur d'image.
    ///
    /// Il ne fait que transporter la matière brute et borner les coordonnées. Toute la
    /// logique de traitement vit dans les classes algorithmiques de cet assemblage.
    /// </summary>
    public sealed class GrayPage
    {
        /// <summary>
        /// Row-major buffer: pixel (x, y) sits at index y * Width + x. The array is kept by
        /// reference, not copied, so later writes by the caller show through the page.
        /// </summary>
        private readonly byte[] _luminance;

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Densité en points par pouce si elle est connue (issue d'un PDF rastérisé ou
        /// d'une image porteuse de DPI), 0 sinon. Purement informatif au stade de
        /// l'analyse : la mise à l'échelle du tampon est de la responsabilité de l'appelant.
        /// </summary>
        public int Dpi { get; }

        public GrayPage(int width, int height, byte[] luminance, int dpi = 0)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (luminance == null) throw new ArgumentNullException(nameof(luminance));
            // The length must be exact. For example, a 100×50 page needs exactly 5000 bytes, one
            // per pixel.
            if (luminance.Length != width * height)
                throw new ArgumentException("La longueur du tampon ne correspond pas à width*height.", nameof(luminance));
            // Zero means an unknown density, so only negative values are rejected.
            if (dpi < 0) throw new ArgumentOutOfRangeException(nameof(dpi));

            Width = width;
            Height = height;
            Dpi = dpi;
            _luminance = luminance;
        }

        /// <summary>
        /// This indexer does no bounds check of its own; an index outside the buffer throws from
        /// the array access.
        /// </summary>
        public byte this[int x, int y] => _luminance[y * Width + x];

        /// <summary>Accès interne au tableau pour les algorithmes du package — pas pour exposer le buffer.</summary>
        internal byte[] Luminance => _luminance;
    }
}

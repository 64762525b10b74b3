using System;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Imaging
{
    /// <summary>
    /// Calcule un contour réel de tampon depuis le visuel de l'image :
    /// canal alpha de l'asset extrait via l'abstraction image, normalisé sur une
    /// grille fine.
    /// </summary>
    public static class StampShapeAnalyzer
    {
        public const int DefaultGridLongSide = 28;

        /// <summary>
        /// Calcule un masque d'encre réel depuis l'alpha du visuel (PNG à fond
        /// transparent). <c>null</c> si aucune cellule d'encre n'est trouvée.
        /// </summary>
        public static StampShapeMask FromVisual(PageRaster stamp, int gridLongSide = DefaultGridLongSide,
                                                byte alphaThreshold = 32, double minCoverage = 0.06)
        {
            if (stamp == null) { throw new ArgumentNullException("stamp"); }
            int w = stamp.Width;
            int h = stamp.Height;
            byte[] rgba = stamp.Pixels;
            // Assumes Pixels holds exactly w*h*4 bytes; a shorter array throws IndexOutOfRange.
            byte[] alpha = new byte[w * h];
            for (int i = 0, p = 0; i < alpha.Length; i++, p += 4)
            {
                alpha[i] = rgba[p + 3]; // A du format pixel RGBA
            }
            (int cols, int rows) = StampShapeMask.ChooseGrid(w, h, gridLongSide);
            StampShapeMask mask = StampShapeMask.FromAlpha(w, h, alpha, cols, rows,
                                                           alphaThreshold, minCoverage);
            // A fully transparent visual yields null, not an empty mask, so callers must handle
            // null.
            return mask.InkCellCount != 0 ? mask : null;
        }
    }
}

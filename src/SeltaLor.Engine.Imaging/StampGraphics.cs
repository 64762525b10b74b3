using System;

namespace SeltaLor.Engine.Imaging
{
    /// <summary>
    /// Génération de tampons procéduraux sans asset natif (utile aux tests, aux démos
    /// et comme tampon de repli) : pixels RGBA32 calculés en pur C#.
    /// </summary>
    public static class StampGraphics
    {
        /// <summary>
        /// Tampon de démo façon cachet administratif : anneau, double anneau, barres
        /// horizontales, rayons. Couleur unie, alpha selon l'appartenance.
        /// </summary>
        public static PageRaster CreateDemoStamp(int width = 560, int height = 320,
                                                 byte r = 0xC0, byte g = 0x1C, byte b = 0x24)
        {
            if (width <= 0) { throw new ArgumentOutOfRangeException("width"); }
            if (height <= 0) { throw new ArgumentOutOfRangeException("height"); }

            byte[] px = new byte[((long)width) * height * 4];
            // The centre sits between pixels for even sizes, so the pattern is symmetric.
            double cx = (width - 1) / 2.0;
            double cy = (height - 1) / 2.0;
            // A half-size unit maps the stamp's edges to about ±1, so the rings are ellipses when
            // width differs from height.
            double unitX = width / 2.0;
            double unitY = height / 2.0;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double nx = (x - cx) / unitX;      // [-1, 1]
                    double ny = (y - cy) / unitY;
                    double rr = Math.Sqrt(nx * nx + ny * ny);

                    // Couverture 0..1 par superposition d'anneaux doux.
                    double cover = 0.0;
                    cover = Math.Max(cover, Band(rr, 0.74, 0.90, 0.03)); // anneau extérieur
                    cover = Math.Max(cover, Band(rr, 0.50, 0.56, 0.03)); // anneau intérieur
                    // The central bar is solid inside the inner ring.
                    if (rr < 0.50 && Math.Abs(ny) < 0.10)                // barre axe X (libellé)
                    {
                        cover = Math.Max(cover, 1.0);
                    }
                    if (rr < 0.46 && (Between(ny, 0.20, 0.26) || Between(ny, -0.26, -0.20)))
                    {
                        cover = Math.Max(cover, 0.85);                    // barres haute/basse
                    }
                    if (rr > 0.56 && rr < 0.74)                          // rayons du disque
                    {
                        double angle = Math.Atan2(ny, nx);
                        double step = Math.PI / 6.0;                     // 12 rayons
                        // Shifting by pi makes rel run from 0 to 12, so each whole number is a
                        // spoke. A 0.06 tolerance is about 1.7 degrees either side.
                        double rel = (angle + Math.PI) / step;
                        if (Math.Abs(rel - Math.Round(rel)) < 0.06)
                        {
                            cover = Math.Max(cover, 0.8);
                        }
                    }

                    // Uncovered pixels keep the zeroed array's transparent black.
                    if (cover <= 0)
                    {
                        continue;
                    }
                    byte a = (byte)Math.Round(Math.Min(1.0, cover) * 255.0);
                    int idx = (y * width + x) * 4;
                    px[idx] = r;
                    px[idx + 1] = g;
                    px[idx + 2] = b;
                    px[idx + 3] = a;
                }
            }
            return new PageRaster(width, height, px, 0);
        }

        /// <summary>Plateau [inner..outer] dilaté de <paramref name="feather"/> de chaque côté.</summary>
        private static double Band(double rr, double inner, double outer, double feather)
        {
            if (rr < inner - feather || rr > outer + feather)
            {
                return 0.0;
            }
            double v = 1.0;
            // Example with inner 0.74 and feather 0.03: rr = 0.725 gives 0.5, and coverage ramps
            // linearly from 0.71 to full at 0.74.
            if (rr < inner) { v = (rr - (inner - feather)) / feather; }
            else if (rr > outer) { v = ((outer + feather) - rr) / feather; }
            return Math.Max(0.0, Math.Min(1.0, v));
        }

        private static bool Between(double v, double lo, double hi)
        {
            return v >= lo && v <= hi;
        }
    }
}

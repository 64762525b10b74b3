using SeltaLor.Engine.Imaging;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Page document de DÉMONSTRATION synthétique (A4 @ 150 dpi, 1240×1754 px) servant
    /// d'aperçu par défaut. Fond blanc + corps de texte en lignes grises + cadre quadrillé :
    /// un cachet semi-transparent doit s'y distinguer nettement. Format BGRA (PageRaster).
    /// </summary>
    public static class PreviewSample
    {
        /// <summary>Construit la page de démonstration A4 @ 150 dpi.</summary>
        public static PageRaster BuildDemoPage()
        {
            // A4 at 150 dpi: 8.27 in × 150 ≈ 1240 px, and 11.69 in × 150 ≈ 1754 px.
            const int W = 1240, H = 1754;
            // 1240×1754×4 = 8,699,840 bytes, in BGRA order.
            byte[] px = new byte[W * H * 4];

            // Fond quasi-blanc opaque
            for (int i = 0; i < px.Length; i += 4)
            {
                // The bytes are in B,G,R,A order, so this is a slightly warm off-white.
                px[i] = 250; px[i + 1] = 250; px[i + 2] = 248; px[i + 3] = 255;
            }

            void Fill(int bx, int by, int bw, int bh, byte r, byte g, byte b)
            {
                // Rectangles are clipped to the page, so callers can pass boxes that run past the
                // edges.
                int x0 = System.Math.Max(0, bx), y0 = System.Math.Max(0, by);
                int x1 = System.Math.Min(W, bx + bw), y1 = System.Math.Min(H, by + bh);
                for (int y = y0; y < y1; y++)
                {
                    int row = y * W;
                    for (int x = x0; x < x1; x++)
                    {
                        int o = (row + x) * 4;
                        px[o] = b; px[o + 1] = g; px[o + 2] = r; px[o + 3] = 255;
                    }
                }
            }

            // Titre
            Fill(120, 110, 760, 40, 38, 38, 44);
            // Sous-titre
            Fill(120, 172, 480, 18, 110, 110, 116);
            // Corps de texte : 6 paragraphes de 5 lignes (lignes gris moyen)
            int y0txt = 280;
            for (int para = 0; para < 6; para++)
            {
                for (int line = 0; line < 5; line++)
                {
                    // Widths vary between 641 and 1000 px so the lines look like ragged text. The
                    // mod 360 keeps the right margin inside the page.
                    int lineW = 1000 - (line * 131 + para * 47) % 360;
                    Fill(120, y0txt, lineW, 12, 38, 38, 44);
                    // Lines are 12 px thick on a 30 px pitch. Paragraphs add an extra 34 px gap.
                    y0txt += 30;
                }
                y0txt += 34;
            }
            // Encadrement
            int bx0 = 120, by0 = y0txt + 8, bwid = 620, bhei = 360, t = 3;
            Fill(bx0, by0, bwid, t, 38, 38, 44);
            // The bottom and right strokes are offset by the full size, so the frame measures
            // (bwid+t)×(bhei+t).
            Fill(bx0, by0 + bhei, bwid, t, 38, 38, 44);
            Fill(bx0, by0, t, bhei, 38, 38, 44);
            Fill(bx0 + bwid, by0, t, bhei, 38, 38, 44);
            // Quadrillage interne léger
            for (int i = 1; i < 4; i++)
            {
                // Three vertical lines split the width into quarters. Integer division puts them
                // at 155, 310 and 465 px from the frame's left edge.
                Fill(bx0 + i * bwid / 4, by0, t, bhei, 38, 38, 44);
            }
            for (int i = 1; i < 6; i++)
            {
                // Five horizontal lines divide the height into sixths, every 60 px.
                Fill(bx0, by0 + i * bhei / 6, bwid, t, 38, 38, 44);
            }

            // Stating 150 dpi keeps the physical size at A4 when the sample is placed or printed.
            return new PageRaster(W, H, px, 150);
        }
    }
}

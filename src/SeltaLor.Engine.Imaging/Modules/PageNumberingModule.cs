/*
 * Renders a counter label such as "Page 3 / 20" onto each page through TextOverlayRenderer. It
 * also reports the rectangle that label will cover, so layout can keep content clear of it. Apply
 * and ReserveFootprint build the same text and font size from the ModuleContext, so the reserved
 * area matches what is painted. The number comes from the document index (Piece unit), the global
 * page index (Continuous scope) or the page index within its document. That number and the total
 * are both offset by StartNumber, and the total is left out when it is zero or negative.
 */
using System;
using System.Globalization;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Modules;

namespace SeltaLor.Engine.Imaging.Modules
{
    /// <summary>Unité du compteur.</summary>
    public enum NumberingUnit
    {
        /// <summary>« Page 3 / 20 ».</summary>
        Page,
        /// <summary>« Pièce 2 / 5 » : index de la pièce, plusieurs pages sous un même numéro.</summary>
        Piece
    }

    /// <summary>Périmètre de comptage de la numérotation page.</summary>
    public enum NumberingScope
    {
        /// <summary>Numérotation recommencée à chaque pièce.</summary>
        PerDocument,
        /// <summary>Numérotation continue sur tout le paquet.</summary>
        Continuous
    }

    public sealed class NumberingOptions
    {
        public string Prefix { get; set; } = "Page ";
        public string Separator { get; set; } = " / ";
        /// <summary>Affiche « / total » après le numéro.</summary>
        public bool ShowTotal { get; set; } = true;
        /// <summary>
        /// With no initialiser, Unit defaults to Page, the enum's first member.
        /// </summary>
        public NumberingUnit Unit { get; set; }
        public NumberingScope Scope { get; set; } = NumberingScope.PerDocument;
        /// <summary>Premier numéro.</summary>
        public int StartNumber { get; set; } = 1;
        /// <summary>Largeur de remplissage par zéros (0 = sans).</summary>
        public int PadWidth { get; set; } = 0;
        public string Suffix { get; set; } = "";
        public OverlayPosition Position { get; set; } = OverlayPosition.BottomCenter;
        /// <summary>Mode de taille : automatique ou fixe (<see cref="FontSizePt"/>).</summary>
        public OverlaySizeMode SizeMode { get; set; }
        public double FontSizePt { get; set; } = 10.0;
        public int MarginPx { get; set; } = 24;
        /// <summary>
        /// These default colour components give a dark ink with alpha 0xEB, slightly translucent.
        /// </summary>
        public byte R { get; set; } = 0x1E;
        public byte G { get; set; } = 0x1E;
        public byte B { get; set; } = 0x24;
        public byte A { get; set; } = 0xEB;
    }

    /// <summary>
    /// Incrustation du numéro de page : « Pièce n / N » ou « Page n / N »
    /// figé dans l'image, dans l'un des 6 emplacements.
    /// </summary>
    public sealed class PageNumberingModule : IPageModule, IReservesContent
    {
        private readonly NumberingOptions _options;
        private readonly TextOverlayRenderer _renderer = new TextOverlayRenderer();

        public PageNumberingModule(NumberingOptions options)
        {
            // Null options fall back to all defaults instead of throwing.
            _options = options ?? new NumberingOptions();
        }

        public string Name
        {
            get { return "numérotation"; }
        }

        public PageRaster Apply(PageRaster page, in ModuleContext context)
        {
            string text = BuildText(in context);
            double pt = EffectivePt(page.Width, context.Dpi);
            return _renderer.Draw(page, text, _options.Position, pt, context.Dpi,
                                  _options.R, _options.G, _options.B, _options.A, _options.MarginPx);
        }

        public IntRect? ReserveFootprint(in ModuleContext context)
        {
            string text = BuildText(in context);
            if (string.IsNullOrEmpty(text)) { return null; }
            double pt = EffectivePt(context.PageWidth, context.Dpi);
            return _renderer.MeasureRect(text, _options.Position, pt, context.Dpi, _options.MarginPx,
                                         context.PageWidth, context.PageHeight);
        }

        private string BuildText(in ModuleContext context)
        {
            int number = ComputeNumber(in context);
            string num = number.ToString(CultureInfo.InvariantCulture);
            // Zero padding applies to the number only, never to the total. For example, 7 with
            // PadWidth 3 becomes "007", and longer numbers are left unchanged.
            if (_options.PadWidth > 0)
            {
                num = num.PadLeft(_options.PadWidth, '0');
            }
            string text = _options.Prefix + num;
            if (_options.ShowTotal)
            {
                int total = ComputeTotal(in context);
                // A total of zero or less drops both the separator and the total, leaving for
                // example "Page 1".
                if (total > 0)
                {
                    // With the defaults, PageIndex 2 and PageCount 20 give "Page 3 / 20".
                    text += _options.Separator + total.ToString(CultureInfo.InvariantCulture);
                }
            }
            return text + _options.Suffix;
        }

        private int ComputeNumber(in ModuleContext ctx)
        {
            if (_options.Unit == NumberingUnit.Piece)
            {
                // In Piece mode, every page of a document shares one number. For example,
                // DocumentIndex 1 with StartNumber 1 gives 2.
                return ctx.DocumentIndex + _options.StartNumber;
            }
            int local = _options.Scope == NumberingScope.Continuous
                ? ctx.GlobalPageIndex
                : ctx.PageIndex;
            return local + _options.StartNumber;
        }

        private int ComputeTotal(in ModuleContext ctx)
        {
            if (_options.Unit == NumberingUnit.Piece)
            {
                // The total is shifted by StartNumber - 1 so that it equals the last number shown.
                // For example, StartNumber 5 with 3 documents shows 5 to 7 and a total of 7.
                return (_options.StartNumber - 1) + ctx.DocumentCount;
            }
            if (_options.Scope == NumberingScope.Continuous)
            {
                // Un paquet sans pièce n'a pas de contenu numéroté : rien à afficher,
                // plutôt que « Page 1 / 1 » trompeur.
                if (ctx.GlobalPageCount <= 0)
                {
                    return 0;
                }
                return (_options.StartNumber - 1) + ctx.GlobalPageCount;
            }
            return (_options.StartNumber - 1) + ctx.PageCount;
        }

        private double EffectivePt(int pageWidth, int dpi)
        {
            if (_options.SizeMode == OverlaySizeMode.Fixed)
            {
                // Fixed mode ignores the page size and enforces only a 1 pt minimum.
                return Math.Max(1.0, _options.FontSizePt);
            }
            // Automatic size is 2.2% of the page width, expressed in points. For example, 2480 px
            // at 300 dpi gives 0.022 × 2480 × 72 / 300 ≈ 13.1 pt. FontSizePt acts as a floor and
            // 28 pt as a ceiling, and the ceiling wins when the floor exceeds it. Math.Max(1, dpi)
            // prevents division by zero.
            double auto = 0.022 * pageWidth * 72.0 / Math.Max(1, dpi);
            return Math.Min(28.0, Math.Max(_options.FontSizePt, auto));
        }

        PageRaster IPageModule.Apply(PageRaster page, in ModuleContext context)
        {
            // The explicit interface members forward to the public methods, so both call paths
            // behave the same.
            return Apply(page, in context);
        }

        IntRect? IReservesContent.ReserveFootprint(in ModuleContext context)
        {
            return ReserveFootprint(in context);
        }
    }
}

/*
 * Paints a caller-supplied date onto pages as fixed text through TextOverlayRenderer. The text is
 * Prefix followed by Timestamp formatted with Format under the invariant culture. It follows the
 * same pattern as page numbering: Apply paints and ReserveFootprint measures the identical text at
 * the identical size, so the area reserved by layout matches the painted one. In automatic mode
 * the size is 2% of page width with a 26 pt ceiling.
 */
using System;
using System.Globalization;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Modules;

namespace SeltaLor.Engine.Imaging.Modules
{
    public sealed class TimestampOptions
    {
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// In a custom format, '/' is the culture's date separator. The invariant culture makes
        /// that separator a literal slash on every machine.
        /// </summary>
        public string Format { get; set; } = "dd/MM/yyyy";
        public string Prefix { get; set; } = "";
        public OverlayPosition Position { get; set; } = OverlayPosition.BottomRight;
        /// <summary>Mode de taille : automatique ou fixe (<see cref="FontSizePt"/>).</summary>
        public OverlaySizeMode SizeMode { get; set; }
        public double FontSizePt { get; set; } = 9.0;
        public int MarginPx { get; set; } = 24;
        public byte R { get; set; } = 0x1E;
        public byte G { get; set; } = 0x1E;
        public byte B { get; set; } = 0x24;
        public byte A { get; set; } = 0xEB;

        /// <summary>
        /// Timestamp has no default, so the constructor requires it.
        /// </summary>
        public TimestampOptions(DateTimeOffset timestamp)
        {
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// Incrustation de l'horodatage de dépôt/validation : la date reçue
    /// en paramètre (pas de lecture de l'horloge machine dans le moteur) rendue
    /// comme du texte figé.
    /// </summary>
    public sealed class TimestampModule : IPageModule, IReservesContent
    {
        private readonly TimestampOptions _options;
        private readonly TextOverlayRenderer _renderer = new TextOverlayRenderer();

        public TimestampModule(TimestampOptions options)
        {
            // Unlike the numbering module, null options are rejected here.
            _options = options ?? throw new ArgumentNullException("options");
        }

        public string Name
        {
            get { return "horodatage"; }
        }

        public PageRaster Apply(PageRaster page, in ModuleContext context)
        {
            string text = BuildText();
            double pt = EffectivePt(page.Width, context.Dpi);
            return _renderer.Draw(page, text, _options.Position, pt, context.Dpi,
                                  _options.R, _options.G, _options.B, _options.A, _options.MarginPx);
        }

        public IntRect? ReserveFootprint(in ModuleContext context)
        {
            string text = BuildText();
            if (string.IsNullOrEmpty(text)) { return null; }
            double pt = EffectivePt(context.PageWidth, context.Dpi);
            return _renderer.MeasureRect(text, _options.Position, pt, context.Dpi, _options.MarginPx,
                                         context.PageWidth, context.PageHeight);
        }

        private string BuildText()
        {
            // An invalid Format string makes ToString throw FormatException, which affects Apply
            // and ReserveFootprint alike.
            return _options.Prefix + _options.Timestamp.ToString(_options.Format, CultureInfo.InvariantCulture);
        }

        private double EffectivePt(int pageWidth, int dpi)
        {
            if (_options.SizeMode == OverlaySizeMode.Fixed)
            {
                return Math.Max(1.0, _options.FontSizePt);
            }
            // For example, 2480 px at 300 dpi gives 0.02 × 2480 × 72 / 300 ≈ 11.9 pt. That is
            // above the default 9 pt floor and below the 26 pt ceiling.
            double auto = 0.02 * pageWidth * 72.0 / Math.Max(1, dpi);
            return Math.Min(26.0, Math.Max(_options.FontSizePt, auto));
        }

        PageRaster IPageModule.Apply(PageRaster page, in ModuleContext context)
        {
            // Forwards to the public method, so interface and direct calls are identical.
            return Apply(page, in context);
        }

        IntRect? IReservesContent.ReserveFootprint(in ModuleContext context)
        {
            return ReserveFootprint(in context);
        }
    }
}

/*
 * Holds page-numbering settings as a plain, settable object with ready-made defaults, and stores
 * the colour as four byte channels. Clone copies every property into a new instance, so a copy can
 * be edited without touching the original.
 */
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Modules;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Numérotation des pages. UI-only : couleur stockée comme composantes brutes
    /// (sinon dépendance WPF).
    /// </summary>
    public sealed class NumberingConfig
    {
        public bool Enabled { get; set; }
        public string Prefix { get; set; } = "Page ";
        public string Suffix { get; set; } = "";
        public int StartNumber { get; set; } = 1;
        /// <summary>
        /// Defaults to 0, since no initialiser is given.
        /// </summary>
        public int PadWidth { get; set; }
        public bool ShowTotal { get; set; } = true;
        public NumberingUnit Unit { get; set; }
        public NumberingScope Scope { get; set; }
        public OverlayPosition Position { get; set; } = OverlayPosition.BottomRight;
        public OverlaySizeMode SizeMode { get; set; }
        public double SizePt { get; set; } = 10.0;
        /// <summary>
        /// The default colour is channels 30, 30, 36 with alpha 235 out of 255.
        /// </summary>
        public byte R { get; set; } = 30;
        public byte G { get; set; } = 30;
        public byte B { get; set; } = 36;
        public byte A { get; set; } = 235;

        /// <summary>
        /// Each property is listed here by hand; a property added to the class but not to this list
        /// resets to its default in every copy.
        /// </summary>
        public NumberingConfig Clone() => new NumberingConfig
        {
            Enabled = Enabled, Prefix = Prefix, Suffix = Suffix, StartNumber = StartNumber, PadWidth = PadWidth,
            ShowTotal = ShowTotal, Unit = Unit, Scope = Scope, Position = Position, SizeMode = SizeMode,
            SizePt = SizePt, R = R, G = G, B = B, A = A
        };
    }
}

/*
 * Holds the settings for a date-and-label overlay with defaults, storing the colour as four byte
 * channels. Clone copies each property into a new instance.
 */
using System;
using SeltaLor.Engine.Modules;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Horodatage : date + libellé rendus comme un cachet. UI-only : couleur stockée comme
    /// composantes brutes.
    /// </summary>
    public sealed class TimestampConfig
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// This initialiser runs when an instance is created, so each new instance defaults to that
        /// day's date with no time part.
        /// </summary>
        public DateTime FixedDate { get; set; } = DateTime.Today;
        public bool UseFixedDate { get; set; }
        /// <summary>
        /// A .NET custom pattern: two-digit day and month and a four-digit year, with "/" replaced
        /// by the culture's date separator.
        /// </summary>
        public string Format { get; set; } = "dd/MM/yyyy";
        public string Label { get; set; } = "";
        public OverlayPosition Position { get; set; } = OverlayPosition.BottomLeft;
        public OverlaySizeMode SizeMode { get; set; }
        public double SizePt { get; set; } = 9.0;
        public byte R { get; set; } = 30;
        public byte G { get; set; } = 30;
        public byte B { get; set; } = 36;
        public byte A { get; set; } = 235;

        /// <summary>
        /// Each property is listed here by hand; a property missing from this list resets to its
        /// default in every copy.
        /// </summary>
        public TimestampConfig Clone() => new TimestampConfig
        {
            Enabled = Enabled, UseFixedDate = UseFixedDate, FixedDate = FixedDate, Format = Format, Label = Label,
            Position = Position, SizeMode = SizeMode, SizePt = SizePt, R = R, G = G, B = B, A = A
        };
    }
}

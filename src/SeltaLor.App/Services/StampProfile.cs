/*
 * Holds a named set of stamping choices and turns it into the engine's StampSizing and
 * BusinessProfile objects. Stamp references are kept both as an ordered list capped at five and as
 * a single first-entry mirror; EffectiveStampRefIds reconciles the two and EnsureRefIds writes the
 * result back. Factory gives the baseline profile, and FromUserPreferences starts from it and
 * overlays the sizing, anchor, fallback and format choices from saved preferences.
 */
using System.Collections.Generic;
using System.Linq;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// A named stamping preset.
    /// </summary>
    public sealed class StampProfile
    {
        public const int MaxStamps = 5;
        public string Name { get; set; } = "Profil par défaut";
        /// <summary>Single stamp reference (compat mirror of the first entry of StampRefIds).</summary>
        public string StampRefId { get; set; } = "";
        /// <summary>Ordered stamp references (cap 5).</summary>
        public List<string> StampRefIds { get; set; } = new List<string>();
        public StampSizingMode SizeMode { get; set; }
        public double FixedWidthCm { get; set; } = 4d;
        public double MinWidthMm { get; set; } = 25d;
        public double MaxWidthMm { get; set; } = 55d;
        public StampScope Scope { get; set; } = new StampScope();
        public PreferredAnchor PreferredAnchor { get; set; } = PreferredAnchor.BottomCenter;
        public NoSafeZoneBehavior NoSafeZone { get; set; }
        public double Opacity { get; set; } = 1d;
        public StampMode Mode { get; set; }
        public OverprintOptions Overprint { get; set; } = new OverprintOptions();
        public DeliverableFormat DefaultFormat { get; set; } = DeliverableFormat.SameAsInput;
        public NumberingConfig Numbering { get; set; }
        public TimestampConfig Timestamp { get; set; }

        public bool ProposeLeastDense { get { return NoSafeZone == NoSafeZoneBehavior.ProposeLeastDense; } }

        public StampSizing ToStampSizing()
        {
            var s = StampSizing.Default;
            s.Mode = SizeMode;
            s.MinWidthMm = MinWidthMm;
            s.MaxWidthMm = MaxWidthMm;
            // The fixed width is clamped to 1–12 cm only in FixedCm mode, e.g. 0.5 becomes 1 and
            // 15 becomes 12; other modes keep the width that StampSizing.Default carries.
            if (SizeMode == StampSizingMode.FixedCm) s.FixedWidthCm = System.Math.Min(12d, System.Math.Max(1d, FixedWidthCm));
            return s;
        }

        public BusinessProfile ToBusinessProfile()
        {
            return new BusinessProfile { Name = Name, PreferredAnchor = PreferredAnchor };
        }

        /// <summary>Effective ordered stamp list: the mixable list wins, otherwise the single-id compat mirror.</summary>
        public IReadOnlyList<string> EffectiveStampRefIds()
        {
            if (StampRefIds != null && StampRefIds.Count > 0)
            {
                // Nulls are dropped before the cap, so they don't use up slots: [null, a, b, c, d,
                // e, f] gives [a, b, c, d, e].
                var list = StampRefIds.Where(s => s != null).Take(MaxStamps).ToList();
                if (list.Count > 0) return list;
            }
            // Reached when the list is null, empty or all null; the mirror is used, or an empty
            // string if it is null, so the result always has at least one entry.
            return new List<string> { StampRefId ?? "" };
        }

        /// <summary>Keeps the compat mirror aligned with the mixable list.</summary>
        public StampProfile EnsureRefIds()
        {
            var ids = EffectiveStampRefIds().ToList();
            StampRefIds = ids;
            // Safe because the effective list is never empty; with an empty list and StampRefId
            // set to x, both properties end up holding x.
            StampRefId = ids[0];
            return this;
        }

        public StampProfile Clone()
        {
            // Null entries are filtered from the copied list but it isn't capped; Scope and
            // Overprint are cloned or replaced with new defaults when null, while Numbering and
            // Timestamp stay null if they were null.
            return new StampProfile
            {
                Name = Name, StampRefId = StampRefId,
                StampRefIds = (StampRefIds ?? new List<string>()).Where(s => s != null).ToList(),
                SizeMode = SizeMode, FixedWidthCm = FixedWidthCm,
                MinWidthMm = MinWidthMm, MaxWidthMm = MaxWidthMm,
                NoSafeZone = NoSafeZone, Scope = Scope?.Clone() ?? new StampScope(),
                PreferredAnchor = PreferredAnchor,
                Opacity = Opacity, Mode = Mode, Overprint = Overprint?.Clone() ?? new OverprintOptions(), DefaultFormat = DefaultFormat,
                Numbering = Numbering?.Clone(), Timestamp = Timestamp?.Clone()
            };
        }

        public static StampProfile Factory()
        {
            return new StampProfile
            {
                Name = "Profil par défaut",
                StampRefId = "",
                StampRefIds = new List<string> { "" },
                SizeMode = StampSizingMode.AdaptiveBounded,
                NoSafeZone = NoSafeZoneBehavior.ProposeLeastDense,
                Scope = new StampScope { Zone = ScopeZone.FullPage },
                PreferredAnchor = PreferredAnchor.BottomCenter,
                Opacity = 1d,
                Mode = StampMode.Normal,
                DefaultFormat = DeliverableFormat.SameAsInput
            };
        }

        public static StampProfile FromUserPreferences(UserPreferences prefs)
        {
            // A null argument gives the plain factory profile, keeping its default name.
            if (prefs == null) return Factory();
            var p = Factory();
            p.Name = "Mon profil";
            p.NoSafeZone = prefs.NoSafeZone;
            p.PreferredAnchor = prefs.PreferredAnchor;
            p.DefaultFormat = prefs.DefaultFormat;
            // Only the centimetre mode carries the custom width over; ToStampSizing clamps it
            // later, so a saved 20 cm yields 12 cm. Numbering, timestamp and stamp references keep
            // the factory values.
            if (prefs.SizeMode == StampSizeMode.Centimeters)
            {
                p.SizeMode = StampSizingMode.FixedCm;
                p.FixedWidthCm = prefs.CustomWidthCm;
            }
            else
            {
                // Preset sizes map onto the engine's automatic range semantics.
                p.SizeMode = StampSizingMode.AdaptiveBounded;
            }
            return p;
        }
    }
}

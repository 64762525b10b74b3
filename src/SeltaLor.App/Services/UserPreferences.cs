/*
 * Carries the user's saved settings: stamp sizing, placement fallback, output format, last
 * folders, language, notices and update-check state. Default returns a new instance on each
 * access, so changing it never affects another caller, and Clone copies every settable property,
 * cloning Numbering and Timestamp when present.
 */
using System.Xml.Serialization;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.Services
{
    public sealed class UserPreferences
    {
        public StampSizeMode SizeMode { get; set; }
        public StampSizePreset SizePreset { get; set; } = StampSizePreset.Moyen;
        /// <summary>
        /// Used by StampProfile.FromUserPreferences only when SizeMode is Centimeters, where it
        /// becomes the fixed width in cm.
        /// </summary>
        public double CustomWidthCm { get; set; } = 4; // default 4 cm
        public PreferredAnchor PreferredAnchor { get; set; }
        public NoSafeZoneBehavior NoSafeZone { get; set; }
        public DeliverableFormat DefaultFormat { get; set; } = DeliverableFormat.SameAsInput;
        public string LastInputFolder { get; set; }
        public string LastOutputFolder { get; set; }
        public bool ChoiceScreenSeen { get; set; }
        public string Language { get; set; } = "fr";
        public bool ShowBatchDonePopup { get; set; } = true;
        public string LastUpdateCheckUtc { get; set; }
        public string LastUpdateBannerCase { get; set; }
        public string LastUpdateVersion { get; set; }
        public NumberingConfig Numbering { get; set; }
        public TimestampConfig Timestamp { get; set; }

        public static UserPreferences Default { get { return new UserPreferences(); } }
        /// <summary>
        /// Derived from NoSafeZone and has no setter, so it can't disagree with it.
        /// </summary>
        public bool ProposeLeastDense { get { return NoSafeZone == NoSafeZoneBehavior.ProposeLeastDense; } }

        public UserPreferences Clone()
        {
            return new UserPreferences
            {
                SizeMode = SizeMode, SizePreset = SizePreset, CustomWidthCm = CustomWidthCm,
                PreferredAnchor = PreferredAnchor, NoSafeZone = NoSafeZone, DefaultFormat = DefaultFormat,
                LastInputFolder = LastInputFolder, LastOutputFolder = LastOutputFolder,
                ChoiceScreenSeen = ChoiceScreenSeen, Language = Language, ShowBatchDonePopup = ShowBatchDonePopup,
                LastUpdateCheckUtc = LastUpdateCheckUtc, LastUpdateBannerCase = LastUpdateBannerCase, LastUpdateVersion = LastUpdateVersion,
                Numbering = Numbering?.Clone(), Timestamp = Timestamp?.Clone()
            };
        }
    }

}

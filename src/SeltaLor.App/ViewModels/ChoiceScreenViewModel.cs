/*
 * Builds the profile chooser. The constructor falls back to ProfilesModel.Factory() when no model
 * is given, normalizes it, and wraps each profile in an item flagged as default by a
 * case-insensitive name match. It then selects the default item, or else the first, and renders a
 * first preview. Setting Selected raises Summary and re-renders the preview through the injected
 * provider. Each item builds its summary line from localized labels for size, scope, mode and
 * stamp asset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Model;

namespace SeltaLor.App.ViewModels
{
    /// <summary>Profile chooser: pick a profile, read a short summary, live preview.</summary>
    public sealed class ChoiceScreenViewModel : ObservableObject
    {
        private readonly Func<StampProfile, BitmapSource> _previewProvider;

        public ObservableCollection<ChoiceItemViewModel> Profiles { get; } = new ObservableCollection<ChoiceItemViewModel>();

        public ChoiceScreenViewModel(ProfilesModel model, Func<StampProfile, BitmapSource> previewProvider)
        {
            _previewProvider = previewProvider;
            model = (model ?? ProfilesModel.Factory()).Normalized();
            foreach (var p in model.Profiles)
                Profiles.Add(new ChoiceItemViewModel(p, string.Equals(p.Name, model.DefaultProfileName, StringComparison.OrdinalIgnoreCase)));
            // Picks the default item, else the first; stays null when there are no profiles, a
            // case that Summary, SelectedProfile and UpdatePreview each handle.
            _selected = Profiles.FirstOrDefault(p => p.IsDefault) ?? Profiles.FirstOrDefault();
            // The checkbox starts checked only when the first selection is already the default;
            // changing Selected later does not update it.
            _setAsDefault = _selected != null && _selected.IsDefault;
            UpdatePreview();
        }

        private ChoiceItemViewModel _selected;
        /// <summary>
        /// Summary is derived from _selected, so it is raised by hand; the preview is redrawn only
        /// when the value really changed.
        /// </summary>
        public ChoiceItemViewModel Selected { get => _selected; set { if (SetProperty(ref _selected, value)) { OnPropertyChanged(nameof(Summary)); UpdatePreview(); } } }

        private BitmapSource _previewImage;
        public BitmapSource PreviewImage { get => _previewImage; private set => SetProperty(ref _previewImage, value); }

        private bool _setAsDefault;
        public bool SetAsDefault { get => _setAsDefault; set => SetProperty(ref _setAsDefault, value); }

        public string Summary => _selected == null ? "" : _selected.Summary;
        public StampProfile SelectedProfile => _selected?.Profile;

        private void UpdatePreview()
        {
            // With no selection or no provider the preview is cleared instead of keeping the last
            // profile's image.
            if (_selected == null || _previewProvider == null) { PreviewImage = null; return; }
            // Any exception from the provider is swallowed and shown as no preview, so one failing
            // render cannot break the chooser.
            try { PreviewImage = _previewProvider(_selected.Profile); }
            catch { PreviewImage = null; }
        }
    }

    public sealed class ChoiceItemViewModel
    {
        public ChoiceItemViewModel(StampProfile profile, bool isDefault)
        {
            Profile = profile;
            IsDefault = isDefault;
        }

        public StampProfile Profile { get; }
        public bool IsDefault { get; }
        public string Name => Profile?.Name ?? "";
        /// <summary>List text: the name, followed by a default marker for the default profile.</summary>
        public string DisplayName => Name + (IsDefault ? "   • " + LocalizationManager.L("Choice.DefaultMark") : "");

        public string Summary
        {
            get
            {
                if (Profile == null) return "";
                // Fixed sizing shows one optional decimal (4.56 becomes "4.6", 4.0 becomes "4");
                // adaptive sizing shows the min and max widths in whole millimetres.
                var size = Profile.SizeMode == StampSizingMode.FixedCm
                    ? LocalizationManager.F("Sum.SizeFixed", Profile.FixedWidthCm.ToString("0.#"))
                    : LocalizationManager.F("Sum.SizeAdaptive", Profile.MinWidthMm.ToString("0"), Profile.MaxWidthMm.ToString("0"));
                var mode = Profile.Mode == StampMode.Overprint ? LocalizationManager.L("Sum.Overprint") : LocalizationManager.L("Sum.Normal");
                // A profile with no Scope is labelled as full page.
                var scope = ScopeLabel(Profile.Scope?.Zone ?? ScopeZone.FullPage);
                var asset = StampLibraryService.DisplayName(Profile.StampRefId);
                return size + "  ·  " + scope + "  ·  " + mode + "  ·  " + asset;
            }
        }

        private static string ScopeLabel(ScopeZone z)
        {
            switch (z)
            {
                case ScopeZone.FullPage: return LocalizationManager.L("Opt.Scope.FullPage");
                case ScopeZone.TopHalf: return LocalizationManager.L("Opt.Scope.TopHalf");
                case ScopeZone.BottomHalf: return LocalizationManager.L("Opt.Scope.BottomHalf");
                case ScopeZone.QuarterTopLeft: return LocalizationManager.L("Opt.Scope.QTL");
                case ScopeZone.QuarterTopRight: return LocalizationManager.L("Opt.Scope.QTR");
                case ScopeZone.QuarterBottomLeft: return LocalizationManager.L("Opt.Scope.QBL");
                case ScopeZone.QuarterBottomRight: return LocalizationManager.L("Opt.Scope.QBR");
                case ScopeZone.Band: return LocalizationManager.L("Opt.Scope.Band");
                // Any zone not listed above falls through to the custom label.
                default: return LocalizationManager.L("Opt.Scope.Custom");
            }
        }
    }
}

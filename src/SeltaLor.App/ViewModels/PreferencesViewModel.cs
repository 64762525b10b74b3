/*
 * Backs the preferences screen for stamp profiles and the stamp library picker as WPF view models.
 * PreferencesViewModel wraps each profile of a ProfilesModel in a ProfileItemViewModel, which
 * holds the editable settings as combo indices, millimetres and whole percentages and turns them
 * back into a StampProfile through ToProfile. ToModel gathers those profiles again for saving.
 * Each profile owns a list of StampSlotViewModel entries that remove themselves through a callback
 * the profile supplies. StampLibraryViewModel lists built-in, legal and imported stamps grouped by
 * category, and the chosen stamp is read back through SelectedRefId. Two plain classes at the end
 * hold the batch history records.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Model;

namespace SeltaLor.App.ViewModels
{
    // ================= Profils de cachet =================
    // Liste des profils + profil sélectionné ; gestion du jeu :
    // ajouter / dupliquer / supprimer, choisir le profil par défaut.

    public sealed class PreferencesViewModel : ObservableObject
    {
        /// <summary>
        /// List order is the order saved by ToModel. Construction, adding, duplicating and deleting
        /// all leave exactly one item flagged IsDefault.
        /// </summary>
        public ObservableCollection<ProfileItemViewModel> Profiles { get; } = new ObservableCollection<ProfileItemViewModel>();

        /// <summary>
        /// The constructor writes this field directly, without raising change notifications. The
        /// command guards read it on every CanExecute check.
        /// </summary>
        private ProfileItemViewModel _selected;

        public RelayCommand AddProfileCommand { get; }
        public RelayCommand DuplicateProfileCommand { get; }
        public RelayCommand DeleteProfileCommand { get; }
        public RelayCommand SetDefaultCommand { get; }

        /// <summary>
        /// When showBatchDonePopup is omitted it defaults to true, which overrides the field
        /// initializer below.
        /// </summary>
        public PreferencesViewModel(ProfilesModel model, bool showBatchDonePopup = true)
        {
            // A null model is replaced by the factory default. It is normalized before being read,
            // so the loop and the default lookup below work on the normalized list.
            model = (model ?? ProfilesModel.Factory()).Normalized();
            foreach (var p in model.Profiles) { Profiles.Add(new ProfileItemViewModel(p)); }
            _selected = Profiles.FirstOrDefault();
            // The saved default name is matched without regard to case. If no profile matches, the
            // first profile becomes the default.
            MarkDefault(FindByName(model.DefaultProfileName) ?? Profiles.First(), notifyOnly: true);
            _showBatchDonePopup = showBatchDonePopup;

            AddProfileCommand = new RelayCommand(AddProfile);
            // Duplicate needs a selection. Delete also needs at least two profiles. Set-default is
            // disabled when the selected profile is already the default.
            DuplicateProfileCommand = new RelayCommand(DuplicateProfile, () => _selected != null);
            DeleteProfileCommand = new RelayCommand(DeleteProfile, () => _selected != null && Profiles.Count > 1);
            SetDefaultCommand = new RelayCommand(SetSelectedAsDefault, () => _selected != null && !_selected.IsDefault);
        }

        /// <summary>
        /// The constructor assigns this field from its parameter after the initializer has run.
        /// </summary>
        private bool _showBatchDonePopup = true;
        public bool ShowBatchDonePopup
        {
            get { return _showBatchDonePopup; }
            set { SetProperty(ref _showBatchDonePopup, value); }
        }

        public ProfileItemViewModel Selected
        {
            get { return _selected; }
            // HasSelection depends on this field, so it is re-announced only when the selection
            // actually changes.
            set { if (SetProperty(ref _selected, value)) { OnPropertyChanged(nameof(HasSelection)); } }
        }

        public bool HasSelection { get { return _selected != null; } }

        // ---------- commandes ----------

        private void AddProfile()
        {
            // A new profile starts from factory settings. Its localized base name gets a numeric
            // suffix when another profile already uses that name.
            var p = new ProfileItemViewModel(StampProfile.Factory()) { Name = UniqueName(LocalizationManager.L("Prefs.NewProfile")) };
            Profiles.Add(p);
            Selected = p;
        }

        private void DuplicateProfile()
        {
            if (_selected == null) { return; }
            // The copy comes from ToProfile, so it includes unsaved edits in their clamped form.
            // For example, duplicating "Audit" yields "Audit" plus the localized copy suffix, made
            // unique in turn.
            var clone = _selected.ToProfile().Clone();
            clone.Name = UniqueName(_selected.Name + LocalizationManager.L("Prefs.CopySuffix"));
            var p = new ProfileItemViewModel(clone);
            Profiles.Add(p);
            Selected = p;
        }

        private void DeleteProfile()
        {
            // Garde-fou : toujours au moins un profil.
            if (_selected == null || Profiles.Count <= 1) { return; }
            // The default flag is read before removal, because the removed item can no longer be
            // inspected in the list.
            var wasDefault = _selected.IsDefault;
            var index = Profiles.IndexOf(_selected);
            Profiles.Remove(_selected);
            // The neighbour at the same index is selected, or the new last item. Example: with
            // profiles A, B, C and C selected at index 2, the list shrinks to two items and Min(2,
            // 1) = 1 selects B.
            Selected = Profiles[Math.Min(index, Profiles.Count - 1)];
            // Deleting the default hands the default flag to the first remaining profile, so one
            // default always remains.
            if (wasDefault) { MarkDefault(Profiles.First()); }
        }

        private void SetSelectedAsDefault()
        {
            if (_selected != null) { MarkDefault(_selected, notifyOnly: false); }
        }

        private void MarkDefault(ProfileItemViewModel target, bool notifyOnly = false)
        {
            // Profiles are compared by reference, not by name, so only the target ends up flagged.
            // Every other profile is cleared, which keeps the single-default rule.
            foreach (var p in Profiles) { p.IsDefault = ReferenceEquals(p, target); }
        }

        private ProfileItemViewModel FindByName(string name)
        {
            // Returns null when no name matches, ignoring case.
            return Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Nom inexistant, dérivé de <paramref name="baseName"/> par suffixe « N » au besoin.</summary>
        private string UniqueName(string baseName)
        {
            // A blank base name falls back to "Profil". Any other name is trimmed before
            // comparison.
            var root = string.IsNullOrWhiteSpace(baseName) ? "Profil" : baseName.Trim();
            // Names are compared without regard to case, so "audit" already counts as taken when
            // "Audit" exists.
            if (!Profiles.Any(p => string.Equals(p.Name, root, StringComparison.OrdinalIgnoreCase))) { return root; }
            // Suffixes are tried in order starting at 2. Example: if "Audit" and "Audit 2" exist,
            // the result is "Audit 3".
            for (var n = 2; n < int.MaxValue; n++)
            {
                var candidate = root + " " + n;
                if (!Profiles.Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase))) { return candidate; }
            }
            return root;
        }

        /// <summary>Assemble le modèle de persistance.</summary>
        public ProfilesModel ToModel()
        {
            // Each profile is rebuilt through ToProfile, so every clamp and fallback there applies
            // to the saved data.
            var model = new ProfilesModel
            {
                Profiles = Profiles.Select(p => p.ToProfile()).ToList(),
            };
            // Falls back to the first profile when none is flagged. An empty list leaves the
            // default name null.
            var def = Profiles.FirstOrDefault(p => p.IsDefault) ?? Profiles.FirstOrDefault();
            model.DefaultProfileName = def?.ToProfile().Name;
            return model.Normalized();
        }
    }

    /// <summary>Vue d'un profil dans la liste + tous ses paramètres éditables.</summary>
    public sealed class ProfileItemViewModel : ObservableObject
    {
        /// <summary>
        /// Numbering and timestamp settings have no editors here. They are kept from the source
        /// profile and written back unchanged by ToProfile.
        /// </summary>
        private string _name;
        private bool _isDefault;
        private readonly NumberingConfig _numbering;
        private readonly TimestampConfig _timestamp;

        /// <summary>Portée du profil : jusqu'à 5 cachets par document, dont le premier
        /// fait office de cachet de référence.</summary>
        public ObservableCollection<StampSlotViewModel> Stamps { get; } = new ObservableCollection<StampSlotViewModel>();

        /// <summary>
        /// A null profile is replaced by the factory default. Model fractions become whole
        /// percentages and enums become combo indices, which ToProfile reverses.
        /// </summary>
        public ProfileItemViewModel(StampProfile p)
        {
            p = p ?? StampProfile.Factory();
            _name = p.Name;
            _numbering = p.Numbering;
            _timestamp = p.Timestamp;

            // At most MaxStamps slots are created, even if the profile lists more references.
            foreach (var id in p.EffectiveStampRefIds().Take(StampProfile.MaxStamps))
            {
                // Each slot gets this profile's RemoveStamp as its callback. Its remove guard is a
                // live count check, so the last remaining slot cannot be removed.
                Stamps.Add(new StampSlotViewModel(id, RemoveStamp, () => Stamps.Count > 1));
            }
            RefreshSlotRoles();
            // The handler is attached after the initial slots are added, so building the list does
            // not trigger change handling. Roles are set once by the explicit call above.
            Stamps.CollectionChanged += (_, __) => OnStampsChanged();
            // Only FixedCm maps to index 1; every other sizing mode shows as index 0.
            _sizeModeIndex = p.SizeMode == StampSizingMode.FixedCm ? 1 : 0;
            _minWidthMm = p.MinWidthMm;
            _maxWidthMm = p.MaxWidthMm;
            _fixedWidthCm = p.FixedWidthCm;
            var scope = p.Scope ?? new StampScope();
            // The zone enum value is used directly as the ScopeChoices index.
            _scopeIndex = (int)scope.Zone;
            // Fractions become rounded whole percentages, for example 0.25 becomes 25. ToProfile
            // divides them back by 100.
            _customXPercent = (int)Math.Round(scope.CustomX * 100);
            _customYPercent = (int)Math.Round(scope.CustomY * 100);
            _customWidthPercent = (int)Math.Round(scope.CustomWidth * 100);
            _customHeightPercent = (int)Math.Round(scope.CustomHeight * 100);
            _preferredAnchor = p.PreferredAnchor;
            _opacity = p.Opacity;
            // Only Overprint maps to index 1. Any other mode shows as Normal.
            _modeIndex = p.Mode == StampMode.Overprint ? 1 : 0;
            var ov = p.Overprint ?? new OverprintOptions();
            _overprintLayoutIndex = ov.Layout == OverprintLayout.Diagonal ? 1 : 0;
            _overprintScalePercent = (int)Math.Round(ov.ScaleToPage * 100);
            _overprintOpacityPercent = (int)Math.Round(ov.Opacity * 100);
            _overprintAngle = ov.AngleDegrees;
            _formatIndex = (int)p.DefaultFormat;
            // Any behaviour other than ProposeLeastDense reads as manual marking.
            _proposeLeastDense = p.NoSafeZone == NoSafeZoneBehavior.ProposeLeastDense;
        }

        public string Name
        {
            get { return _name; }
            // DisplayName is derived from the name, so it is re-announced along with it.
            set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(DisplayName)); } }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
            set { if (SetProperty(ref _isDefault, value)) { OnPropertyChanged(nameof(DisplayName)); } }
        }

        /// <summary>Libellé de liste — étiquette « Défaut » localisée pour le profil par défaut.</summary>
        public string DisplayName { get { return _isDefault ? (Name + "   • " + LocalizationManager.L("Choice.DefaultMark")) : Name; } }

        // ---------- Portée (cachets) ----------

        /// <summary>Une emprise peut recevoir jusqu'à 5 cachets au total.</summary>
        public bool CanAddStamp { get { return Stamps.Count < StampProfile.MaxStamps; } }
        /// <summary>
        /// Formats the current slot count together with the maximum, using the localized pattern.
        /// </summary>
        public string StampCountLabel { get { return LocalizationManager.F("Prefs.Stamps.Count", Stamps.Count, StampProfile.MaxStamps); } }

        /// <summary>Ajout d'un cachet à la portée du profil.</summary>
        public void AddStamp(string refId)
        {
            // Adding is ignored once the maximum is reached. A null reference is stored as an
            // empty string.
            if (!CanAddStamp) { return; }
            Stamps.Add(new StampSlotViewModel(refId ?? "", RemoveStamp, () => Stamps.Count > 1));
        }

        /// <summary>
        /// Both this method and the slot's remove guard refuse when only one slot is left.
        /// </summary>
        private void RemoveStamp(StampSlotViewModel slot)
        {
            // Toujours au moins un cachet.
            if (slot == null || Stamps.Count <= 1) { return; }
            Stamps.Remove(slot);
        }

        private void OnStampsChanged()
        {
            // Any add or removal can change which slot is first, whether more can be added, the
            // count label and the overprint warning, so all of these are refreshed.
            RefreshSlotRoles();
            OnPropertyChanged(nameof(CanAddStamp));
            OnPropertyChanged(nameof(StampCountLabel));
            OnPropertyChanged(nameof(MultiIgnoredInOverprint));
        }

        /// <summary>Vrai en mode Sur-impression lorsque la portée compte plusieurs cachets.</summary>
        public bool MultiIgnoredInOverprint { get { return IsOverprint && Stamps.Count > 1; } }

        private void RefreshSlotRoles()
        {
            // Le premier slot est le cachet de référence ;
            // les CanExecute des commandes sont réévalués immédiatement.
            for (var i = 0; i < Stamps.Count; i++) { Stamps[i].IsPrimary = i == 0; }
            // Asks WPF to re-query command availability right away, so count-based guards such as
            // the slot remove buttons can update.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        // ---------- Taille ----------

        private int _sizeModeIndex;

        /// <summary>0 = Adaptatif, 1 = Fixe (cm).</summary>
        public int SizeModeIndex
        {
            get { return _sizeModeIndex; }
            // IsFixedSize is derived from this index, so it is re-announced with it.
            set { if (SetProperty(ref _sizeModeIndex, value)) { OnPropertyChanged(nameof(IsFixedSize)); } }
        }

        public bool IsFixedSize { get { return _sizeModeIndex == 1; } }

        private double _minWidthMm;
        public double MinWidthMm { get { return _minWidthMm; } set { SetProperty(ref _minWidthMm, value); } }

        private double _maxWidthMm;
        public double MaxWidthMm { get { return _maxWidthMm; } set { SetProperty(ref _maxWidthMm, value); } }

        private double _fixedWidthCm;
        public double FixedWidthCm { get { return _fixedWidthCm; } set { SetProperty(ref _fixedWidthCm, value); } }

        // ---------- Portée ----------

        private int _scopeIndex;
        public int ScopeIndex { get { return _scopeIndex; } set { if (SetProperty(ref _scopeIndex, value)) { OnPropertyChanged(nameof(IsCustomScope)); } } }
        /// <summary>
        /// Index 8 is the last ScopeChoices entry, the custom area, whose percentage fields apply
        /// only here.
        /// </summary>
        public bool IsCustomScope { get { return _scopeIndex == 8; } }
        private int _customXPercent;
        public int CustomXPercent { get { return _customXPercent; } set { SetProperty(ref _customXPercent, value); } }
        private int _customYPercent;
        public int CustomYPercent { get { return _customYPercent; } set { SetProperty(ref _customYPercent, value); } }
        private int _customWidthPercent;
        public int CustomWidthPercent { get { return _customWidthPercent; } set { SetProperty(ref _customWidthPercent, value); } }
        private int _customHeightPercent;
        public int CustomHeightPercent { get { return _customHeightPercent; } set { SetProperty(ref _customHeightPercent, value); } }

        // ---------- Encrage / opacité ----------

        private PreferredAnchor _preferredAnchor;
        public PreferredAnchor PreferredAnchor { get { return _preferredAnchor; } set { SetProperty(ref _preferredAnchor, value); } }

        private double _opacity;
        public double Opacity { get { return _opacity; } set { if (SetProperty(ref _opacity, value)) { OnPropertyChanged(nameof(OpacityLabel)); } } }
        /// <summary>
        /// Example: an opacity of 0.8 is shown as "80 %".
        /// </summary>
        public string OpacityLabel { get { return (int)Math.Round(_opacity * 100) + " %"; } }

        // ---------- Mode ----------

        private int _modeIndex;

        /// <summary>0 = Normal, 1 = Sur-impression.</summary>
        public int ModeIndex
        {
            get { return _modeIndex; }
            // Both the overprint flag and the multi-stamp warning depend on the mode, so both are
            // re-announced.
            set { if (SetProperty(ref _modeIndex, value)) { OnPropertyChanged(nameof(IsOverprint)); OnPropertyChanged(nameof(MultiIgnoredInOverprint)); } }
        }

        public bool IsOverprint { get { return _modeIndex == 1; } }

        private int _overprintLayoutIndex;          // 0 Centré, 1 Diagonal
        public int OverprintLayoutIndex { get { return _overprintLayoutIndex; } set { SetProperty(ref _overprintLayoutIndex, value); } }
        private int _overprintScalePercent;
        public int OverprintScalePercent { get { return _overprintScalePercent; } set { SetProperty(ref _overprintScalePercent, value); } }
        private int _overprintOpacityPercent;
        public int OverprintOpacityPercent { get { return _overprintOpacityPercent; } set { SetProperty(ref _overprintOpacityPercent, value); } }
        /// <summary>
        /// No property exposes the angle. It is read in the constructor and passed back unchanged
        /// by ToProfile.
        /// </summary>
        private readonly double _overprintAngle;

        // ---------- Sortie ----------

        private int _formatIndex;
        public int FormatIndex { get { return _formatIndex; } set { SetProperty(ref _formatIndex, value); } }

        // ---------- Emplacement (pas de place sûre) ----------

        private bool _proposeLeastDense;

        /// <summary>« Proposer la zone la moins chargée » quand aucune zone sûre n'est disponible.</summary>
        public bool ProposeLeastDense
        {
            get { return _proposeLeastDense; }
            // MarkManual is the inverse of this flag, so it is re-announced too.
            set { if (SetProperty(ref _proposeLeastDense, value)) { OnPropertyChanged(nameof(MarkManual)); } }
        }

        /// <summary>« Marquer à placer à la main » — l'alternative du profil (valeur opposée).</summary>
        public bool MarkManual
        {
            get { return !_proposeLeastDense; }
            // Routes through ProposeLeastDense so that both change notifications are raised.
            set { ProposeLeastDense = !value; }
        }

        // ---------- Combos ----------

        public IReadOnlyList<string> SizeModeChoices { get; } = new[] { LocalizationManager.L("Opt.Size.Adaptive"), LocalizationManager.L("Opt.Size.FixedCm") };
        /// <summary>
        /// The order must follow the ScopeZone values, because the index is cast to and from that
        /// enum.
        /// </summary>
        public IReadOnlyList<string> ScopeChoices { get; } = new[] { LocalizationManager.L("Opt.Scope.FullPage"), LocalizationManager.L("Opt.Scope.TopHalf"), LocalizationManager.L("Opt.Scope.BottomHalf"), LocalizationManager.L("Opt.Scope.QTL"), LocalizationManager.L("Opt.Scope.QTR"), LocalizationManager.L("Opt.Scope.QBL"), LocalizationManager.L("Opt.Scope.QBR"), LocalizationManager.L("Opt.Scope.Band"), LocalizationManager.L("Opt.Scope.Custom") };
        public IReadOnlyList<string> ModeChoices { get; } = new[] { LocalizationManager.L("Opt.Mode.Normal"), LocalizationManager.L("Opt.Mode.Overprint") };
        public IReadOnlyList<string> OverprintLayoutChoices { get; } = new[] { LocalizationManager.L("Opt.Over.Centered"), LocalizationManager.L("Opt.Over.Diagonal") };
        public IReadOnlyList<string> FormatChoices { get; } = new[] { LocalizationManager.L(""), LocalizationManager.L(""), LocalizationManager.L("Opt.Fmt.PdfDoc"), LocalizationManager.L("Opt.Fmt.PdfFolder"), LocalizationManager.L("Opt.Fmt.PdfSingle") };

        public IReadOnlyList<AnchorOption> AnchorOptions { get; } = AnchorOption.All();

        /// <summary>
        /// Limits a value to the range 0 to 1. Example: 130 % becomes 1.3 and is cut to 1.
        /// </summary>
        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// Arguments come in the order low, high, value, unlike Math.Clamp.
        /// </summary>
        private static double Clamp(double lo, double hi, double v) { return v < lo ? lo : (v > hi ? hi : v); }

        public StampProfile ToProfile()
        {
            var scope = new StampScope
            {
                Zone = (ScopeZone)Math.Max(0, Math.Min(8, _scopeIndex)),
                CustomX = Clamp01(_customXPercent / 100.0),
                CustomY = Clamp01(_customYPercent / 100.0),
                CustomWidth = Clamp01(_customWidthPercent / 100.0),
                CustomHeight = Clamp01(_customHeightPercent / 100.0),
            };
            return new StampProfile
            {
                Name = string.IsNullOrWhiteSpace(_name) ? "Profil" : _name.Trim(),
                StampRefIds = Stamps.Select(s => s.RefId ?? "").Take(StampProfile.MaxStamps).ToList(),
                SizeMode = _sizeModeIndex == 1 ? StampSizingMode.FixedCm : StampSizingMode.AdaptiveBounded,
                FixedWidthCm = Clamp(1.0, 12.0, _fixedWidthCm),
                MinWidthMm = Clamp(1.0, 200.0, _minWidthMm),
                MaxWidthMm = Clamp(1.0, 200.0, _maxWidthMm),
                NoSafeZone = _proposeLeastDense ? NoSafeZoneBehavior.ProposeLeastDense
                                                : NoSafeZoneBehavior.ManualPlacement,
                Scope = scope,
                PreferredAnchor = _preferredAnchor,
                Opacity = Clamp01(_opacity),
                Mode = _modeIndex == 1 ? StampMode.Overprint : StampMode.Normal,
                Overprint = new OverprintOptions
                {
                    Layout = _overprintLayoutIndex == 1 ? OverprintLayout.Diagonal : OverprintLayout.Centered,
                    AngleDegrees = _overprintAngle,
                    ScaleToPage = Clamp01(_overprintScalePercent / 100.0),
                    Opacity = Clamp01(_overprintOpacityPercent / 100.0),
                },
                DefaultFormat = (Engine.Processing.DeliverableFormat)Math.Max(0, Math.Min((int)Engine.Processing.DeliverableFormat.SameAsInput, _formatIndex)),
                Numbering = _numbering,
                Timestamp = _timestamp,
            }.EnsureRefIds();
        }
    }

    // ================= Bibliothèque de cachets =================
    // Modèle unifié : catégories « Par défaut » / « Mentions standard » / « Mentions légales »
    // (verrouillage par licence) / « Mes cachets » (importés, supprimables — PNG/TIFF).

    /// <summary>Un cachet de la portée d'un profil.</summary>
    public sealed class StampSlotViewModel : ObservableObject
    {
        /// <summary>
        /// This guard is supplied by the owning profile and is evaluated each time the remove
        /// command is queried.
        /// </summary>
        private readonly Func<bool> _canRemove;

        public StampSlotViewModel(string refId, Action<StampSlotViewModel> onRemove, Func<bool> canRemove)
        {
            _refId = refId ?? "";
            // With no guard supplied, removal is always allowed from this side.
            _canRemove = canRemove ?? (() => true);
            _displayName = StampLibraryService.DisplayName(_refId);
            // A reference that cannot be resolved or rendered leaves the slot without a thumbnail
            // instead of failing construction.
            try { _thumbnail = PreviewRenderer.ToBitmap(StampLibraryService.Resolve(_refId).Visual); }
            catch { _thumbnail = null; }
            // The slot does not remove itself. It passes itself to the owner's callback, which
            // applies the keep-at-least-one rule.
            RemoveCommand = new RelayCommand(() => onRemove?.Invoke(this), () => _canRemove());
        }

        private readonly string _refId;
        private readonly string _displayName;
        private readonly System.Windows.Media.Imaging.BitmapSource _thumbnail;

        /// <summary>Référence persistée du cachet (ex. « text:… », « custom:… »).</summary>
        public string RefId { get { return _refId; } }
        public string DisplayName { get { return _displayName; } }

        /// <summary>Miniature pour l'affichage (grille des slots).</summary>
        public System.Windows.Media.Imaging.BitmapSource Thumbnail { get { return _thumbnail; } }

        /// <summary>Infobulle du bouton de retrait.</summary>
        public string RemoveLabel { get { return LocalizationManager.F("Prefs.Stamp.RemoveNamed", _displayName); } }

        /// <summary>
        /// RefreshSlotRoles sets this flag on the first slot and clears it on all others.
        /// </summary>
        private bool _isPrimary;

        /// <summary>Le premier cachet de la portée : cachet de référence.</summary>
        public bool IsPrimary
        {
            get { return _isPrimary; }
            set { SetProperty(ref _isPrimary, value); }
        }

        public RelayCommand RemoveCommand { get; }
    }

    /// <summary>Bibliothèque de cachets : « Par défaut », mentions neutres et légales verrouillées,
    /// « Mes cachets » (import persistant). Résultat : <see cref="SelectedRefId"/>.</summary>
    public sealed class StampLibraryViewModel : ObservableObject
    {
        private StampItemViewModel _selected;

        public static string GroupDefault { get { return LocalizationManager.L("Lib.Group.Default"); } }
        public static string GroupStandard { get { return LocalizationManager.L("Lib.Group.Standard"); } }
        public static string GroupLegal { get { return LocalizationManager.L("Lib.Group.Legal"); } }
        public static string GroupCustom { get { return LocalizationManager.L("Lib.Group.Custom"); } }

        public StampLibraryViewModel(Licensing.EntitlementCenter entitlements = null)
        {
            // Legal mentions are unlocked only when an entitlement center is given and grants
            // "legal_mentions".
            bool granted = entitlements != null && entitlements.HasEntitlement("legal_mentions");
            // Items are added in category order: demo, neutral mentions, legal mentions, then the
            // user's stored stamps.
            Items.Add(Make(StampLibraryService.DemoRef, "Cachet de démonstration", GroupDefault));
            foreach (var mention in StampLibraryService.NeutralMentions) { Items.Add(Make(StampLibraryService.TextRef(mention), mention, GroupStandard)); }
            foreach (var mention in StampLibraryService.LegalMentions) { Items.Add(MakeLegal(mention, granted)); }
            foreach (var c in StampLibraryService.Load().Stamps) { Items.Add(MakeCustom(c)); }
            // The default view groups items by their Category property, so the list shows one
            // section per category.
            ItemsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Items);
            ItemsView.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Category"));
            ImportCommand = new RelayCommand(Import);
            // Only imported stamps can be removed. Built-in and legal entries always keep the
            // command disabled.
            RemoveCommand = new RelayCommand(RemoveSelected, () => _selected != null && _selected.IsCustom);
            // The field is written directly, so no change notification fires during construction.
            _selected = Items.FirstOrDefault();
        }

        public ObservableCollection<StampItemViewModel> Items { get; } = new ObservableCollection<StampItemViewModel>();
        public System.ComponentModel.ICollectionView ItemsView { get; }
        public RelayCommand ImportCommand { get; }
        public RelayCommand RemoveCommand { get; }

        public StampItemViewModel Selected
        {
            get { return _selected; }
            // CanConfirm depends on the selection, so it is re-announced with it.
            set { if (SetProperty(ref _selected, value)) { OnPropertyChanged(nameof(CanConfirm)); } }
        }

        /// <summary>
        /// Locked legal entries can be selected for viewing but not confirmed.
        /// </summary>
        public bool CanConfirm { get { return _selected != null && !_selected.IsLocked; } }
        /// <summary>
        /// With nothing selected, the demo stamp is the result.
        /// </summary>
        public string SelectedRefId { get { return _selected?.RefId ?? StampLibraryService.DemoRef; } }
        public string SelectedName { get { return _selected?.Name ?? "Cachet de démonstration"; } }

        private void Import()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationManager.L("Dlg.Import.Title"),
                Filter = "Image de cachet|*.png;*.tif;*.tiff|Tous les fichiers|*.*",
            };
            // A cancelled or closed dialog returns false or null, and both end the import.
            if (!dialog.ShowDialog().GetValueOrDefault()) { return; }
            try
            {
                // If the service rejects the file, the exception is swallowed and neither the list
                // nor the selection changes.
                var record = StampLibraryService.Add(dialog.FileName);
                var item = MakeCustom(record);
                Items.Add(item);
                // The view is refreshed so the new item appears under its category.
                ItemsView.Refresh();
                Selected = item;
            }
            catch { /* import refusé — rien n'est ajouté */ }
        }

        private void RemoveSelected()
        {
            if (_selected == null || !_selected.IsCustom) { return; }
            var current = _selected;
            // The stored index is updated first. If that throws, the item stays in the list, so
            // the list and storage do not diverge.
            try { StampLibraryService.Remove(current.Id); }
            catch { return; } // index illisible ou non enregistré — le cachet reste
            var index = Items.IndexOf(current);
            Items.Remove(current);
            ItemsView.Refresh();
            // Selects the neighbour at the same index, or null when the list is empty. Example:
            // removing index 4 of 5 items selects the new last item at index 3.
            Selected = Items.Count > 0 ? Items[Math.Min(index, Items.Count - 1)] : null;
        }

        private static StampItemViewModel Make(string refId, string name, string category, bool locked = false, bool custom = false, string id = null)
        {
            // Resolves the reference through the library service and renders a frozen thumbnail
            // from its visual.
            var raster = StampLibraryService.Resolve(refId).Visual;
            return new StampItemViewModel
            {
                RefId = refId, Name = name, Category = category, IsLocked = locked, IsCustom = custom, Id = id,
                Thumbnail = Freeze(PreviewRenderer.ToBitmap(raster)),
            };
        }

        private static StampItemViewModel MakeLegal(string mention, bool granted)
        {
            // The same text is rendered in one of two colour sets, depending on whether the
            // licence grants legal mentions.
            var raster = granted
                ? Engine.Imaging.TextStampGenerator.Create(mention, 64f, 192, 28, 36, drawBorder: true)     // rouge franc, opaque
                : Engine.Imaging.TextStampGenerator.Create(mention, 64f, 130, 130, 138, drawBorder: true);  // gris franc atténué
            return new StampItemViewModel
            {
                RefId = StampLibraryService.LegalRef(mention), Name = mention, Category = GroupLegal,
                IsLocked = !granted, LockReason = granted ? StampLockReason.None : StampLockReason.RequiresLegalLicense,
                IsCustom = false,
                Thumbnail = Freeze(PreviewRenderer.ToBitmap(raster)),
            };
        }

        private static StampItemViewModel MakeCustom(CustomStamp c)
        {
            // Imported stamps are referenced by their stored id and marked custom, which is what
            // makes them removable.
            return Make(StampLibraryService.CustomRef(c.Id), c.Name, GroupCustom, custom: true, id: c.Id);
        }

        private static System.Windows.Media.Imaging.BitmapSource Freeze(System.Windows.Media.Imaging.BitmapSource b)
        {
            // Frozen bitmaps are read-only and can be shared across threads. Null or unfreezable
            // bitmaps are returned as they are.
            if (b != null && b.CanFreeze && !b.IsFrozen) { b.Freeze(); }
            return b;
        }
    }

    /// <summary>Un cachet de la bibliothèque avec sa vignette.</summary>
    public sealed class StampItemViewModel : ObservableObject
    {
        /// <summary>
        /// The factory methods of StampLibraryViewModel set these values when an item is created.
        /// The setters raise no change notifications.
        /// </summary>
        public string RefId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public System.Windows.Media.Imaging.BitmapSource Thumbnail { get; set; }
        public bool IsLocked { get; set; }
        public StampLockReason LockReason { get; set; }
        public bool IsCustom { get; set; }
        /// <summary>Identifiant CustomStamp pour les entrées « Mes cachets » (suppression).</summary>
        public string Id { get; set; }
    }
}

namespace SeltaLor.App.Services
{
    // ---------- Journal du traitement ----------

    /// <summary>Une ligne du journal : date, fichiers, sorties produites, profil utilisé.</summary>
    public sealed class BatchHistoryEntry
    {
        public DateTime Date { get; set; }
        public string Input { get; set; }
        public string Output { get; set; }
        public string Profile { get; set; }
        /// <summary>
        /// FormatValue defaults to PdfPerDocument when an entry does not set it.
        /// </summary>
        public Engine.Processing.DeliverableFormat FormatValue { get; set; } = Engine.Processing.DeliverableFormat.PdfPerDocument;
        /// <summary>Libellé du format pour l'affichage.</summary>
        public string Format { get; set; }
        public int Files { get; set; }
        public int Pages { get; set; }
        public int Placed { get; set; }
        public int ToValidate { get; set; }
        public int Manual { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Holds the numbering and timestamp settings recorded with the run.
        /// </summary>
        public NumberingConfig Numbering { get; set; }
        public TimestampConfig Timestamp { get; set; }
    }

    /// <summary>Journal des traitements.</summary>
    public sealed class BatchHistory
    {
        /// <summary>
        /// The list is created empty, so a new history has entries to add to without extra setup.
        /// </summary>
        public List<BatchHistoryEntry> Entries { get; set; } = new List<BatchHistoryEntry>();
    }
}

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SeltaLor.Engine;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Modules;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.OpenCv;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.PdfRaster;
using SeltaLor.Engine.Processing;
using SeltaLor.Engine.Vision;
using Microsoft.Win32;
using SeltaLor.App.Licensing;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Licensing.Offline;

namespace SeltaLor.App.ViewModels;

/// <summary>
/// View-model principal SeltaLor : import de documents, tampon paramétrable (numérotation,
/// horodatage, rotation, opacité), réglages par page, traitement par lot, enregistrement et impression.
/// Les propriétés d’état notifient l’UI via <see cref="ObservableObject.SetProperty{T}(ref T, T, string?)"/>.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IImageCodec _codec;
    private readonly IImageCompositor _compositor;
    private readonly StampEngine _engine;
    private readonly BatchProcessor _batch;
    private readonly PreviewRenderer _preview;
    private readonly IPdfComposer _pdfComposer;
    /// <summary>Format d'export des images.</summary>
    private OutputImageFormat _outputImageFormat;
    private readonly Task? _warmUpTask;

    // --- Profils de tampon, import d'un PDF de tampons et profil-visuel par document ---
    private UserPreferences _prefs;   // mutable
    private ProfilesModel _profiles;
    private StampProfile? _activeProfile;

    /// <summary>Visuels en cache par profil.</summary>
    private readonly Dictionary<string, ProfileVisuals> _profileVisuals = new(StringComparer.Ordinal);
    private PageRaster? _stampVisual;
    private StampShapeMask? _stampShape;

    /// <summary>Onglets de documents ouverts.</summary>
    private readonly ObservableCollection<OpenDocument> _openDocs = new();
    /// <summary>Fichiers à ouvrir reçus d’une 2e instance (Ouvrir-avec) pendant le démarrage.</summary>
    private readonly Queue<string> _pendingExternalOpens = new();

    /// <summary>Dernier bitmap du tampon pour l’aperçu.</summary>
    private BitmapSource? _stampBitmap;

    private List<StampedPage>? _pages;
    private int _index;
    private string? _sourcePath;
    /// <summary>Fichier original saisi (PDF, image, Word ou Excel).</summary>
    private string? _originalPath;

    /// <summary>Overrides par page (rotation, opacité…).</summary>
    private List<PageSettings>? _pageSettings;
    private StampProfile? _pageProfile;
    private bool _loadingPage;

    /// <summary>Rendu brut (sans tampon) de la page affichée.</summary>
    private PageRaster? _currentOriginal;
    private Int32Rect _currentRect;
    private Int32Rect? _proposedRect;
    private bool _currentEditable;
    /// <summary>Clé du dernier affichage publié (évite d’émettre deux fois la même page).</summary>
    private string? _lastPublishedKey;

    // --- Comparaison avant/après ---
    private EditorViewMode _viewMode;
    /// <summary>Clé du document dont l’aperçu « avant » est en cache (null ⇒ à recalculer).</summary>
    private string? _viewSourceKey;
    /// <summary>Page ORIGINALE (sans tampon) affichée en mode « comparaison ».</summary>
    private BitmapSource? _beforeBitmap;
    /// <summary>Page sans tampon correspondante à <see cref="_beforeBitmap"/> (sert à détecter un ré-aperçu périmé).</summary>
    private PageRaster? _beforeBitmapFor;

    private bool _isDirty;

    /// <summary>Onglet (document) en cours d’édition.</summary>
    private OpenDocument? _activeDoc;

    private bool _silentSave;

    /// <summary>Annulation du lot EN COURS ; <see cref="CancelBatch"/> la déclenche.</summary>
    private CancellationTokenSource? _batchCts;
    /// <summary>Options du lot EN COURS.</summary>
    private BatchOptions? _batchOptions;
    private string? _batchInputRoot;
    /// <summary>Passe d’ÉDITION post-lot en cours.</summary>
    private bool _batchEditing;
    /// <summary>Parachèvement de la passe d’édition effectué.</summary>
    private bool _batchFinalized;
    /// <summary>Le lot a été ANNULÉ.</summary>
    private bool _batchWasCancelled;
    /// <summary>Nombre de rangées sautées (erreurs de document) du dernier lot.</summary>
    private int _lastSkippedInBatch;

    /// <summary>Bannière « mises à jour » : liée à <see cref="ShowUpdateBanner"/> et
    /// <see cref="UpdateBannerText"/>.</summary>
    private bool _showUpdateBanner;
    private bool _updateBannerIsAccessible;
    private string? _updateBannerText;
    private string? _updateBannerVersion;

    /// <summary>
    /// These fields are declared with null! and receive their values through properties; StatusText
    /// and StatusBrush are assigned at the end of the constructor.
    /// </summary>
    private string _statusText = null!;
    private Brush _statusBrush = null!;
    private string _pageLabel = null!;
    private string _docInfo = null!;
    private string _stampName = null!;
    private bool _hasPage;
    private bool _includeNumbering;
    private bool _includeTimestamp;
    private double _stampRotation;
    /// <summary>Opacité du tampon appliqué aux aperçus (85 % par défaut).</summary>
    private double _stampOpacity = 0.85;
    private BitmapSource? _stampThumbnail;

    /// <summary>Chargement interne des modules en cours (pas un geste utilisateur).</summary>
    private bool _loadingModules;

    // Défauts Numérotation — édités en DIRECT dans le panneau latéral.
    private string _numberingPrefix = "Page ";
    private string _numberingSuffix = "";
    private int _numberingStart = 1;
    private int _numberingPadWidth;
    private bool _numberingShowTotal = true;
    private NumberingUnit _numberingUnit;
    private NumberingScope _numberingScope;
    private OverlayPosition _numberingPosition = OverlayPosition.BottomRight;
    private OverlaySizeMode _numberingSizeMode;
    private double _numberingSizePt = 10;
    private byte _numR = 30, _numG = 30, _numB = 36, _numA = 235;

    private bool _timestampUseFixedDate;
    /// <summary>
    /// The fixed date defaults to today's date at creation, without a time.
    /// </summary>
    private DateTime _timestampFixedDate = DateTime.Today;
    private string _timestampFormat = "dd/MM/yyyy";
    private string _timestampLabel = "";
    private OverlayPosition _timestampPosition = OverlayPosition.TopRight;
    private OverlaySizeMode _timestampSizeMode;
    private double _timestampSizePt = 9;
    private byte _tsR = 30, _tsG = 30, _tsB = 36, _tsA = 235;
    /// <summary>Horodatage — formats proposés au panneau modules (chaîne .NET).</summary>
    public IReadOnlyList<string> DateFormats { get; } = new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm", "yyyy-MM-dd", "dd-MM-yyyy" };

    private bool _isBusy;
    private bool _isBatchMode;
    /// <summary>
    /// The busy text is localised once at construction. A later change of language does not affect
    /// this initial value.
    /// </summary>
    private string _busyText = LocalizationManager.L("Main.Busy");
    /// <summary>
    /// The job timestamp is taken when the view-model is created.
    /// </summary>
    private DateTimeOffset _jobTimestamp = DateTimeOffset.Now;

    /// <summary>Ligne (page ou fichier) sélectionnée dans la barre GAUCHE : son aperçu s’affiche
    /// dans l’éditeur.</summary>
    private PageRowViewModel? _selectedPageRow;

    private bool _isBatchRunning;
    private BatchFilter _batchFilter;
    /// <summary>
    /// Lets the batch selection be changed programmatically without triggering the selection
    /// reaction.
    /// </summary>
    private bool _suppressBatchSelection;
    private BatchRowViewModel? _selectedBatchRow;
    private string? _batchSummary;
    private double _batchProgressValue;
    private string? _batchProgressText;
    private bool _batchEditingVisible;
    private bool _batchFinalizing;
    private int _thumbToken;
    /// <summary>
    /// PDF thumbnails are rendered at low resolution, 20 DPI, to stay fast.
    /// </summary>
    private const int ThumbnailPdfDpi = 20;
    private string? _activeProfileName;
    private bool _capabilityStartupDone;

    /// <summary>Demande de rafraîchissement d’aperçu (rendu immédiat de la page AFFICHÉE).</summary>
    public event System.Action<PageDisplay>? PageReady;

    /// <summary>Aucun affichage immédiat applicable (page absente) : la vue masque la surcouche immédiate.</summary>
    public event Action? PageCleared;

    // --- Capacités additionnelles + environnement ---

    private readonly Capabilities.OfficeConversionService _office = new(null);
    private readonly Capabilities.CapabilityCenter _capabilities = new(
        Capabilities.EnvironmentDetector.Detect(false),
        PreferencesService.LoadCapabilities());

    // Choix export (panneau latéral) : format livrable + options d’affichage des modules.
    private DeliverableFormat _batchFormat = DeliverableFormat.PdfPerDocument;
    private IReadOnlyList<PositionOption> _positionOptions = PositionOption.All();
    private IReadOnlyList<NumberingUnitOption> _numberingUnitOptions = NumberingUnitOption.All();
    private IReadOnlyList<NumberingScopeOption> _numberingScopeOptions = NumberingScopeOption.All();
    private IReadOnlyList<DateSourceOption> _dateSourceOptions = DateSourceOption.All();
    private IReadOnlyList<OverlaySizeModeOption> _sizeModeOptions = OverlaySizeModeOption.All();
    private IReadOnlyList<OverlayColorSwatch> _colorSwatches = OverlayColorSwatch.Palette();

    /// <summary>Lignes de pages affichées dans la barre gauche.</summary>
    public ObservableCollection<PageRowViewModel> PageRows { get; } = new();

    private double _batchProgressMax = 1;

    /// <summary>Rendu de MINIATURES dédié au lot : sémaphore à 2 permis.</summary>
    private readonly System.Threading.SemaphoreSlim _batchThumbGate = new(2, 2);
    /// <summary>Cache des miniatures des pages du lot (clé : chemin + page).</summary>
    private readonly Dictionary<(string Path, int Page), BitmapSource?> _batchThumbCache = new();

    public MainViewModel()
    {
        _prefs = PreferencesService.Load();
        _profiles = PreferencesService.LoadProfiles(_prefs);
        // The codec is built first because the engine, the batch processor and the preview all
        // receive this licence-gated instance. They therefore share the same restriction.
        _codec = new LicenseGatingImageCodec(new ImageSharpCodec(), App.LicenseGate);
        _compositor = new ImageSharpCompositor();
        var vision = new OpenCvVisionBackend();
        var docnet = new DocnetPdfRasterizer();
        _engine = new StampEngine(vision, _codec, _compositor, docnet);
        _batch = new BatchProcessor(_engine, _codec);
        _preview = new PreviewRenderer(_codec, docnet);
        // PDF composition goes through the same licence gate as the image codec.
        _pdfComposer = new LicenseGatingPdfComposer(new PdfSharpComposer(), App.LicenseGate);

        // The active default profile is applied before the session modules are loaded. Any module
        // values set by the session are therefore assigned after those of the profile.
        ApplyProfile(_profiles.ActiveDefault()); // tampon + couleur/opacité/rotation + position + modules par défaut
        LoadSessionModules();

        // Pré-chauffe en arrière-plan ; en mode headless on N’AMORCE PAS de travail de fond.
        _warmUpTask = App.Headless ? null : Task.Run(WarmUp);

        OpenDocumentCommand = new AsyncRelayCommand(OpenDocumentAsync, () => !IsBusy && !IsBatchMode);
        ChooseStampCommand = new AsyncRelayCommand(ChooseStampAsync, () => !IsBusy);
        OpenPreferencesCommand = new RelayCommand(OpenPreferences, () => !IsBusy);
        OpenModulesConfigCommand = new RelayCommand(OpenModulesConfig, () => !IsBusy);
        ChooseProfileCommand = new RelayCommand(() => OpenChoiceScreen(true), () => !IsBusy);
        EditActiveProfileCommand = new RelayCommand(EditActiveProfile, () => !IsBusy && _activeProfile != null);
        OpenHistoryCommand = new RelayCommand(OpenHistory, () => !IsBusy);
        OpenCapabilitiesCommand = new RelayCommand(OpenCapabilities, () => !IsBusy);
        ProcessFolderCommand = new AsyncRelayCommand(ProcessFolderAsync, () => !IsBusy && App.LicenseGate.CanProcess);

        PrevPageCommand = new RelayCommand(() => GoToPage(_index - 1),
            () => HasDoc && _index > 0 && !IsBusy);
        NextPageCommand = new RelayCommand(() => GoToPage(_index + 1),
            () => HasDoc && _index < _pages!.Count - 1 && !IsBusy);
        ResetPositionCommand = new RelayCommand(ResetPosition, () => HasPage && _proposedRect != null && !IsBusy);
        SaveCurrentCommand = new RelayCommand(SaveCurrent, () => CurrentCanSave && !IsBusy && App.LicenseGate.CanProcess);
        // Save-all and print-all are disabled during the post-batch editing pass, where rows are
        // validated one by one.
        SaveAllCommand = new RelayCommand(SaveAll, () => HasDoc && !IsBusy && !_batchEditing && App.LicenseGate.CanProcess);
        PrintCurrentCommand = new RelayCommand(PrintCurrent, () => CurrentCanSave && !IsBusy && App.LicenseGate.CanProcess);
        PrintAllCommand = new RelayCommand(PrintAll, () => HasDoc && !IsBusy && !_batchEditing && App.LicenseGate.CanProcess);
        CancelBatchCommand = new RelayCommand(CancelBatch, () => IsBatchRunning);
        CloseBatchCommand = new RelayCommand(CloseBatch, () => IsBatchMode && !IsBatchRunning && !IsBusy);
        OpenBatchRowCommand = new RelayCommand<BatchRowViewModel>(OpenBatchRow, r => r != null && !IsBatchRunning && !IsBusy);
        ValidateRowCommand = new RelayCommand(ValidateCurrentForBatch,
            () => _batchEditing && CurrentCanSave && !IsBusy && !IsCurrentRowLocked() && App.LicenseGate.CanProcess);
        OpenBatchOutputCommand = new RelayCommand(() => TryOpenFolder(_batchOptions?.OutputDirectory), () => _batchOptions?.OutputDirectory != null);
        // Finalising requires the batch to be finished and no rows to be left pending. It runs
        // only once, since _batchFinalized blocks a second pass.
        FinalizeBatchCommand = new RelayCommand(() => FinalizeBatchDeliverablesAsync(true),
            () => IsBatchMode && !IsBatchRunning && !IsBusy && !_batchFinalized && !HasPendingBatchRows() && App.LicenseGate.CanProcess);

        CloseDocumentCommand = new RelayCommand<OpenDocument>(CloseDocument, d => d != null && !IsBusy);
        ViewCompareCommand = new RelayCommand(() => SetViewMode(EditorViewMode.Compare), () => HasPage && !IsBusy);
        ViewAfterCommand = new RelayCommand(() => SetViewMode(EditorViewMode.AfterOnly), () => HasPage && !IsBusy);
        AssignPageRangeCommand = new RelayCommand(OpenAssignPageRange, () => HasDoc && !IsBusy && !IsBatchMode);

        OpenLicenseCommand = new RelayCommand(OpenLicense, () => !IsBusy);
        // Revalidation makes no sense without any licence (NotActivated). The banner then offers
        // activation instead.
        RevalidateLicenseCommand = new AsyncRelayCommand(RevalidateLicenseAsync, () => !IsBusy && App.License.State != LicenseState.NotActivated);
        OpenInstallationPageCommand = new RelayCommand(OpenInstallationPage);
        OpenContactCommand = new RelayCommand(OpenContact);
        DismissUpdateBannerCommand = new RelayCommand(() => ShowUpdateBanner = false);
        OpenHelpCommand = new RelayCommand(OpenHelp);
        ShowAboutCommand = new RelayCommand(ShowAbout);
        CheckForUpdateManualCommand = new AsyncRelayCommand(CheckForUpdateManualAsync, () => !IsBusy);

        // La licence bloquante interdit le traitement ⇒ invalider les commandes.
        App.License.StateChanged += OnLicenseStateChanged;

        BatchRows = new ObservableCollection<BatchRowViewModel>();
        BatchView = CollectionViewSource.GetDefaultView(BatchRows);
        // In the filtered mode, only rows that need action and are not yet done remain visible.
        // BatchFilter.All shows every row.
        BatchView.Filter = o => _batchFilter == BatchFilter.All
            || (o is BatchRowViewModel r && r.NeedsAction && !r.Done);
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        StatusText = LocalizationManager.L("St.Ready");
        // Res falls back to Gainsboro when there is no Application or the key is missing.
        // Resolving the brush therefore never throws.
        StatusBrush = Res("StatusNeutral");
    }

    /// <summary>
    /// A resource that exists but is not a Brush would still make this cast fail.
    /// </summary>
    private static Brush Res(string key) => (Brush)(Application.Current?.Resources[key] ?? Brushes.Gainsboro);

    public AsyncRelayCommand OpenDocumentCommand { get; }
    public AsyncRelayCommand ChooseStampCommand { get; }
    public RelayCommand OpenPreferencesCommand { get; }
    public RelayCommand OpenModulesConfigCommand { get; }
    public RelayCommand ChooseProfileCommand { get; }
    public RelayCommand EditActiveProfileCommand { get; }
    public RelayCommand OpenHistoryCommand { get; }
    public RelayCommand OpenCapabilitiesCommand { get; }
    public AsyncRelayCommand ProcessFolderCommand { get; }
    public RelayCommand PrevPageCommand { get; }
    public RelayCommand NextPageCommand { get; }
    public RelayCommand ResetPositionCommand { get; }
    public RelayCommand SaveCurrentCommand { get; }
    public RelayCommand SaveAllCommand { get; }
    public RelayCommand PrintCurrentCommand { get; }
    public RelayCommand PrintAllCommand { get; }
    public RelayCommand CancelBatchCommand { get; }
    public RelayCommand CloseBatchCommand { get; }
    public RelayCommand<BatchRowViewModel> OpenBatchRowCommand { get; }
    public RelayCommand ValidateRowCommand { get; }
    public RelayCommand OpenBatchOutputCommand { get; }
    public RelayCommand FinalizeBatchCommand { get; }
    public RelayCommand<OpenDocument> CloseDocumentCommand { get; }
    public RelayCommand ViewCompareCommand { get; }
    public RelayCommand ViewAfterCommand { get; }
    public RelayCommand AssignPageRangeCommand { get; }
    public RelayCommand OpenLicenseCommand { get; }
    public AsyncRelayCommand RevalidateLicenseCommand { get; }
    public RelayCommand OpenInstallationPageCommand { get; }
    public RelayCommand OpenContactCommand { get; }
    public RelayCommand DismissUpdateBannerCommand { get; }
    public RelayCommand OpenHelpCommand { get; }
    public RelayCommand ShowAboutCommand { get; }

    public AsyncRelayCommand CheckForUpdateManualCommand { get; }

    /// <summary>Bannière visible pour toute licence non activée, en alerte ou en essai.</summary>
    public bool ShowLicenseBanner
    {
        get
        {
            var gate = App.LicenseGate;
            // Even when activated, the banner stays visible if the licence gate reports the alert
            // message or a trial. This must stay consistent with LicenseBannerText and
            // BannerActionIsRevalidate, which test the same three conditions.
            return gate.State != LicenseState.Active || gate.MessageKey == "Lic.Banner.Alert" || gate.IsTrial;
        }
    }

    public string LicenseBannerText
    {
        get
        {
            var gate = App.LicenseGate;
            // The order of the arms matters. The guarded Active arm must come before the plain
            // Active arm, otherwise an active trial would show the alert text. Any state not
            // listed here falls through to the "not activated" text.
            return gate.State switch
            {
                LicenseState.Active when gate.IsTrial && gate.MessageKey != "Lic.Banner.Alert" => LocalizationManager.F("Lic.Banner.TrialActive", gate.TrialDaysLeft),
                LicenseState.Active => LocalizationManager.L("Lic.Banner.Alert"),
                LicenseState.TrialExpired => LocalizationManager.L("Lic.Banner.TrialExpired"),
                LicenseState.Blocked => LocalizationManager.L("Lic.Banner.Blocked"),
                LicenseState.Revoked => LocalizationManager.L("Lic.Banner.Revoked"),
                LicenseState.TamperSuspected => LocalizationManager.L("Lic.Banner.Tamper"),
                _ => LocalizationManager.L("Lic.Banner.NotActivated"),
            };
        }
    }

    /// <summary>CTA principal : « Activate » quand il n’y a PAS de licence du tout (NotActivated = premier
    /// lancement sans clé) ; « Re-check now » dès qu’une licence existe mais est bloquante/expirée.</summary>
    public bool BannerActionIsRevalidate
    {
        get
        {
            var s = App.LicenseGate.State;
            // A trial without an alert counts as "in trial", not as a licence to re-check. This
            // uses the same test as the first arm of LicenseBannerText.
            var trialActive = s == LicenseState.Active && App.LicenseGate.IsTrial && App.LicenseGate.MessageKey != "Lic.Banner.Alert";
            // Neither NotActivated nor TrialExpired shows "Re-check now" as the main action. Every
            // other state, including an activated licence with an alert, does.
            return s != LicenseState.NotActivated && s != LicenseState.TrialExpired && !trialActive;
        }
    }

    /// <summary>« Re-check now » en action secondaire quand l’action principale n’est pas la
    /// revalidation et qu’une licence existe.</summary>
    public bool BannerShowRevalidateSecondary
        => !BannerActionIsRevalidate && App.LicenseGate.State != LicenseState.NotActivated;

    /// <summary>Bannière d’information non bloquante des mises à jour ; le texte vient de
    /// <see cref="UpdateBannerText"/>.</summary>
    public bool ShowUpdateBanner { get => _showUpdateBanner; set => SetProperty(ref _showUpdateBanner, value); }
    public bool UpdateBannerIsAccessible { get => _updateBannerIsAccessible; set => SetProperty(ref _updateBannerIsAccessible, value); }
    public string? UpdateBannerText { get => _updateBannerText; set => SetProperty(ref _updateBannerText, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public Brush StatusBrush { get => _statusBrush; set => SetProperty(ref _statusBrush, value); }
    public string BusyText { get => _busyText; set => SetProperty(ref _busyText, value); }
    public string PageLabel { get => _pageLabel; set => SetProperty(ref _pageLabel, value); }
    public string DocInfo { get => _docInfo; set => SetProperty(ref _docInfo, value); }
    public string StampName { get => _stampName; set => SetProperty(ref _stampName, value); }
    public bool HasPage
    {
        get => _hasPage;
        // ShowPlaceholder and ShowPageList depend on HasPage. They are notified only when the
        // value actually changes.
        set { if (SetProperty(ref _hasPage, value)) { OnPropertyChanged(nameof(ShowPlaceholder)); OnPropertyChanged(nameof(ShowPageList)); } }
    }
    /// <summary>Zone d’édition VIDE : pas de page ouverte.</summary>
    public bool ShowPlaceholder => !HasPage;

    /// <summary>Mode d’aperçu courant : comparaison avant/après.</summary>
    public bool IsCompareView => _viewMode == EditorViewMode.Compare;

    /// <summary>Voir <see cref="IsCompareView"/>.</summary>
    public bool IsAfterView => _viewMode == EditorViewMode.AfterOnly;

    /// <summary>Cases du panneau latéral : inclure la numérotation / l’horodatage dans le tampon.</summary>
    public bool IncludeNumbering
    {
        get => _includeNumbering;
        set { if (SetProperty(ref _includeNumbering, value)) OnModulesChanged(); }
    }

    /// <summary>Voir <see cref="IncludeNumbering"/>.</summary>
    public bool IncludeTimestamp
    {
        get => _includeTimestamp;
        set { if (SetProperty(ref _includeTimestamp, value)) OnModulesChanged(); }
    }

    /// <summary>Réactualisation après toggle/édition d’un module par l’utilisateur : repersiste les
    /// défauts de session et rejoue l’aperçu de la page en cours.</summary>
    private void OnModulesChanged()
    {
        // Loading modules internally sets these same properties. Without this guard, each
        // assignment would re-save the session defaults and restart the preview.
        if (_loadingModules) return; // initialisation interne (pas un geste utilisateur)
        PersistSessionModules();
        // The preview is replayed only when a document is loaded and no job is running. The
        // session defaults are saved in every case.
        if (!IsBusy && _sourcePath != null && _pages != null)
        {
            MarkDirty();
            // During the post-batch editing pass, the page is reprocessed as edited.
            ProcessSingleAsync(_sourcePath, _index, fromBatch: _batchEditing);
        }
    }

    /// <summary>Apparence du tampon modifiée (rotation/opacité).</summary>
    public event Action? StampAppearanceChanged;

    private void RaiseAppearance()
    {
        // An Overlap page is redrawn in full here. Other pages only receive the
        // StampAppearanceChanged event.
        if (IsCurrentOverprint)
            RaiseCurrentDisplay(resetView: false);
        StampAppearanceChanged?.Invoke();
    }

    /// <summary>Page affichée marquée recouverte (statut Overlap).</summary>
    private bool IsCurrentOverprint => HasPage && _pages != null && _index >= 0 && _index < _pages.Count
        && _pages[_index].Status == Engine.Model.PlacementStatus.PlacedOverprint;
    /// <summary>Rotation du tampon en degrés ; hors chargement de page, écrit l’override de la page
    /// en cours.</summary>
    public double StampRotation
    {
        get => _stampRotation;
        set
        {
            // Stop when the value is unchanged, so repeated identical slider events never mark the
            // document dirty or refresh the display.
            if (!SetProperty(ref _stampRotation, value)) return;
            OnPropertyChanged(nameof(StampRotationLabel));
            // While a page is loading, its stored values are pushed into the property. The
            // override is written only outside loading, so the page is not re-marked as overridden
            // or dirty.
            if (!_loadingPage) { WritePageRotationOverride(value); MarkDirty(); }
            RaiseAppearance();
        }
    }

    /// <summary>Libellé du curseur : degrés entiers + signe « ° ».</summary>
    public string StampRotationLabel => ((int)Math.Round(_stampRotation)) + "°";

    /// <summary>Opacité du tampon, de 0 (transparent) à 1 (opaque). Défaut : 85 %. Hors chargement de
    /// page, écrit l’override de la page en cours.</summary>
    public double StampOpacity
    {
        get => _stampOpacity;
        set
        {
            // Same rule as StampRotation: an unchanged value triggers neither an override write
            // nor a refresh.
            if (!SetProperty(ref _stampOpacity, value)) return;
            OnPropertyChanged(nameof(StampOpacityLabel));
            if (!_loadingPage) { WritePageOpacityOverride(value); MarkDirty(); }
            RaiseAppearance();
        }
    }

    /// <summary>Libellé du curseur d’opacité : pourcentage entier.</summary>
    public string StampOpacityLabel => ((int)Math.Round(_stampOpacity * 100)) + " %";

    /// <summary>Écrit l’override de rotation de la page en cours : aucun pour une rotation nulle,
    /// rien sur une page recouverte.</summary>
    private void WritePageRotationOverride(double value)
    {
        var settings = CurrentPageSettings();
        // Nothing is written when there are no page settings or the page is in Overlap status. The
        // value still changes on the view-model, but it is not recorded for that page.
        if (settings == null || IsCurrentOverprint)
            return;
        // A rotation within 0.0001 of zero is stored as "no override" (null) rather than as 0.
        // This keeps pages at 0° from being flagged as overridden in the page list.
        settings.Rotation = Math.Abs(value) < 0.0001 ? null : value;
        RefreshPageRowOverride(_index);
    }

    /// <summary>Écrit l’override d’opacité de la page en cours : aucun si la valeur est l’opacité du
    /// profil effectif de la page (<see cref="EffectiveProfileForPage"/>), rien sur une page recouverte.</summary>
    private void WritePageOpacityOverride(double value)
    {
        var settings = CurrentPageSettings();
        if (settings == null || IsCurrentOverprint)
            return;
        var profileOpacity = EffectiveProfileForPage(_index).Opacity;
        // Storing null when the value equals the page's effective profile opacity keeps the page
        // following its profile. Example: with a profile at 0.85, choosing 0.85 clears the
        // override, while choosing 0.60 stores 0.60. The 0.0001 tolerance absorbs slider rounding.
        settings.Opacity = Math.Abs(value - profileOpacity) < 0.0001 ? null : value;
        RefreshPageRowOverride(_index);
    }

    /// <summary>Overrides de la page affichée, ou null (pas de pages chargées).</summary>
    private PageSettings? CurrentPageSettings()
    {
        // Any index outside the list returns null instead of throwing. Callers then skip writing
        // the override.
        if (_pageSettings == null || _index < 0 || _index >= _pageSettings.Count)
            return null;
        return _pageSettings[_index];
    }

    /// <summary>Vignette du tampon sélectionné (panneau latéral).</summary>
    public BitmapSource? StampThumbnail { get => _stampThumbnail; private set => SetProperty(ref _stampThumbnail, value); }

    public void ResetRotation() => StampRotation = 0;

    /// <summary>Fait tourner le tampon de <paramref name="deg"/> degrés, ramené dans [-180 ; 180].</summary>
    public void RotateBy(double deg)
    {
        // C# % keeps the sign of the left operand, so the sum lands in (-360 ; 360) before
        // folding. Example: 170 + 30 = 200, which becomes -160; -170 - 30 = -200, which becomes
        // 160; exactly 180 or -180 stays as it is.
        double v = (_stampRotation + deg) % 360d;
        if (v > 180) v -= 360;
        else if (v < -180) v += 360;
        StampRotation = v;
    }

    /// <summary>Position du tampon — options proposées.</summary>
    public IReadOnlyList<PositionOption> PositionOptions => _positionOptions;

    /// <summary>Numérotation — unités proposées.</summary>
    public IReadOnlyList<NumberingUnitOption> NumberingUnitOptions => _numberingUnitOptions;

    /// <summary>Numérotation — voir <see cref="NumberingUnitOptions"/>.</summary>
    public IReadOnlyList<NumberingScopeOption> NumberingScopeOptions => _numberingScopeOptions;

    /// <summary>Horodatage — sources de date proposées.</summary>
    public IReadOnlyList<DateSourceOption> DateSourceOptions => _dateSourceOptions;

    /// <summary>Voir <see cref="DateSourceOptions"/>.</summary>
    public IReadOnlyList<OverlaySizeModeOption> SizeModeOptions => _sizeModeOptions;

    /// <summary>Palette couleurs de module.</summary>
    public IReadOnlyList<OverlayColorSwatch> ColorSwatches => _colorSwatches;

    // --- Défauts des modules (panneau latéral) ---
    // Chaque modif repersiste les défauts de session (PersistSessionModules) et rejoue l’aperçu
    // de la page en cours.

    /// <summary>Préfixe avant le numéro (« Page » par défaut) — aperçu rejoué.</summary>
    public string NumberingPrefix
    {
        get => _numberingPrefix;
        set { if (SetProperty(ref _numberingPrefix, value)) OnModulesChanged(); }
    }

    /// <summary>Suffixe après le numéro — aperçu rejoué.</summary>
    public string NumberingSuffix
    {
        get => _numberingSuffix;
        set { if (SetProperty(ref _numberingSuffix, value)) OnModulesChanged(); }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Modules;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.ViewModels;

/// <summary>"Open" session state (like office apps) — several inputs can be open at once; the controls
/// show the selected document.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    // ---- Reprocess (from History): loads the profile + modules recorded for a past job, then re-runs it ----

    private async Task ReprocessAsync(BatchHistoryEntry? e)
    {
        if (e is null || IsBusy) return;

        if (string.IsNullOrEmpty(e.Input) || !Directory.Exists(e.Input))
        {
            SetStatus(LocalizationManager.F("St.ReprocessNoInput", e.Input ?? "—"), Res("StatusDanger"));
            return;
        }

        // Reprocessing re-reads the source folder and re-numbers all pages, so a freshly
        // loaded, unsaved session in the left pane must not be silently discarded.
        if (!ConfirmDiscardOpenDocsForBatch()) return;

        // the profile this job used (by-element settings will look right); fall back to asking if it's gone
        var profile = _profiles.Profiles.FirstOrDefault(p => string.Equals(p.Name, e.Profile, StringComparison.Ordinal));
        // A recorded profile that no longer exists asks before continuing with the active one. In
        // headless mode there is no prompt and the run goes ahead with whatever profile is active.
        // A job that recorded no profile also runs on the active one without asking.
        if (profile is null && !string.IsNullOrEmpty(e.Profile)
            && !App.Headless
            && MessageBox.Show(LocalizationManager.F("Dlg.Reprocess.ProfileMissing", e.Profile, _activeProfile?.Name ?? ""),
                   "SELTALOR", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (profile is not null) ApplyProfile(profile);

        // the modules that job had (numbering / timestamp with exact settings)
        if (e.Numbering is not null || e.Timestamp is not null)
        {
            // The flag stays set while both configs are applied so that the per-setting change
            // handling can tell a bulk load from a user edit; the finally block clears it even if
            // applying throws.
            _loadingModules = true;
            try
            {
                ApplyNumberingConfig(e.Numbering);
                ApplyTimestampConfig(e.Timestamp);
            }
            finally { _loadingModules = false; }
            // Property notifications and the session save run once, after both configs are in
            // place, instead of once per field.
            RaiseAllModuleProps();
            PersistSessionModules();
        }

        var input = e.Input!;
        // re-thread the exact job: same input, same output parent, same format
        var outputParent = !string.IsNullOrEmpty(e.Output) ? e.Output! : Path.GetDirectoryName(input.TrimEnd(Path.DirectorySeparatorChar));
        if (string.IsNullOrEmpty(outputParent)) { SetStatus(LocalizationManager.L("St.ReprocessNoOutput"), Res("StatusDanger")); return; }

        // Both folders are remembered, and preferences saved, before the batch starts, so they
        // persist even if the run fails.
        RememberInputFolder(input);
        RememberOutputFolder(outputParent);
        await RunBatchAsync(input, outputParent!, e.FormatValue);
    }

    // ---- history ----

    private void RecordHistory(BatchReport? report, string inputFolder, string outputParent, DeliverableFormat format)
    {
        if (report is null) return;
        BatchHistoryService.Append(new BatchHistoryEntry
        {
            Date = DateTime.Now,
            Input = inputFolder,
            Output = outputParent,            // stored as the batch "parent" folder (not the per-folder version)
            Profile = _activeProfile?.Name,
            Format = FormatLabel(format),
            FormatValue = format,
            Files = report.FileCount,
            Pages = report.TotalPages,
            Placed = report.PlacedPages,
            ToValidate = report.LeastDensePages,
            Manual = report.ManualPages,
            Failed = report.FailedFileCount,
            Numbering = CurrentNumberingConfig(),
            Timestamp = CurrentTimestampConfig()
        });
    }

    /// <summary>Filesystem-safe folder name for a profile name.
    /// Replaces each of <see cref="Path.GetInvalidFileNameChars"/> with '_' and trims surrounding whitespace;
    /// "Profil" when nothing usable remains (reserved device names — CON/NUL/… — stay as-is).</summary>
    private static string SafeFolderName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Profil";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        // Each invalid character is swapped one for one, so length is kept: "A/B" becomes "A_B".
        // The result is trimmed again because it may start or end with whitespace left inside the
        // name.
        foreach (var ch in name.Trim())
            sb.Append(Array.IndexOf(invalid, ch) < 0 ? ch : '_');
        var safe = sb.ToString().Trim();
        // Reached empty only in edge cases; a name made entirely of invalid characters becomes
        // underscores, not "Profil".
        return safe.Length > 0 ? safe : "Profil";
    }

    private static string FormatLabel(DeliverableFormat format) => format switch
    {
        DeliverableFormat.ImagePng => "Images PNG",
        DeliverableFormat.ImageJpeg => "Images JPG",
        DeliverableFormat.PdfPerDocument => "PDF par document",
        DeliverableFormat.PdfPerFolder => "PDF par dossier",
        DeliverableFormat.PdfSingleFile => "PDF unique",
        DeliverableFormat.SameAsInput => "Format d'origine",
        _ => format.ToString()
    };

    /// <summary>The active non-stamp modules (page numbering, timestamp), in pipeline order:
    /// numbering first, then timestamp. Empty if none enabled.</summary>
    private IReadOnlyList<IPageModule> BuildModules()
    {
        if (!_includeNumbering && !_includeTimestamp) return Array.Empty<IPageModule>();

        var modules = new List<IPageModule>();
        if (_includeNumbering)
            modules.Add(new PageNumberingModule(new NumberingOptions
            {
                Prefix = _numberingPrefix,
                Suffix = _numberingSuffix,
                StartNumber = _numberingStart,
                PadWidth = _numberingPadWidth,
                ShowTotal = _numberingShowTotal,
                Unit = _numberingUnit,
                Scope = _numberingUnit == NumberingUnit.Piece ? NumberingScope.Continuous : _numberingScope,
                Position = _numberingPosition,
                SizeMode = _numberingSizeMode,
                FontSizePt = _numberingSizePt,
                R = _numR,
                G = _numG,
                B = _numB,
                A = _numA
            }));
        if (_includeTimestamp)
        {
            // A fixed date is pinned to midnight at UTC offset zero, so the stamped day is the
            // calendar date the user picked and does not shift with the machine's time zone.
            var ts = _timestampUseFixedDate
                ? new DateTimeOffset(DateTime.SpecifyKind(_timestampFixedDate.Date, DateTimeKind.Unspecified), TimeSpan.Zero)      // user's local civil date
                : _jobTimestamp;                                                      // captured when the job launched
            modules.Add(new TimestampModule(new TimestampOptions(ts)
            {
                Format = _timestampFormat,
                Prefix = string.IsNullOrEmpty(_timestampLabel) ? "" : _timestampLabel + " ",
                Position = _timestampPosition,
                SizeMode = _timestampSizeMode,
                FontSizePt = _timestampSizePt,
                R = _tsR,
                G = _tsG,
                B = _tsB,
                A = _tsA
            }));
        }
        return modules;
    }

    /// <summary>Flatten the active non-stamp modules (page numbering, timestamp) onto an output page after
    /// stamping, with the running context (page index and count, the stamp's bounds).</summary>
    private PageRaster ApplyModules(PageRaster page, StampJob job, StampedPage p, IntRect? stampRect)
    {
        if (job.Modules is null || job.Modules.Count == 0) return page;
        // When no page list is loaded the count falls back to 1, so a lone page reads as "page 1
        // of 1" rather than dividing by or showing zero.
        int pages = _pages is not null ? _pages.Count : 1;
        var mctx = new ModuleContext(p.PageIndex, pages, page.Width, page.Height, page.Dpi, stampRect);
        var cur = page;
        // Modules are chained: each one receives the raster the previous one returned, and all
        // read the same context. Order therefore matters; BuildModules puts numbering before
        // timestamp.
        foreach (var m in job.Modules) cur = m.Apply(cur, in mctx);
        return cur;
    }

    private void SetStatus(string text, Brush brush) { StatusText = text; StatusBrush = brush; }

    // If a file with that name already exists, a counter is appended (Montage-1.pdf,
    // Montage-2.pdf, …) so nothing is silently overwritten.
    private static string NonCollidingPath(string desiredPath)
    {
        if (!File.Exists(desiredPath)) return desiredPath;
        var dir = Path.GetDirectoryName(desiredPath) ?? ".";
        var nameNoExt = Path.GetFileNameWithoutExtension(desiredPath);
        var ext = Path.GetExtension(desiredPath);
        // The counter starts at 1, so the first alternative for "Montage.pdf" is "Montage-1.pdf".
        // The check and the later write are separate steps, so another writer can still take the
        // name in between.
        for (int n = 1; n < int.MaxValue; n++)
        {
            var candidate = Path.Combine(dir, $"{nameNoExt}-{n}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // Reached only if every counter up to int.MaxValue is taken, in which case the original
        // path is returned as is.
        return desiredPath;
    }

    private static string? PickFolder(string description, string? initial = null)
    {
        using var dlg = new WinForms.FolderBrowserDialog { Description = description };
        // An initial folder that no longer exists is ignored, so the dialog opens at its default
        // location.
        if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial)) dlg.SelectedPath = initial;   // opens already in the right place
        return dlg.ShowDialog() == WinForms.DialogResult.OK ? dlg.SelectedPath : null;
    }

    private void RememberInputFolder(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        _prefs.LastInputFolder = dir;
        PreferencesService.Save(_prefs);
    }

    private void RememberOutputFolder(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        _prefs.LastOutputFolder = dir;
        PreferencesService.Save(_prefs);
    }

    /// <summary>Best-effort: opens a folder in Explorer; silently ignored if it fails.</summary>
    private static void TryOpenFolder(string dir)
    {
        // The path is wrapped in quotes so that folders containing spaces reach Explorer as a
        // single argument.
        try { if (Directory.Exists(dir)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true }); }
        catch { /* non-fatal: folder-open is a convenience */ }
    }

    private sealed class ProfileVisuals
    {
        public PageRaster? PrimaryVisual;
        public StampShapeMask? PrimaryShape;
        public string? PrimaryName;
        public BitmapSource? PrimaryBitmap;
        public string? PrimaryRefId;
        public readonly List<PageRaster> AdditionalVisuals = new();
        public readonly List<StampShapeMask> AdditionalShapes = new();
    }
}

// ---------------------------------------------------------------------
// Page-numbering options (label/value pairs for the Modules panel ComboBoxes)
public sealed class NumberingUnitOption
{
    public string Label { get; }
    public NumberingUnit Value { get; }
    public NumberingUnitOption(string label, NumberingUnit value) { Label = label; Value = value; }
    public static IReadOnlyList<NumberingUnitOption> All() => new[] { new NumberingUnitOption(LocalizationManager.L("Main.Num.Unit.Page"), NumberingUnit.Page), new NumberingUnitOption(LocalizationManager.L("Main.Num.Unit.Piece"), NumberingUnit.Piece) };
}

public sealed class NumberingScopeOption
{
    public string Label { get; }
    public NumberingScope Value { get; }
    public NumberingScopeOption(string label, NumberingScope value) { Label = label; Value = value; }
    public static IReadOnlyList<NumberingScopeOption> All() => new[] { new NumberingScopeOption(LocalizationManager.L("Main.Num.Scope.PerDocument"), NumberingScope.PerDocument), new NumberingScopeOption(LocalizationManager.L("Main.Num.Scope.Continuous"), NumberingScope.Continuous) };
}

public sealed class DateSourceOption
{
    public string Label { get; }
    public bool UseFixedDate { get; }
    public DateSourceOption(string label, bool useFixedDate) { Label = label; UseFixedDate = useFixedDate; }
    public static IReadOnlyList<DateSourceOption> All() => new[] { new DateSourceOption(LocalizationManager.L("Main.Ts.DateSource.Today"), false), new DateSourceOption(LocalizationManager.L("Main.Ts.DateSource.Fixed"), true) };
}

public sealed class OverlaySizeModeOption
{
    public string Label { get; }
    public OverlaySizeMode Value { get; }
    public OverlaySizeModeOption(string label, OverlaySizeMode value) { Label = label; Value = value; }
    public static IReadOnlyList<OverlaySizeModeOption> All() => new[] { new OverlaySizeModeOption(LocalizationManager.L("Main.Ov.Size.Auto"), OverlaySizeMode.Auto), new OverlaySizeModeOption(LocalizationManager.L("Main.Ov.Size.Fixed"), OverlaySizeMode.Fixed) };
}

public sealed class OverlayColorSwatch
{
    public string Label { get; }
    public byte R { get; } public byte G { get; } public byte B { get; } public byte A { get; }
    public Brush Preview { get; }
    public OverlayColorSwatch(string label, byte r, byte g, byte b, byte a)
    {
        Label = label; R = r; G = g; B = b; A = a;
        // The brush is frozen, which makes it read-only and usable from threads other than the one
        // that created it.
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b)); brush.Freeze();
        Preview = brush;
    }
    /// <summary>
    /// Every channel, alpha included, must match exactly: an Ink colour at a different alpha
    /// matches no swatch.
    /// </summary>
    public bool Matches(byte r, byte g, byte b, byte a) => R == r && G == g && B == b && A == a;
    public static IReadOnlyList<OverlayColorSwatch> Palette() => new[]
    {
        new OverlayColorSwatch(LocalizationManager.L("Main.Ov.Color.Ink"),   30,  30,  36, 235),
        new OverlayColorSwatch(LocalizationManager.L("Main.Ov.Color.Black"), 17,  17,  17, 255),
        new OverlayColorSwatch(LocalizationManager.L("Main.Ov.Color.Navy"),  15,  23,  42, 255),
        new OverlayColorSwatch(LocalizationManager.L("Main.Ov.Color.Slate"), 71,  85, 105, 255),
        new OverlayColorSwatch(LocalizationManager.L("Main.Ov.Color.Grey"), 100, 116, 139, 255),
    };
}

// ---------------------------------------------------------------------
// An input being stamped in the current session ("Open")
public sealed class OpenDocument : ObservableObject
{
    private bool _isDirty;
    public string? SourcePath { get; set; }      // folder (re-processable input) or file (render-only)
    public string? OriginalPath { get; set; }    // file read back for approval decisions / Re-stamp, when the input still has it
    public string? DisplayPath => OriginalPath ?? SourcePath;
    public List<StampedPage> Pages { get; set; } = null!;
    public int Index { get; set; }               // index in OpenDocs (used as the render token)
    public List<PageSettings>? PageSettings { get; set; }   // remembered re-render settings per page — kept while the document is open

    // The document's job timestamp (for the Timestamp module), stored so the document keeps the same
    // time across navigation, builds and saves.
    public DateTimeOffset JobTimestamp { get; set; }

    /// <summary>The document has visual changes (reordered pages, per-page profile,
    /// opacity/rotation) that shouldn't be silently thrown away.</summary>
    public bool IsDirty
    {
        get => _isDirty;
        set => SetProperty(ref _isDirty, value);
    }

    /// <summary>One of the document's pages changed (appearance or module settings) and its saved pages are
    /// now out of date.</summary>
    public bool NeedsReprocess { get; set; }

    // current page shown in the preview (for visual selection in MAN mode)
    public PageRaster? CurrentOriginal { get; set; }
    public Int32Rect CurrentRect { get; set; }
    public Int32Rect? ProposedRect { get; set; }
    public bool CurrentEditable { get; set; }

    /// <summary>
    /// The name comes from the original file when known, otherwise from the source, and is empty
    /// when neither is set.
    /// </summary>
    public string Name { get => !string.IsNullOrEmpty(DisplayPath) ? Path.GetFileName(DisplayPath) : ""; }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }
}

/// <summary>What the preview draws for the selected document's current page.</summary>
public sealed class PageDisplay
{
    public BitmapSource Page { get; set; } = null!;
    public BitmapSource Stamp { get; set; } = null!;
    public int PageWidth { get; set; }
    public int PageHeight { get; set; }
    public Int32Rect Rect { get; set; }
    public Brush Accent { get; set; } = null!;
    public bool Editable { get; set; }            // false when this page goes straight to the "to fix" bucket (no reliable single band)
    /// <summary>Stamp rotation shown on the page.</summary>
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1.0;   // stamp overlay opacity
    public bool ResetView { get; set; } = true;  // re-fit on open/selection
    public BitmapSource? Before { get; set; }     // original page thumbnail for the "before/after" split
    public bool ShowBefore { get; set; }
}

// One row of the per-page view: a page and its stamping profile.
// Changing the profile reports the new choice for that page.
public sealed class PageProfileOption
{
    public string Name { get; }      // raw value (profile name or a localized keyword); used as the per-page key
    public string Display { get; }   // what the combo shows
    public PageProfileOption(string name, string display) { Name = name; Display = display; }
}

public sealed class PageRowViewModel : ObservableObject
{
    private readonly Action<int, string?>? _onProfileChanged;
    private bool _suppress;
    private PageProfileOption _selectedProfile = null!;
    private BitmapSource? _thumbnail;
    private bool _isCurrent;
    private bool _hasAppearanceOverride;

    public PageRowViewModel(int pageIndex, string pageLabel, IReadOnlyList<PageProfileOption> options, Action<int, string?>? onProfileChanged)
    {
        PageIndex = pageIndex;
        PageLabel = pageLabel;
        ProfileOptions = options;
        _onProfileChanged = onProfileChanged;
    }

    public int PageIndex { get; }
    public string PageLabel { get; }
    public IReadOnlyList<PageProfileOption> ProfileOptions { get; }

    public PageProfileOption SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // The callback fires only on a real change that was not seeded; SetProperty returns
            // false when the value is equal, so reselecting the same option reports nothing.
            if (SetProperty(ref _selectedProfile, value) && !_suppress)
                _onProfileChanged?.Invoke(PageIndex, value?.Name);
        }
    }

    /// <summary>Sets the selection without raising the profile-changed callback (used to seed per-page choices).</summary>
    public void SetSelectedSilently(PageProfileOption option)
    {
        _suppress = true;
        // The finally block clears the flag even if a property-changed handler throws, so later
        // user selections still report.
        try { SelectedProfile = option; }
        finally { _suppress = false; }
    }

    public BitmapSource? Thumbnail { get => _thumbnail; set => SetProperty(ref _thumbnail, value); }
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }
    /// <summary>True when this page has per-page appearance settings (opacity/rotation overrides).</summary>
    public bool HasAppearanceOverride { get => _hasAppearanceOverride; set => SetProperty(ref _hasAppearanceOverride, value); }
}

// ---------------------------------------------------------------------
// Per-page re-render settings: profile choice (absent = the session default)
// and opacity / rotation overrides (null = inherit the corresponding global setting).
public sealed class PageSettings
{
    public string? ProfileName { get; set; }        // profile used for this page
    public double? Opacity { get; set; }            // per-page stamp opacity override
    public double? Rotation { get; set; }
    /// <summary>
    /// Either override alone counts as an appearance override; a profile choice does not.
    /// </summary>
    public bool HasAppearanceOverride => Opacity.HasValue || Rotation.HasValue;
    /// <summary>
    /// An empty name is treated the same as null, meaning the session default applies.
    /// </summary>
    public bool HasProfileOverride => !string.IsNullOrEmpty(ProfileName);
    /// <summary>
    /// A shallow copy, which is enough here because every field is a string or a nullable value
    /// type.
    /// </summary>
    public PageSettings Clone() => new() { ProfileName = ProfileName, Opacity = Opacity, Rotation = Rotation };
}

// Selectable label/value pairs for the Modules panel ComboBoxes
public sealed class PositionOption
{
    public string Label { get; }
    public OverlayPosition Value { get; }
    public PositionOption(string label, OverlayPosition value) { Label = label; Value = value; }
    public static IReadOnlyList<PositionOption> All() => new[] {
        new PositionOption(LocalizationManager.L("Opt.Pos.TopLeft"), OverlayPosition.TopLeft),   new PositionOption(LocalizationManager.L("Opt.Pos.TopCenter"), OverlayPosition.TopCenter),     new PositionOption(LocalizationManager.L("Opt.Pos.TopRight"),    OverlayPosition.TopRight),
        new PositionOption(LocalizationManager.L("Opt.Pos.BottomLeft"), OverlayPosition.BottomLeft), new PositionOption(LocalizationManager.L("Opt.Pos.BottomCenter"), OverlayPosition.BottomCenter),  new PositionOption(LocalizationManager.L("Opt.Pos.BottomRight"), OverlayPosition.BottomRight),
    };
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SeltaLor.App.Licensing;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.App.Views;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;
using SeltaLor.Engine.Vision;

namespace SeltaLor.App.ViewModels;

/// <summary>
/// The main-window view model: drives the preview and the headless export on the same settings;
/// runs work off the UI thread.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    // The first batch row that still needs action, or null when nothing actionable remains.
    private BatchRowViewModel? NextActionableRow()
    {
        foreach (BatchRowViewModel b in BatchRows)
            if (b.NeedsAction && !b.Done) return b;
        return null;
    }

    private bool HasPendingBatchRows()
    {
        foreach (BatchRowViewModel b in BatchRows)
            if (b.NeedsAction && !b.Done) return true;
        return false;
    }

    /// <summary>True while the one-PDF-per-batch deliverable is being assembled off the UI thread.</summary>
    public bool IsFinalizingBatch => _batchFinalizing;

    /// <summary>
    /// Runs the one-PDF-per-batch assembly exactly once. Called when the batch's LAST file finishes
    /// (<see cref="HasPendingBatchRows"/> is false) and, with <paramref name="force"/> = true, when
    /// the run ends without waiting for pending rows. Image formats need no assembly: the per-page
    /// images already are the deliverables.
    /// </summary>
    private async System.Threading.Tasks.Task FinalizeBatchDeliverablesAsync(bool force)
    {
        // Both flags are checked so that a call made while assembly is running, or after it has
        // finished, returns at once; without that check a second call would start a second
        // assembly and raise BatchFinalized twice.
        if (_batchFinalized || _batchFinalizing) return;
        // An unforced call returns while any row still needs action. Only the call that follows
        // the last row, or a forced call, goes on to assemble.
        if (!force && HasPendingBatchRows()) return;   // forced runs finalize once, at the stop

        // Under SameAsInput, the PDF sources are assembled one PDF per document; image sources stay images.
        bool pdfSourcesOnly = _batchFormat == DeliverableFormat.SameAsInput;
        if (!_batchFormat.IsPdf()
            && !(pdfSourcesOnly && BatchRows.Any(b => InputRouting.FromPath(b.SourcePath) == InputKind.Pdf)))
        {
            // Image sequence: every per-page image is already an output; nothing to assemble.
            _batchFinalized = true;
            CommandManager.InvalidateRequerySuggested();
            RaiseBatchFinalized(CountWrittenDeliverables(), false, FirstDeliveredImagePath());
            return;
        }

        // The busy text is saved before assembly replaces it, and the finally block puts it back,
        // so an earlier message is not lost.
        string previousBusyText = BusyText;
        _batchFinalizing = true;
        try
        {
            // Every written page image is a candidate for the assembled PDF.
            var entries = new List<DeliverablePageEntry>();
            foreach (BatchRowViewModel b in BatchRows)
            {
                // Only rows that finished without failure, and whose output file is on disk, feed
                // the PDF. A file removed after export is skipped, not reported as a failure.
                if (b.IsFailed || !b.Done) continue;
                if (pdfSourcesOnly && InputRouting.FromPath(b.SourcePath) != InputKind.Pdf) continue;
                if (string.IsNullOrEmpty(b.OutputFullPath) || !System.IO.File.Exists(b.OutputFullPath)) continue;
                entries.Add(new DeliverablePageEntry(b.SourcePath, b.PageIndex, b.OutputFullPath));
            }
            // With no written page there is nothing to assemble, so the batch counts as finalized;
            // BatchFinalized is not raised on this path.
            if (entries.Count == 0) { _batchFinalized = true; return; }   // nothing even partially written

            DeliverablePlan plan = DeliverablePlanner.Plan(entries, pdfSourcesOnly ? DeliverableFormat.PdfPerDocument : _batchFormat, _batchOptions?.OutputDirectory);
            if (!App.Headless)
            {
                BusyText = LocalizationManager.L("St.Assembling");
                IsBusy = true;
            }
            // Disk I/O (page loading, PDF compose/write) runs off the UI thread.
            FinalizeResult result = App.Headless
                ? DeliverableFinalizer.Finalize(plan, _pdfComposer, deleteIntermediates: false)
                : await System.Threading.Tasks.Task.Run(() =>
                    DeliverableFinalizer.Finalize(plan, _pdfComposer, deleteIntermediates: false));

            // The flag is set once the finalizer returns, whether it succeeded or not, so a failed
            // assembly is not retried on a later call. It is set only after the await, so
            // _batchFinalizing is what blocks re-entry while Finalize runs.
            _batchFinalized = true;
            // Point each row's cell at the assembled file name, matched by the row's own output
            // path; a page in no written PDF simply leaves that row's cell empty.
            var partOf = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (PlannedPdf p in plan.Pdfs)
                foreach (string imagePath in p.PageImagePaths)
                    partOf[imagePath] = Path.GetFileName(p.OutputPath);
            foreach (BatchRowViewModel b in BatchRows)
                if (!b.IsFailed && b.Done && b.OutputFullPath != null
                    && partOf.TryGetValue(b.OutputFullPath, out string? assembledName))
                    b.MarkAssembled(assembledName);
            BatchView.Refresh();

            int writtenCount = result.WrittenPdfs.Count;
            SetStatus(result.Succeeded
                          ? LocalizationManager.F("St.PdfAssembled", writtenCount)
                          : LocalizationManager.F("St.PdfAssembledFail", writtenCount, result.Failures.Count),
                      Res(result.Succeeded ? "StatusSuccess" : "StatusWarning"));
            // The finished event is raised only on full success. A partial failure reports only
            // through the warning status, and an exception reports only through the danger status.
            if (result.Succeeded)
                RaiseBatchFinalized(writtenCount, true,
                    result.WrittenPdfs.Count > 0 ? result.WrittenPdfs[0] : null);   // first written PDF → its path
        }
        catch (System.Exception ex)
        {
            SetStatus(LocalizationManager.F("St.PdfAssemblyFail", ex.Message), Res("StatusDanger"));
        }
        finally
        {
            _batchFinalizing = false;
            if (!App.Headless)
            {
                IsBusy = false;
                BusyText = previousBusyText;
            }
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>First delivered per-page image in the current batch run (for Finish — never full history).</summary>
    private string? FirstDeliveredImagePath()
    {
        foreach (BatchRowViewModel row in BatchRows)
        {
            if (!row.IsFailed && row.Done && !string.IsNullOrEmpty(row.OutputFullPath) &&
                System.IO.File.Exists(row.OutputFullPath))
                return row.OutputFullPath;
        }

        return null;
    }

    private int CountWrittenDeliverables()
    {
        int n = 0;
        foreach (BatchRowViewModel row in BatchRows)
        {
            if (!row.IsFailed && row.Done && !string.IsNullOrEmpty(row.OutputFullPath) &&
                System.IO.File.Exists(row.OutputFullPath))
                n++;
        }

        return n;
    }

    private void RaiseBatchFinalized(int writtenCount, bool isPdf, string? firstDeliverablePath = null)
        => BatchFinalized?.Invoke(new BatchFinalizedInfo(_batchOptions?.OutputDirectory, writtenCount, isPdf,
                                                          firstDeliverablePath, _batchWasCancelled));

    public string RunBatchExportForShot(string inDir, string outDir, DeliverableFormat format)
    {
        SetBatchFormat(format);
        BeginBatchUi(inDir, outDir);
        // The licence check runs after the batch UI is set up but before any page is written. A
        // denial returns only the message, and _batch.Process is never called.
        WriteAuthorization auth = App.LicenseGate.AuthorizeWrite(RequirementsForActiveProfile());   // same gate as the UI run
        if (!auth.Granted) return LicenseDenyMessage(auth.DenyReasonKey);
        BatchReport report = _batch.Process(_batchInputRoot!, NewJob(), _batchOptions!, null, default, null);
        EndBatchUi(report, false);
        // The one-PDF-per-batch assembly runs after the report is written.
        _ = FinalizeBatchDeliverablesAsync(force: true);
        return BatchSummary + "  |  " + StatusText;
    }

    // -------------------------------------------------------------------------
    // Licensed-writing requirements. Every WRITE path is bounded by these requirements
    // (RequireLegalMentions when a stamp layer of the profile needs a legal right).
    // -------------------------------------------------------------------------
    /// <summary>Write requirements of ONE resolved profile (the active profile's or a per-page override's).</summary>
    private WriteRequirements RequirementsForProfile(StampProfile profile)
    {
        // A null profile falls back to the factory profile, so the check always runs against some
        // profile.
        profile = profile ?? StampProfile.Factory();
        // Any stamp layer — primary or additional — that requires a legal right makes the write licensed.
        if (StampLibraryService.RequiresLegalRight(ResolveProfileVisuals(profile).PrimaryRefId))
            return WriteRequirements.RequireLegalMentions;
        var refIds = profile.EffectiveStampRefIds();
        for (int i = 1; i < refIds.Count; i++)
            if (StampLibraryService.RequiresLegalRight(refIds[i]))
                return WriteRequirements.RequireLegalMentions;
        return WriteRequirements.None;
    }
    private WriteRequirements RequirementsForPage(int i) => RequirementsForProfile(EffectiveProfileForPage(i));
    private WriteRequirements RequirementsForActiveProfile() =>
        RequirementsForProfile(_activeProfile ?? StampProfile.Factory());
    /// <summary>Requirements for a whole-source run (the header button writes every page).</summary>
    private WriteRequirements RequirementsForAllPages()
    {
        // With no pages loaded, the active profile decides the requirements.
        if (_pages == null) return RequirementsForActiveProfile();
        for (int i = 0; i < _pages.Count; i++)
            if (!RequirementsForPage(i).IsEmpty) return WriteRequirements.RequireLegalMentions;
        return WriteRequirements.None;
    }

    private static void EnforceWrite(WriteRequirements? req)
    {
        WriteAuthorization auth = App.LicenseGate.AuthorizeWrite(req ?? WriteRequirements.None);
        // A null authorization is treated as a denial. When no reason key is given, the generic
        // denied key is used.
        if (auth == null || !auth.Granted)
            throw new LicenseWriteDeniedException(auth?.DenyReasonKey ?? "Lic.Gate.Denied");
    }

    /// <summary>
    /// Only the two known reason keys get their own message; any other key, or null, shows the
    /// generic licence-required text.
    /// </summary>
    private static string LicenseDenyMessage(string? reasonKey)
        => reasonKey == "Lic.Gate.FeatureDenied" ? LocalizationManager.L("Lic.Gate.FeatureDenied")
         : reasonKey == "Lic.Banner.TrialExpired" ? LocalizationManager.L("Lic.Banner.TrialExpired")
         : LocalizationManager.L("St.LicenseRequired");

    private StampJob NewJob()
    {
        // When a document is open and the current index is in range, the current page's overrides
        // win. Otherwise the active profile is used, with its own opacity and no rotation.
        if (HasDoc && _pageSettings != null && _index >= 0 && _index < _pageSettings.Count)
            return EffectiveJobForPage(_index);   // pages with overrides render properly in image output / merged PDF
        StampProfile profile = _activeProfile ?? StampProfile.Factory();
        return BuildJob(profile, ResolveProfileVisuals(profile), profile.Opacity, 0);
    }

    /// <summary>Page i's job under its own profile / appearance overrides.</summary>
    private StampJob EffectiveJobForPage(int i)
    {
        StampProfile profile = EffectiveProfileForPage(i);
        return BuildJob(profile, ResolveProfileVisuals(profile),
                        EffectiveOpacityForPage(i), EffectiveRotationForPage(i));
    }

    private StampJob BuildJob(StampProfile profile, ProfileVisuals pv, double opacity, double rotation)
    {
        profile = profile ?? StampProfile.Factory();
        // Single-visual input stamp sized by the primary visual's aspect.
        PageRaster? visual = pv?.PrimaryVisual;
        // Height follows the visual's aspect at a fixed width of 460; e.g. a 1000x500 visual gives
        // 230. With no visual, or a zero width, 230 is used, and Math.Max keeps a very wide visual
        // from rounding to a zero height.
        int h = visual != null && visual.Width > 0 ? Math.Max(1, (int)Math.Round(460d * visual.Height / visual.Width)) : 230;
        var single = new StampDefinition(460, h, 0.5, 0.1, opacity, rotation, pv?.PrimaryShape);
        var job = new StampJob(single)
        {
            Sizing = profile.ToStampSizing(), Profile = profile.ToBusinessProfile(),
            Scope = profile.Scope ?? StampScope.Default, Mode = profile.Mode,
            Overprint = profile.Overprint ?? OverprintOptions.Default, ProposeLeastDense = profile.ProposeLeastDense,
            StampVisual = visual, Vision = new VisionOptions { DownscaleFactor = 4 }, PdfRenderDpi = 150,
            OutputFormat = _outputImageFormat,
            Modules = BuildModules()
        };
        // Outside manual mode, additional layers render as a stack on top of the primary.
        if (pv != null && pv.AdditionalVisuals.Count > 0 && profile.Mode != StampMode.Replace)
        {
            var layers = new System.Collections.Generic.List<StampLayer>(1 + pv.AdditionalVisuals.Count)
            {
                new StampLayer(single, visual!)
            };
            // The additional layers take the profile's opacity, not the page's opacity override.
            // They also get no rotation.
            layers.AddRange(BuildAdditionalLayers(pv, profile.Opacity));
            job.Stamps = layers;
        }
        return job;
    }

    /// <summary>The profile a page renders under: its per-page profile, falling back to the
    /// document-wide active profile.</summary>
    private StampProfile EffectiveProfileForPage(int i)
    {
        PageSettings? ps = PageSettingsAt(i);
        if (ps != null && !string.IsNullOrEmpty(ps.ProfileName))
        {
            StampProfile? match = _profiles?.Profiles?.FirstOrDefault(p =>
                p != null && string.Equals(p.Name, ps.ProfileName, StringComparison.Ordinal));   // renamed profiles are dead refs by design
            if (match != null) return match;
        }
        return _activeProfile ?? StampProfile.Factory();
    }

    private double EffectiveOpacityForPage(int i)
    {
        PageSettings? ps = PageSettingsAt(i);
        double v = ps?.Opacity ?? EffectiveProfileForPage(i).Opacity;
        // Opacity is clamped to [0, 1]; e.g. a stored 1.3 gives 1, and -0.2 gives 0.
        return v < 0 ? 0 : (v > 1 ? 1 : v);
    }

    private double EffectiveRotationForPage(int i)
        => PageSettingsAt(i)?.Rotation ?? 0;

    // The page's stamp visual for CanvasPreview — same resolution as EffectiveJobForPage / the
    // thumbnails, so the preview always shows the page's stamp.
    private PageRaster EffectivePrimaryVisualForPage(int i)
        => ResolveProfileVisuals(EffectiveProfileForPage(i)).PrimaryVisual;

    private PageSettings? PageSettingsAt(int i)
        => _pageSettings != null && i >= 0 && i < _pageSettings.Count ? _pageSettings[i] : null;

    /// <summary>The profile's resolved stamp assets (<see cref="ProfileVisuals"/>), cached per
    /// profile name — the render path runs per page / per worker, so decoded visuals and shape
    /// masks are resolved once per profile.</summary>
    private ProfileVisuals ResolveProfileVisuals(StampProfile profile)
    {
        profile = profile ?? StampProfile.Factory();
        // The cache key is the profile name, so two profiles with the same name, or unnamed
        // profiles (key ""), share one entry. An edit to a profile's stamps is not picked up while
        // its entry stays cached.
        string key = profile.Name ?? "";
        if (_profileVisuals.TryGetValue(key, out ProfileVisuals? cached)) return cached;
        var pv = new ProfileVisuals();
        var refs = profile.EffectiveStampRefIds();   // Additional layers follow the primary
        {
            pv.PrimaryRefId = refs[0];
            ResolvedStamp r = StampLibraryService.Resolve(refs[0]);
            pv.PrimaryVisual = r.Visual;
            pv.PrimaryShape = SeltaLor.Engine.Imaging.StampShapeAnalyzer.FromVisual(r.Visual, StampShapeAnalyzer.DefaultGridLongSide, 32, 0.06);
            pv.PrimaryName = r.Name;
            pv.PrimaryBitmap = PreviewRenderer.ToBitmap(r.Visual);
            // At most four additional layers are resolved (indices 1 to 4). Empty reference ids
            // are skipped, so AdditionalShapes stays index-aligned with AdditionalVisuals.
            for (int i = 1; i < refs.Count && i < 5; i++)
            {
                if (string.IsNullOrEmpty(refs[i])) continue;
                ResolvedStamp extra = StampLibraryService.Resolve(refs[i]);
                pv.AdditionalVisuals.Add(extra.Visual);
                pv.AdditionalShapes.Add(SeltaLor.Engine.Imaging.StampShapeAnalyzer.FromVisual(extra.Visual, StampShapeAnalyzer.DefaultGridLongSide, 32, 0.06));
            }
        }
        _profileVisuals[key] = pv;
        return pv;
    }

    /// <summary>Resolves the active profile and every per-page profile up front, so later
    /// renders find their stamp assets cached.</summary>
    private void PrewarmProfileVisuals()
    {
        ResolveProfileVisuals(_activeProfile);
        if (_pageSettings == null) return;
        foreach (PageSettings? ps in _pageSettings)
        {
            if (ps == null || string.IsNullOrEmpty(ps.ProfileName)) continue;
            StampProfile? match = _profiles?.Profiles?.FirstOrDefault(p =>
                p != null && string.Equals(p.Name, ps.ProfileName, StringComparison.Ordinal));
            if (match != null) ResolveProfileVisuals(match);
        }
    }

    /// <summary>Builds one <see cref="StampLayer"/> per ADDITIONAL resolved visual (sizes follow
    /// each visual's own aspect, like the primary; no rotation).</summary>
    private static List<StampLayer> BuildAdditionalLayers(ProfileVisuals pv, double opacity)
    {
        var layers = new List<StampLayer>(pv.AdditionalVisuals.Count);
        for (int i = 0; i < pv.AdditionalVisuals.Count; i++)
        {
            PageRaster? visual = pv.AdditionalVisuals[i];
            int h = visual != null && visual.Width > 0
                ? Math.Max(1, (int)Math.Round(460d * visual.Height / visual.Width))
                : 230;
            var def = new StampDefinition(460, h, 0.5, 0.1,
                                          opacity, 0, pv.AdditionalShapes[i]);
            layers.Add(new StampLayer(def, visual!));
        }
        return layers;
    }

    // The page's profile + visuals, resolved once per page selection — the overlay renders
    // on every pointer move during a draw, so re-resolving the library per render was a hot path
    // and blocked the UI thread.
    private void LoadCurrentPageContext()
    {
        if (!HasDoc)
            return;

        int pageIndex = _index;
        StampProfile pageProfile = EffectiveProfileForPage(pageIndex);
        ProfileVisuals pv = ResolveProfileVisuals(pageProfile);

        _pageProfile = pageProfile;
        _stampVisual = pv.PrimaryVisual;
        _stampShape = pv.PrimaryShape;
        _stampBitmap = pv.PrimaryBitmap;
        StampThumbnail = pv.PrimaryBitmap;   // cached bitmap — no re-encode
        StampName = pv.PrimaryName;

        // While _loadingPage is set, setting the opacity and rotation fields counts as a page
        // load, not a user edit.
        _loadingPage = true;
        try
        {
            _stampOpacity = EffectiveOpacityForPage(pageIndex);
            OnPropertyChanged(nameof(StampOpacity));
            OnPropertyChanged(nameof(StampOpacityLabel));
            _stampRotation = EffectiveRotationForPage(pageIndex);
            OnPropertyChanged(nameof(StampRotation));
            OnPropertyChanged(nameof(StampRotationLabel));
        }
        finally
        {
            _loadingPage = false;
        }
    }

    private void EnsurePageSettings(int count)
    {
        if (_pageSettings != null && _pageSettings.Count == count)
            return;

        var sized = new List<PageSettings>(count);
        // Existing settings are kept by index. New pages get fresh settings, and extra settings
        // beyond count are dropped.
        for (int i = 0; i < count; i++)
            sized.Add(_pageSettings != null && i < _pageSettings.Count ? _pageSettings[i] : new PageSettings());
        _pageSettings = sized;
    }

    private List<PageProfileOption> BuildPageProfileOptions()
    {
        var options = new List<PageProfileOption> { new PageProfileOption(null, LocalizationManager.L("Pages.DocProfile")) };
        if (_profiles?.Profiles != null)
            foreach (StampProfile profile in _profiles.Profiles)
                if (profile != null)
                    options.Add(new PageProfileOption(profile.Name, profile.Name));
        return options;
    }

    private void RebuildPageRows()
    {
        PageRows.Clear();
        _selectedPageRow = null;
        OnPropertyChanged(nameof(PageListTitle));
        if (!HasDoc || _isBatchMode)
        {
            OnPropertyChanged(nameof(SelectedPageRow));
            return;
        }

        EnsurePageSettings(_pages.Count);
        var options = BuildPageProfileOptions();
        for (int i = 0; i < _pages.Count; i++)
        {
            var row = new PageRowViewModel(i, LocalizationManager.F("Pages.PageN", i + 1), options, AssignPageProfile);
            PageSettings ps = _pageSettings[i];
            PageProfileOption selected = options.FirstOrDefault(o =>
                                              string.Equals(o.Name, ps.ProfileName, StringComparison.Ordinal)) ?? options[0];
            row.SetSelectedSilently(selected);
            row.HasAppearanceOverride = ps.HasAppearanceOverride;
            row.IsCurrent = i == _index;
            PageRows.Add(row);
        }
        _selectedPageRow = _index >= 0 && _index < PageRows.Count ? PageRows[_index] : null;
        OnPropertyChanged(nameof(SelectedPageRow));
        RenderPageThumbnailsAsync();
    }

    private void RefreshPageRowOverride(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= PageRows.Count) return;
        PageSettings? ps = PageSettingsAt(pageIndex);
        PageRows[pageIndex].HasAppearanceOverride = ps != null && ps.HasAppearanceOverride;
    }

    private void UpdateCurrentPageRow()
    {
        for (int i = 0; i < PageRows.Count; i++)
            PageRows[i].IsCurrent = i == _index;
        PageRowViewModel? sel = _index >= 0 && _index < PageRows.Count ? PageRows[_index] : null;
        if (!ReferenceEquals(_selectedPageRow, sel))
        {
            _selectedPageRow = sel;
            OnPropertyChanged(nameof(SelectedPageRow));
        }
    }

    private void AssignPageProfile(int pageIndex, string? profileName)
    {
        if (!HasDoc || IsBusy || _pageSettings == null || pageIndex < 0 || pageIndex >= _pageSettings.Count)
            return;

        // Both null and empty mean "use the document profile". They are stored as null so that the
        // equality check below sees them as the same value.
        string? norm = string.IsNullOrEmpty(profileName) ? null : profileName;
        if (string.Equals(_pageSettings[pageIndex].ProfileName, norm, StringComparison.Ordinal))
            return;

        _pageSettings[pageIndex].ProfileName = norm;
        MarkDirty();
        ProcessSingleAsync(_sourcePath, _index, fromBatch: _batchEditing);   // refresh the current page
    }

    private void OpenAssignPageRange()
    {
        if (!HasDoc || IsBusy || _isBatchMode || App.Headless) return;
        var win = new PageRangeWindow(_pages.Count, BuildPageProfileOptions(), _index)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (win.ShowDialog() != true) return;
        ApplyPageRange(win.FromIndex, win.ToIndex, win.SelectedProfileName);
    }

    /// <summary>Assigns <c>profileName</c> (null/empty → document profile) to every page in
    /// <c>[fromIndex, toIndex]</c> (swapped/clamped) — one settings change + one refresh.</summary>
    public void ApplyPageRange(int fromIndex, int toIndex, string? profileName)
    {
        if (!HasDoc || _pageSettings == null) return;
        // The range ends are swapped if reversed and clamped to the page count; e.g. (7, 2) on a
        // 5-page document gives 2..4.
        int lo = Math.Max(0, Math.Min(fromIndex, toIndex));
        int hi = Math.Min(_pages.Count - 1, Math.Max(fromIndex, toIndex));
        string? norm = string.IsNullOrEmpty(profileName) ? null : profileName;
        bool changed = false;
        for (int i = lo; i <= hi && i < _pageSettings.Count; i++)
            if (!string.Equals(_pageSettings[i].ProfileName, norm, StringComparison.Ordinal))
            {
                _pageSettings[i].ProfileName = norm;
                changed = true;
            }
        // Nothing is marked dirty and nothing is re-rendered when every page in the range already
        // had this profile.
        if (!changed) return;
        MarkDirty();
        ProcessSingleAsync(_sourcePath, _index, fromBatch: _batchEditing);
    }

    /// <summary>Drops per-page profile names that no longer exist (user deleted a profile).</summary>
    private void PruneStalePageProfiles()
    {
        PruneStaleProfilesIn(_pageSettings);
        foreach (OpenDocument doc in _openDocs)
            PruneStaleProfilesIn(doc.PageSettings);   // every stored document, not the active one only
    }

    private void PruneStaleProfilesIn(List<PageSettings>? settings)
    {
        if (settings == null) return;
        foreach (PageSettings? ps in settings)
        {
            if (ps == null || string.IsNullOrEmpty(ps.ProfileName)) continue;
            if (_profiles?.Profiles == null || !_profiles.Profiles.Any(p => p != null && string.Equals(p.Name, ps.ProfileName, StringComparison.Ordinal)))
                ps.ProfileName = null;
        }
    }

    private void RenderPageThumbnailsAsync()
    {
        if (_pages == null || _sourcePath == null)
            return;

        // Each new thumbnail pass bumps the token. An older pass stops at its next page, and its
        // pending dispatcher updates are dropped.
        int token = ++_thumbToken;
        string source = _sourcePath;
        var specs = new List<(int Row, int PageIndex, PageRoute Route)>(_pages.Count);
        for (int r = 0; r < _pages.Count; r++)
            specs.Add((r, _pages[r].PageIndex, _pages[r].Route));

        if (App.Headless)
        {
            foreach ((int row, int pageIndex, PageRoute route) in specs)
                RenderOneThumbnail(token, source, row, pageIndex, route);
            return;
        }

        System.Threading.Tasks.Task.Run(() =>
        {
            foreach ((int row, int pageIndex, PageRoute route) in specs)
            {
                // The token is compared with the current one before each page, so an outdated pass
                // stops rendering.
                if (token != _thumbToken)
                    return;
                RenderOneThumbnail(token, source, row, pageIndex, route);
            }
        });
    }

    private void RenderOneThumbnail(int token, string source, int row, int pageIndex, PageRoute route)
    {
        try
        {
            PageRaster raster = _preview.RenderOriginal(source, pageIndex, route, ThumbnailPdfDpi);
            BitmapSource bmp = PreviewRenderer.ToBitmap(raster);
            // The bitmap is frozen so that the UI thread can use it after it was built on a worker
            // thread.
            bmp.Freeze();

            void apply()
            {
                // The token is checked again on the UI thread, because page rows may have been
                // rebuilt since the render started.
                if (token != _thumbToken) return;
                if (row < 0 || row >= PageRows.Count) return;
                PageRows[row].Thumbnail = bmp;
                if (row == _index)
                    DisplayImage = bmp;   // current page doesn't need a second render
            }

            if (App.Headless || Application.Current == null)
                apply();
            else
                Application.Current.Dispatcher.BeginInvoke((Action)apply);
        }
        catch
        {
            // Thumbnail is cosmetic — never interrupt preview / export.
        }
    }

    private void EnqueueBatchThumbnail(BatchRowViewModel? row)
    {
        if (row == null || row.IsFailed) return;
        int token = _thumbToken;
        string source = row.SourcePath;
        int pageIndex = row.PageIndex;
        PageRoute route = row.Route;
        var key = (source, pageIndex);
        if (_batchThumbCache.TryGetValue(key, out BitmapSource? cached))
        {
            row.Thumbnail = cached;
            return;
        }

        if (App.Headless || Application.Current == null)
        {
            BitmapSource? raster = RenderBatchThumbnail(source, pageIndex, route);
            if (raster != null)
            {
                _batchThumbCache[key] = raster;
                row.Thumbnail = raster;
            }
            return;
        }

        System.Threading.Tasks.Task.Run(async () =>
        {
            // At most two batch thumbnails render at once (_batchThumbGate).
            await _batchThumbGate.WaitAsync();
            BitmapSource? raster;
            try { raster = RenderBatchThumbnail(source, pageIndex, route); }
            finally { _batchThumbGate.Release(); }
            if (raster == null || token != _thumbToken) return;
            // An outdated token skips the cache write, so a render from a superseded batch is not
            // cached.
            _batchThumbCache[key] = raster;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (token == _thumbToken)
                    row.Thumbnail = raster;
            });
        });
    }

    private BitmapSource? RenderBatchThumbnail(string source, int pageIndex, PageRoute route)
    {
        try
        {
            PageRaster raster = _preview.RenderOriginal(source, pageIndex, route, ThumbnailPdfDpi);
            BitmapSource bmp = PreviewRenderer.ToBitmap(raster);
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>One stamp layer for a visual, sized by the visual's own aspect, with its shape
    /// mask, opacity and rotation.</summary>
    private static StampLayer BuildStampLayer(PageRaster visual, double opacity, double rotationDegrees)
    {
        StampShapeMask shape = StampShapeAnalyzer.FromVisual(visual, StampShapeAnalyzer.DefaultGridLongSide, 32, 0.06);
        int h = visual != null && visual.Width > 0
            ? Math.Max(1, (int)Math.Round(460d * visual.Height / visual.Width))
            : 230;
        return new StampLayer(new StampDefinition(460, h, 0.5, 0.1, opacity, rotationDegrees, shape), visual);
    }

    public string? ActiveProfileName { get => _activeProfileName; private set { if (SetProperty(ref _activeProfileName, value)) OnPropertyChanged(nameof(ActiveProfileLabel)); } }
    public string ActiveProfileLabel => LocalizationManager.F("St.Profile.Label", string.IsNullOrEmpty(_activeProfileName) ? LocalizationManager.L("St.Profile.None") : _activeProfileName);
    public System.Collections.Generic.IReadOnlyList<LanguageOption> Languages => LocalizationManager.Languages;
    public string SelectedLanguageCode
    {
        get => LocalizationManager.Current;
        set
        {
            // An empty code, or the language already in use, is ignored, so preferences are not
            // saved again.
            if (string.IsNullOrEmpty(value) || value == LocalizationManager.Current) return;
            LocalizationManager.SetLanguage(value);
            _prefs.Language = value;
            PreferencesService.Save(_prefs);
            OnPropertyChanged(nameof(SelectedLanguageCode));
        }
    }
}

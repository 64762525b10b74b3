/*
 * Runs a folder batch and its review afterwards, and saves or prints the whole open document.
 * ProcessFolderAsync collects the input folder and the format, and RunBatchAsync then resets the
 * UI through BeginBatchUi, checks the license, estimates the pages and runs the processor on a
 * worker thread, with progress sent back to the UI thread. EndBatchUi turns the report into rows.
 * OpenBatchRow and ValidateCurrentForBatch then walk those rows in the editor, rewriting each
 * validated page's output file. The batch fields that BeginBatchUi sets (options, input root,
 * token source, rows) are read by every later step, and SaveAll and PrintAll build each page
 * through RenderPageDeliverable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SeltaLor.App.Licensing;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.ViewModels;

/// <summary>
/// Folder batch (choice, run off the UI thread, rows of the report, post-batch review and
/// validation) and the whole-document save and print.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private BitmapSource? _displayImage;

    /// <summary>Thumbnail of the page being shown.</summary>
    public BitmapSource? DisplayImage { get => _displayImage; set => SetProperty(ref _displayImage, value); }

    // ---- batch: start ----

    private async Task ProcessFolderAsync()
    {
        // The folder picker and the chooser dialog need a visible UI, so a headless run does
        // nothing here.
        if (App.Headless) return;
        string? input = PickFolder(LocalizationManager.L("Dlg.Batch.Input"), _prefs.LastInputFolder);
        // A null folder is treated as a dismissed picker, and nothing has changed yet at this
        // point.
        if (input == null) return;

        // The chooser starts from the last batch format and is owned by the main window, and only
        // a true dialog result goes on.
        var chooser = new FormatChooserWindow(_batchFormat, batchMode: true) { Owner = Application.Current?.MainWindow };
        if (chooser.ShowDialog() != true) return;

        // The batch replaces the open documents, so their unsaved work is settled first.
        if (!ConfirmDiscardOpenDocsForBatch()) return;

        // The output folder is created beside the input folder (a drive root keeps it inside).
        string outputParent = Path.GetDirectoryName(input.TrimEnd(Path.DirectorySeparatorChar)) ?? input;
        // Both folders are stored before the run starts. For example, an input of D:\Scans\Jan
        // gives the output parent D:\Scans.
        RememberInputFolder(input);
        RememberOutputFolder(outputParent);
        await RunBatchAsync(input, outputParent, chooser.SelectedFormat);
    }

    /// <summary>
    /// Must run before BeginBatchUi, because the rename check in EndBatchUi and the file names in
    /// ValidateCurrentForBatch both read _outputImageFormat.
    /// </summary>
    private void SetBatchFormat(DeliverableFormat format)
    {
        _batchFormat = format;
        // Page images are written in the deliverable's working format (PDFs are assembled from them).
        _outputImageFormat = format.WorkingImageFormat();
    }

    /// <summary>Enters batch mode: the open documents are dropped and the output goes to
    /// <c>outputParent\&lt;profile&gt;</c>.</summary>
    private void BeginBatchUi(string inputFolder, string outputParent)
    {
        // Every open document and editor field is dropped and the dirty flag is cleared, so
        // nothing from the editor is carried into batch mode.
        CleanupAllRenderedPdfs();
        _openDocs.Clear();
        _activeDoc = null;
        _pages = null;
        _sourcePath = null;
        _originalPath = null;
        _pageSettings = null;
        _currentOriginal = null;
        _viewSourceKey = null;
        SetDirty(false);
        RefreshDocTabs();

        _batchInputRoot = inputFolder;
        // The output folder is outputParent joined with the active profile's name after
        // SafeFolderName; with no active profile, an empty name is passed.
        _batchOptions = new BatchOptions { OutputDirectory = Path.Combine(outputParent, SafeFolderName(_activeProfile?.Name ?? "")) };
        // The old token source is disposed and a new one is made for each run, so CancelBatch only
        // stops the current run.
        _batchCts?.Dispose();
        _batchCts = new CancellationTokenSource();
        _batchEditing = false;
        IsBatchEditing = false;
        _batchFinalized = false;
        _batchWasCancelled = false;
        _lastSkippedInBatch = 0;
        // One timestamp is taken per batch run.
        _jobTimestamp = DateTimeOffset.Now;

        // Thumbnails still being rendered for a previous batch are dropped.
        _thumbToken++;
        // Together with the token bump, this stops thumbnails from the previous batch from landing
        // in the new rows.
        _batchThumbCache.Clear();
        ClearBatchRows();
        BatchSummary = "";
        BatchProgressValue = 0;
        BatchProgressMax = 1;
        BatchProgressText = "";

        // IsBatchRunning stays true until the run ends, and CloseBatch and OpenBatchRow refuse to
        // act while it is set.
        IsBatchMode = true;
        IsBatchRunning = true;
        HasPage = false;
        PageCleared?.Invoke();
        PageLabel = "";
        RebuildPageRows();
        DocInfo = LocalizationManager.F("St.BatchLabel", _batchInputRoot);
        SetStatus(LocalizationManager.L("St.Processing"), Res("StatusNeutral"));
    }

    private async Task RunBatchAsync(string inputFolder, string outputParent, DeliverableFormat format)
    {
        // Checked before any state changes, so a second start during a run, or during other busy
        // work, leaves everything as it was.
        if (IsBusy || IsBatchRunning) return;
        SetBatchFormat(format);
        BeginBatchUi(inputFolder, outputParent);

        // The license is checked after BeginBatchUi, so a denied run has already cleared the open
        // documents. IsBatchRunning is dropped first because CloseBatch returns early while it is
        // true.
        WriteAuthorization auth = App.LicenseGate.AuthorizeWrite(RequirementsForActiveProfile());
        if (!auth.Granted)
        {
            IsBatchRunning = false;
            CloseBatch();
            SetStatus(LicenseDenyMessage(auth.DenyReasonKey), Res("StatusDanger"));
            RefreshLicenseBanner();
            return;
        }

        // These values are copied into locals so the worker lambdas keep this run's options and
        // token even if the fields are replaced later.
        string root = _batchInputRoot!;
        BatchOptions options = _batchOptions!;
        CancellationToken token = _batchCts!.Token;
        StampJob job = NewJob();
        BatchReport? report = null;
        IsBusy = true;
        try
        {
            // The estimate runs on a worker thread. With 0 pages, the progress maximum is kept at
            // 1.
            BatchEstimate estimate = await Task.Run(() => BatchProcessor.Estimate(root, options));
            BatchProgressMax = Math.Max(1, estimate.TotalPages);
            // OnDiskLow is invoked from the worker, and its bool result tells the processor
            // whether to go on.
            var limits = new BatchLimits
            {
                KnownTotalPages = estimate.TotalPages,
                DiskPauseThresholdBytes = AdaptiveLimits.DiskPauseThresholdBytes,
                OnDiskLow = _ => AskResumeOnLowDisk(),
            };
            // Created on the UI thread, so the reports arrive on it.
            var progress = new Progress<BatchProgress>(ShowBatchProgress);
            // The processor runs off the UI thread; progress, created on the UI thread, posts each
            // report back to it.
            report = await Task.Run(() => _batch.Process(root, job, options, progress, token, limits));
        }
        catch (Exception ex)
        {
            // Any exception from the estimate or the run leaves report null and is shown as an
            // error status.
            SetStatus(LocalizationManager.F("St.Error", ex.Message), Res("StatusDanger"));
        }
        finally
        {
            // IsBusy is cleared in finally, so the commands come back even after a failure.
            IsBusy = false;
        }

        // Without a report, batch mode stays on with no rows; only the running flag is cleared and
        // the commands are asked to requery.
        if (report == null)
        {
            IsBatchRunning = false;
            CommandManager.InvalidateRequerySuggested();
            return;
        }

        // The flag is set by CancelBatch or by refusing to resume on low disk; the token covers
        // any other cancel of this token source.
        bool cancelled = _batchWasCancelled || token.IsCancellationRequested;
        EndBatchUi(report, cancelled);
        // History is recorded for finished and stopped runs alike.
        RecordHistory(report, inputFolder, outputParent, format);
        // A stopped run assembles what it wrote; a finished one waits for its rows to be validated.
        await FinalizeBatchDeliverablesAsync(force: cancelled);
    }

    /// <summary>
    /// Runs on the UI thread. Pages drive the bar when the total is known, and files otherwise.
    /// </summary>
    private void ShowBatchProgress(BatchProgress p)
    {
        if (p.PageTotal > 0)
        {
            BatchProgressMax = p.PageTotal;
            BatchProgressValue = Math.Min(p.PageDone, p.PageTotal);
        }
        else
        {
            BatchProgressMax = Math.Max(1, p.FilesTotal);
            BatchProgressValue = p.FilesDone;
        }
        // The label shows the file being worked on: with 2 of 5 done it reads 3 of 5, and Min
        // keeps it at 5 of 5 once all are done.
        BatchProgressText = LocalizationManager.F("St.BatchProgress", Math.Min(p.FilesDone + 1, p.FilesTotal), p.FilesTotal,
            Path.GetFileName(p.CurrentFile));
    }

    /// <summary>Disk guard of the running batch (called on the worker): the user resumes or cancels.</summary>
    private bool AskResumeOnLowDisk()
    {
        // This runs on the worker thread: Dispatcher.Invoke blocks it until the dialog closes on
        // the UI thread.
        Application? app = Application.Current;
        // When headless, or with no application, resume is false, so the batch stops.
        bool resume = !App.Headless && app != null && app.Dispatcher.Invoke(() =>
            new DiskPauseWindow { Owner = app.MainWindow }.ShowDialog() == true);
        // The flag is set so RunBatchAsync reports the run as cancelled even though the token was
        // never cancelled.
        if (!resume) _batchWasCancelled = true;
        return resume;
    }

    private void CancelBatch()
    {
        // The flag is set as well as the token, so the run reads as cancelled however the
        // processor ends.
        _batchWasCancelled = true;
        _batchCts?.Cancel();
    }

    // ---- batch: rows ----

    /// <summary>Leaves the run: one row per page of the report (one per failed document).</summary>
    private void EndBatchUi(BatchReport report, bool cancelled)
    {
        // The cancelled state is stored so later steps can read it after the run.
        IsBatchRunning = false;
        _batchWasCancelled = cancelled;
        _lastSkippedInBatch = report.SkippedInBatchCount;

        ClearBatchRows();
        // A null options object falls back to the default template, the same one the rename check
        // below compares against.
        string template = _batchOptions?.NamingTemplate ?? OutputNaming.DefaultTemplate;
        foreach (DocumentResult doc in report.Documents)
        {
            // A failed document gets a single row carrying its error, whatever its page count, and
            // it can't be opened for review.
            if (!doc.Succeeded)
            {
                BatchRows.Add(new BatchRowViewModel(doc.SourcePath, 0, 1, PlacementStatus.ManualPlacementRequired, 0, 0,
                    null!, false, true, doc.Error, default, EnqueueBatchThumbnail));
                continue;
            }

            foreach (PageResult page in doc.Pages)
            {
                // A null path means the processor wrote no file for this page.
                string? written = page.OutputPath;
                // The processor appends -N to a name already taken; the row tells that it was renamed.
                bool renamed = written != null && !string.Equals(Path.GetFileName(written),
                    OutputNaming.ResolveFileName(template, doc.SourcePath, page.PageIndex, doc.Pages.Count, page.Status,
                        _outputImageFormat, _activeProfile?.Name ?? ""), StringComparison.OrdinalIgnoreCase);
                var row = new BatchRowViewModel(doc.SourcePath, page.PageIndex, doc.Pages.Count, page.Status,
                    page.Placement.AppliedScale, page.Placement.OverlapFraction,
                    written != null ? Path.GetFileName(written) : null!, renamed, false, null!, page.Route,
                    EnqueueBatchThumbnail)
                {
                    // A page left for review keeps the file the batch wrote: its validation replaces it.
                    OutputFullPath = written!,
                };
                BatchRows.Add(row);
            }
        }

        DocInfo = LocalizationManager.F("St.BatchLabel", _batchInputRoot ?? "");
        UpdateBatchSummary();
        // A warning color is used when the run was cancelled, when rows still need work, or when
        // any document failed.
        bool attention = cancelled || HasPendingBatchRows() || BatchRows.Any(r => r.IsFailed);
        SetStatus(cancelled ? LocalizationManager.L("St.BatchCancelled") : BatchSummary,
            Res(attention ? "StatusWarning" : "StatusSuccess"));
        CommandManager.InvalidateRequerySuggested();
    }

    private void UpdateBatchSummary()
    {
        // Each row is counted once, in priority order: failed, then done, then least-dense to
        // validate, then everything else to place.
        int placed = 0, toValidate = 0, toPlace = 0, failed = 0;
        foreach (BatchRowViewModel r in BatchRows)
        {
            if (r.IsFailed) failed++;
            else if (r.Done) placed++;
            else if (r.Status == PlacementStatus.PlacedLeastDense) toValidate++;
            else toPlace++;
        }
        // The skipped count comes from the report and is not part of the rows.
        BatchSummary = LocalizationManager.F("St.BatchSummary", placed, toValidate, toPlace, failed, _lastSkippedInBatch);
    }

    private void ClearBatchRows()
    {
        // The flag is raised while the selection is nulled and the rows are cleared, and it is
        // lowered in finally even if clearing throws.
        _suppressBatchSelection = true;
        try
        {
            SelectedBatchRow = null!;
            BatchRows.Clear();
        }
        finally
        {
            _suppressBatchSelection = false;
        }
    }

    private void CloseBatch()
    {
        // Refused while a run is active, because the worker still reports into these rows.
        if (IsBatchRunning) return;
        _thumbToken++;
        _batchThumbCache.Clear();
        ClearBatchRows();
        _batchEditing = false;
        IsBatchEditing = false;
        _pages = null;
        _sourcePath = null;
        _originalPath = null;
        _pageSettings = null;
        _currentOriginal = null;
        SetDirty(false);
        BatchSummary = "";
        BatchProgressText = "";
        BatchProgressValue = 0;
        IsBatchMode = false;
        // With no active profile, the batch format's image format is kept.
        if (_activeProfile != null)
            _outputImageFormat = DeliverableFormatExtensions.WorkingImageFormat(_activeProfile.DefaultFormat);
        HasPage = false;
        PageCleared?.Invoke();
        PageLabel = "";
        DocInfo = "";
        RebuildPageRows();
        SetStatus(LocalizationManager.L("St.Ready"), Res("StatusNeutral"));
    }

    // ---- batch: review ----

    private BatchRowViewModel? CurrentBatchRow() => BatchRows.FirstOrDefault(r => r.IsCurrent);

    /// <summary>Opens a row's page in the editor for the post-batch review.</summary>
    private void OpenBatchRow(BatchRowViewModel row)
    {
        // A null row, a running batch or busy work does nothing. A failed row only shows its
        // error.
        if (row == null || IsBatchRunning || IsBusy) return;
        if (row.IsFailed)
        {
            SetStatus(row.Detail, Res("StatusDanger"));
            return;
        }

        // Exactly one row is marked current, and CurrentBatchRow relies on that mark.
        foreach (BatchRowViewModel r in BatchRows) r.IsCurrent = ReferenceEquals(r, row);
        _suppressBatchSelection = true;
        try { SelectedBatchRow = row; }
        finally { _suppressBatchSelection = false; }

        _batchEditing = true;
        IsBatchEditing = true;
        // The page is loaded without waiting, and _batchEditing tells later saves to go through
        // ValidateCurrentForBatch.
        _ = ProcessSingleAsync(row.SourcePath, row.PageIndex, fromBatch: true);
    }

    /// <summary>A failed row, or one already assembled into a PDF, is not written again.</summary>
    private bool IsCurrentRowLocked()
    {
        BatchRowViewModel? row = CurrentBatchRow();
        // A missing current row also counts as locked, so callers never get a null row past this
        // check.
        return row == null || row.IsFailed || row.IsAssembled;
    }

    /// <summary>Writes the edited page as the row's output, then moves on to the next row to review
    /// (or assembles the deliverables once none is left).</summary>
    private void ValidateCurrentForBatch()
    {
        // A locked row returns here, so the CurrentBatchRow result below is never null.
        if (!_batchEditing || !CurrentCanSave || IsCurrentRowLocked() || _batchOptions == null || _batchInputRoot == null) return;
        BatchRowViewModel row = CurrentBatchRow()!;
        StampedPage page = _pages![_index];
        try
        {
            StampJob job = NewJob();
            var rect = new IntRect(_currentRect.X, _currentRect.Y, _currentRect.Width, _currentRect.Height);
            // The deliverable is composed from the editor's current rectangle and stamp before the
            // write permission is checked.
            PageRaster deliverable = ApplyModules(CompositeDeliverable(_currentOriginal!, rect, page, job, _stampVisual!), job, page, rect);
            EnforceWrite(RequirementsForPage(_index));

            string dir = BatchProcessor.ResolveOutputDirectory(Path.GetFullPath(row.SourcePath), Path.GetFullPath(_batchInputRoot), _batchOptions);
            string desired = Path.Combine(dir, OutputNaming.ResolveFileName(_batchOptions.NamingTemplate, row.SourcePath,
                row.PageIndex, row.PageCount, page.Status, _outputImageFormat, _activeProfile?.Name ?? ""));
            // A row that already has a file overwrites it; otherwise a free name is chosen next to
            // the desired one.
            string target = row.OutputFullPath ?? NonCollidingPath(desired);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            _codec.Encode(deliverable, target);

            // The row counts as renamed when the final path differs from the template name,
            // ignoring case.
            row.MarkValidated(Path.GetFileName(target), target, !string.Equals(target, desired, StringComparison.OrdinalIgnoreCase));
            SetDirty(false);
            BatchView.Refresh();
            UpdateBatchSummary();
            SetStatus(LocalizationManager.F("St.Saved", target), Res("StatusSuccess"));

            // Validation moves straight on to the next row that needs action; when none is left,
            // the deliverables are assembled without waiting.
            BatchRowViewModel? next = NextActionableRow();
            if (next != null)
            {
                OpenBatchRow(next);
            }
            else
            {
                _batchEditing = false;
                IsBatchEditing = false;
                _ = FinalizeBatchDeliverablesAsync(false);
            }
        }
        catch (LicenseWriteDeniedException ex)
        {
            SetStatus(LicenseDenyMessage(ex.ReasonKey), Res("StatusDanger"));
            RefreshLicenseBanner();
        }
        catch (Exception ex)
        {
            SetStatus(LocalizationManager.F("St.SaveFailed", ex.Message), Res("StatusDanger"));
        }
        // Commands requery after both success and failure.
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- whole document ----

    /// <summary>Page i as delivered: its original, its stamp where the editor shows it (the moved
    /// rectangle on the current page), then the modules.</summary>
    private PageRaster RenderPageDeliverable(int i)
    {
        StampedPage page = _pages![i];
        StampJob job = EffectiveJobForPage(i);
        // Only the page shown in the editor uses its in-memory original and its moved rectangle;
        // other pages are rendered again from the source at the job's dpi.
        bool current = i == _index && _currentOriginal != null;
        PageRaster original = current ? _currentOriginal! : _preview.RenderOriginal(_sourcePath!, page.PageIndex, page.Route, job.PdfRenderDpi);
        IntRect rect;
        if (current)
        {
            rect = new IntRect(_currentRect.X, _currentRect.Y, _currentRect.Width, _currentRect.Height);
        }
        else
        {
            // The first of several placements is used when there are any. A placement without a
            // rectangle falls back to the default manual rectangle for the page size.
            PlacementResult placement = page.Placements != null && page.Placements.Count > 0 ? page.Placements[0] : page.Placement;
            Int32Rect fallback = DefaultManualRect(original.Width, original.Height);
            rect = placement.Rectangle ?? new IntRect(fallback.X, fallback.Y, fallback.Width, fallback.Height);
        }
        return ApplyModules(CompositeDeliverable(original, rect, page, job, EffectivePrimaryVisualForPage(i)), job, page, rect);
    }

    /// <summary>Writes every page of the active document beside it, in the document's deliverable
    /// format: one PDF, or one image per page; existing files are never overwritten.</summary>
    private void SaveAll()
    {
        if (!HasDoc || _sourcePath == null) return;
        string dir = Path.GetDirectoryName(Path.GetFullPath(DocumentDisplayPath)) ?? ".";
        string name = Path.GetFileNameWithoutExtension(DocumentDisplayPath);
        // The output is a PDF when the profile's default is a PDF format, or when a PDF source is
        // kept in its original format.
        bool asPdf = (_activeProfile?.DefaultFormat.IsPdf() ?? false)
            || (_outputImageFormat == OutputImageFormat.Original && InputRouting.FromPath(_sourcePath) == InputKind.Pdf);
        // Temp files are tracked so the finally block removes them after success and failure
        // alike.
        var temps = new List<string>();
        try
        {
            // The permission is checked for all pages before any file is written.
            EnforceWrite(RequirementsForAllPages());
            string written;
            if (asPdf)
            {
                for (int i = 0; i < _pages!.Count; i++)
                {
                    // Each page goes to a uniquely named temp PNG, and the composer builds the PDF
                    // from them in page order.
                    string tempPng = Path.Combine(Path.GetTempPath(), "seltalor-" + Guid.NewGuid().ToString("N") + ".png");
                    _codec.Encode(RenderPageDeliverable(i), tempPng);
                    temps.Add(tempPng);
                }
                // For example, report.pdf gives report-cachet.pdf, or another free name if that
                // one already exists.
                written = NonCollidingPath(Path.Combine(dir, name + "-cachet.pdf"));
                _pdfComposer.Compose(written, temps);
            }
            else
            {
                for (int i = 0; i < _pages!.Count; i++)
                {
                    // Each image is named with the default template and the profile in effect for
                    // that page.
                    string fn = OutputNaming.ResolveFileName(OutputNaming.DefaultTemplate, DocumentDisplayPath, _pages[i].PageIndex,
                        _pages.Count, _pages[i].Status, _outputImageFormat, EffectiveProfileForPage(i).Name);
                    _codec.Encode(RenderPageDeliverable(i), NonCollidingPath(Path.Combine(dir, fn)));
                }
                // For images, the status reports the folder, since there is one file per page.
                written = dir;
            }
            SetDirty(false);
            SetStatus(LocalizationManager.F("St.Saved", written), Res("StatusSuccess"));
        }
        catch (LicenseWriteDeniedException ex)
        {
            SetStatus(LicenseDenyMessage(ex.ReasonKey), Res("StatusDanger"));
            RefreshLicenseBanner();
        }
        catch (Exception ex)
        {
            SetStatus(LocalizationManager.F("St.SaveFailed", ex.Message), Res("StatusDanger"));
        }
        finally
        {
            // A temp file that fails to delete is left behind rather than replacing the save
            // result.
            foreach (string t in temps)
                try { if (File.Exists(t)) File.Delete(t); } catch { }
        }
    }

    private void PrintAll()
    {
        if (!HasDoc || _sourcePath == null) return;
        // Checked before any page is rendered, so having no printer costs no work.
        if (!PrintService.HasInstalledPrinter())
        {
            SetStatus(LocalizationManager.L("St.PrintNoPrinter"), Res("StatusDanger"));
            return;
        }
        var temps = new List<string>();
        try
        {
            EnforceWrite(RequirementsForAllPages());
            var pages = new List<PrintService.PrintPage>(_pages!.Count);
            for (int i = 0; i < _pages.Count; i++)
            {
                PageRaster deliverable = RenderPageDeliverable(i);
                string tempPng = Path.Combine(Path.GetTempPath(), "seltalor-print-" + Guid.NewGuid().ToString("N") + ".png");
                _codec.Encode(deliverable, tempPng);
                temps.Add(tempPng);
                // Each page carries its raster dpi, so it prints at its real size.
                pages.Add(new PrintService.PrintPage(tempPng, deliverable.Dpi));
            }
            // Success is only reported when Print returns true; a false result leaves the status
            // unchanged.
            if (PrintService.Print(pages, PrintJobName()))
                SetStatus(LocalizationManager.L("St.Printed"), Res("StatusSuccess"));
        }
        catch (LicenseWriteDeniedException ex)
        {
            SetStatus(LicenseDenyMessage(ex.ReasonKey), Res("StatusDanger"));
            RefreshLicenseBanner();
        }
        catch (Exception)
        {
            // The exception message is not shown; any failure gives the generic print error.
            SetStatus(LocalizationManager.L("St.PrintFailed"), Res("StatusDanger"));
        }
        finally
        {
            foreach (string t in temps)
                try { if (File.Exists(t)) File.Delete(t); } catch { }
        }
    }
}

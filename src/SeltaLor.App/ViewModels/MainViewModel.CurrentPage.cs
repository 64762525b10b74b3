/*
 * Manages the current page of the main view model: it accepts files opened from outside, runs the
 * engine on a whole document and shows one page at a time. Open requests that arrive while a job
 * runs are queued, and requests during batch mode are refused. ProcessSingleAsync runs the engine
 * off the UI thread and keeps only placement data. ShowPageAsync then renders the original page
 * again, PublishPage derives the current and proposed rectangles, and RaiseDisplay composes the
 * preview and hands it to the view through PageReady. Shared fields such as _pages, _index,
 * _sourcePath, _currentOriginal and _currentRect connect these steps, and the save and print paths
 * reuse them. The ForShot members run the same steps synchronously on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Pipeline;
using SeltaLor.App.Capabilities;
using SeltaLor.App.Licensing;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.ViewModels
{
    /// <summary>
    /// Orchestration de l'UI : session multi-documents (onglets, pagination), aperçu de la page courante,
    /// sélection du cachet via la bibliothèque, positionnement (auto + déplacement manuel),
    /// sauvegarde/impression de la page choisie.
    /// Le moteur calcule le placement de toutes les pages ; la page courante peut être déplacée
    /// manuellement (bouton « Réinitialiser » pour revenir à la proposition du moteur).
    /// </summary>
    public sealed partial class MainViewModel : ObservableObject
    {
        // --- Ouverture depuis l'extérieur (glisser-déposer, « Ouvrir avec », premier argument) ---
        /// <summary>MVVM-compatible external open path used by MainWindow drag-drop.</summary>
        public void OpenExternalFile(string path)
        {
            // Null or empty paths are ignored without a message; a missing file is reported by
            // file name only, not by full path.
            if (string.IsNullOrEmpty(path)) return;
            var name = System.IO.Path.GetFileName(path);
            if (!System.IO.File.Exists(path)) { SetStatus(LocalizationManager.F("St.OpenMissing", name), Res("StatusDanger")); return; }
            // Seuls les fichiers supportés par le moteur ou les originaux Office sont ouverts.
            if (!InputRouting.IsSupported(path) && !InputRouting.IsOfficeDocument(path))
            {
                SetStatus(LocalizationManager.F("St.Unsupported", name), Res("StatusDanger"));
                return;
            }
            // Batch mode refuses the open outright, while the busy case below queues it instead.
            if (IsBatchMode)
            {
                SetStatus(LocalizationManager.L("St.OpenDuringBatch"), Res("StatusDanger"));
                return;
            }
            if (IsBusy)
            {
                // The queued path is opened later by FlushPendingExternalOpen, one path per call.
                _pendingExternalOpens.Enqueue(path);
                SetStatus(LocalizationManager.F("St.OpenQueued", name), Res("StatusNeutral"));
                return;
            }
            // Revenir à l'écran de sélection si on y était (comme Fichier ▸ Ouvrir…).
            OpenChoiceScreen(false);
            // This call is not awaited, so this method returns before the document is loaded.
            OpenPathAsNewDocumentAsync(path);
        }

        private void FlushPendingExternalOpen()
        {
            // Opens at most one queued path per call. If OpenExternalFile finds the app busy
            // again, the path is queued again at the back.
            if (_pendingExternalOpens.Count == 0 || IsBusy || IsBatchMode) return;
            OpenExternalFile(_pendingExternalOpens.Dequeue());
        }

        /// <summary>Processes a document and shows its pages. When the batch calls it, the status bar
        /// and the active document tab are left untouched.</summary>
        private async Task ProcessSingleAsync(string path, int targetPage = 0, bool fromBatch = false)
        {
            // A call made while another job runs is dropped, not queued.
            if (IsBusy) return;
            // Nouveau document réellement → paramètres par page neufs ; re-traitement → conservés
            bool isNewDoc = !string.Equals(path, _sourcePath, StringComparison.OrdinalIgnoreCase);
            if (isNewDoc) _pageSettings = null;
            // Un traitement hors lot sort du mode édition par lot.
            if (!fromBatch) { _batchEditing = false; IsBatchEditing = false; }
            IsBusy = true;
            BusyText = LocalizationManager.L("St.BusyDoc");
            if (!fromBatch)
            {
                StatusText = LocalizationManager.L("St.Processing");
                StatusBrush = Res("StatusNeutral");
                // Only runs outside a batch take a new timestamp; batch runs keep the existing
                // _jobTimestamp.
                _jobTimestamp = DateTimeOffset.Now; // nouvel horodatage pour les modules date
            }
            try
            {
                // Préchargement déjà fini dans la plupart des cas (il a commencé au démarrage).
                if (_warmUpTask != null) { try { await _warmUpTask; } catch { } }
                PrewarmProfileVisuals();
                // The engine runs on the thread pool, and the await resumes on the UI context, so
                // the fields below are set there.
                IReadOnlyList<StampedPage> results = await Task.Run(() =>
                    _engine.ProcessFile(path, EffectiveJobForPage));
                // Pages keep their placement data without an image. ShowPageAsync renders the
                // original again when a page is shown.
                _pages = StripImages(results);   // les images des pages ne sont pas gardées en mémoire
                _sourcePath = path;
                // Re-processing the same document keeps the unsaved-changes state; only a new
                // document clears it.
                if (isNewDoc) SetDirty(false);
                // Clamps the requested page, e.g. targetPage 5 with 3 pages gives index 2, and -1
                // gives 0.
                _index = Math.Max(0, Math.Min(targetPage, _pages.Count - 1));
                EnsurePageSettings(_pages.Count);   // garantit la cohérence paramètres/pages
                DocInfo = LocalizationManager.F("St.DocInfo", Path.GetFileName(DocumentDisplayPath), _pages.Count);
                // The page is published before the snapshot, so the tab stores the state that was
                // just shown.
                await ShowPageAsync();
                if (!fromBatch) SnapshotActiveDoc(); // persiste l'état courant dans l'onglet du document
                RebuildPageRows();
                return;
            }
            catch (Exception ex)
            {
                // On failure, no pages remain and the view is told to clear its preview.
                _pages = null; HasPage = false; PageCleared?.Invoke();
                DocInfo = Path.GetFileName(DocumentDisplayPath ?? path);
                // Un échec pendant le lot sort du mode édition par lot avant d'afficher l'erreur.
                if (fromBatch) { _batchEditing = false; IsBatchEditing = false; }
                SetStatus(LocalizationManager.F("St.Error", ex.Message), Res("StatusDanger"));
            }
            finally { IsBusy = false; }
        }

        // --- Points d'entrée pour les captures d'écran ------------------------
        public BitmapSource PreviewProfileForShot(StampProfile profile)
        {
            return RenderProfilePreview(profile);
        }

        public void SetViewForShot(EditorViewMode mode)
        {
            SetViewMode(mode);
        }

        public void ApplyProfileForShot(StampProfile profile)
        {
            ApplyProfile(profile);
        }

        public void SetProfilesForShot(ProfilesModel model)
        {
            // A null model falls back to the factory model. It is normalized, and its active
            // default profile is applied.
            _profiles = (model ?? ProfilesModel.Factory()).Normalized();
            ApplyProfile(_profiles.ActiveDefault());
        }

        public StampProfile ActiveProfileForShot => _activeProfile;

        public bool EditProfileModulesForShot(StampProfile stored, Action edit)
        {
            return EditProfileModulesRoundTrip(stored, edit);
        }

        public void LoadProfileModulesForShot(StampProfile stored)
        {
            // The flag brackets both config applies; the property notifications are then raised
            // once by RaiseAllModuleProps. A missing profile or module config uses a new default
            // config.
            _loadingModules = true;
            ApplyNumberingConfig(stored?.Numbering ?? new NumberingConfig());
            ApplyTimestampConfig(stored?.Timestamp ?? new TimestampConfig());
            _loadingModules = false;
            RaiseAllModuleProps();
        }

        private static List<StampedPage> StripImages(IReadOnlyList<StampedPage> pages)
        {
            // Rebuilds each page with the fourth constructor argument set to null and all other
            // fields copied. The result keeps the input order and count.
            var stripped = new List<StampedPage>(pages.Count);
            foreach (StampedPage page in pages)
            {
                stripped.Add(new StampedPage(page.PageIndex, page.Route, page.Placement, null,
                    page.PagePlacement, page.ElapsedMs, page.Placements));
            }
            return stripped;
        }

        /// <summary>
        /// Synchronous version of ProcessSingleAsync plus ShowPageAsync, with no IsBusy check. It
        /// also registers a new tab and makes it active.
        /// </summary>
        public void LoadForShot(string path, int pageIndex = 0)
        {
            PrewarmProfileVisuals();
            IReadOnlyList<StampedPage> results = _engine.ProcessFile(path, EffectiveJobForPage);
            _pages = StripImages(results);
            _sourcePath = path;
            _index = Math.Max(0, Math.Min(pageIndex, _pages.Count - 1));
            EnsurePageSettings(_pages.Count);
            DocInfo = LocalizationManager.F("St.DocInfo", Path.GetFileName(DocumentDisplayPath), _pages.Count);
            StampedPage page = _pages[_index];
            PageLabel = LocalizationManager.F("St.Page", _index + 1, _pages.Count);
            PageRaster original = _preview.RenderOriginal(path, page.PageIndex, page.Route, NewJob().PdfRenderDpi);
            PublishPage(page, original);
            // Clears the field directly instead of calling SetDirty.
            _isDirty = false;
            var doc = new OpenDocument { SourcePath = path, OriginalPath = _originalPath, JobTimestamp = _jobTimestamp };
            _openDocs.Add(doc);
            _activeDoc = doc;
            SnapshotActiveDoc();
            RefreshDocTabs();
            RebuildPageRows();
        }

        public bool LoadOfficeForShot(string officePath, int pageIndex = 0)
        {
            // Returns false and changes nothing when the conversion does not succeed.
            OfficeConversionResult conversion = _office.ConvertToPdf(officePath);
            if (conversion.Status != OfficeConvertStatus.Success) return false;
            // Set before LoadForShot, so the new tab records the Office file as its original while
            // SourcePath is the converted PDF.
            _originalPath = officePath;
            LoadForShot(conversion.PdfPath, pageIndex);
            return true;
        }

        public void SetPageProfileForShot(int pageIndex, string profileName)
        {
            // Ignores the call when no settings exist or the index is out of range. An empty
            // profile name is stored as null.
            if (_pageSettings == null || pageIndex < 0 || pageIndex >= _pageSettings.Count) return;
            _pageSettings[pageIndex].ProfileName = string.IsNullOrEmpty(profileName) ? null : profileName;
        }

        public void SetPageAppearanceForShot(int pageIndex, double? opacity, double? rotation)
        {
            if (_pageSettings == null || pageIndex < 0 || pageIndex >= _pageSettings.Count) return;
            // Only the values supplied overwrite; a null argument leaves the stored value as it
            // was.
            if (opacity.HasValue) _pageSettings[pageIndex].Opacity = opacity;
            if (rotation.HasValue) _pageSettings[pageIndex].Rotation = rotation;
        }

        public void ReprocessForShot(int pageIndex)
        {
            // Does nothing when no document is loaded. Otherwise it reruns the engine on the whole
            // current file and republishes one page, keeping _sourcePath and adding no tab.
            if (_sourcePath == null) return;
            PrewarmProfileVisuals();
            IReadOnlyList<StampedPage> results = _engine.ProcessFile(_sourcePath, EffectiveJobForPage);
            _pages = StripImages(results);
            _index = Math.Max(0, Math.Min(pageIndex, _pages.Count - 1));
            EnsurePageSettings(_pages.Count);
            StampedPage page = _pages[_index];
            PageLabel = LocalizationManager.F("St.Page", _index + 1, _pages.Count);
            PageRaster original = _preview.RenderOriginal(_sourcePath, page.PageIndex, page.Route, NewJob().PdfRenderDpi);
            PublishPage(page, original);
            SnapshotActiveDoc();
            RebuildPageRows();
        }

        public void LoadDocsForShot(IReadOnlyList<string> paths)
        {
            // Each path is processed with a fresh NewJob, and only its first page is rendered.
            // That page's engine rectangle, or a centered default, becomes both the current and
            // proposed state of the tab.
            if (paths == null || paths.Count == 0) return;
            foreach (string docPath in paths)
            {
                StampJob job = NewJob();
                List<StampedPage> pages = StripImages(_engine.ProcessFile(docPath, job));
                StampedPage first = pages[0];
                PageRaster original = _preview.RenderOriginal(docPath, first.PageIndex, first.Route, job.PdfRenderDpi);
                var doc = new OpenDocument
                {
                    SourcePath = docPath,
                    Pages = pages,
                    Index = 0,
                    JobTimestamp = DateTimeOffset.Now,
                    CurrentOriginal = original,
                    CurrentEditable = true
                };
                IntRect? placement = first.PagePlacement;
                if (placement.HasValue)
                {
                    IntRect r = placement.Value;
                    doc.CurrentRect = new Int32Rect(r.X, r.Y, r.Width, r.Height);
                }
                else
                {
                    doc.CurrentRect = DefaultManualRect(original.Width, original.Height);
                }
                if (placement.HasValue)
                {
                    IntRect r = placement.Value;
                    doc.ProposedRect = new Int32Rect(r.X, r.Y, r.Width, r.Height);
                }
                else
                {
                    doc.ProposedRect = null;
                }
                _openDocs.Add(doc);
            }
            // Activates the first entry of _openDocs, which is the first of these paths only if no
            // tab was open before.
            _activeDoc = _openDocs[0];
            // Runs before DocInfo, which reads _sourcePath and _pages.
            RestoreActiveDocFields(_activeDoc);
            DocInfo = LocalizationManager.F("St.DocInfo", Path.GetFileName(_sourcePath), _pages.Count);
            RefreshDocTabs();
            RepublishActive();
        }

        public int OpenDocCountForShot => _openDocs.Count;

        // --- Navigation et aperçu ------------------------------------------------
        private void GoToPage(int newIndex)
        {
            // Ignores indices outside the loaded pages or calls made with no document.
            if (!HasDoc || newIndex < 0 || newIndex >= _pages.Count) return;
            _index = newIndex;
            // Not awaited; ShowPageAsync catches render errors itself and reports them in the
            // status bar.
            ShowPageAsync();
        }

        private async Task ShowPageAsync()
        {
            if (!HasDoc)
            {
                HasPage = false;
                PageCleared?.Invoke();
                PageLabel = "";
                return;
            }
            StampedPage page = _pages[_index];
            PageLabel = LocalizationManager.F("St.Page", _index + 1, _pages.Count);
            // Source and DPI are copied into locals before the background render, so the lambda
            // does not read fields while it runs.
            string source = _sourcePath;
            int pdfDpi = NewJob().PdfRenderDpi;
            try
            {
                PageRaster original = await Task.Run(() => _preview.RenderOriginal(source, page.PageIndex, page.Route, pdfDpi));
                PublishPage(page, original);
            }
            catch (Exception ex)
            {
                HasPage = false;
                PageCleared?.Invoke();
                SetStatus(LocalizationManager.F("St.PreviewError", ex.Message), Res("StatusDanger"));
            }
        }

        private void PublishPage(StampedPage p, PageRaster original)
        {
            // The view-mode check and the page context load run before the rectangles are computed
            // and the display is raised.
            EnsureViewForCurrentDocument();
            LoadCurrentPageContext();
            _currentOriginal = original;
            _currentEditable = true;
            // A non-empty Placements list takes priority; its first entry decides the rectangle,
            // otherwise Placement is used.
            PlacementResult placement = p.Placements != null && p.Placements.Count > 0 ? p.Placements[0] : p.Placement;
            IntRect? proposed = placement.Rectangle;
            Int32Rect current;
            // An engine rectangle becomes both the current and the proposed position. Without one,
            // the page gets a centered default and no proposal, so ResetPosition later leaves it
            // unchanged.
            if (proposed.HasValue)
            {
                IntRect r = proposed.Value;
                current = new Int32Rect(r.X, r.Y, r.Width, r.Height);
                _proposedRect = new Int32Rect(r.X, r.Y, r.Width, r.Height);
            }
            else
            {
                current = DefaultManualRect(original.Width, original.Height);
                _proposedRect = null;
            }
            _currentRect = current;
            ApplyStatus(p);
            HasPage = true;
            // This is the final editable value: overprinted pages cannot be moved in the view.
            _currentEditable = p.Status != PlacementStatus.PlacedOverprint;
            // The key is the path plus the page index. It becomes resetView, so the view is reset
            // only when a different page or document is published, not when the same page is
            // published again after re-processing.
            string key = _sourcePath + "#" + p.PageIndex.ToString();
            bool isNewPage = key != _lastPublishedKey;
            _lastPublishedKey = key;
            UpdateCurrentPageRow();
            RaiseDisplay(p, isNewPage);
        }

        private void SetViewMode(EditorViewMode mode)
        {
            // Selecting the current mode again still raises the notifications but does not
            // re-render.
            if (_viewMode == mode)
            {
                RaiseViewModeProps();
                return;
            }
            _viewMode = mode;
            RaiseViewModeProps();
            RaiseCurrentDisplay(false);
        }

        // Un nouveau document repart en vue comparée, sauf si la vue par défaut est active.
        private void EnsureViewForCurrentDocument()
        {
            // Ordinal, unlike the case-insensitive check in ProcessSingleAsync, so the same path
            // with other casing counts here as a new document.
            if (string.Equals(_sourcePath, _viewSourceKey, StringComparison.Ordinal)) return;
            _viewSourceKey = _sourcePath;
            // A mode equal to default(EditorViewMode) is kept; any other mode is switched to
            // Compare.
            if (_viewMode != default(EditorViewMode))
            {
                _viewMode = EditorViewMode.Compare;
                RaiseViewModeProps();
            }
        }

        private void RaiseViewModeProps()
        {
            OnPropertyChanged(nameof(IsCompareView));
            OnPropertyChanged(nameof(IsAfterView));
        }

        private void RaiseCurrentDisplay(bool resetView)
        {
            // Does nothing until a page has been published and _index is inside _pages.
            if (!HasPage || _currentOriginal == null || _pages == null || _index < 0 || _index >= _pages.Count) return;
            RaiseDisplay(_pages[_index], resetView);
        }

        private void RaiseDisplay(StampedPage p, bool resetView)
        {
            StampJob job = NewJob();
            var rect = new IntRect(_currentRect.X, _currentRect.Y, _currentRect.Width, _currentRect.Height);
            bool overprint = p.Status == PlacementStatus.PlacedOverprint;
            // For overprint, the primary stamp is baked into the raster and no separate stamp
            // bitmap is sent. Otherwise only the additional stamps are composited, and
            // _stampBitmap goes to the view separately so it can be moved. Modules are applied in
            // both cases at the current rectangle.
            PageRaster rendered = overprint
                ? ApplyModules(CompositeDeliverable(_currentOriginal, rect, p, job, _stampVisual), job, p, rect)
                : ApplyModules(CompositeAdditionalStamps(_currentOriginal, p, job), job, p, rect);
            bool showBefore = _viewMode == EditorViewMode.Compare;
            BitmapSource before = null;
            if (showBefore)
            {
                // cache de la page non tamponnée
                if (!ReferenceEquals(_beforeBitmapFor, _currentOriginal))
                {
                    _beforeBitmap = PreviewRenderer.ToBitmap(_currentOriginal);
                    _beforeBitmapFor = _currentOriginal;
                }
                before = _beforeBitmap;
            }
            PageReady?.Invoke(new PageDisplay
            {
                Page = PreviewRenderer.ToBitmap(rendered),
                Stamp = overprint ? null : _stampBitmap,
                Before = before,
                ShowBefore = showBefore,
                PageWidth = _currentOriginal.Width,
                PageHeight = _currentOriginal.Height,
                Rect = _currentRect,
                Accent = AccentFor(p.Status),
                Editable = _currentEditable,
                Rotation = _stampRotation,
                Opacity = _stampOpacity,
                ResetView = resetView
            });
        }

        // Rectangle centré à la taille du cachet (au plus la moitié de la page) quand rien n'a été placé.
        private Int32Rect DefaultManualRect(int pageW, int pageH)
        {
            // DPI is 0 when no raster is current, and the ratio falls back to 2 when the height is
            // not positive. Example: page 1000x800 with stamp 600x200 gives ratio 3, width
            // min(600,500)=500, height round(166.7)=167, x=250, y=316. Example: page 400x300 with
            // stamp 300x300 gives width 200, height 200, which is over 150, so height 150, width
            // 150, x=125, y=75.
            StampJob job = NewJob();
            int dpi = _currentOriginal?.Dpi ?? 0;
            StampDefinition stamp = job.Sizing != null ? job.Sizing.Resolve(job.Stamp, pageW, pageH, dpi) : job.Stamp;
            double ratio = stamp.DesiredHeight > 0 ? (double)stamp.DesiredWidth / stamp.DesiredHeight : 2d;
            int width = Math.Max(8, Math.Min(stamp.DesiredWidth, pageW / 2));
            int height = Math.Max(8, (int)Math.Round(width / ratio));
            if (height > pageH / 2)
            {
                height = pageH / 2;
                width = (int)Math.Round(height * ratio);
            }
            int x = Math.Max(0, (pageW - width) / 2);
            int y = Math.Max(0, (pageH - height) / 2);
            return new Int32Rect(x, y, width, height);
        }

        public void UpdateCurrentRect(Int32Rect rect)
        {
            // Only a real change marks the document dirty. No re-render happens here; the view
            // already shows the rectangle it moved.
            bool changed = !rect.Equals(_currentRect);
            _currentRect = rect;
            if (changed) MarkDirty();
        }

        private void ResetPosition()
        {
            if (!HasPage || _pages == null) return;
            // Without a proposal the current rectangle stays, but the display is refreshed anyway.
            if (_proposedRect.HasValue) _currentRect = _proposedRect.Value;
            RaiseCurrentDisplay(false);
        }

        private void ApplyStatus(StampedPage p)
        {
            switch (p.Status)
            {
                case PlacementStatus.PlacedFullSize:
                    SetStatus(LocalizationManager.L("St.PlacedFull"), Res("StatusSuccess"));
                    return;
                case PlacementStatus.PlacedReducedSize:
                    // Shows the scale from p.Placement as a whole percent, e.g. 0.75 gives "75".
                    SetStatus(LocalizationManager.F("St.PlacedReduced", (p.Placement.AppliedScale * 100d).ToString("0")), Res("StatusSuccess"));
                    return;
                case PlacementStatus.PlacedLeastDense:
                    SetStatus(LocalizationManager.L("St.LeastDense"), Res("StatusWarning"));
                    return;
                case PlacementStatus.PlacedOverprint:
                    SetStatus(LocalizationManager.L("St.Overprint"), Res("StatusSuccess"));
                    return;
                // Any other status is reported as a manual placement in the danger color.
                default:
                    SetStatus(LocalizationManager.L("St.Manual"), Res("StatusDanger"));
                    return;
            }
        }

        /// <summary>
        /// Maps statuses to the same colors ApplyStatus uses, with overprint counted as success.
        /// </summary>
        private static Brush AccentFor(PlacementStatus status)
        {
            switch (status)
            {
                case PlacementStatus.PlacedFullSize:
                case PlacementStatus.PlacedReducedSize:
                case PlacementStatus.PlacedOverprint:
                    return Res("StatusSuccess");
                case PlacementStatus.PlacedLeastDense:
                    return Res("StatusWarning");
                default:
                    return Res("StatusDanger");
            }
        }

        // --- Cachet, sauvegarde, impression ----------------------------------------
        private async Task ChooseStampAsync()
        {
            var dialog = new StampLibraryWindow(null) { Owner = Application.Current?.MainWindow };
            // If the library dialog is cancelled, the profile, stamp and document are left
            // unchanged.
            if (dialog.ShowDialog() != true) return;
            try
            {
                ResolvedStamp resolved = StampLibraryService.Resolve(dialog.SelectedRefId);
                // Errors from resolving or applying the stamp are reported, and the document is
                // not re-processed.
                OverridePrimaryVisual(_pageProfile, dialog.SelectedRefId, resolved.Visual, resolved.Name);
                SetStampVisual(resolved.Visual, resolved.Name);
            }
            catch (Exception ex)
            {
                SetStatus(LocalizationManager.F("St.StampUnreadable", ex.Message), Res("StatusDanger"));
                return;
            }
            // Re-processes only when a document is loaded, keeping the current page. Passing
            // _batchEditing as fromBatch keeps batch editing active, and the call is dropped if a
            // job is already running.
            if (_sourcePath != null && _pages != null)
            {
                MarkDirty();
                await ProcessSingleAsync(_sourcePath, _index, _batchEditing);
            }
        }

        private void SaveCurrent()
        {
            if (!CurrentCanSave) return;
            StampedPage page = _pages[_index];
            // Example: "report.pdf" with 3 pages, on page index 1, suggests
            // "report-cachet-p02.png"; a single-page document gets no page suffix.
            string suggested = Path.GetFileNameWithoutExtension(DocumentDisplayPath) + "-cachet"
                + (_pages.Count > 1 ? "-p" + (page.PageIndex + 1).ToString("D2") : "") + ".png";
            var dialog = new SaveFileDialog
            {
                Title = LocalizationManager.L("Dlg.Save.Title"),
                Filter = "Image PNG|*.png|Image JPEG|*.jpg|Document PDF|*.pdf",
                FileName = suggested,
                InitialDirectory = !string.IsNullOrEmpty(_prefs.LastOutputFolder) && Directory.Exists(_prefs.LastOutputFolder)
                    ? _prefs.LastOutputFolder
                    : Path.GetDirectoryName(DocumentDisplayPath)
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The primary stamp is always composited at the current rectangle here, then the
                // modules are applied. The license check runs after composing but before anything
                // is written, so a denial writes no file.
                StampJob job = NewJob();
                var rect = new IntRect(_currentRect.X, _currentRect.Y, _currentRect.Width, _currentRect.Height);
                PageRaster deliverable = CompositeDeliverable(_currentOriginal, rect, page, job, _stampVisual);
                deliverable = ApplyModules(deliverable, job, page, rect);
                EnforceWrite(RequirementsForPage(_index));
                WriteSinglePage(deliverable, dialog.FileName);
                RememberOutputFolder(Path.GetDirectoryName(dialog.FileName));
                // The dirty flag is cleared only after a successful write.
                SetDirty(false);
                SetStatus(LocalizationManager.F("St.Saved", dialog.FileName), Res("StatusSuccess"));
            }
            catch (LicenseWriteDeniedException ex)
            {
                // A license denial shows its reason and refreshes the banner; other failures show
                // the exception message.
                SetStatus(LicenseDenyMessage(ex.ReasonKey), Res("StatusDanger"));
                RefreshLicenseBanner();
            }
            catch (Exception ex)
            {
                SetStatus(LocalizationManager.F("St.SaveFailed", ex.Message), Res("StatusDanger"));
            }
        }

        private void WriteSinglePage(PageRaster deliverable, string outPath)
        {
            // A PDF is built from a temporary PNG, which is deleted even if encoding or composing
            // fails. Delete errors are ignored. Every other extension is written directly by the
            // codec.
            if (Path.GetExtension(outPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                string tempPng = Path.Combine(Path.GetTempPath(), "seltalor-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    _codec.Encode(deliverable, tempPng);
                    _pdfComposer.Compose(outPath, new[] { tempPng });
                }
                finally
                {
                    try { if (File.Exists(tempPng)) File.Delete(tempPng); } catch { }
                }
            }
            else
            {
                _codec.Encode(deliverable, outPath);
            }
        }

        private string PrintJobName()
        {
            return "SELTALOR - " + Path.GetFileName(DocumentDisplayPath);
        }

        private void PrintCurrent()
        {
            // Uses the same guard, composition and license check as SaveCurrent, but does not
            // clear the dirty flag.
            if (!CurrentCanSave) return;
            if (!PrintService.HasInstalledPrinter())
            {
                SetStatus(LocalizationManager.L("St.PrintNoPrinter"), Res("StatusDanger"));
                return;
            }
            StampedPage page = _pages[_index];
            string tempPng = Path.Combine(Path.GetTempPath(), "seltalor-print-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                StampJob job = NewJob();
                var rect = new IntRect(_currentRect.X, _currentRect.Y, _currentRect.Width, _currentRect.Height);
                PageRaster deliverable = CompositeDeliverable(_currentOriginal, rect, page, job, _stampVisual);
                deliverable = ApplyModules(deliverable, job, page, rect);
                EnforceWrite(RequirementsForPage(_index));
                _codec.Encode(deliverable, tempPng);
                // The page is printed at the raster's own DPI. Success is reported only when Print
                // returns true; a false result leaves the status unchanged.
                if (PrintService.Print(new[] { new PrintService.PrintPage(tempPng, deliverable.Dpi) }, PrintJobName()))
                {
                    SetStatus(LocalizationManager.L("St.Printed"), Res("StatusSuccess"));
                }
            }
            catch (LicenseWriteDeniedException ex)
            {
                SetStatus(LicenseDenyMessage(ex.ReasonKey), Res("StatusDanger"));
                RefreshLicenseBanner();
            }
            catch (Exception)
            {
                // The exception message is not shown, unlike in the save path.
                SetStatus(LocalizationManager.L("St.PrintFailed"), Res("StatusDanger"));
            }
            finally
            {
                // The temporary PNG is deleted on every path, with delete errors ignored.
                try { if (File.Exists(tempPng)) File.Delete(tempPng); } catch { }
            }
        }
    }
}

/*
 * Holds the main window's overlay settings for page numbering and timestamps, the busy and
 * batch-queue flags, and the multi-document tab state, and it opens new documents. Each overlay
 * setter writes a private field and calls OnModulesChanged only when the value really changed. The
 * same fields are copied into NumberingConfig and TimestampConfig snapshots for preferences, and
 * are read back from them. Switching tabs swaps the per-document fields between the view model and
 * each OpenDocument: SnapshotActiveDoc saves the outgoing document before RestoreActiveDocFields
 * loads the incoming one. Opening a file adds a tab, converts Office files to a rendered PDF
 * first, and removes the tab again if processing leaves no pages.
 */
using System;
using SeltaLor.Engine.Modules;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SeltaLor.App.Capabilities;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.App.Shell;
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.Processing;
using SeltaLor.Engine.Vision;
using Path = System.IO.Path;

namespace SeltaLor.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        // ------------------------------------------------------------------
        // Overlay modules (numbering + timestamp). Session state, persisted
        // to preferences. The UI exposes only the initial number
        // (NumberingStart).
        // ------------------------------------------------------------------
        public int NumberingStart
        {
            get => _numberingStart;
            set
            {
                // SetProperty returns true only when the stored value changed, so OnModulesChanged
                // runs only for real edits; setting the same start number again does nothing.
                if (SetProperty(ref _numberingStart, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public int NumberingPadWidth
        {
            get => _numberingPadWidth;
            set
            {
                // Negative widths are clamped before comparison, so -3 is stored as 0; if the
                // width is already 0, setting -3 counts as no change and raises nothing.
                if (SetProperty(ref _numberingPadWidth, value < 0 ? 0 : value))
                {
                    OnModulesChanged();
                }
            }
        }

        public bool NumberingShowTotal
        {
            get => _numberingShowTotal;
            set
            {
                if (SetProperty(ref _numberingShowTotal, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public NumberingUnit NumberingUnit
        {
            get => _numberingUnit;
            set
            {
                if (SetProperty(ref _numberingUnit, value))
                {
                    // NumberingScopeApplicable is derived from the unit, so it must be re-raised
                    // here or scope controls bound to it would not update.
                    OnPropertyChanged(nameof(NumberingScopeApplicable));
                    OnModulesChanged();
                }
            }
        }

        public NumberingScope NumberingScope
        {
            get => _numberingScope;
            set
            {
                if (SetProperty(ref _numberingScope, value))
                {
                    OnModulesChanged();
                }
            }
        }

        // Scope only applies in pages mode.
        public bool NumberingScopeApplicable => _numberingUnit == NumberingUnit.Page;

        public OverlayPosition NumberingPosition
        {
            get => _numberingPosition;
            set
            {
                if (SetProperty(ref _numberingPosition, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public OverlaySizeMode NumberingSizeMode
        {
            get => _numberingSizeMode;
            set
            {
                if (SetProperty(ref _numberingSizeMode, value))
                {
                    // NumberingSizeFixed is derived from the size mode and has no setter of its
                    // own, so its change is raised by hand here.
                    OnPropertyChanged(nameof(NumberingSizeFixed));
                    OnModulesChanged();
                }
            }
        }

        public bool NumberingSizeFixed => _numberingSizeMode == OverlaySizeMode.Fixed;

        public double NumberingSizePt
        {
            get => _numberingSizePt;
            set
            {
                if (SetProperty(ref _numberingSizePt, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public OverlayColorSwatch NumberingColor
        {
            // No swatch object is stored; each read rebuilds the answer from the four channel
            // bytes through FindSwatch.
            get => FindSwatch(_numR, _numG, _numB, _numA);
            set
            {
                // A null swatch is ignored and leaves the colour as it was.
                if (value == null)
                {
                    return;
                }

                _numR = value.R; _numG = value.G; _numB = value.B; _numA = value.A;
                // The channels are written directly rather than through SetProperty, so the change
                // is raised by hand, even when the same colour is chosen again.
                OnPropertyChanged(nameof(NumberingColor));
                OnModulesChanged();
            }
        }

        public bool TimestampUseFixedDate
        {
            get => _timestampUseFixedDate;
            set
            {
                if (SetProperty(ref _timestampUseFixedDate, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public DateTime TimestampFixedDate
        {
            get => _timestampFixedDate;
            set
            {
                if (SetProperty(ref _timestampFixedDate, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public string TimestampFormat
        {
            get => _timestampFormat;
            set
            {
                if (SetProperty(ref _timestampFormat, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public string TimestampLabel
        {
            get => _timestampLabel;
            set
            {
                if (SetProperty(ref _timestampLabel, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public OverlayPosition TimestampPosition
        {
            get => _timestampPosition;
            set
            {
                if (SetProperty(ref _timestampPosition, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public OverlaySizeMode TimestampSizeMode
        {
            get => _timestampSizeMode;
            set
            {
                if (SetProperty(ref _timestampSizeMode, value))
                {
                    // Same reason as for numbering: TimestampSizeFixed is derived from the mode
                    // and is only refreshed by this explicit raise.
                    OnPropertyChanged(nameof(TimestampSizeFixed));
                    OnModulesChanged();
                }
            }
        }

        public bool TimestampSizeFixed => _timestampSizeMode == OverlaySizeMode.Fixed;

        public double TimestampSizePt
        {
            get => _timestampSizePt;
            set
            {
                if (SetProperty(ref _timestampSizePt, value))
                {
                    OnModulesChanged();
                }
            }
        }

        public OverlayColorSwatch TimestampColor
        {
            // Like NumberingColor, this is recomputed on each read from the stored channel bytes.
            get => FindSwatch(_tsR, _tsG, _tsB, _tsA);
            set
            {
                if (value == null)
                {
                    return;
                }

                // All four channels, alpha included, are replaced together, so a swatch always
                // sets a complete colour.
                _tsR = value.R; _tsG = value.G; _tsB = value.B; _tsA = value.A;
                OnPropertyChanged(nameof(TimestampColor));
                OnModulesChanged();
            }
        }

        // Snap a (possibly alpha-bearing) color to the curated list.
        private OverlayColorSwatch FindSwatch(byte r, byte g, byte b, byte a)
        {
            // Scans in list order and returns the first swatch whose Matches accepts the channels,
            // so earlier entries win over later ones.
            foreach (OverlayColorSwatch s in _colorSwatches)
            {
                if (s.Matches(r, g, b, a))
                {
                    return s;
                }
            }

            // When nothing matches, the first curated swatch is returned, not the stored colour,
            // while the channel fields keep their own values. Only an empty list yields an unnamed
            // swatch built from the actual channels.
            return _colorSwatches.Count > 0 ? _colorSwatches[0] : new OverlayColorSwatch("", r, g, b, a);
        }

        /// <summary>
        /// Builds a new config object on each call from the live fields, including the enable flag,
        /// prefix and suffix, so the object stored in preferences does not change when the fields
        /// are edited later.
        /// </summary>
        private NumberingConfig CurrentNumberingConfig() => new NumberingConfig
        {
            Enabled = _includeNumbering,
            Prefix = _numberingPrefix,
            Suffix = _numberingSuffix,
            StartNumber = _numberingStart,
            PadWidth = _numberingPadWidth,
            ShowTotal = _numberingShowTotal,
            Unit = _numberingUnit,
            Scope = _numberingScope,
            Position = _numberingPosition,
            SizeMode = _numberingSizeMode,
            SizePt = _numberingSizePt,
            R = _numR,
            G = _numG,
            B = _numB,
            A = _numA,
        };

        private TimestampConfig CurrentTimestampConfig() => new TimestampConfig
        {
            Enabled = _includeTimestamp,
            UseFixedDate = _timestampUseFixedDate,
            FixedDate = _timestampFixedDate,
            Format = _timestampFormat,
            Label = _timestampLabel,
            Position = _timestampPosition,
            SizeMode = _timestampSizeMode,
            SizePt = _timestampSizePt,
            R = _tsR,
            G = _tsG,
            B = _tsB,
            A = _tsA,
        };

        /// <summary>
        /// Writes the backing fields directly and bypasses the setters, so it raises no property
        /// changes and does not call OnModulesChanged; callers raise notifications afterwards.
        /// </summary>
        private void ApplyNumberingConfig(NumberingConfig c)
        {
            if (c == null)
            {
                // A null config, such as preferences that have no numbering section, leaves every
                // current field unchanged.
                return;
            }

            _includeNumbering = c.Enabled;
            _numberingPrefix = c.Prefix ?? "";
            _numberingSuffix = c.Suffix ?? "";
            _numberingStart = c.StartNumber;
            // Applies the same clamp as the NumberingPadWidth setter, so a negative width read
            // from preferences becomes 0.
            _numberingPadWidth = c.PadWidth < 0 ? 0 : c.PadWidth;
            _numberingShowTotal = c.ShowTotal;
            _numberingUnit = c.Unit;
            _numberingScope = c.Scope;
            _numberingPosition = c.Position;
            _numberingSizeMode = c.SizeMode;
            _numberingSizePt = c.SizePt;
            _numR = c.R; _numG = c.G; _numB = c.B; _numA = c.A;
        }

        private void ApplyTimestampConfig(TimestampConfig c)
        {
            if (c == null)
            {
                return;
            }

            _includeTimestamp = c.Enabled;
            _timestampUseFixedDate = c.UseFixedDate;
            _timestampFixedDate = c.FixedDate;
            // A missing format falls back to a day/month/year pattern, and a missing label to an
            // empty string, so the bound text never receives null.
            _timestampFormat = c.Format ?? "dd/MM/yyyy";
            _timestampLabel = c.Label ?? "";
            _timestampPosition = c.Position;
            _timestampSizeMode = c.SizeMode;
            _timestampSizePt = c.SizePt;
            _tsR = c.R; _tsG = c.G; _tsB = c.B; _tsA = c.A;
        }

        // Raise bound properties without the save/refresh side of the setters.
        private void RaiseAllModuleProps()
        {
            // Lists every property that ApplyNumberingConfig or ApplyTimestampConfig can affect,
            // including the derived ones such as NumberingScopeApplicable and both colour
            // swatches. A field added to those methods must also be added here, or its control
            // will show a stale value.
            foreach (string p in new[]
            {
                nameof(IncludeNumbering), nameof(IncludeTimestamp), nameof(NumberingPrefix),
                nameof(NumberingSuffix), nameof(NumberingStart), nameof(NumberingPadWidth),
                nameof(NumberingShowTotal), nameof(NumberingUnit), nameof(NumberingScope),
                nameof(NumberingScopeApplicable), nameof(NumberingPosition), nameof(NumberingSizeMode),
                nameof(NumberingSizeFixed), nameof(NumberingSizePt), nameof(NumberingColor),
                nameof(TimestampUseFixedDate), nameof(TimestampFixedDate), nameof(TimestampFormat),
                nameof(TimestampLabel), nameof(TimestampPosition), nameof(TimestampSizeMode),
                nameof(TimestampSizeFixed), nameof(TimestampSizePt), nameof(TimestampColor),
            })
            {
                OnPropertyChanged(p);
            }
        }

        // Session values → controls, no preview refresh.
        private void LoadSessionModules()
        {
            // The flag is raised only while the Apply methods write fields, and the finally block
            // clears it even if one of them throws.
            _loadingModules = true;
            try
            {
                // With no preferences loaded, both calls receive null and return early, so the
                // current defaults stay in place.
                ApplyNumberingConfig(_prefs?.Numbering);
                ApplyTimestampConfig(_prefs?.Timestamp);
            }
            finally
            {
                _loadingModules = false;
            }

            // Notifications are raised after the flag is cleared, so bound controls read the fully
            // applied values in one pass.
            RaiseAllModuleProps();
        }

        // Controls → session → preferences.
        private void PersistSessionModules()
        {
            if (_prefs == null)
            {
                // Without a preferences object nothing is saved, and the in-memory settings stay
                // as they are.
                return;
            }

            // Both sections are replaced with fresh snapshots, and then the whole preferences
            // object is saved in one call.
            _prefs.Numbering = CurrentNumberingConfig();
            _prefs.Timestamp = CurrentTimestampConfig();
            PreferencesService.Save(_prefs);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // IsReady, ShowBusyOverlay and ShowRichBusy all derive from _isBusy, so all three
                // are raised here. InvalidateRequerySuggested makes WPF re-query CanExecute on
                // commands gated by busy state.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsReady));
                    OnPropertyChanged(nameof(ShowBusyOverlay));
                    OnPropertyChanged(nameof(ShowRichBusy));
                    CommandManager.InvalidateRequerySuggested();
                    // Once the in-flight work settles, replay a queued
                    // external open.
                    if (!value && _pendingExternalOpens.Count > 0)
                    {
                        // The flush is queued on the dispatcher rather than called inline, so it
                        // runs after this setter and its caller have returned. It happens only on
                        // the change to not-busy with a non-empty queue, and is skipped when there
                        // is no Application.
                        Application.Current?.Dispatcher.BeginInvoke(
                            (Action)FlushPendingExternalOpen);
                    }
                }
            }
        }

        /// <summary>Inverse of IsBusy.</summary>
        public bool IsReady => !_isBusy;

        /// <summary>The blocking overlay, suppressed while the batch runs.</summary>
        public bool ShowBusyOverlay => _isBusy && !_isBatchRunning;

        /// <summary>Signature-motion gate, capability-gated (MotionBudget).</summary>
        public bool AllowRichMotion => MotionBudget.AllowRichMotion;

        /// <summary>Sober-tier counterpart of AllowRichMotion.</summary>
        public bool SoberMotion => !MotionBudget.AllowRichMotion;

        /// <summary>Rich loading overlay: shown only with the busy overlay and
        /// when rich motion is allowed.</summary>
        public bool ShowRichBusy => ShowBusyOverlay && MotionBudget.AllowRichMotion;

        // ------------------------------------------------------------------
        // Batch queue
        // ------------------------------------------------------------------
        public ObservableCollection<BatchRowViewModel> BatchRows { get; } =
            new ObservableCollection<BatchRowViewModel>();

        public ICollectionView BatchView { get; }

        public event Action<BatchFinalizedInfo> BatchFinalized;

        public bool IsBatchMode
        {
            get => _isBatchMode;
            set
            {
                // Both the tab strip and the page list are hidden in batch mode, so both are
                // re-raised along with the command states.
                if (SetProperty(ref _isBatchMode, value))
                {
                    OnPropertyChanged(nameof(ShowDocTabs));
                    OnPropertyChanged(nameof(ShowPageList));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        // ------------------------------------------------------------------
        // Multi-document tabs
        // ------------------------------------------------------------------
        public ObservableCollection<OpenDocument> OpenDocuments => _openDocs;

        public OpenDocument ActiveDocument
        {
            get => _activeDoc;
            set
            {
                // Selecting a tab never writes the field here; switching goes through
                // ActivateDocument. Null, the current document, or any request while busy is
                // ignored.
                if (value != null && !ReferenceEquals(value, _activeDoc) && !IsBusy)
                {
                    ActivateDocument(value);
                }
            }
        }

        /// <summary>
        /// Tabs appear only when at least one document is open and batch mode is off.
        /// </summary>
        public bool ShowDocTabs => _openDocs.Count > 0 && !_isBatchMode;

        /// <summary>
        /// Page list panel — single-doc only, shown while a page is displayed.
        /// </summary>
        public bool ShowPageList => HasPage && !_isBatchMode;

        public PageRowViewModel SelectedPageRow
        {
            get => _selectedPageRow;
            set
            {
                // The row is always recorded when it changes, but the view navigates only when
                // idle, a document with pages is loaded, and the row is not the page already
                // shown. This keeps a programmatic selection of the current page from reloading
                // it.
                if (SetProperty(ref _selectedPageRow, value)
                    && value != null && !IsBusy && HasDoc && value.PageIndex != _index)
                {
                    GoToPage(value.PageIndex);
                }
            }
        }

        /// <summary>
        /// With no pages loaded the title is formatted with a count of 0.
        /// </summary>
        public string PageListTitle =>
            LocalizationManager.F("Pages.Title", _pages?.Count ?? 0);

        public bool IsBatchRunning
        {
            get => _isBatchRunning;
            set
            {
                if (SetProperty(ref _isBatchRunning, value))
                {
                    // ShowBusyOverlay and ShowRichBusy depend on the batch flag as well as IsBusy,
                    // so they are refreshed here too.
                    OnPropertyChanged(nameof(ShowBusyOverlay));
                    OnPropertyChanged(nameof(ShowRichBusy));
                }
            }
        }

        public bool BatchFilterAll
        {
            // Both filter flags read the single _batchFilter enum, so exactly one of them is true
            // at a time.
            get => _batchFilter == BatchFilter.All;
            set
            {
                // Only a true value selects a filter. A radio button turning off writes false, and
                // that is ignored, so the other button's true decides.
                if (value)
                {
                    SetBatchFilter(BatchFilter.All);
                }
            }
        }

        public bool BatchFilterToValidate
        {
            get => _batchFilter == BatchFilter.ToValidate;
            set
            {
                if (value)
                {
                    SetBatchFilter(BatchFilter.ToValidate);
                }
            }
        }

        /// <summary>
        /// Central switch for the batch view's filter; the flag properties only ever call it with
        /// true.
        /// </summary>
        private void SetBatchFilter(BatchFilter filter)
        {
            if (_batchFilter == filter)
            {
                // Returning when the filter is unchanged avoids a needless view refresh.
                return;
            }

            _batchFilter = filter;
            OnPropertyChanged(nameof(BatchFilterAll));
            OnPropertyChanged(nameof(BatchFilterToValidate));
            // Refresh makes the collection view run its filter again over BatchRows under the new
            // setting.
            BatchView.Refresh();
        }

        public BatchRowViewModel SelectedBatchRow
        {
            get => _selectedBatchRow;
            set
            {
                // When the same row is set again the method returns, so reselecting a row does not
                // reopen it.
                if (!SetProperty(ref _selectedBatchRow, value))
                {
                    return;
                }

                // The selection is stored before this check, so code that sets
                // _suppressBatchSelection can move the highlight without opening the row.
                if (_suppressBatchSelection)
                {
                    return;
                }

                // A row opens only when the batch is not running and nothing else is busy.
                if (value != null && !IsBatchRunning && !IsBusy)
                {
                    OpenBatchRow(value);
                }
            }
        }

        public string BatchSummary
        {
            get => _batchSummary;
            set => SetProperty(ref _batchSummary, value);
        }

        public double BatchProgressValue
        {
            get => _batchProgressValue;
            set => SetProperty(ref _batchProgressValue, value);
        }

        public double BatchProgressMax
        {
            get => _batchProgressMax;
            set => SetProperty(ref _batchProgressMax, value);
        }

        public string BatchProgressText
        {
            get => _batchProgressText;
            set => SetProperty(ref _batchProgressText, value);
        }

        public bool IsBatchEditing
        {
            // Backed by _batchEditingVisible, which is separate from the _batchEditing flag read
            // by TrySaveForClose.
            get => _batchEditingVisible;
            set => SetProperty(ref _batchEditingVisible, value);
        }

        // ----- core state -----

        private bool HasDoc => _pages != null && _pages.Count > 0;

        /// <summary>
        /// Saving needs a displayed page, its original raster, and a crop rectangle with positive
        /// width and height; a 0 by 120 rectangle gives false.
        /// </summary>
        private bool CurrentCanSave =>
            HasPage && _currentOriginal != null && _currentRect.Width > 0 && _currentRect.Height > 0;

        /// <summary>
        /// For a document converted from Office, the original file's path is shown instead of the
        /// rendered PDF.
        /// </summary>
        private string DocumentDisplayPath => _originalPath ?? _sourcePath;

        // ------------------------------------------------------------------
        // Dirty tracking.
        // ------------------------------------------------------------------
        private void MarkDirty()
        {
            // Every edit goes through SetDirty, so the live flag and the active tab's flag stay
            // equal.
            SetDirty(true);
        }

        private void SetDirty(bool value)
        {
            // The flag is kept twice: the live field for the current document, and the
            // OpenDocument copy that the tabs and HasUnsavedWork read for documents that are not
            // active.
            _isDirty = value;
            if (_activeDoc != null)
            {
                _activeDoc.IsDirty = value;
            }
        }

        // ------------------------------------------------------------------
        // Save-on-close / save-on-switch.
        // ------------------------------------------------------------------
        public bool HasUnsavedWork
        {
            get
            {
                // The active document is judged by the live flag, and only counts while it has
                // pages.
                if (_isDirty && HasDoc)
                {
                    return true;
                }

                foreach (OpenDocument d in _openDocs)
                {
                    // The active document is skipped here because its stored IsDirty may lag
                    // behind the live _isDirty until the next snapshot.
                    if (!ReferenceEquals(d, _activeDoc) && d.IsDirty)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool TrySaveForClose()
        {
            if (!HasUnsavedWork)
            {
                // Returns true at once when nothing is dirty, so closing goes ahead without
                // saving.
                return true;
            }

            // In batch editing the current page is validated into the batch instead of being saved
            // as a file; the result is then whatever dirtiness remains.
            if (_batchEditing)
            {
                if (CurrentCanSave)
                {
                    ValidateCurrentForBatch();
                }

                return !HasUnsavedWork;
            }

            // The active document is remembered so it can be restored if a save is blocked part
            // way through.
            OpenDocument original = _activeDoc;
            // While _silentSave is set, ActivateDocument does not start reprocessing stale
            // documents it visits during the save pass; the finally block always clears it.
            _silentSave = true;
            try
            {
                // With no tabs only the live state exists, so it is saved directly without any
                // switching.
                if (_openDocs.Count == 0)
                {
                    SaveActiveDocumentForClose();
                    return !HasUnsavedWork;
                }

                // Iterates over a copy so that changes to _openDocs while documents are activated
                // and saved cannot break the enumeration.
                foreach (OpenDocument d in _openDocs.ToList())
                {
                    ActivateDocument(d);
                    // Each document is made active in turn and saved only if dirty. The first
                    // blocked save restores the original document and stops; after a complete pass
                    // the last document in the list remains active.
                    if (_isDirty && !SaveActiveDocumentForClose())
                    {
                        if (original != null)
                        {
                            ActivateDocument(original);
                        }

                        return false;
                    }
                }

                return !HasUnsavedWork;
            }
            finally
            {
                _silentSave = false;
            }
        }

        private bool ConfirmDiscardOpenDocsForBatch()
        {
            // Nothing unsaved means starting the batch needs no prompt.
            if (!HasUnsavedWork)
            {
                return true;
            }

            // Headless runs never show a dialog; they go ahead, and unsaved edits are not saved.
            if (App.Headless)
            {
                return true;
            }

            var confirm = new CloseConfirmWindow { Owner = Application.Current?.MainWindow };
            confirm.ShowDialog();
            // Save goes through the same path as closing the app, and DontSave goes ahead; any
            // other outcome, such as cancelling, stops the batch from starting.
            switch (confirm.Choice)
            {
                case CloseChoice.Save:
                    return TrySaveForClose();
                case CloseChoice.DontSave:
                    return true;
                default:
                    return false;
            }
        }

        private bool SaveActiveDocumentForClose()
        {
            // With no pages there is nothing to save, which counts as success.
            if (!HasDoc)
            {
                return true;
            }

            StampedPage page = _pages[_index];
            // An auto-composited page whose PagePlacement holds an IntRect is written through
            // SaveAll. Otherwise SaveCurrent runs if CurrentCanSave allows it, and if neither
            // applies nothing is written.
            if (page.Placement.IsAutoComposited && page.PagePlacement is IntRect)
            {
                SaveAll();
            }
            else if (CurrentCanSave)
            {
                SaveCurrent();
            }

            return !_isDirty; // still dirty only if the save was blocked
        }

        private async Task OpenPathAsNewDocumentAsync(string path)
        {
            // Ignored while busy or for an empty path.
            if (IsBusy || string.IsNullOrEmpty(path))
            {
                return;
            }

            // The same file never occupies two tabs: re-selecting it activates
            // the existing document.
            OpenDocument existing = _openDocs.FirstOrDefault(d =>
                string.Equals(d.DisplayPath, path, StringComparison.OrdinalIgnoreCase));
            // Paths are compared to each tab's DisplayPath ignoring case, so opening "Scan.PDF"
            // after "scan.pdf" reuses the existing tab.
            if (existing != null)
            {
                ActivateDocument(existing);
                return;
            }

            string sourcePath = path;
            string originalPath = null;
            // Office files are converted first; the rendered PDF becomes the processing source and
            // the original path is kept for display and for later cleanup.
            if (InputRouting.IsOfficeDocument(path))
            {
                string rendered = await ConvertOfficeToPdfAsync(path);
                if (rendered == null)
                {
                    // A failed conversion has already set its status message, so the method just
                    // stops and no tab is created.
                    return;
                }

                sourcePath = rendered;
                originalPath = path;
            }

            // The outgoing document is snapshotted before _activeDoc changes, so its edits and
            // position survive the switch.
            SnapshotActiveDoc();
            var doc = new OpenDocument
            {
                SourcePath = sourcePath,
                OriginalPath = originalPath,
                JobTimestamp = DateTimeOffset.Now,
            };
            _openDocs.Add(doc);
            // The new document is made active directly, not through ActivateDocument, because it
            // has no pages to restore or show yet.
            _activeDoc = doc;
            _originalPath = originalPath;
            RefreshDocTabs();

            // Processing starts at page 0. A null _pages afterwards is taken as failure.
            await ProcessSingleAsync(sourcePath, 0, false);
            if (_pages == null)
            {
                // On failure the new tab is removed and any rendered PDF is deleted, so no
                // temporary file is left for a tab that does not exist.
                _openDocs.Remove(doc);
                if (originalPath != null)
                {
                    OfficeConversionService.CleanupRenderedPdf(sourcePath);
                }

                // Clearing _activeDoc first means ActivateDocument's snapshot does nothing for the
                // failed document and its same-document check cannot skip the fallback.
                _activeDoc = null;
                // The fallback is the last remaining tab; when none remain, the path fields and
                // labels are cleared to the empty state.
                OpenDocument fallback = _openDocs.Count > 0 ? _openDocs[_openDocs.Count - 1] : null;
                if (fallback != null)
                {
                    ActivateDocument(fallback);
                }
                else
                {
                    _sourcePath = null;
                    _originalPath = null;
                    _viewSourceKey = null;
                    PageLabel = "";
                    DocInfo = "";
                }

                RefreshDocTabs();
            }
        }

        private async Task<string> ConvertOfficeToPdfAsync(string path)
        {
            // When Office support is inactive, the message tells apart a capability that is
            // present but disabled from one with no conversion engine.
            if (!_capabilities.IsOfficeActive)
            {
                SetStatus(
                    _capabilities.IsPresent(GatedCapability.OfficeDocuments)
                        ? LocalizationManager.L("St.OfficeDisabled")
                        : LocalizationManager.F("St.OfficeNoEngine", Path.GetFileName(path)),
                    Res("StatusDanger"));
                return null;
            }

            // Busy is set while the conversion runs on the thread pool. The finally block clears
            // it even if ConvertToPdf throws, and that change can also trigger a queued external
            // open; the exception still reaches the caller.
            IsBusy = true;
            BusyText = LocalizationManager.L("St.OfficeConverting");
            SetStatus(LocalizationManager.F("St.OfficeConvertingFile", Path.GetFileName(path)), Res("StatusNeutral"));

            OfficeConversionResult result;
            try
            {
                result = await Task.Run(() => _office.ConvertToPdf(path));
            }
            finally
            {
                IsBusy = false;
            }

            // Only Success returns a path. NoEngine and every other status report a message and
            // return null.
            if (result.Status == OfficeConvertStatus.Success)
            {
                return result.PdfPath;
            }

            SetStatus(
                result.Status == OfficeConvertStatus.NoEngine
                    ? LocalizationManager.F("St.OfficeNoEngine", Path.GetFileName(path))
                    : LocalizationManager.F("St.OfficeConvertFailed", Path.GetFileName(path)),
                Res("StatusDanger"));
            return null;
        }

        private void ActivateDocument(OpenDocument d)
        {
            // Null or the already active document is ignored, so no needless snapshot or redraw
            // happens.
            if (d == null || ReferenceEquals(d, _activeDoc))
            {
                return;
            }

            // The order matters: the outgoing document must be snapshotted before
            // RestoreActiveDocFields overwrites the shared fields with the incoming one.
            SnapshotActiveDoc();
            _activeDoc = d;
            RestoreActiveDocFields(d);
            RefreshDocTabs();
            // When pages are loaded, the info line shows the file name and page count; otherwise
            // it shows only the file name, or empty when there is no path.
            DocInfo = _pages != null
                ? LocalizationManager.F("St.DocInfo", Path.GetFileName(DocumentDisplayPath), _pages.Count)
                : Path.GetFileName(DocumentDisplayPath ?? "");

            // Documents marked stale by a stamp change are reprocessed when they next become
            // active, but not during a silent save pass; there the flag stays set for later.
            if (d.NeedsReprocess && !_silentSave)
            {
                d.NeedsReprocess = false;
                // A dirty document loses the stale flag without being reprocessed, so its edits
                // are kept and it is simply republished below.
                if (!_isDirty && _sourcePath != null)
                {
                    // Reprocessing restarts at the stored page index and is not awaited; returning
                    // here avoids republishing results that are about to be replaced.
                    ProcessSingleAsync(_sourcePath, _index, false);
                    return;
                }
            }

            // A cached page raster is republished directly; only a document without one goes
            // through ShowPageAsync to render it.
            if (_currentOriginal != null && HasDoc)
            {
                RepublishActive();
                return;
            }

            ShowPageAsync();
        }

        private void MarkOtherDocsStale()
        {
            // Only inactive documents are marked; the active one is handled by its caller.
            foreach (OpenDocument d in _openDocs)
            {
                if (!ReferenceEquals(d, _activeDoc))
                {
                    d.NeedsReprocess = true;
                }
            }
        }

        private void SnapshotActiveDoc()
        {
            if (_activeDoc == null)
            {
                return;
            }

            // These assignments mirror RestoreActiveDocFields field for field; any new
            // per-document field must be added to both, or it will leak between tabs.
            _activeDoc.SourcePath = _sourcePath;
            _activeDoc.OriginalPath = _originalPath;
            _activeDoc.Pages = _pages;
            _activeDoc.Index = _index;
            _activeDoc.PageSettings = _pageSettings;
            _activeDoc.JobTimestamp = _jobTimestamp;
            _activeDoc.IsDirty = _isDirty;
            _activeDoc.CurrentOriginal = _currentOriginal;
            _activeDoc.CurrentRect = _currentRect;
            _activeDoc.ProposedRect = _proposedRect;
            _activeDoc.CurrentEditable = _currentEditable;
        }

        private void RestoreActiveDocFields(OpenDocument d)
        {
            _sourcePath = d.SourcePath;
            _originalPath = d.OriginalPath;
            _pages = d.Pages;
            _index = d.Index;
            _pageSettings = d.PageSettings;
            _jobTimestamp = d.JobTimestamp;
            _isDirty = d.IsDirty;
            _currentOriginal = d.CurrentOriginal;
            _currentRect = d.CurrentRect;
            _proposedRect = d.ProposedRect;
            _currentEditable = d.CurrentEditable;
        }

        private void RepublishActive()
        {
            EnsureViewForCurrentDocument();

            // Without a raster or pages, the page view is cleared and the page list rebuilt empty.
            if (_currentOriginal == null || !HasDoc)
            {
                HasPage = false;
                PageCleared?.Invoke();
                PageLabel = "";
                RebuildPageRows();
                return;
            }

            LoadCurrentPageContext();
            StampedPage p = _pages[_index];
            // The label is 1-based, so _index 2 of 5 pages is formatted as page 3 of 5.
            PageLabel = LocalizationManager.F("St.Page", _index + 1, _pages.Count);
            ApplyStatus(p);
            HasPage = true;
            // The key joins the source path and the page's PageIndex, for example "scan.pdf#2".
            _lastPublishedKey = _sourcePath + "#" + p.PageIndex;
            RebuildPageRows();
            RaiseDisplay(p, true);
        }

        private void RefreshDocTabs()
        {
            // Flags exactly one tab as active, or none when _activeDoc is null.
            foreach (OpenDocument d in _openDocs)
            {
                d.IsActive = ReferenceEquals(d, _activeDoc);
            }

            // ActiveDocument is raised so the tab control follows switches made in code, not only
            // through its own binding.
            OnPropertyChanged(nameof(ActiveDocument));
            OnPropertyChanged(nameof(ShowDocTabs));
        }

        private void CloseDocument(OpenDocument d)
        {
            // Ignored when busy, or when the document is not one of the open tabs.
            if (d == null || IsBusy || !_openDocs.Contains(d))
            {
                return;
            }

            // The active document's state is live in _isDirty; other tabs are judged by their
            // stored flag.
            bool dirty = ReferenceEquals(d, _activeDoc) ? _isDirty : d.IsDirty;
            if (dirty)
            {
                OpenDocument original = _activeDoc;
                // The document being closed is activated first, so the prompt and any save act on
                // its pages.
                if (!ReferenceEquals(d, _activeDoc))
                {
                    ActivateDocument(d);
                }

                var confirm = new CloseConfirmWindow { Owner = Application.Current?.MainWindow };
                confirm.ShowDialog();
                switch (confirm.Choice)
                {
                    case CloseChoice.Cancel: // cierra el diálogo sin acción
                        // After cancelling, the document that was active before is restored, and
                        // the one being closed stays open.
                        if (original != null && !ReferenceEquals(original, _activeDoc))
                        {
                            ActivateDocument(original);
                        }

                        return;
                    case CloseChoice.Save:
                        // A blocked save keeps the document open and restores the original
                        // selection.
                        if (!SaveActiveDocumentForClose())
                        {
                            if (original != null && !ReferenceEquals(original, _activeDoc))
                            {
                                ActivateDocument(original);
                            }

                            return;
                        }

                        break;
                    case CloseChoice.DontSave:
                        break;
                }
            }

            // DontSave, and Save that succeeded, both fall through to removal.
            RemoveDocument(d);
        }

        private void RemoveDocument(OpenDocument d)
        {
            if (d == null)
            {
                return;
            }

            // The index is taken before removal, so the neighbouring tab can be chosen afterwards.
            int idx = _openDocs.IndexOf(d);
            bool wasActive = ReferenceEquals(d, _activeDoc);
            _openDocs.Remove(d);
            if (d.OriginalPath != null)
            {
                // Removing an Office-derived tab also deletes its rendered PDF.
                OfficeConversionService.CleanupRenderedPdf(d.SourcePath);
            }

            // Closing an inactive tab leaves the current page alone and only updates the tab
            // flags.
            if (!wasActive)
            {
                RefreshDocTabs();
                return;
            }

            _activeDoc = null;
            if (_openDocs.Count == 0)
            {
                // Nothing left: return to the empty state.
                _pages = null;
                _sourcePath = null;
                _originalPath = null;
                _viewSourceKey = null;
                _currentOriginal = null;
                _isDirty = false;
                _pageSettings = null;
                _thumbToken++;
                PageRows.Clear();
                HasPage = false;
                PageCleared?.Invoke();
                PageLabel = "";
                DocInfo = "";
                RefreshDocTabs();
                SetStatus(LocalizationManager.L("St.Ready"), Res("StatusNeutral"));
                return;
            }

            // Picks the tab now at the removed position, or the new last tab. With tabs A, B, C,
            // closing C (idx 2, count 2) activates B, and closing A (idx 0) activates B.
            ActivateDocument(_openDocs[Math.Min(idx, _openDocs.Count - 1)]);
        }

        public void CleanupAllRenderedPdfs()
        {
            // Deletes the rendered PDF of each Office-derived document but leaves the tab list
            // unchanged.
            foreach (OpenDocument d in _openDocs)
            {
                if (d != null && d.OriginalPath != null)
                {
                    OfficeConversionService.CleanupRenderedPdf(d.SourcePath);
                }
            }
        }

        private void OverridePrimaryVisual(StampProfile profile, string refId, PageRaster visual, string name)
        {
            // A null profile is ignored.
            if (profile == null)
            {
                return;
            }

            ProfileVisuals p = ResolveProfileVisuals(profile);
            p.PrimaryRefId = refId;
            p.PrimaryVisual = visual;
            // Uses the same analyzer arguments as SetStampVisual; keep the two calls the same so
            // profile visuals and the session stamp are analysed alike.
            p.PrimaryShape = StampShapeAnalyzer.FromVisual(visual, StampShapeAnalyzer.DefaultGridLongSide, 32, 0.06);
            p.PrimaryName = name;
            p.PrimaryBitmap = PreviewRenderer.ToBitmap(visual);
        }

        private void SetStampVisual(PageRaster visual, string name)
        {
            _stampVisual = visual;
            _stampShape = StampShapeAnalyzer.FromVisual(visual, StampShapeAnalyzer.DefaultGridLongSide, 32, 0.06);
            _stampBitmap = PreviewRenderer.ToBitmap(visual);
            StampThumbnail = _stampBitmap;
            StampName = name;
            // Results already computed for other tabs used the previous stamp, so those tabs are
            // marked for reprocessing when next activated.
            MarkOtherDocsStale();
        }

        private void WarmUp()
        {
            try
            {
                // Processes a small filled raster with a 4x downscale once, so the engine's first
                // real document does not pay its start-up cost; the result is discarded.
                PageRaster tiny = PageRaster.CreateFilled(96, 128, 255, 255, 255, 150);

                var vopt = new VisionOptions { DownscaleFactor = 4 };
                var job = new StampJob(new StampDefinition(
                        40,
                        20,
                        0.5,
                        0.1,
                        1.0,
                        0.0,
                        _stampShape))
                {
                    Sizing = SeltaLor.Engine.Model.StampSizing.Default,
                    StampVisual = _stampVisual,
                    Vision = vopt,
                };
                // Any exception from this pass is swallowed below, so a failed warm-up never
                // blocks startup.
                _engine.ProcessScanRaster(tiny, job, null);
            }
            catch
            {
                // best effort
            }
        }

        private async Task OpenDocumentAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationManager.L("Dlg.OpenDoc.Title"),
                Filter = BuildOpenFilter(),
            };

            // The last input folder is used only if it still exists on disk.
            if (!string.IsNullOrEmpty(_prefs.LastInputFolder) && System.IO.Directory.Exists(_prefs.LastInputFolder))
            {
                dlg.InitialDirectory = _prefs.LastInputFolder;
            }

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The tray opens before the folder is remembered and the file is processed; a
            // cancelled dialog changes neither.
            OpenChoiceScreen(false); // open the tray before processing
            RememberInputFolder(Path.GetDirectoryName(dlg.FileName));
            await OpenPathAsNewDocumentAsync(dlg.FileName);
        }

        private string BuildOpenFilter()
        {
            // Office extensions become wildcard patterns joined by semicolons, for example ".docx"
            // and ".xlsx" give "*.docx;*.xlsx".
            string officeExt = string.Join(";", Array.ConvertAll(InputRouting.OfficeExtensions, e => "*" + e));
            bool officeActive = _capabilities.IsOfficeActive;
            string docList = officeActive
                ? "*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.pdf;" + officeExt
                : "*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.pdf";

            // The filter is a sequence of label and pattern pairs separated by "|". Documents
            // comes first, so it is the dialog's default entry, and it includes Office types only
            // when Office support is active.
            string filter =
                LocalizationManager.L("Dlg.Filter.Documents") + "|" + docList + "|" +
                LocalizationManager.L("Dlg.Filter.Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|" +
                LocalizationManager.L("Dlg.Filter.Pdf") + "|*.pdf";

            if (officeActive)
            {
                filter += "|" + LocalizationManager.L("Dlg.Filter.Office") + "|" + officeExt;
            }

            // An all-files entry always ends the list, so a file type not listed can still be
            // picked.
            filter += "|" + LocalizationManager.L("Dlg.Filter.All") + "|*.*";
            return filter;
        }

        public void OpenDroppedFile(string path)
        {
            // A missing or empty path is ignored without a message.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            // Drops during batch mode are refused with a status message. Drops while busy are
            // ignored silently and are not queued here.
            if (IsBatchMode)
            {
                SetStatus(LocalizationManager.L("St.OpenDuringBatch"), Res("StatusDanger"));
                return;
            }

            if (IsBusy)
            {
                return;
            }

            // A file is accepted if it is a supported input or an Office document.
            if (!InputRouting.IsSupported(path) && !InputRouting.IsOfficeDocument(path))
            {
                SetStatus(LocalizationManager.F("St.Unsupported", Path.GetFileName(path)), Res("StatusDanger"));
                return;
            }

            OpenChoiceScreen(false);
            // The open runs without being awaited, so the drop handler returns at once.
            _ = OpenPathAsNewDocumentAsync(path);
        }
    }
}

/*
 * Keeps the main view model in step with language, stamp profile, licence, update and capability
 * changes, and runs the modal dialogs that edit them. ApplyProfile copies a profile into the
 * session (opacity, rotation, output format, visual, module models). The choice screen and
 * preferences then start a reprocess of the open page. CompositeDeliverable and
 * CompositeAdditionalStamps stack stamp layers onto a page raster, pairing job layers with page
 * placements by index. Update checks cache their outcome and time in the preferences, so a startup
 * check within 24 hours rebuilds the banner without a network call. Module editing sets
 * _loadingModules and always restores the session's module state afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SeltaLor.App.Licensing;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Pipeline;
using SeltaLor.Engine.Placement;
using SeltaLor.Engine.Processing;
using SeltaLor.Engine.Vision;

namespace SeltaLor.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        // Recalcule les libellés localisés (options, bannières, infos du document).
        private void OnLanguageChanged()
        {
            // Option lists carry localized labels built when they are created, so each is rebuilt
            // and its property raised so bound lists pick up the new language.
            _positionOptions = PositionOption.All();
            OnPropertyChanged(nameof(PositionOptions));
            _numberingUnitOptions = NumberingUnitOption.All();
            _numberingScopeOptions = NumberingScopeOption.All();
            _dateSourceOptions = DateSourceOption.All();
            _sizeModeOptions = OverlaySizeModeOption.All();
            _colorSwatches = OverlayColorSwatch.Palette();
            OnPropertyChanged(nameof(NumberingUnitOptions));
            OnPropertyChanged(nameof(NumberingScopeOptions));
            OnPropertyChanged(nameof(DateSourceOptions));
            OnPropertyChanged(nameof(SizeModeOptions));
            OnPropertyChanged(nameof(ColorSwatches));
            // Raised even though their backing values are not touched here, so bound views read
            // them again after the swatch palette is replaced.
            OnPropertyChanged(nameof(NumberingColor));
            OnPropertyChanged(nameof(TimestampColor));
            OnPropertyChanged(nameof(ActiveProfileLabel));
            BusyText = LocalizationManager.L("Main.Busy");
            RefreshLicenseBanner();
            RefreshUpdateBanner();

            // Three cases set the document line: a document opened for editing from a batch, the
            // batch list itself, and a single document. Batch rows are relocalized in the first
            // case and in the second only when no batch is running.
            if (_batchEditing && _sourcePath != null && _pages != null)
            {
                DocInfo = LocalizationManager.F("St.DocInfo", Path.GetFileName(DocumentDisplayPath), _pages.Count);
                foreach (var r in BatchRows) r.RefreshLocalization();
            }
            else if (IsBatchMode)
            {
                DocInfo = LocalizationManager.F("St.BatchLabel", _batchInputRoot);
                // While a batch runs, the summary and rows are left as they are.
                if (!IsBatchRunning)
                {
                    UpdateBatchSummary();
                    foreach (var r in BatchRows) r.RefreshLocalization();
                }
            }
            else if (_sourcePath != null && _pages != null)
            {
                DocInfo = LocalizationManager.F("St.DocInfo", Path.GetFileName(DocumentDisplayPath), _pages.Count);
            }

            // When idle with a document loaded, the page is redrawn (the task is not awaited) and
            // the page rows rebuilt. Otherwise the status resets to Ready only outside batch mode,
            // so a busy single document keeps its current status.
            if (!IsBusy && _sourcePath != null && _pages != null)
            {
                _ = ShowPageAsync();
                RebuildPageRows();
            }
            else if (!IsBatchMode)
            {
                SetStatus(LocalizationManager.L("St.Ready"), Res("StatusNeutral"));
            }
        }
        // Fixe le profil actif (défaut ou choisi sur l'écran de choix) : source du tamponnage.
        private void ApplyProfile(StampProfile profile)
        {
            // A null profile falls back to the factory profile, and the per-page profile is reset
            // to the active one.
            _activeProfile = profile ?? StampProfile.Factory();
            _pageProfile = _activeProfile;
            ActiveProfileName = _activeProfile.Name;

            _profileVisuals.Clear();
            double o = _activeProfile.Opacity;
            // Opacity is clamped to 0..1, e.g. 1.4 becomes 1.0 and -0.2 becomes 0.0. Rotation is
            // reset to 0 whatever the profile holds.
            _stampOpacity = o < 0.0 ? 0.0 : (o > 1.0 ? 1.0 : o);
            OnPropertyChanged(nameof(StampOpacity));
            OnPropertyChanged(nameof(StampOpacityLabel));
            _stampRotation = 0.0;
            OnPropertyChanged(nameof(StampRotation));
            OnPropertyChanged(nameof(StampRotationLabel));

            // The working image format is derived from the profile's default deliverable format.
            _outputImageFormat = DeliverableFormatExtensions.WorkingImageFormat(_activeProfile.DefaultFormat);

            var visuals = ResolveProfileVisuals(_activeProfile);
            SetStampVisual(visuals.PrimaryVisual, visuals.PrimaryName);

            // Modules du profil (numérotation, horodatage) chargés dans les modèles sans
            // relancer de traitement, puis persistés pour la session.
            if (_activeProfile.Numbering != null || _activeProfile.Timestamp != null)
            {
                // The flag marks that models are being filled from stored configuration, and the
                // finally clears it even if an Apply throws. Properties are raised and modules
                // persisted only afterwards. When both modules are null this block is skipped and
                // the session keeps its previous module settings.
                _loadingModules = true;
                try
                {
                    ApplyNumberingConfig(_activeProfile.Numbering);
                    ApplyTimestampConfig(_activeProfile.Timestamp);
                }
                finally { _loadingModules = false; } 
                RaiseAllModuleProps();
                PersistSessionModules();
            }
        }
        // Image livrable = original + estampille principale (en surimpression si le placement
        // l'exige) + estampilles supplémentaires.
        private SeltaLor.Engine.Imaging.PageRaster CompositeDeliverable(SeltaLor.Engine.Imaging.PageRaster original, SeltaLor.Engine.Geometry.IntRect rect,
            StampedPage page, StampJob job, SeltaLor.Engine.Imaging.PageRaster primaryVisual)
        {
            SeltaLor.Engine.Imaging.PageRaster primaryComposited;
            // An overprint placement uses an angle computed from the page size and overprint
            // options, and the overprint opacity instead of the stamp's own opacity and rotation.
            if (page.Status == PlacementStatus.PlacedOverprint)
            {
                double angle = OverprintPlacer.ResolveAngle(original.Width, original.Height, job.Overprint);
                primaryComposited = _compositor.Composite(original, primaryVisual, in rect, job.Overprint.Opacity, angle);
            }
            else
            {
                primaryComposited = _compositor.Composite(original, primaryVisual, in rect, job.Stamp.Opacity, job.Stamp.RotationDegrees);
            }
            // Extra layers are drawn onto the result that already holds the primary stamp, so they
            // sit above it.
            return CompositeAdditionalStamps(primaryComposited, page, job);
        }
        // Compose les estampilles supplémentaires (job.Stamps[1..]) sur l'image déjà
        // composée avec l'estampille principale.
        private SeltaLor.Engine.Imaging.PageRaster CompositeAdditionalStamps(SeltaLor.Engine.Imaging.PageRaster page, StampedPage sp, SeltaLor.Engine.Processing.StampJob job)
        {
            IReadOnlyList<StampLayer> layers = job.Stamps;
            // Layers and placements are paired by index, index 0 being the primary already drawn.
            // With one layer or fewer, no placements, or counts that differ, the page is returned
            // unchanged.
            if (layers == null || layers.Count <= 1 || sp.Placements == null) return page;
            if (layers.Count != sp.Placements.Count) return page;
            SeltaLor.Engine.Imaging.PageRaster current = page;
            for (int i = 1; i < layers.Count; i++)
            {
                SeltaLor.Engine.Imaging.PageRaster vis = layers[i].Visual;
                // A layer is skipped when it has no visual, its placement is not auto-composited,
                // or it has no rectangle.
                if (vis == null || !sp.Placements[i].IsAutoComposited) continue;
                var rect = sp.Placements[i].Rectangle;
                if (rect == null) continue;
                var area = rect.Value;
                // Overprint placements share the job's overprint opacity but use their own angle.
                // Other placements use the layer definition's opacity and rotation.
                if (sp.Placements[i].Status == PlacementStatus.PlacedOverprint)
                {
                    current = _compositor.Composite(current, vis, in area, job.Overprint.Opacity, sp.Placements[i].OverprintAngleDegrees);
                }
                else
                {
                    double opacity = layers[i].Definition.Opacity;
                    double rotation = layers[i].Definition.RotationDegrees;
                    current = _compositor.Composite(current, vis, in area, opacity, rotation);
                }
            }
            // Each Composite result feeds the next, so later layers draw over earlier ones.
            return current;
        }
        // Popup de choix au démarrage (une fois, au premier lancement). Reproduit le choix sur
        // l'actif ; « Définir par défaut » l'enregistre en défaut durable. Retourne true si choisi.
        private bool OpenChoiceScreen(bool force)
        {
            // Headless runs never show the dialog, and unless forced it appears only until the
            // seen flag is set.
            if (App.Headless) return false;
            if (!force && _prefs.ChoiceScreenSeen) return false;
            // The window receives a clone of the library, so nothing it changes reaches _profiles
            // until saved below. Previews go through RenderProfilePreview.
            var win = new ChoiceScreenWindow(_profiles.Clone(),
                p => RenderProfilePreview(p))
            { Owner = Application.Current?.MainWindow };
            bool? ok = win.ShowDialog();
            // The seen flag is saved once the dialog closes, whatever the outcome, so a cancelled
            // screen is not shown again at the next launch.
            if (!_prefs.ChoiceScreenSeen) { _prefs.ChoiceScreenSeen = true; PreferencesService.Save(_prefs); }
            // Cancel or no choice leaves the active profile untouched.
            if (ok != true || win.ChosenProfile == null) return false;
            if (win.SetAsDefault)
            {
                _profiles.DefaultProfileName = win.ChosenProfile.Name;
                PreferencesService.SaveProfiles(_profiles);
            }
            // Charger depuis la bibliothèque pour refléter le défaut enregistré (et son id visuel).
            var chosen = _profiles.Profiles.FirstOrDefault(p => string.Equals(p.Name, win.ChosenProfile.Name, StringComparison.Ordinal))
                         ?? win.ChosenProfile;
            ApplyProfile(chosen);
            // Only a forced opening with a single idle document, not in batch editing, marks it
            // dirty and reprocesses the current page with the new profile without awaiting.
            if (force && !IsBusy && _sourcePath != null && _pages != null && !_batchEditing)
            { MarkDirty(); _ = ProcessSingleAsync(_sourcePath, _index, fromBatch: false); }
            return true;
        }
        // Aperçu réel d'un profil sur l'image en mémoire (ou une page de démonstration si
        // aucune image n'est chargée) : tampon du profil rendu par le moteur. Retourne la
        // BitmapSource WPF à afficher, ou null.
        private BitmapSource RenderProfilePreview(StampProfile profile)
        {
            if (profile == null) return null;
            // Falls back to a demo page when no original is in memory.
            var raster = _currentOriginal ?? PreviewSample.BuildDemoPage();
            var resolved = StampLibraryService.Resolve(profile.StampRefId);
            var stampVisual = resolved.Visual;
            var job = BuildJobFor(profile, stampVisual);
            var result = _engine.ProcessScanRaster(raster, job);
            // If the engine gives no image, the unstamped page is shown instead of nothing.
            var img = result.Image ?? raster;
            return PreviewRenderer.ToBitmap(img);
        }
        // Construit un job de tamponnage pour un profil donné : visuel déjà résolu (évite de
        // relire le fichier à chaque aperçu), opacité, mise en page, portée, mode et
        // surimpression du profil ; ses estampilles supplémentaires sont ajoutées sauf en
        // mode remplacement.
        private StampJob BuildJobFor(StampProfile profile, SeltaLor.Engine.Imaging.PageRaster stampVisual)
        {
            // Estampille principale : opacité du profil, sans rotation.
            var baseLayer = BuildStampLayer(stampVisual, profile.Opacity, 0.0);
            // Preview jobs use fixed settings: vision downscale 4, PDF rendering at 150 dpi and
            // the original output format. A null scope or overprint falls back to its default.
            var job = new StampJob(baseLayer.Definition)
            {
                Sizing = profile.ToStampSizing(),
                Profile = profile.ToBusinessProfile(),
                Scope = profile.Scope ?? StampScope.Default,
                Mode = profile.Mode,
                Overprint = profile.Overprint ?? OverprintOptions.Default,
                ProposeLeastDense = profile.ProposeLeastDense,
                StampVisual = stampVisual,
                Vision = new VisionOptions { DownscaleFactor = 4 },
                PdfRenderDpi = 150,
                OutputFormat = SeltaLor.Engine.Imaging.OutputImageFormat.Original,
            };
            // Estampilles supplémentaires du profil (au plus 4 en plus de la principale).
            var refs = profile.EffectiveStampRefIds();
            // With a single reference, or in Replace mode, the job keeps only the primary layer.
            // The loop stops before index 5, so at most four extras are added: with seven
            // references only indices 1 to 4 are used. Empty references are skipped, so fewer may
            // be added.
            if (refs.Count > 1 && profile.Mode != StampMode.Replace)
            {
                var extras = new List<StampLayer>();
                for (int i = 1; i < refs.Count && i < 5; i++)
                {
                    if (string.IsNullOrEmpty(refs[i])) continue;
                    var extraResolved = StampLibraryService.Resolve(refs[i]);
                    extras.Add(BuildStampLayer(extraResolved.Visual, profile.Opacity, 0.0));
                }
                if (extras.Count > 0)
                {
                    // Index 0 is the primary layer, matching the index pairing that
                    // CompositeAdditionalStamps relies on. Stamps is set only when at least one
                    // extra was resolved.
                    var allStamps = new List<StampLayer>(1 + extras.Count) { baseLayer };
                    allStamps.AddRange(extras);
                    job.Stamps = allStamps;
                }
            }
            return job;
        }
        private void OpenModulesConfig()
        {
            if (App.Headless) return;
            // The window is given this view model and edits the session module models directly,
            // with no profile round trip.
            var win = new ModulesConfigWindow(this) { Owner = Application.Current?.MainWindow };
            win.ShowDialog();
        }
        private void EditActiveProfile()
        {
            if (App.Headless) return;
            var library = _profiles;
            // The stored profile is found by ordinal name in the library, falling back to the
            // active instance when the library has none.
            var stored = library?.Profiles?.FirstOrDefault(p => p != null && string.Equals(p.Name, _activeProfile?.Name, StringComparison.Ordinal))
                         ?? _activeProfile;
            if (stored == null) return;
            // The modules window runs inside the round trip, so its edits land in the stored
            // profile. The status reflects whether the library save succeeded.
            if (EditProfileModulesRoundTrip(stored,
                () =>
                {
                    var win = new ModulesConfigWindow(this) { Owner = Application.Current?.MainWindow };
                    win.ShowDialog();
                }))
            {
                SetStatus(LocalizationManager.L("St.ProfilesSaved"), Res("StatusSuccess"));
            }
            else
            {
                SetStatus(LocalizationManager.L("St.ProfilesSaveFailed"), Res("StatusDanger"));
            }
        }
        // Aller-retour commun : charge les modules stockés du profil dans les modèles,
        // exécute edit (fenêtre modale), relit les modèles, les range dans le profil (null si
        // inactif) puis sauvegarde la bibliothèque. _loadingModules reste posé sur tout le
        // bloc et l'état courant est restauré à l'issue.
        private bool EditProfileModulesRoundTrip(StampProfile stored, Action edit)
        {
            // État courant mémorisé pour être restauré à l'issue.
            var savedNumbering = CurrentNumberingConfig();
            // The session's module state is captured before the stored modules overwrite the
            // models.
            var savedTimestamp = CurrentTimestampConfig();
            bool ok = false;
            _loadingModules = true;
            try
            {
                // 1. Modules stockés chargés dans les modèles.
                ApplyNumberingConfig(stored.Numbering ?? new NumberingConfig());
                ApplyTimestampConfig(stored.Timestamp ?? new TimestampConfig());
                // 2. Rafraîchit les vues liées pour l'ouverture.
                RaiseAllModuleProps();
                // 3. Édition (modale).
                if (edit != null) edit();
                // 4. Relecture des modèles.
                var newNum = CurrentNumberingConfig();
                var newTs = CurrentTimestampConfig();
                // 5. Module inactif -> null ; 6. Sauvegarde.
                stored.Numbering = newNum.Enabled ? newNum : null;
                stored.Timestamp = newTs.Enabled ? newTs : null;
                ok = PreferencesService.SaveProfiles(_profiles);
            }
            finally
            {
                // This runs even if the edit or the save throws, in which case the exception
                // propagates after the session state is restored.
                ApplyNumberingConfig(savedNumbering);
                ApplyTimestampConfig(savedTimestamp);
                _loadingModules = false;
                RaiseAllModuleProps();
            }
            return ok;
        }
        /// <summary>
        /// Defaults to showing the popup when no preferences are loaded.
        /// </summary>
        public bool ShowBatchDonePopup => _prefs?.ShowBatchDonePopup ?? true;
        public void DisableBatchDonePopup()
        {
            if (_prefs == null) return;
            _prefs.ShowBatchDonePopup = false;
            // The choice is saved immediately, not at shutdown.
            PreferencesService.Save(_prefs);
        }
        private void OpenPreferences()
        {
            // The window edits a clone of the library alongside the live preferences object. The
            // normalized result replaces the library only on confirmation.
            var win = new PreferencesWindow(_profiles.Clone(), _prefs) { Owner = Application.Current?.MainWindow };
            bool? res = win.ShowDialog();
            if (res != true || win.Result == null) return;
            _profiles = win.Result.Normalized();
            // Page profile caches are pruned against the new library before it is saved.
            PruneStalePageProfiles();          // caches selon la bibliothèque éditée
            bool saved = PreferencesService.SaveProfiles(_profiles);
            OnPropertyChanged(nameof(ShowBatchDonePopup));       // préférence éditée dans la fenêtre
            PreferencesService.Save(_prefs);
            // Applying the default resets the session opacity and rotation to the profile's
            // values. The page is then reprocessed under the same conditions as after a forced
            // choice screen.
            ApplyProfile(_profiles.ActiveDefault());
            if (saved) SetStatus(LocalizationManager.L("St.ProfilesSaved"), Res("StatusSuccess"));
            else SetStatus(LocalizationManager.L("St.ProfilesSaveFailed"), Res("StatusDanger"));
            if (!IsBusy && _sourcePath != null && _pages != null && !_batchEditing)
            { MarkDirty(); _ = ProcessSingleAsync(_sourcePath, _index, fromBatch: false); }
        }
        private void OpenHistory()
        {
            var win = new HistoryWindow { Owner = Application.Current?.MainWindow };
            win.ShowDialog();
            var requested = win.ReprocessRequest;
            // A reprocess request is started after the window closes and is not awaited.
            if (requested != null) _ = ReprocessAsync(requested);
        }
        private void OpenCapabilities()
        {
            var window = new CapabilitiesWindow(BuildCapabilityRows()) { Owner = Application.Current?.MainWindow };
            window.ShowDialog();
        }
        private void OpenLicense()
        {
            // ViewModel dédié à la fenêtre Licence.
            var vm = new LicenseViewModel(App.License, App.License);
            try
            {
                var win = new LicenseWindow(vm) { Owner = Application.Current?.MainWindow };
                win.ShowDialog();
            }
            finally
            {
                // Detach runs in the finally so the view model is released even if the window
                // throws. The banner is refreshed afterwards since the licence state may have
                // changed.
                vm.Detach();
            }
            RefreshLicenseBanner();
        }
        private async Task RevalidateLicenseAsync()
        {
            // Resuming on the captured context keeps SetStatus on the UI thread. TLS or HTTP
            // failures show as danger and other failures as warning. A null result sets no status,
            // only refreshing the banner.
            var result = await App.License.RevalidateAsync().ConfigureAwait(true);
            if (result != null && !result.Success)
            {
                // Défaillance : état opérationnel intact, tampons et sorties inchangés.
                bool hard = result.Transport == TransportClass.TlsFailed || result.Transport == TransportClass.HttpError;
                SetStatus(LocalizationManager.L(result.MessageKey), Res(hard ? "StatusDanger" : "StatusWarning"));
            }
            else if (result != null)
            {
                SetStatus(LocalizationManager.L("Lic.Result.Revalidated"), Res("StatusSuccess"));
            }
            RefreshLicenseBanner();
        }
        // Diagnostic de connexion seul au lancement : statut affiché si la connexion échoue,
        // aucune exception n'est fatale.
        public async Task DiagnoseConnectionAtStartupAsync()
        {
            try
            {
                // An uninitialized licence skips the check entirely; only TlsFailed and HttpError produce
                // a status.
                if (App.License == null || App.License.State == SeltaLor.Licensing.Offline.LicenseState.Uninitialized) return;
                // Only TLS and HTTP errors change the status; every other transport class passes
                // silently.
                var cls = await App.License.DiagnoseAsync().ConfigureAwait(true);
                if (cls == SeltaLor.App.Licensing.TransportClass.TlsFailed)
                    SetStatus(LocalizationManager.L("Lic.Conn.TlsFailed"), Res("StatusDanger"));
                else if (cls == SeltaLor.App.Licensing.TransportClass.HttpError)
                    SetStatus(LocalizationManager.L("Lic.Conn.ServerError"), Res("StatusWarning"));
            }
            catch { /* jamais fatal au lancement */ }
        }
        // Vérification silencieuse des mises à jour au lancement, résultat mis en cache 24 h ;
        // toute exception est avalée.
        public async Task CheckForUpdateAtStartupAsync()
        {
            try
            {
                // The cache is used only if the last check is under 24 hours old and not in the
                // future. For example, 10 hours ago uses the cache, 30 hours ago checks again, and
                // a time 2 hours ahead (clock moved back) also checks again.
                var last = ParseUtcOrNull(_prefs.LastUpdateCheckUtc);
                if (last != null)
                {
                    var age = DateTime.UtcNow - last.Value;
                    if (age >= TimeSpan.Zero && age < TimeSpan.FromHours(24))
                    {
                        ApplyUpdateCacheToBanner();
                        return;
                    }
                }
                // With no initialized licence no check runs and the banner is left as it is.
                if (App.License == null || App.License.State == SeltaLor.Licensing.Offline.LicenseState.Uninitialized) return;
                var ex = await App.License.CheckUpdateAsync("1.0.3").ConfigureAwait(true);
                // Anything short of an Ok transport, success, HTTP 200 and a data payload leaves
                // the banner and cache as they were, and no check time is recorded, so the next
                // launch tries again.
                if (ex == null || ex.Transport != TransportClass.Ok || !ex.Success || ex.HttpStatus != 200 || ex.Data == null) return;
                bool updateAvailable = ex.Bool("updateAvailable");
                bool accessible = ex.Bool("accessible");
                bool forfaitRequired = ex.Bool("forfaitRequired");
                string version = ex.Str("latestVersion");
                // Case a (accessible update, with its version) takes priority over case b (plan
                // required, no version). Anything else hides the banner. The case is stored for
                // ApplyUpdateCacheToBanner.
                if (updateAvailable && accessible)
                {
                    SetUpdateBanner(true, true, version);
                    _prefs.LastUpdateBannerCase = "a"; _prefs.LastUpdateVersion = version;
                }
                else if (updateAvailable && forfaitRequired)
                {
                    SetUpdateBanner(true, false, null);
                    _prefs.LastUpdateBannerCase = "b"; _prefs.LastUpdateVersion = null;
                }
                else
                {
                    SetUpdateBanner(false, false, null);
                    _prefs.LastUpdateBannerCase = null; _prefs.LastUpdateVersion = null;
                }
                // Written in invariant culture as UTC with a Z suffix, the form ParseUtcOrNull
                // reads back.
                _prefs.LastUpdateCheckUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                PreferencesService.Save(_prefs);
            }
            catch { /* jamais fatal au check updates */ }
        }
        // Vérification explicite déclenchée par le bouton de l'en-tête : l'issue est toujours
        // signalée par une fenêtre modale.
        public async Task CheckForUpdateManualAsync()
        {
            // The manual check ignores the 24-hour cache but writes it, so a startup within the
            // next day reuses this result.
            if (App.License == null || App.License.State == SeltaLor.Licensing.Offline.LicenseState.Uninitialized)
            {
                SetStatus(LocalizationManager.L("Update.CheckFailed"), Res("StatusDanger"));
                ShowUpdateCheckDialog(UpdateCheckWindow.Outcome.Failed, null);
                return;
            }
            try
            {
                var ex = await App.License.CheckUpdateAsync("1.0.3").ConfigureAwait(true);
                if (ex == null || ex.Transport != TransportClass.Ok || !ex.Success || ex.HttpStatus != 200 || ex.Data == null)
                {
                    SetStatus(LocalizationManager.L("Update.CheckFailed"), Res("StatusDanger"));
                    ShowUpdateCheckDialog(UpdateCheckWindow.Outcome.Failed, null);
                    return;
                }
                bool updateAvailable = ex.Bool("updateAvailable");
                bool accessible = ex.Bool("accessible");
                bool forfaitRequired = ex.Bool("forfaitRequired");
                string version = ex.Str("latestVersion");
                if (updateAvailable && accessible)
                {
                    SetUpdateBanner(true, true, version);
                    _prefs.LastUpdateBannerCase = "a"; _prefs.LastUpdateVersion = version;
                }
                else if (updateAvailable && forfaitRequired)
                {
                    SetUpdateBanner(true, false, null);
                    _prefs.LastUpdateBannerCase = "b"; _prefs.LastUpdateVersion = null;
                }
                else
                {
                    SetUpdateBanner(false, false, null);
                    _prefs.LastUpdateBannerCase = null; _prefs.LastUpdateVersion = null;
                    // The up-to-date status is set only in the hidden-banner case; the other two
                    // cases rely on the banner.
                    SetStatus(LocalizationManager.L("Update.UpToDate"), Res("StatusSuccess"));
                }
                _prefs.LastUpdateCheckUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                PreferencesService.Save(_prefs);
                // The dialog outcome follows the same branch order as the banner cases above.
                ShowUpdateCheckDialog(
                    updateAvailable && accessible ? UpdateCheckWindow.Outcome.UpdateAvailable
                    : updateAvailable && forfaitRequired ? UpdateCheckWindow.Outcome.ForfaitRequired
                    : UpdateCheckWindow.Outcome.UpToDate,
                    version);
            }
            catch
            {
                // Any exception, including one from saving preferences, is reported as a failed
                // check.
                SetStatus(LocalizationManager.L("Update.CheckFailed"), Res("StatusDanger"));
                ShowUpdateCheckDialog(UpdateCheckWindow.Outcome.Failed, null);
            }
        }
        // Feedback visuel obligatoire d'un check manuel. Modale, pas de
        // tampons/sorties touchés. Owner = MainWindow pour rester devant.
        private void ShowUpdateCheckDialog(UpdateCheckWindow.Outcome outcome, string latestVersion)
        {
            if (App.Headless) return;
            // While busy no dialog appears, and the status set by the caller is the only feedback.
            if (IsBusy) return;                       // ne pas empiler sur une modale de traitement
            try
            {
                var win = new UpdateCheckWindow(outcome, latestVersion) { Owner = System.Windows.Application.Current?.MainWindow };
                win.ShowDialog();
            }
            catch { /* jamais fatal */ }
        }
        // Bannière depuis le cache : « a » = mise à jour accessible, « b » = forfait requis,
        // sinon masquée.
        private void ApplyUpdateCacheToBanner()
        {
            // Only the exact strings a and b show the banner. Null or any other value hides it.
            string c = _prefs.LastUpdateBannerCase;
            if (string.Equals(c, "a", StringComparison.Ordinal))
            { SetUpdateBanner(true, true, _prefs.LastUpdateVersion); return; }
            if (string.Equals(c, "b", StringComparison.Ordinal))
            { SetUpdateBanner(true, false, null); return; }
            SetUpdateBanner(false, false, null);
        }
        private void SetUpdateBanner(bool show, bool accessible, string version)
        {
            // The version is kept so RefreshUpdateBanner can rebuild the text. A hidden banner has
            // null text.
            _updateBannerVersion = version;
            UpdateBannerIsAccessible = accessible;
            UpdateBannerText = !show ? null : (accessible
                ? LocalizationManager.F("Update.Available.Body", version ?? "")
                : LocalizationManager.L("Update.Forfait.Body"));
            ShowUpdateBanner = show;
        }
        /// <summary>Recalcule le texte de la bannière de mise à jour. Appelé au
        /// changement de langue puisque ce texte contient un paramètre de version ;
        /// sans cela le texte resterait figé dans l'ancienne langue.</summary>
        public void RefreshUpdateBanner()
        {
            // When the banner is hidden the text is left unchanged.
            if (_showUpdateBanner)
                UpdateBannerText = _updateBannerIsAccessible
                    ? LocalizationManager.F("Update.Available.Body", _updateBannerVersion ?? "")
                    : LocalizationManager.L("Update.Forfait.Body");
        }
        public void ForceUpdateBannerForShot(bool accessible, string version)
        {
            // Shows the banner without any check and without writing the cache.
            SetUpdateBanner(true, accessible, version);
        }
        private void OpenInstallationPage() { OpenLocalizedSitePage("installation"); }
        /// <summary>Ouvre la page de contact du site dans la langue active.</summary>
        private void OpenContact() { OpenLocalizedSitePage("contact"); }
        private void OpenHelp() { OpenLocalizedSitePage("contact"); }
        private void ShowAbout() => new AboutWindow { Owner = Application.Current?.MainWindow }.ShowDialog();
        internal static void OpenLocalizedSitePage(string page)
        {
            try
            {
                var lang = SeltaLor.App.Services.LocalizationManager.Current;
                // An empty current language falls back to French.
                if (string.IsNullOrEmpty(lang)) lang = "fr";
                // Shell execution hands the address to the system's default handler. Any failure
                // is swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://seltalor.example/" + lang + "/" + page,
                    UseShellExecute = true,
                });
            }
            catch { } // impossible d'ouvrir un navigateur : silencieux
        }
        private static DateTime? ParseUtcOrNull(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // Horodatage du cache lu en UTC ; null si illisible.
            DateTime dt;
            // AssumeUniversal treats a string without a zone as UTC, and AdjustToUniversal returns
            // a UTC value, so subtracting it from DateTime.UtcNow is consistent.
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return dt;
            return null;
        }
        private void OnLicenseStateChanged()
        {
            // L'événement peut arriver sur un thread de fond, répercute sur UI.
            var disp = Application.Current?.Dispatcher;
            // When not on the UI thread, the refresh is queued asynchronously; on the UI thread it
            // runs at once.
            if (disp != null && !disp.CheckAccess()) disp.BeginInvoke((Action)RefreshLicenseBanner);
            else RefreshLicenseBanner();
        }
        public void RefreshLicenseBanner()
        {
            // The banner properties are computed, so raising them makes bindings read the new
            // licence state. InvalidateRequerySuggested makes commands recheck CanExecute.
            OnPropertyChanged(nameof(ShowLicenseBanner));
            OnPropertyChanged(nameof(LicenseBannerText));
            OnPropertyChanged(nameof(BannerActionIsRevalidate));
            OnPropertyChanged(nameof(BannerShowRevalidateSecondary));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
        private List<CapabilityRowViewModel> BuildCapabilityRows()
            => BuildCapabilityRows(_capabilities);
        private List<CapabilityRowViewModel> BuildCapabilityRows(Capabilities.CapabilityCenter center)
        {
            var env = center.Environment;
            var rows = new List<CapabilityRowViewModel>();

            // Office : présence lue sur le centre de capacités ; la case à cocher active ou
            // coupe durablement les documents Office.
            bool present = center.IsPresent(Capabilities.GatedCapability.OfficeDocuments);
            string officeValue = present
                ? LocalizationManager.F("Caps.Office.AvailableVia", OfficeEngineNames(env.Office))
                : LocalizationManager.L("Caps.Status.Unavailable");
            // The Office row is the only one with a live checkbox; its toggle goes through
            // SetOfficeEnabled with the same center. The final argument is true for the three
            // capability rows and false for the resource rows.
            rows.Add(new CapabilityRowViewModel(
                LocalizationManager.L("Caps.Office.Title"), present, officeValue,
                present ? "" : LocalizationManager.L("Caps.Office.Message"),
                present,
                center.IsEnabled(Capabilities.GatedCapability.OfficeDocuments),
                enabled => SetOfficeEnabled(center, enabled),
                true));
            // The reader row is informational: no checkbox, no callback.
            rows.Add(new CapabilityRowViewModel(LocalizationManager.L("Caps.Adobe.Title"),
                env.HasAdobeReader,
                LocalizationManager.L(env.HasAdobeReader ? "Caps.Status.Available" : "Caps.Status.Unavailable"),
                env.HasAdobeReader ? "" : LocalizationManager.L("Caps.Adobe.Message"),
                false, false, null, true));
            rows.Add(new CapabilityRowViewModel(LocalizationManager.L("Caps.System.Title"), true,
                WindowsDisplayName(env), "", false, false, null, true));
            // Ressources : lignes d'information seules, sans case à cocher.
            var res = env.Resources;
            // Resource values that could not be read show as a dash.
            rows.Add(new CapabilityRowViewModel(LocalizationManager.L("Cap.Res.Cpu.Title"),
                false, res.CpuKnown ? LocalizationManager.F("Cap.Res.Cpu.Value", res.CpuCores) : "—",
                "", false, false, null, false));
            rows.Add(new CapabilityRowViewModel(LocalizationManager.L("Cap.Res.Ram.Title"),
                false, res.RamKnown ? LocalizationManager.F("Cap.Res.Ram.Value", ToGb(res.RamTotalBytes), ToGb(res.RamAvailableBytes)) : "—",
                "", false, false, null, false));
            rows.Add(new CapabilityRowViewModel(LocalizationManager.L("Cap.Res.Disk.Title"),
                false, res.SystemDiskKnown ? LocalizationManager.F("Cap.Res.Disk.Value", ToGb(res.SystemDiskFreeBytes)) : "—",
                "", false, false, null, false));
            return rows;
        }
        /// <summary>
        /// Divides by 1 GiB and rounds to one decimal: 8,589,934,592 bytes gives 8.0. Zero or
        /// negative gives 0.
        /// </summary>
        private static double ToGb(long bytes) => bytes > 0 ? System.Math.Round(bytes / 1_073_741_824.0, 1) : 0;
        private void SetOfficeEnabled(Capabilities.CapabilityCenter center, bool enabled)
        {
            center.SetEnabled(Capabilities.GatedCapability.OfficeDocuments, enabled);
            // Persisted only for the live center. Centers built for screenshots toggle in memory
            // only.
            if (center == _capabilities) SeltaLor.App.Services.PreferencesService.SaveCapabilities(center.State);
        }
        /// <summary>Lignes de capacités construites depuis un instantané d'environnement
        /// fourni, avec un état de capacités neuf (captures d'écran).</summary>
        public List<CapabilityRowViewModel> CapabilityRowsForShot(SeltaLor.App.Capabilities.EnvironmentSnapshot env)
            => BuildCapabilityRows(new Capabilities.CapabilityCenter(env, new SeltaLor.App.Capabilities.CapabilitiesState()));
        private static string OfficeEngineNames(SeltaLor.App.Capabilities.OfficeCapabilities office)
        {
            // Returns the available Office engine names, comma-separated when both are present, or
            // an empty string when none is.
            if (office.HasLibreOffice && office.HasMicrosoftOffice) return "Microsoft Office, LibreOffice";
            if (office.HasMicrosoftOffice) return "Microsoft Office";
            if (office.HasLibreOffice) return "LibreOffice";
            return "";
        }
        private static string WindowsDisplayName(SeltaLor.App.Capabilities.EnvironmentSnapshot env)
        {
            // A name from the snapshot wins over the generation mapping. Unknown generations get a
            // localized label.
            if (!string.IsNullOrEmpty(env.WindowsName)) return env.WindowsName;
            switch (env.Windows)
            {
                case SeltaLor.App.Capabilities.WindowsGeneration.Windows7: return "Windows 7";
                case SeltaLor.App.Capabilities.WindowsGeneration.Windows8: return "Windows 8";
                case SeltaLor.App.Capabilities.WindowsGeneration.Windows10Plus: return "Windows 10 / 11";
                default: return LocalizationManager.L("Caps.System.Unknown");
            }
        }
        /// <summary>Vérification unique au démarrage : chaque capacité à proposer est soumise
        /// à l'utilisateur (acceptée d'office sans interface), puis l'interrupteur persistant
        /// est enregistré.</summary>
        public void RunStartupCapabilityCheck()
        {
            // The guard is set before the loop, so a second call in the same run does nothing even
            // if a prompt throws.
            if (_capabilityStartupDone) return;          // une seule fois par démarrage
            _capabilityStartupDone = true;
            foreach (var c in _capabilities.ReconcileForStartup())
            {
                // Headless runs accept every proposed capability without prompting. The state is
                // saved once after all answers are applied.
                bool access = App.Headless || AskCapabilityProposition(c);
                _capabilities.SetEnabled(c, access);
            }
            SeltaLor.App.Services.PreferencesService.SaveCapabilities(_capabilities.State);
        }
        private bool AskCapabilityProposition(Capabilities.GatedCapability c)
        {
            string title, message;
            // Only Office documents are prompted. The window's Enable value after it closes is the
            // answer.
            switch (c)
            {
                case Capabilities.GatedCapability.OfficeDocuments:
                    title = LocalizationManager.L("Caps.Prompt.Office.Title");
                    message = LocalizationManager.L("Caps.Prompt.Office.Message");
                    break;
                default:
                    // Autres capacités : pas de proposition, activées d'office.
                    return true;
            }
            var win = new CapabilityPromptWindow(title, message) { Owner = Application.Current?.MainWindow };
            win.ShowDialog();
            return win.Enable;
        }
    }
}

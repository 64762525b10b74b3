/*
 * Converts an Office document to PDF inside a fresh folder under "seltalor-office" in the system
 * temp directory, trying LibreOffice headless first and then Office COM automation, and reporting
 * every outcome through OfficeConversionResult. Engine availability comes from the capabilities
 * delegate, which is read again on each call. Before an engine starts, the process IDs of its
 * executables are recorded, so that on a timeout only processes that appeared afterwards are
 * killed. On success the folder and PDF belong to the caller, who releases them with
 * CleanupRenderedPdf. SweepStaleTempDirs removes folders older than an hour.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SeltaLor.App.Capabilities
{
    /// <summary>
    /// Convertit des documents Office en PDF pour l'aperçu. L'original n'est jamais modifié.
    ///
    /// Moteurs, par ordre de préférence (le rendu HEADLESS en premier : aucun risque d'affichage
    /// de dialogues de récupération bloquants, ni de conflit avec une instance ouverte) :
    ///  1. LibreOffice (soffice --headless), avec profil utilisateur isolé par conversion ;
    ///  2. Microsoft Office via COM, instance dédiée à CE processus — jamais une instance déjà
    ///     ouverte (on ne ferme que les processus NOUVELLEMENT créés), toujours fermée dans un
    ///     finally + Marshal.FinalReleaseComObject.
    ///
    /// Tout échec est signalé par OfficeConversionResult (composant absent, document illisible,
    /// conversion en échec, délai dépassé) — jamais d'exception vers l'appelant.
    /// </summary>
    public sealed class OfficeConversionService
    {
        /// <summary>
        /// Two minutes for LibreOffice. The COM path waits this value plus 60000 ms, which is three
        /// minutes in all.
        /// </summary>
        private const int ConversionTimeoutMs = 120000;

        private readonly Func<OfficeCapabilities> _capabilities;

        public OfficeConversionService(Func<OfficeCapabilities> capabilities = null)
        {
            // The default delegate runs detection again every time capabilities are read, so an
            // engine installed or removed while the app runs is seen on the next call.
            _capabilities = capabilities ?? (() => OfficeEngineDetector.Detect(false));
        }

        /// <summary>
        /// A delegate that returns null is treated as no engines at all, the same as in
        /// ConvertToPdf.
        /// </summary>
        public OfficeCapabilities Capabilities => (_capabilities() ?? OfficeCapabilities.None);

        public OfficeConversionResult ConvertToPdf(string inputPath)
        {
            // A missing or empty path is rejected before detection runs, so no temp folder is
            // created.
            if (string.IsNullOrEmpty(inputPath) || !File.Exists(inputPath))
                return OfficeConversionResult.Failed("fichier introuvable");

            var caps = _capabilities() ?? OfficeCapabilities.None;
            if (!caps.Any)
                return OfficeConversionResult.NoEngine();

            string tempDir = null;
            try
            {
                // The folder is created inside the try block so that a creation failure lands in
                // the outer catch, with tempDir still null.
                tempDir = CreateTempDir();
                // LibreOffice names its output after the input's base name in the output
                // directory, so "C:\docs\report.docx" gives tempDir\report.pdf. The COM exporters
                // are told to write to that same path.
                string expectedPdf = Path.Combine(tempDir,
                    Path.GetFileNameWithoutExtension(inputPath) + ".pdf");
                string lastError = null;

                // 1. LibreOffice headless
                if (caps.HasLibreOffice)
                {
                    try
                    {
                        if (LibreOfficeToPdf(caps.LibreOfficePath, inputPath, tempDir,
                                expectedPdf, out string err))
                            return OfficeConversionResult.Success(
                                expectedPdf, OfficeEngineKind.LibreOffice);
                        // A failed LibreOffice attempt does not return; the reason is kept and
                        // Office is tried next.
                        lastError = "LibreOffice: " + err;
                    }
                    catch (Exception ex) { lastError = "LibreOffice: " + ex.Message; }
                }

                // 2. Microsoft Office (automation COM dédiée)
                if (caps.HasMicrosoftOffice)
                {
                    try
                    {
                        if (OfficeComToPdf(caps, inputPath, expectedPdf, out string err))
                            return OfficeConversionResult.Success(
                                expectedPdf, OfficeEngineKind.MicrosoftOffice);
                        // Errors are chained with " | ", for example "LibreOffice: aucun PDF
                        // produit | Office: Word indisponible". If LibreOffice was not tried, only
                        // the Office part appears.
                        lastError = (lastError == null ? "" : lastError + " | ") + "Office: " + err;
                    }
                    catch (Exception ex) { lastError = (lastError == null ? "" : lastError + " | ") + "Office: " + ex.Message; }
                }

                // The folder is deleted only on failure. On success it holds the returned PDF and
                // must outlive this method.
                TryDeleteDir(tempDir);
                return OfficeConversionResult.Failed(lastError ?? "rendu impossible");
            }
            catch (Exception ex)
            {
                // tempDir is null here only when CreateTempDir itself threw.
                if (tempDir != null) TryDeleteDir(tempDir);
                return OfficeConversionResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Balai de sécurité : supprime les dossiers temporaires de conversion orphelins
        /// (app tuée / appel fournisseur crashant entre deux conversions) après un délai.
        /// </summary>
        public static void SweepStaleTempDirs()
        {
            try
            {
                // This root must match the one built in CreateTempDir.
                string root = Path.Combine(Path.GetTempPath(), "seltalor-office");
                if (!Directory.Exists(root)) return;
                // The cutoff is compared with each folder's own last-write time, so a rendered PDF
                // kept for more than an hour can also be removed.
                var cutoff = DateTime.UtcNow.AddHours(-1);
                foreach (var dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
                            Directory.Delete(dir, true);
                    }
                    catch { /* verrou/permission */ }
                }
            }
            catch { }
        }

        /// <summary>Supprime le PDF temporaire rendu après usage (aperçu / annulation).</summary>
        public static void CleanupRenderedPdf(string pdfPath)
        {
            if (string.IsNullOrEmpty(pdfPath)) return;
            // The whole parent folder is deleted recursively, including the LibreOffice profile.
            // Pass only a PDF path returned by a successful conversion.
            try { TryDeleteDir(Path.GetDirectoryName(pdfPath)); } catch { }
        }

        // ------------------------------------------------------------------
        #region LibreOffice

        private static bool LibreOfficeToPdf(string soffice, string input, string outDir,
            string expectedPdf, out string error)
        {
            error = null;
            // Profil utilisateur isolé : pas de corruption ni de dialogue de récupération.
            string profileDir = Path.Combine(outDir, "louser");
            var profileUri = "file:///" + profileDir.Replace('\\', '/');

            // No shell and no window. All paths go through Quote so that spaces inside them
            // survive.
            var psi = new ProcessStartInfo
            {
                FileName = soffice,
                Arguments = "-env:UserInstallation=" + Quote(profileUri) +
                            " --headless --norestore --nologo --nodefault --nofirststartwizard" +
                            " --convert-to pdf --outdir " + Quote(outDir) + " " + Quote(input),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = outDir
            };

            // Ne tuer QUE les processus soffice NOUVEAUX (jamais d'instance utilisateur déjà ouverte).
            var before = SnapshotProcessIds("soffice", "soffice.bin");
            using (var p = Process.Start(psi))
            {
                if (p == null) { error = "processus non démarré"; return false; }
                // Before the timeout is reached, a return here means the process exited. Its exit
                // code is ignored, and success is judged only by the PDF file.
                if (!p.WaitForExit(ConversionTimeoutMs))
                {
                    try { p.Kill(); } catch { }
                    // The started process is killed first. Any soffice or soffice.bin whose ID was
                    // not in the snapshot is killed as well.
                    KillNewProcesses(before, "soffice", "soffice.bin");
                    error = "délai de conversion dépassé";
                    return false;
                }
            }

            // A zero-length file counts as no output.
            if (File.Exists(expectedPdf) && new FileInfo(expectedPdf).Length > 0)
                return true;
            error = "aucun PDF produit";
            return false;
        }

        #endregion

        // ------------------------------------------------------------------
        #region Microsoft Office (COM)

        private static bool OfficeComToPdf(OfficeCapabilities caps, string input,
            string expectedPdf, out string error)
        {
            var ext = Path.GetExtension(input).ToLowerInvariant();
            // The process name is used only to snapshot and kill. An extension no application
            // handles gives null, which means no snapshot and no kill on timeout.
            string procName = IsWord(ext) ? "WINWORD"
                            : IsExcel(ext) ? "EXCEL"
                            : IsPowerPoint(ext) ? "POWERPNT" : null;

            var before = procName != null
                ? SnapshotProcessIds(procName) : new System.Collections.Generic.HashSet<int>();

            // These locals are written by the STA thread and read only after Join has returned,
            // once the thread has finished.
            bool ok = false;
            string localErr = null;

            // L'automation COM d'Office exige un thread STA, avec délai borné.
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    // The extension and that application's own capability flag must both match.
                    // For example, .odt goes to Word only when HasWord is set, even if Excel or
                    // PowerPoint is present.
                    if (IsWord(ext) && caps.HasWord)
                        ok = WordToPdf(input, expectedPdf, out localErr);
                    else if (IsExcel(ext) && caps.HasExcel)
                        ok = ExcelToPdf(input, expectedPdf, out localErr);
                    else if (IsPowerPoint(ext) && caps.HasPowerPoint)
                        ok = PowerPointToPdf(input, expectedPdf, out localErr);
                    else
                        localErr = "aucune application Office compatible";
                }
                catch (Exception ex) { ok = false; localErr = ex.Message; }
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            // Thread d'arrière-plan : ne doit pas survivre au processus.
            t.IsBackground = true;
            t.Start();

            // Sur délai : on tue les NOUVEAUX WINWORD/EXCEL/POWERPNT pour débloquer le
            // thread COM via son exception RPC.
            if (!t.Join(ConversionTimeoutMs + 60000))
            {
                if (procName != null) KillNewProcesses(before, procName);
                error = "délai de conversion Office dépassé";
                return false;
            }

            error = localErr;
            // An exporter can return false with error still null, so the caller may get a blank
            // Office reason.
            return ok && File.Exists(expectedPdf) && new FileInfo(expectedPdf).Length > 0;
        }

        /// <summary>
        /// Lookup failures for a name are swallowed, which leaves a partial set. Each Process
        /// object is disposed once its ID has been read.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> SnapshotProcessIds(
            params string[] names)
        {
            var ids = new System.Collections.Generic.HashSet<int>();
            foreach (var n in names)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(n))
                    {
                        try { ids.Add(p.Id); } finally { p.Dispose(); }
                    }
                }
                catch { }
            }
            return ids;
        }

        private static void KillNewProcesses(
            System.Collections.Generic.HashSet<int> before, params string[] names)
        {
            foreach (var n in names)
            {
                Process[] procs;
                try { procs = Process.GetProcessesByName(n); } catch { continue; }
                foreach (var p in procs)
                {
                    try
                    {
                        // Every process with the given name whose ID was absent from the snapshot
                        // is killed, whoever started it.
                        if (!before.Contains(p.Id))
                        {
                            try { p.Kill(); } catch { }
                        }
                    }
                    finally { p.Dispose(); }
                }
            }
        }

        /// <summary>
        /// The comparisons are case-sensitive against lower-case extensions, which the caller
        /// produces with ToLowerInvariant. OpenDocument text and RTF files are routed to Word.
        /// </summary>
        private static bool IsWord(string ext) =>
            ext == ".docx" || ext == ".doc" || ext == ".docm" || ext == ".odt" || ext == ".rtf";

        private static bool IsExcel(string ext) =>
            ext == ".xlsx" || ext == ".xls" || ext == ".xlsm" || ext == ".ods";

        private static bool IsPowerPoint(string ext) =>
            ext == ".pptx" || ext == ".ppt" || ext == ".pptm" || ext == ".odp";

        // ---- Word : toutes les pages (ExportAsFixedFormat) ----
        private static bool WordToPdf(string input, string outPdf, out string error)
        {
            error = null;
            // A null type means the ProgID is not registered on this machine.
            Type t = Type.GetTypeFromProgID("Word.Application");
            if (t == null) { error = "Word indisponible"; return false; }
            // Creation happens before the try block, so if it throws, neither Quit nor Release
            // runs and the exception reaches the thread's catch.
            dynamic app = Activator.CreateInstance(t);
            dynamic doc = null;
            try
            {
                app.Visible = false;
                // 0 is wdAlertsNone, which suppresses Word's dialog boxes.
                app.DisplayAlerts = 0;
                // ConfirmConversions=false, ReadOnly=true
                doc = app.Documents.Open(input, false, true);
                doc.ExportAsFixedFormat(outPdf, 17); // wdExportFormatPDF
                return File.Exists(outPdf);
            }
            finally
            {
                // Close(0) and Quit(0) pass wdDoNotSaveChanges. The document is closed and
                // released before the application.
                try { if (doc != null) doc.Close(0); } catch { }
                try { app.Quit(0); } catch { }
                Release(doc);
                Release(app);
            }
        }

        // ---- Excel : classeur entier (toutes les feuilles non vides) ----
        private static bool ExcelToPdf(string input, string outPdf, out string error)
        {
            error = null;
            Type t = Type.GetTypeFromProgID("Excel.Application");
            if (t == null) { error = "Excel indisponible"; return false; }
            dynamic app = Activator.CreateInstance(t);
            dynamic wb = null;
            try
            {
                app.Visible = false;
                // Excel takes a boolean here, unlike Word's enum value.
                app.DisplayAlerts = false;
                wb = app.Workbooks.Open(input, 0, true); // UpdateLinks=0, ReadOnly
                // Type=xlTypePDF(0)
                wb.ExportAsFixedFormat(0, outPdf);
                return File.Exists(outPdf);
            }
            finally
            {
                // Close(false) discards changes. Quit takes no argument in Excel.
                try { if (wb != null) wb.Close(false); } catch { }
                try { app.Quit(); } catch { }
                Release(wb);
                Release(app);
            }
        }

        // ---- PowerPoint : présentation entière ----
        private static bool PowerPointToPdf(string input, string outPdf, out string error)
        {
            error = null;
            Type t = Type.GetTypeFromProgID("PowerPoint.Application");
            if (t == null) { error = "PowerPoint indisponible"; return false; }
            dynamic app = Activator.CreateInstance(t);
            dynamic pres = null;
            try
            {
                // ReadOnly=msoTrue, Untitled=msoFalse, WithWindow=msoFalse
                pres = app.Presentations.Open(input, -1, 0, 0);
                pres.SaveAs(outPdf, 32); // ppSaveAsPDF
                return File.Exists(outPdf);
            }
            finally
            {
                try { if (pres != null) pres.Close(); } catch { }
                try { app.Quit(); } catch { }
                Release(pres);
                Release(app);
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops the runtime callable wrapper's reference count to zero. Null
        /// and non-COM objects are ignored, and errors are swallowed so that cleanup continues.
        /// </summary>
        private static void Release(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.FinalReleaseComObject(comObject);
            }
            catch { }
        }

        #endregion

        // ------------------------------------------------------------------
        #region Utilitaires

        /// <summary>
        /// Dossier temporaire dédié PAR conversion : deux conversions simultanées
        /// (appels fournisseur) ne peuvent pas entrer en collision de fichier.
        /// </summary>
        private static string CreateTempDir()
        {
            // Every conversion folder sits under "seltalor-office", which is the root
            // SweepStaleTempDirs scans.
            string dir = Path.Combine(Path.GetTempPath(), "seltalor-office",
                Guid.NewGuid().ToString("N"));
            // This also creates the "seltalor-office" root on first use. The "N" format gives 32
            // hex digits with no hyphens, one unique folder per call.
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void TryDeleteDir(string dir)
        {
            // Deletion is recursive and best-effort. A folder with a locked file is left behind
            // for SweepStaleTempDirs.
            try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch { }
        }

        /// <summary>
        /// The value is wrapped in double quotes so that a path with spaces stays one command-line
        /// argument.
        /// </summary>
        private static string Quote(string s) => "\"" + s + "\"";

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Résultat de Finalize : chemins résolus et écrits (suffixe -N numérique en cas de
    /// collision — jamais d'écrasement silencieux), ainsi que les échecs par PDF.
    /// </summary>
    public sealed class FinalizeResult
    {
        /// <summary>
        /// Paths actually written; a path may differ from its PlannedPdf.OutputPath when a -N
        /// suffix was added.
        /// </summary>
        public IReadOnlyList<string> WrittenPdfs { get; }
        /// <summary>
        /// Keyed by the planned OutputPath, not the suffixed target, with the exception message as
        /// the value.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> Failures { get; }

        public FinalizeResult(IReadOnlyList<string> writtenPdfs,
                              IReadOnlyList<KeyValuePair<string, string>> failures)
        {
            WrittenPdfs = writtenPdfs ?? Array.Empty<string>();
            Failures = failures ?? Array.Empty<KeyValuePair<string, string>>();
        }

        public bool Succeeded => Failures.Count == 0;
    }

    /// <summary>
    /// Assemblage final : pour chaque PDF du plan, écrit les pages dans l'ordre du plan via le
    /// composeur injecté, puis supprime les images de travail intermédiaires si demandé.
    /// L'original source n'est jamais modifié.
    /// </summary>
    public static class DeliverableFinalizer
    {
        /// <summary>
        /// Exécute le plan : composeur.Compose à chaque PDF planifié, puis suppression des
        /// intermédiaires si demandé. Un échec de composition sur un PDF n'empêche PAS les
        /// autres ni la suppression des intermédiaires de ce qui a été écrit avec succès.
        /// </summary>
        public static FinalizeResult Finalize(DeliverablePlan plan, IPdfComposer composer,
                                              bool deleteIntermediates = true)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (composer == null) throw new ArgumentNullException(nameof(composer));

            var written = new List<string>();
            var failures = new List<KeyValuePair<string, string>>();
            // Ordinal set: an image is deleted only if its exact path string was part of a PDF
            // that was composed successfully.
            var composedAny = new HashSet<string>(StringComparer.Ordinal);

            foreach (PlannedPdf pdf in plan.Pdfs)
            {
                // A planned PDF with no pages is skipped silently; it is neither written nor
                // reported in Failures.
                if (pdf.PageImagePaths == null || pdf.PageImagePaths.Count == 0) continue;

                try
                {
                    // Jamais écraser un original ni un PDF déjà produit : suffixe numérique libre.
                    string dir = Path.GetDirectoryName(pdf.OutputPath);
                    // The folder is created before the collision check so that Compose finds its
                    // target directory.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    string target = NonCollidingPath(pdf.OutputPath);

                    // If Compose throws, the target is not added to written and its images are not
                    // added to composedAny.
                    composer.Compose(target, pdf.PageImagePaths);
                    written.Add(target);
                    foreach (string image in pdf.PageImagePaths) composedAny.Add(image);
                }
                catch (Exception ex)
                {
                    failures.Add(new KeyValuePair<string, string>(pdf.OutputPath, ex.Message));
                }
            }

            // Les intermédiaires ne sont effacés que s'ils ont effectivement été incorporés dans
            // un PDF écrit avec succès : un composeur qui échoue ne doit jamais conduire à
            // détruire les images intermédiaires.
            if (deleteIntermediates)
            {
                foreach (string image in plan.IntermediateImages)
                {
                    // Images listed as intermediates that never went into a successful PDF stay on
                    // disk.
                    if (!composedAny.Contains(image)) continue;
                    // Deletion errors are swallowed, so a locked file leaves no entry in Failures.
                    try { if (File.Exists(image)) File.Delete(image); } catch { /* best-effort */ }
                }
            }

            return new FinalizeResult(written, failures);
        }

        private static string NonCollidingPath(string desiredPath)
        {
            // For example, if report.pdf exists this yields report-1.pdf, and if that also exists,
            // report-2.pdf.
            if (!File.Exists(desiredPath)) return desiredPath;
            string dir = Path.GetDirectoryName(desiredPath) ?? ".";
            string stem = Path.GetFileNameWithoutExtension(desiredPath);
            string ext = Path.GetExtension(desiredPath);
            for (int i = 1; i < int.MaxValue; i++)
            {
                string candidate = Path.Combine(dir, stem + "-" + i + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return desiredPath; // inatteignable en pratique
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Planificateur pur des PDF de sortie : aucune écriture de fichier, seulement les chemins
    /// résolus. Les appelants peuvent tester la conformité structurelle sans toucher le disque.
    ///
    /// <para>Chaque DeliverablePageEntry porte son origine explicite (document source + index de
    /// page) ; l'ordre produit est indépendant de l'ordre d'arrivée des pages.</para>
    /// </summary>
    public static class DeliverablePlanner
    {
        private const string Suffix = "-cachet";

        public static DeliverablePlan Plan(
            IReadOnlyList<DeliverablePageEntry> entries,
            DeliverableFormat format,
            string outputRoot)
        {
            // A non-PDF format, or null or empty entries, returns the shared Empty plan, never
            // null.
            if (!format.IsPdf() || entries == null || entries.Count == 0)
                return DeliverablePlan.Empty;

            switch (format)
            {
                case DeliverableFormat.PdfPerDocument:
                    return PlanPerDocument(entries);

                case DeliverableFormat.PdfPerFolder:
                    return PlanPerFolder(entries);

                case DeliverableFormat.PdfSingleFile:
                    return PlanSingleFile(entries, outputRoot);

                default:
                    return DeliverablePlan.Empty;
            }
        }

        // ---- un PDF par document source (ordre des pages du document) -------------------

        private static DeliverablePlan PlanPerDocument(IReadOnlyList<DeliverablePageEntry> entries)
        {
            var pdfs = new List<PlannedPdf>();
            // Grouping and ordering by ordinal key keep the PDF order the same across runs,
            // whatever order the entries arrive in.
            foreach (var docGroup in entries
                                     .GroupBy(e => e.SourcePath, StringComparer.Ordinal)
                                     .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                List<DeliverablePageEntry> ordered = OrderPages(docGroup);
                // Répertoire de sortie : celui de la première image de travail du document.
                string dir = Path.GetDirectoryName(ordered[0].ImagePath) ?? ".";
                // Two sources with the same file name whose working images share a folder get the
                // same target. Finalize then gives the second one a -1 suffix.
                string docName = Path.GetFileNameWithoutExtension(docGroup.Key) ?? "document";
                string target = Path.Combine(dir, docName + Suffix + ".pdf");
                pdfs.Add(new PlannedPdf(target, ordered.Select(e => e.ImagePath).ToList()));
            }
            return new DeliverablePlan(pdfs, AllImages(entries));
        }

        // ---- un PDF par dossier de sortie -------------------------------------------------

        private static DeliverablePlan PlanPerFolder(IReadOnlyList<DeliverablePageEntry> entries)
        {
            var pdfs = new List<PlannedPdf>();
            // Grouping uses the folder of the working image, not the folder of the source
            // document.
            foreach (var folderGroup in entries
                                        .GroupBy(e => Path.GetDirectoryName(e.ImagePath) ?? ".", StringComparer.Ordinal)
                                        .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Documents triés par chemin source ordinal, pages en ordre de page ascendant
                // à l'intérieur de chaque document.
                var ordered = folderGroup
                              .OrderBy(e => e.SourcePath, StringComparer.Ordinal)
                              .ThenBy(e => e.PageIndex)
                              .ToList();

                string dir = folderGroup.Key;
                // For example, images in out/scans produce out/scans/scans-cachet.pdf.
                string folderName = FolderName(dir);
                string target = Path.Combine(dir, folderName + Suffix + ".pdf");
                pdfs.Add(new PlannedPdf(target, ordered.Select(e => e.ImagePath).ToList()));
            }
            return new DeliverablePlan(pdfs, AllImages(entries));
        }

        // ---- un PDF unique pour l'ensemble du lot (nommé d'après le dossier) ------------

        private static DeliverablePlan PlanSingleFile(
            IReadOnlyList<DeliverablePageEntry> entries,
            string outputRoot)
        {
            // Nomme le PDF d'après outputRoot (dossier de sortie racine du lot) ; repli sur le
            // dossier de la première image si outputRoot est absent.
            string rootDir;
            // An empty outputRoot is treated the same as a missing one.
            if (!string.IsNullOrEmpty(outputRoot))
                rootDir = outputRoot;
            else
                rootDir = Path.GetDirectoryName(entries[0].ImagePath) ?? ".";

            string rootName = FolderName(rootDir);
            // Falls back to "lot" when FolderName returns empty, for example for an empty
            // directory string.
            if (string.IsNullOrEmpty(rootName)) rootName = "lot";

            string target = Path.Combine(rootDir, rootName + Suffix + ".pdf");

            // Tri : dossier de l'image de travail, puis chemin source ordinal, puis page.
            // Préserve l'ordre à l'identique entre exécutions.
            var ordered = entries
                          .OrderBy(e => Path.GetDirectoryName(e.ImagePath) ?? ".", StringComparer.Ordinal)
                          .ThenBy(e => e.SourcePath, StringComparer.Ordinal)
                          .ThenBy(e => e.PageIndex)
                          .ToList();

            var pdfs = new List<PlannedPdf>
            {
                new PlannedPdf(target, ordered.Select(e => e.ImagePath).ToList())
            };
            return new DeliverablePlan(pdfs, AllImages(entries));
        }

        private static List<DeliverablePageEntry> OrderPages(IEnumerable<DeliverablePageEntry> group) =>
            group.OrderBy(e => e.PageIndex).ToList();

        /// <summary>
        /// Every image across all planned PDFs, sorted ordinally; these are the deletion candidates
        /// for Finalize.
        /// </summary>
        private static List<string> AllImages(IReadOnlyList<DeliverablePageEntry> entries) =>
            entries.Select(e => e.ImagePath).OrderBy(p => p, StringComparer.Ordinal).ToList();

        private static string FolderName(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "";
            // Trailing separators are stripped first because GetFileName of "out/scans/" is empty;
            // after trimming it returns "scans". When no name remains, as for a drive root, the
            // trimmed path itself is returned.
            string trimmed = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? trimmed : name;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Impression native des pages cachetées (aucune dépendance supplémentaire : pile WPF
    /// standard). Chaque page rasterisée (image temporaire, DPI connu) est placée à son
    /// dimensionnement physique réel (pouce = 96 unités WPF) dans un FixedDocument paginé
    /// 1 page = 1 feuille, réduite si plus grande que la zone imprimable, puis centrée.
    /// Pas de PDF intermédiaire, pas de Process.Start shell pour imprimer.
    /// </summary>
    public static class PrintService
    {
        public struct PrintPage
        {
            public PrintPage(string path, int dpi) { Path = path; Dpi = dpi; }
            public string Path { get; }
            public int Dpi { get; }
        }

        /// <summary>True si au moins une imprimante est installée (sinon l'UI grise le bouton).</summary>
        public static bool HasInstalledPrinter()
        {
            // If the query fails, true is returned, so the print button stays enabled and the
            // print dialog handles the error.
            try { return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count > 0; }
            catch { return true; }
        }

        /// <summary>Ouvre la boîte d'impression Windows puis lance le travail. False = annulé.</summary>
        public static bool Print(IList<PrintPage> pages, string description)
        {
            if (pages == null || pages.Count == 0) return false;

            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return false;

            double areaW = dialog.PrintableAreaWidth;
            double areaH = dialog.PrintableAreaHeight;
            FixedDocument document = new FixedDocument();
            // Every sheet takes the printable area of the printer chosen in the dialog.
            document.DocumentPaginator.PageSize = new System.Windows.Size(areaW, areaH);

            foreach (PrintPage page in pages)
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file and releases it, so temporary images can be deleted
                // after printing. IgnoreImageCache prevents a stale copy when a path is reused.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(page.Path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                // A missing or zero DPI is treated as 96, which means one pixel equals one WPF
                // unit.
                double dpi = page.Dpi > 0 ? page.Dpi : 96.0;
                // This converts to WPF units, where 96 units make one inch. For example, 1240 px
                // at 150 dpi is 793.6 units, which is 8.27 in.
                double widthUnits = bitmap.PixelWidth * 96.0 / dpi;
                double heightUnits = bitmap.PixelHeight * 96.0 / dpi;
                // The scale is capped at 1, so pages are only ever shrunk to fit, never enlarged.
                double scale = System.Math.Min(1.0, System.Math.Min(areaW / widthUnits, areaH / heightUnits));
                double fitW = widthUnits * scale;
                double fitH = heightUnits * scale;

                Image image = new Image { Source = bitmap, Stretch = Stretch.Uniform, Width = fitW, Height = fitH };
                FixedPage fixedPage = new FixedPage { Width = areaW, Height = areaH };
                // The page is centred. Max(0) guards against a negative offset.
                FixedPage.SetLeft(image, System.Math.Max(0.0, (areaW - fitW) / 2.0));
                FixedPage.SetTop(image, System.Math.Max(0.0, (areaH - fitH) / 2.0));
                fixedPage.Children.Add(image);

                PageContent content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
                document.Pages.Add(content);
            }

            // The job is handed to the spooler synchronously on the calling thread.
            dialog.PrintDocument(document.DocumentPaginator, description);
            return true;
        }
    }
}

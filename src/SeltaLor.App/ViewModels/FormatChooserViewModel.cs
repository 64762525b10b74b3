/*
 * Supplies the pre-flight choice of deliverable format. FormatOption.For always lists the two
 * image formats. In batch mode it adds three PDF options: per document, per folder and single
 * file. Otherwise it adds one PDF-per-document option with its own single-document wording. The
 * chooser preselects the requested format if it is listed, else PdfPerDocument, and each option
 * parses its icon path into a WPF Geometry when it is built.
 */
using System.Collections.Generic;
using System.Linq;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.ViewModels
{
    /// <summary>Pre-flight modal: pick the deliverable format before any work starts.</summary>
    public sealed class FormatChooserViewModel : ObservableObject
    {
        public IReadOnlyList<FormatOption> Options { get; }

        private FormatOption _selected;
        public FormatOption Selected { get => _selected; set => SetProperty(ref _selected, value); }

        public FormatChooserViewModel(DeliverableFormat preselect, bool batchMode)
        {
            Options = FormatOption.For(batchMode);
            // PdfPerDocument is in both lists, so an unlisted preselect falls back to it; for
            // example, PdfPerFolder in single mode lands on PdfPerDocument.
            _selected = Options.FirstOrDefault(o => o.Format == preselect) ?? Options.FirstOrDefault(o => o.Format == DeliverableFormat.PdfPerDocument) ?? Options[0];
        }

        /// <summary>The chosen format, or the first option's when nothing is selected.</summary>
        public DeliverableFormat SelectedFormat => (_selected ?? Options[0]).Format;
    }

    /// <summary>One row of the pre-flight chooser. Icons are plain path geometry.</summary>
    public sealed class FormatOption
    {
        // Image frame for image outputs, page for a PDF document, folder, and stacked pages for a single combined file.
        private const string IconImage = "M2,4 H22 V20 H2 Z M2,16 L8,10 L12,14 L16,11 L22,16 M16.5,8.5 m-1.6,0 a1.6,1.6 0 1,0 3.2,0 a1.6,1.6 0 1,0 -3.2,0";
        /// <summary>
        /// Icon strings use WPF path markup: M moves, H and V draw horizontal and vertical lines, L
        /// draws a line, Z closes the figure.
        /// </summary>
        private const string IconDoc = "M6,2 H15 L20,7 V22 H6 Z M15,2 V7 H20";
        private const string IconFolder = "M2,6 H9 L11,8 H22 V20 H2 Z";
        private const string IconStack = "M7,3 H16 L20,7 V17 M3,7 H13 L17,11 V21 H3 Z";

        public DeliverableFormat Format { get; }
        public string Title { get; }
        public string Description { get; }
        public System.Windows.Media.Geometry Icon { get; }

        private FormatOption(DeliverableFormat format, string title, string description, string iconData)
        {
            Format = format; Title = title; Description = description;
            // Geometry.Parse throws on malformed path data, so a bad icon string fails while the
            // option list is being built.
            Icon = System.Windows.Media.Geometry.Parse(iconData);
        }

        public static IReadOnlyList<FormatOption> For(bool batchMode)
        {
            var list = new List<FormatOption>
            {
                new FormatOption(DeliverableFormat.SameAsInput, LocalizationManager.L("Fmt.Orig.Title"), LocalizationManager.L("Fmt.Orig.Desc"), IconImage),
                new FormatOption(DeliverableFormat.ImagePng, LocalizationManager.L("Fmt.Image.Title"), LocalizationManager.L("Fmt.Image.Desc"), IconImage)
            };
            // Folder and single-file grouping are only offered when several documents are
            // processed together.
            if (batchMode)
            {
                list.Add(new FormatOption(DeliverableFormat.PdfPerDocument, LocalizationManager.L("Fmt.PdfDoc.Title"), LocalizationManager.L("Fmt.PdfDoc.Desc"), IconDoc));
                list.Add(new FormatOption(DeliverableFormat.PdfPerFolder, LocalizationManager.L("Fmt.PdfFolder.Title"), LocalizationManager.L("Fmt.PdfFolder.Desc"), IconFolder));
                list.Add(new FormatOption(DeliverableFormat.PdfSingleFile, LocalizationManager.L("Fmt.PdfSingle.Title"), LocalizationManager.L("Fmt.PdfSingle.Desc"), IconStack));
            }
            else
                list.Add(new FormatOption(DeliverableFormat.PdfPerDocument, LocalizationManager.L("Fmt.PdfDoc1.Title"), LocalizationManager.L("Fmt.PdfDoc1.Desc"), IconDoc));
            // The list always has at least three entries, so Options[0] in the chooser always
            // exists.
            return list;
        }
    }
}

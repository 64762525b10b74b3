/*
 * Offers output formats through a view model seeded with the preselected format and the batch
 * flag. Confirming by the button or by a double-click copies the view model's format out to
 * SelectedFormat.
 */
using System.Windows;
using System.Windows.Input;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App;

/// <summary>
/// Asks the user which output format a job should use.
/// </summary>
public partial class FormatChooserWindow : Window
{
    private readonly FormatChooserViewModel _vm;

    public DeliverableFormat SelectedFormat { get; private set; }

    public FormatChooserWindow(DeliverableFormat preselect, bool batchMode)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _vm = new FormatChooserViewModel(preselect, batchMode);
        DataContext = _vm;
    }

    private void Choose_Click(object sender, RoutedEventArgs e) => Confirm();

    private void OptionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click is ignored while no option is selected; the Choose button confirms
        // whatever the view model reports.
        if (_vm.Selected is not null) Confirm();
    }

    private void Confirm()
    {
        // The format is copied before DialogResult closes the window, so the caller can read it
        // once ShowDialog returns true.
        SelectedFormat = _vm.SelectedFormat;
        DialogResult = true;
    }
}

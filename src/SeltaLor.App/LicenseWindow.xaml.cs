/*
 * Shows the licence state from a view model shared with the activation dialog. The state is
 * refreshed when the window opens and again after activation closes.
 */
using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

public partial class LicenseWindow : Window
{
    private readonly LicenseViewModel _vm;

    public LicenseWindow(LicenseViewModel vm)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _vm = vm;
        DataContext = vm;
        _vm.RefreshState();
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The activation dialog works on this same view model instance, so the refresh that
        // follows shows any change it made.
        var w = new ActivationWindow(_vm) { Owner = this };
        w.ShowDialog();
        // Refresh the state after the activation dialog closes.
        _vm.RefreshState();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

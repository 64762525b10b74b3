/*
 * Hosts a license activation dialog bound to a passed-in LicenseViewModel; when the view model
 * raises ActivationSucceeded, the window closes with a true dialog result.
 */
using System;
using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

public partial class ActivationWindow : Window
{
    private readonly LicenseViewModel _vm;
    public ActivationWindow(LicenseViewModel vm)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _vm = vm;
        DataContext = vm;
        vm.ActivationSucceeded += OnActivationSucceeded;
        KeyBox.Focus();
    }

    private void OnActivationSucceeded()
    {
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing on close keeps the view model from holding a reference to this window and
        // from calling Close on it again.
        _vm.ActivationSucceeded -= OnActivationSucceeded;
        base.OnClosed(e);
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}

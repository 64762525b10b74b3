/*
 * Shows the caller's capability rows in a read-only window that is bound to the list as given,
 * laid out right-to-left or left-to-right to match the current language.
 */
using System.Collections.Generic;
using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

/// <summary>
/// Read-only capabilities panel, one row per capability.
/// </summary>
public partial class CapabilitiesWindow : Window
{
    public CapabilitiesWindow(IReadOnlyList<CapabilityRowViewModel> rows)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        RowsList.ItemsSource = rows;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

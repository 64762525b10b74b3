/*
 * Shows a dialog whose flow direction follows LocalizationManager, with version text set at
 * construction and a button that closes it.
 */
using System.Windows;
using SeltaLor.App.Services;

namespace SeltaLor.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        VersionText.Text = LocalizationManager.F("About.Version", "1.0.3");
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}

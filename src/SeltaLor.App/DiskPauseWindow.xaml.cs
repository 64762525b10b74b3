using System.Windows;

namespace SeltaLor.App;

/// <summary>
/// Shown when a running save/batch would push free disk space below
/// the configured reserve; the user resumes or cancels.
/// </summary>
public partial class DiskPauseWindow : Window
{
    public DiskPauseWindow()
    {
        InitializeComponent();
        FlowDirection = Services.LocalizationManager.FlowDirection;
    }

    /// <summary>
    /// True means resume; false, or closing the window without a button, leaves the caller with a
    /// non-true result to treat as cancel.
    /// </summary>
    private void Resume_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/*
 * Close prompt with three buttons: each stores the user's pick in Choice and closes. The caller
 * must read Choice, because DialogResult is never set.
 */
using System.Windows;
using SeltaLor.App.Services;

namespace SeltaLor.App;

public partial class CloseConfirmWindow : Window
{
    /// <summary>
    /// Closing from the title bar leaves this at default(CloseChoice).
    /// </summary>
    public CloseChoice Choice { get; private set; }

    public CloseConfirmWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Choice = CloseChoice.Save;
        Close();
    }

    private void DontSave_Click(object sender, RoutedEventArgs e)
    {
        Choice = CloseChoice.DontSave;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = CloseChoice.Cancel;
        Close();
    }
}

/*
 * Asks whether to enable an optional capability, using the caller's title and message, and leaves
 * the answer in Enable for the caller to read once the dialog closes.
 */
using System.Windows;
using SeltaLor.App.Services;

namespace SeltaLor.App;

/// <summary>
/// Asks the user whether to enable/update an optional local
/// capability.
/// </summary>
public partial class CapabilityPromptWindow : Window
{
    public bool Enable { get; private set; }

    public CapabilityPromptWindow(string title, string message)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        TitleText.Text = title;
        MessageText.Text = message;
    }

    private void Enable_Click(object sender, RoutedEventArgs e)
    {
        Enable = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Later also sets DialogResult to true, so only Enable tells the two buttons apart; closing
    /// from the title bar leaves Enable false.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e)
    {
        Enable = false;
        DialogResult = true;
        Close();
    }
}

using System.Windows;

namespace SeltaLor.App;

/// <summary>
/// Optional popup after a background batch saves. Suppressed when the
/// user has disabled it or the batch was cancelled.
/// Lets the user open the output folder straight away.
/// </summary>
public partial class BatchDoneWindow : Window
{
    /// <summary>
    /// Both paths are captured once at construction, so the buttons act on the batch that was shown
    /// even if later batches finish.
    /// </summary>
    private readonly string? _outputDirectory;
    private readonly string? _filePath;

    public bool DontShowAgain => DontShowCheck.IsChecked == true;

    /// <summary>
    /// A cancelled batch never shows the popup, even when popups are enabled.
    /// </summary>
    public static bool ShouldShow(bool popupEnabled, ViewModels.BatchFinalizedInfo? info)
        => popupEnabled && info is not null && !info.WasCancelled;

    public BatchDoneWindow(ViewModels.BatchFinalizedInfo info)
    {
        InitializeComponent();
        FlowDirection = Services.LocalizationManager.FlowDirection;

        _outputDirectory = info?.OutputDirectory;
        _filePath = info?.FirstDeliverablePath;
        // A null info reports zero written files rather than throwing.
        BodyText.Text = Services.LocalizationManager.F("Batch.Done.Body", info?.WrittenCount ?? 0);
        // Hidden when the batch had no first deliverable, so the button never points at nothing.
        OpenFileButton.Visibility = string.IsNullOrEmpty(_filePath) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder may have been moved or deleted since the batch finished; a missing path is
        // ignored silently.
        if (!string.IsNullOrEmpty(_outputDirectory) && System.IO.Directory.Exists(_outputDirectory))
            TryStart(_outputDirectory);
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_filePath) && System.IO.File.Exists(_filePath))
            TryStart(_filePath);
    }

    private static void TryStart(string path)
    {
        try
        {
            // UseShellExecute lets the shell open a folder or document with its associated
            // program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Never crash the app from here.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

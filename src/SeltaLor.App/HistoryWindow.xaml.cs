/*
 * Loads saved batch history into the data context and shows an empty-state text in place of the
 * list when there are no entries. The user can clear the history, or pick an entry to reprocess
 * and hand it back to the caller. App.LicenseGate is checked at construction to show a banner and
 * checked again on each Reprocess click. A licence state that changes while the window is open
 * therefore still blocks reprocessing.
 */
using System.Windows;
using System.Windows.Controls;
using SeltaLor.App.Services;
using SeltaLor.Licensing.Offline;

namespace SeltaLor.App;

/// <summary>
/// Batch history dashboard. Lets the user reprocess a previous batch;
/// the caller gets the chosen entry back through <see cref="ReprocessRequest"/>
/// once the window closes with a true <see cref="Window.DialogResult"/>.
/// </summary>
public partial class HistoryWindow : Window
{
    public BatchHistoryEntry? ReprocessRequest { get; private set; }

    /// <summary>"Reprocess" is disabled while processing is blocked.</summary>
    public bool CanProcess => App.LicenseGate.CanProcess;

    public HistoryWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        if (!App.LicenseGate.CanProcess)
        {
            // The banner text comes from the current licence state, so each blocking reason shows
            // its own message.
            LicenseBannerText.Text = LocalizationManager.L(LicenseBannerKeyForState(App.LicenseGate.State));
            LicenseBanner.Visibility = Visibility.Visible;
        }
        Reload();
    }

    /// <summary>
    /// Maps each named blocking state to its banner key; any other state falls back to the
    /// not-activated text.
    /// </summary>
    private static string LicenseBannerKeyForState(LicenseState state) => state switch
    {
        LicenseState.TrialExpired => "Lic.Banner.TrialExpired",
        LicenseState.Blocked => "Lic.Banner.Blocked",
        LicenseState.Revoked => "Lic.Banner.Revoked",
        LicenseState.TamperSuspected => "Lic.Banner.Tamper",
        _ => "Lic.Banner.NotActivated",
    };

    private void Reprocess_Click(object sender, RoutedEventArgs e)
    {
        if (!App.LicenseGate.CanProcess) return;
        // The row's button inherits its BatchHistoryEntry as DataContext; clicks from any other
        // source are ignored.
        if ((sender as FrameworkElement)?.DataContext is not BatchHistoryEntry entry) return;
        ReprocessRequest = entry;
        DialogResult = true;
    }

    private void Reload()
    {
        var history = BatchHistoryService.Load();
        DataContext = history;
        // A null Entries collection is treated the same as an empty one.
        var empty = history.Entries is null || history.Entries.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        List.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(LocalizationManager.L("Hist.Clear.Confirm"), "SELTALOR",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Clearing runs only after an explicit Yes; Reload then reads the history back so the list
        // and the empty text match what is stored.
        BatchHistoryService.Clear();
        Reload();
    }
}

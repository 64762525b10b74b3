/*
 * Shows the result of a manual update check. The constructor picks a localised message for the
 * outcome and makes at most one action button visible: install for an available update, contact
 * for ForfaitRequired. Each button opens a localised site page through MainViewModel.
 */
using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

/// <summary>Outcome of a manual update check, with the way to the update when there is one.</summary>
public partial class UpdateCheckWindow : Window
{
    public enum Outcome
    {
        UpToDate,
        UpdateAvailable,
        ForfaitRequired,
        Failed
    }

    public UpdateCheckWindow(Outcome outcome, string latestVersion)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        // latestVersion is used only for UpdateAvailable, and null is replaced by an empty string;
        // Failed, or any unnamed value, gets the check-failed text.
        MessageText.Text = outcome switch
        {
            Outcome.UpdateAvailable => LocalizationManager.F("Update.Available.Body", latestVersion ?? ""),
            Outcome.ForfaitRequired => LocalizationManager.L("Update.Forfait.Body"),
            Outcome.UpToDate => LocalizationManager.L("Update.UpToDate"),
            _ => LocalizationManager.L("Update.CheckFailed"),
        };
        // For UpToDate and Failed both buttons stay collapsed.
        InstallButton.Visibility = outcome == Outcome.UpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        ContactButton.Visibility = outcome == Outcome.ForfaitRequired ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Install_Click(object sender, RoutedEventArgs e) => MainViewModel.OpenLocalizedSitePage("installation");

    private void Contact_Click(object sender, RoutedEventArgs e) => MainViewModel.OpenLocalizedSitePage("contact");
}

using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

/// <summary>
/// Stamp profiles and general preferences. On OK, <see cref="Result"/> holds the edited library
/// and the batch-done popup choice is written into the preferences passed in.
/// </summary>
public partial class PreferencesWindow : Window
{
    private readonly PreferencesViewModel _vm;
    private readonly UserPreferences _prefs;

    public ProfilesModel? Result { get; private set; }

    public PreferencesWindow(ProfilesModel profiles, UserPreferences prefs)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _prefs = prefs;
        _vm = new PreferencesViewModel(profiles, prefs.ShowBatchDonePopup);
        DataContext = _vm;
    }

    private void AddStamp_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Selected == null) return;
        var library = new StampLibraryWindow(null) { Owner = this };
        if (library.ShowDialog() == true) _vm.Selected.AddStamp(library.SelectedRefId);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        _prefs.ShowBatchDonePopup = _vm.ShowBatchDonePopup;
        Result = _vm.ToModel();
        DialogResult = true;
    }
}

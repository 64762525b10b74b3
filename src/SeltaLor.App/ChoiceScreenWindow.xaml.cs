/*
 * Lets the user pick a stamp profile from a view model built over the given profiles and preview
 * callback. On Apply it copies the chosen profile and the set-as-default flag out for the caller.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

/// <summary>
/// "Smart choice mode" profile picker.
/// </summary>
public partial class ChoiceScreenWindow : Window
{
    private readonly ChoiceScreenViewModel _vm;

    public StampProfile? ChosenProfile { get; private set; }
    public bool SetAsDefault { get; private set; }

    public ChoiceScreenWindow(ProfilesModel model, Func<StampProfile, BitmapSource?> previewProvider)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _vm = new ChoiceScreenViewModel(model, previewProvider);
        DataContext = _vm;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // With no profile selected, Apply does nothing and the dialog stays open.
        if (_vm.SelectedProfile is null) return;
        ChosenProfile = _vm.SelectedProfile;
        SetAsDefault = _vm.SetAsDefault;
        // On a window opened with ShowDialog, setting DialogResult closes it, so no Close call is
        // needed; ChosenProfile stays null on any other exit.
        DialogResult = true;
    }
}

using System.Windows;
using System.Windows.Input;
using SeltaLor.App.Licensing;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

/// <summary>Stamp library: pick a stamp, import or remove own stamps. Result: <see cref="SelectedRefId"/>.</summary>
public partial class StampLibraryWindow : Window
{
    private readonly StampLibraryViewModel _vm;

    public string SelectedRefId => _vm.SelectedRefId;

    public StampLibraryWindow(EntitlementCenter? entitlements)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _vm = new StampLibraryViewModel(entitlements);
        DataContext = _vm;
    }

    /// <summary>A locked stamp cannot be chosen.</summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.CanConfirm) DialogResult = true;
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.CanConfirm) DialogResult = true;
    }
}

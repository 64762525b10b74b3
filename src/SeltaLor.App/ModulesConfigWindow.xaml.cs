using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App;

/// <summary>Numbering and timestamp settings, edited live on the main view model.</summary>
public partial class ModulesConfigWindow : Window
{
    public ModulesConfigWindow(MainViewModel vm)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        DataContext = vm;
    }
}

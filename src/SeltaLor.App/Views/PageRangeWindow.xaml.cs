using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App.Views;

/// <summary>
/// Assigns one profile to a range of pages. The result is read after a true DialogResult:
/// <see cref="FromIndex"/>, <see cref="ToIndex"/> (0-based) and <see cref="SelectedProfileName"/>
/// (null = the document's profile).
/// </summary>
public partial class PageRangeWindow : Window
{
    public int FromIndex { get; private set; }
    public int ToIndex { get; private set; }
    public string? SelectedProfileName { get; private set; }

    public PageRangeWindow(int pageCount, List<PageProfileOption> options, int currentIndex)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        var pages = Enumerable.Range(1, pageCount).ToList();
        FromBox.ItemsSource = pages;
        ToBox.ItemsSource = pages;
        FromBox.SelectedIndex = currentIndex;
        ToBox.SelectedIndex = currentIndex;
        ProfileBox.ItemsSource = options;
        ProfileBox.SelectedIndex = 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        FromIndex = FromBox.SelectedIndex;
        ToIndex = ToBox.SelectedIndex;
        SelectedProfileName = (ProfileBox.SelectedItem as PageProfileOption)?.Name;
        DialogResult = true;
    }
}

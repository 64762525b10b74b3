/*
 * Binds MainViewModel to the stamp editor control. The constructor sends view-model events (page
 * ready, page cleared, appearance changed) to the editor, and editor rectangle and rotation
 * changes back to the view model. The window also handles the batch-done popup, dropped files, the
 * close confirmation and the zoom buttons. InverseBoolToVisibilityConverter is defined alongside
 * it for bindings.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SeltaLor.App.Services;
using SeltaLor.App.ViewModels;

namespace SeltaLor.App.Shell;

/// <summary>
/// Main window over <see cref="MainViewModel"/>: hands the view model's page displays to the
/// stamp editor and the editor's gestures back to the view model.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.FlowDirection;
        _vm = vm;
        DataContext = vm;

        // The display's fields are passed by position, so their order must match SetPage's
        // parameter list.
        vm.PageReady += d => Editor.SetPage(d.Page, d.Stamp, d.PageWidth, d.PageHeight, d.Rect, d.Accent,
            d.Editable, d.Rotation, d.Opacity, d.ResetView, d.Before, d.ShowBefore);
        vm.PageCleared += () => Editor.Clear();
        // Rotation and opacity are read from the view model when the event fires, not carried by
        // the event.
        vm.StampAppearanceChanged += () => Editor.SetStampAppearance(vm.StampRotation, vm.StampOpacity);
        vm.BatchFinalized += OnBatchFinalized;
        Editor.RectChanged += (s, e) => vm.UpdateCurrentRect(Editor.CurrentRect);
        Editor.RotationChanged += (s, angle) => vm.StampRotation = angle;
    }

    private void OnBatchFinalized(BatchFinalizedInfo info)
    {
        // ShowBatchDonePopup and the batch info together decide whether the popup appears at all.
        if (!BatchDoneWindow.ShouldShow(_vm.ShowBatchDonePopup, info)) return;
        var w = new BatchDoneWindow(info) { Owner = this };
        w.ShowDialog();
        // Opting out is sent back through the view model.
        if (w.DontShowAgain) _vm.DisableBatchDonePopup();
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Only a file drop carrying a string array is handled; each path is opened in the order
        // given.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (string f in files) _vm.OpenExternalFile(f);
    }

    /// <summary>Unsaved work asks first: save (the close waits for it), discard, or stay.</summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // With nothing unsaved, the window closes without a prompt.
        if (!_vm.HasUnsavedWork) return;
        var confirm = new CloseConfirmWindow { Owner = this };
        confirm.ShowDialog();
        switch (confirm.Choice)
        {
            case CloseChoice.Save:
                // The close goes ahead only when the save reports success.
                e.Cancel = !_vm.TrySaveForClose();
                break;
            case CloseChoice.DontSave:
                break;
            // Cancel, including closing the confirmation window itself, keeps the main window
            // open.
            default:
                e.Cancel = true;
                break;
        }
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Editor.ZoomIn();
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Editor.ZoomOut();
    private void ZoomFit_Click(object sender, RoutedEventArgs e) => Editor.ZoomFit();
    private void ResetRotation_Click(object sender, RoutedEventArgs e) => _vm.ResetRotation();
}

/// <summary>True → Collapsed, false → Visible.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null or any non-bool value shows.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Hidden and Collapsed both map back to true; Visible or a non-Visibility value gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}

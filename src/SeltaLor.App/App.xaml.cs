using System;
using System.Collections.Generic;
using System.Windows;
using SeltaLor.App.Capabilities;
using SeltaLor.App.Licensing;
using SeltaLor.App.Services;
using SeltaLor.App.Shell;
using SeltaLor.App.ViewModels;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App;

/// <summary>
/// Start of the program. Arguments: an optional file to open, or
/// <c>--headless &lt;input folder&gt; &lt;output folder&gt; &lt;format&gt;</c> to run one batch
/// without a window and print its summary.
/// </summary>
public partial class App : Application
{
    /// <summary>No window and no dialog: every view-model path runs synchronously.</summary>
    public static bool Headless { get; set; }

    /// <summary>The one licence service of the process; it is also <see cref="LicenseGate"/>.</summary>
    public static LicenseService License { get; private set; } = null!;

    public static ILicenseGate LicenseGate { get; private set; } = null!;

    private MainViewModel? _vm;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = new List<string>();
        foreach (string a in e.Args)
        {
            if (string.Equals(a, "--headless", StringComparison.OrdinalIgnoreCase)) Headless = true;
            else args.Add(a);
        }
        string? path = !Headless && args.Count > 0 ? args[0] : null;

        // A second instance hands its file to the first one and quits.
        if (!Headless && !SingleInstance.TryAcquire())
        {
            SingleInstance.Forward(path ?? "");
            Shutdown();
            return;
        }

        OfficeConversionService.SweepStaleTempDirs();
        // The language must be loaded before the view model: its fields are localised when built.
        UserPreferences prefs = PreferencesService.Load();
        LocalizationManager.Initialize(prefs.Language);

        var license = new LicenseService();
        License = license;
        LicenseGate = license;

        _vm = new MainViewModel();

        if (Headless)
        {
            Shutdown(RunHeadless(_vm, args));
            return;
        }

        var window = new MainWindow(_vm);
        MainWindow = window;
        window.Show();

        MainViewModel vm = _vm;
        // The pipe listener runs on a background thread; the open goes through the UI thread.
        SingleInstance.StartServer(p => Dispatcher.BeginInvoke(new Action(() =>
        {
            vm.OpenExternalFile(p);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        })));
        if (!string.IsNullOrEmpty(path)) vm.OpenExternalFile(path!);

        vm.RunStartupCapabilityCheck();
        _ = vm.DiagnoseConnectionAtStartupAsync();
        _ = vm.CheckForUpdateAtStartupAsync();
    }

    /// <summary>Runs one batch export; exit code 0 when it ran, 2 when the arguments are wrong.</summary>
    private static int RunHeadless(MainViewModel vm, IReadOnlyList<string> args)
    {
        if (args.Count < 3 || !Enum.TryParse(args[2], true, out DeliverableFormat format))
        {
            Console.Error.WriteLine("Usage: SeltaLor.App --headless <input folder> <output folder> <"
                + string.Join("|", Enum.GetNames(typeof(DeliverableFormat))) + ">");
            return 2;
        }
        Console.WriteLine(vm.RunBatchExportForShot(args[0], args[1], format));
        return 0;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _vm?.CleanupAllRenderedPdfs();
        base.OnExit(e);
    }
}

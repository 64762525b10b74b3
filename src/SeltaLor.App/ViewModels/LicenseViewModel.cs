/*
 * Backs the license panel: it shows the license gate's state as bindable text, flags and brushes,
 * and runs activate, revalidate, release and diagnose through the license service. Each command
 * sets IsBusy, awaits the service, then SetResult or SetMessage turns the outcome into a localized
 * message with a severity color. Every state-derived property reads the gate again on each get and
 * caches nothing, so the UI only updates when RefreshState raises their change notifications. That
 * happens after each operation and whenever the service's StateChanged event fires, which is sent
 * to the UI thread. Detach must be called to drop the service subscription.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using SeltaLor.App.Licensing;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Licensing.Model;
using SeltaLor.Licensing.Offline;

namespace SeltaLor.App.ViewModels;

public sealed class LicenseViewModel : ObservableObject
{
    /// <summary>激活(不论首次或换激活码)成功时触发,供外层刷新功能区可用性。</summary>
    public event Action ActivationSucceeded;

    /// <summary>
    /// Picks one of four brush resource keys in SeverityBrush; Danger comes only from an operation
    /// that reached the server and still failed.
    /// </summary>
    private enum Severity { Neutral, Success, Warning, Danger }

    private readonly ILicenseGate _gate;
    /// <summary>
    /// May be null; then every command except CancelRelease is disabled and each command body
    /// returns at once, while the gate-derived display still works.
    /// </summary>
    private readonly LicenseService _service;

    /// <summary>
    /// Starts empty, so ActivateCommand stays disabled until non-whitespace text is entered.
    /// </summary>
    private string _activationKey = "";
    private bool _isBusy;
    private string _resultText = "";
    private Severity _resultSeverity;
    private bool _confirmingRelease;

    public LicenseViewModel(ILicenseGate gate, LicenseService service)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _service = service;

        // These predicates read IsBusy, ActivationKey and gate state, which is why those setters
        // and RefreshState call InvalidateRequerySuggested to have them re-evaluated.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => _service != null && !IsBusy && !string.IsNullOrWhiteSpace(ActivationKey));
        RevalidateCommand = new AsyncRelayCommand(RevalidateAsync, () => _service != null && !IsBusy && IsActivated);
        DiagnoseCommand = new AsyncRelayCommand(DiagnoseAsync, () => _service != null && !IsBusy);
        ReleaseCommand = new AsyncRelayCommand(ReleaseAsync, () => _service != null && !IsBusy && IsActivated);
        // Release takes two steps: BeginRelease raises the confirmation flag for the inline
        // prompt, and ReleaseCommand clears it and does the work. CancelRelease has no predicate,
        // so it can always close the prompt.
        BeginReleaseCommand = new RelayCommand(() => ConfirmingRelease = true, () => _service != null && !IsBusy && IsActivated);
        CancelReleaseCommand = new RelayCommand(() => ConfirmingRelease = false);

        if (_service != null)
        {
            // The service's event keeps a reference to this view model until Detach removes it.
            _service.StateChanged += OnServiceStateChanged;
        }
    }

    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand RevalidateCommand { get; }
    public AsyncRelayCommand DiagnoseCommand { get; }
    public AsyncRelayCommand ReleaseCommand { get; }
    public RelayCommand BeginReleaseCommand { get; }
    public RelayCommand CancelReleaseCommand { get; }

    /// <summary>释放确认态(帮助弹层内联二步确认)。</summary>
    public bool ConfirmingRelease
    {
        get => _confirmingRelease;
        private set => SetProperty(ref _confirmingRelease, value);
    }

    public string ActivationKey
    {
        get => _activationKey;
        set
        {
            if (SetProperty(ref _activationKey, value))
            {
                // ActivateCommand's predicate depends on the key text, so every real change
                // triggers a requery.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Flipping busy disables or re-enables all service commands at once.
            if (SetProperty(ref _isBusy, value))
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Read live from the gate; change notifications for it come only from RefreshState.
    /// </summary>
    public LicenseState State => _gate.State;

    /// <summary>任意非"未激活"态。</summary>
    public bool IsActivated => _gate.State != LicenseState.NotActivated;

    /// <summary>未激活。</summary>
    public bool IsNotActivated => _gate.State == LicenseState.NotActivated;

    /// <summary>主字段:顶栏胶囊 + 帮助浮层主字段共用。状态文字(已激活/试用中/未激活等)。</summary>
    public string StateText => Localize(StateLabelKey());

    /// <summary>StateText 的语义色,顶栏 chip 文字染色用(状态 token,替裸色)。</summary>
    public System.Windows.Media.Brush StateBrush => SeverityBrush(SeverityFor(_gate.State));

    // ---- 明细字段:浮层展开区,平表无边框,不设区内标题(页面已由 HelpFlyout 给了一个) ----

    /// <summary>版本档(独立版 / 工作室版),未激活不显示整行。</summary>
    public bool ShowEdition => IsActivated;
    /// <summary>
    /// Any edition other than Cabinet shows the Solo text.
    /// </summary>
    public string EditionText => Localize(_gate.Edition == Edition.Cabinet ? "Lic.Edition.Cabinet" : "Lic.Edition.Solo");

    /// <summary>工位数:仅工作室版(席位有限)才显示(solo 是 int.MaxValue 哨兵,独立版不限,显示无意义)。</summary>
    public bool ShowSeats => IsActivated && _gate.Seats > 0 && _gate.Seats != int.MaxValue;
    /// <summary>
    /// Formatted even while ShowSeats hides it, so it may carry the int.MaxValue sentinel.
    /// </summary>
    public string SeatsText => LocalizationManager.F("Lic.Seats", _gate.Seats);

    /// <summary>离线告警(Lic.Banner.Alert 超宽限告警带):条件字段,仅该场景显示。</summary>
    public bool ShowOffline => _gate.State == LicenseState.Active && _gate.MessageKey == "Lic.Banner.Alert";

    // ---- 试用(TrialGreen 档):浮层状态区展示"试用"+剩余天 ----

    /// <summary>授权类型:试用。试用不是一个 LicenseState,是叠在"已激活"上的 flag;仅已激活且为试用时显示。</summary>
    public bool ShowTrial => IsActivated && _gate.IsTrial;
    public string TrialValueText => Localize("Lic.Trial.Value");

    /// <summary>试用剩余天:仅试用中且有剩余时显示(TrialExpired 态由 banner 表达,这里不重复)。</summary>
    public bool ShowTrialDays => _gate.IsTrial && _gate.State == LicenseState.Active && _gate.TrialDaysLeft > 0;
    public string TrialDaysText => LocalizationManager.F("Lic.Trial.DaysLeft", _gate.TrialDaysLeft);

    // ---- 支持期(装饰行):展示到期日,过期只读标注 + 旁注 ----

    /// <summary>授权生效即有的支持期区;未激活不显示。</summary>
    public bool ShowSupport => IsActivated;

    /// <summary>
    /// Null means there is no support-period information; the text then shows the "None" entry and
    /// no note.
    /// </summary>
    private DateTime? SupportUntil => _gate.SupportValidUntilUtc;

    /// <summary>到期既不锁用也不拦下载,仅标"只读":UTC 时刻比较,无支持期信息则为否。</summary>
    private bool SupportExpired => SupportUntil.HasValue && SupportUntil.Value < DateTime.UtcNow;

    /// <summary>无信息走"—";支持期**内**走"X 前版本永久免费";**过期**走"至 X"。日期统一 UTC 口径,不因客户端时区跨日。</summary>
    public string SupportValueText => SupportUntil is not { } u
        ? Localize("Lic.Support.None")
        : LocalizationManager.F(SupportExpired ? "Lic.Support.Expired" : "Lic.Support.Until", FormatDate(u));

    /// <summary>仅已过期显示的旁注(买断语义"终身更新 ≠ 永久维护")。</summary>
    public bool ShowSupportNote => ShowSupport && SupportExpired;
    public string SupportNoteText => Localize("Lic.Support.Note");

    /// <summary>
    /// ToUniversalTime leaves a Utc value unchanged but treats a Local or Unspecified value as
    /// local time and shifts it. The date then uses a fixed invariant pattern, so it does not
    /// depend on the UI culture.
    /// </summary>
    private static string FormatDate(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    // ---- 状态详情:textOnly 平文字一行 ----
    public string DetailText => DetailFor(_gate.State, _gate.MessageKey);
    /// <summary>
    /// DetailFor returns an empty string for Active unless the message key is the alert key, so the
    /// row hides in that case.
    /// </summary>
    public bool ShowDetail => !string.IsNullOrEmpty(DetailText);

    /// <summary>
    /// ShowResult depends on _resultText, so it is raised here by hand.
    /// </summary>
    public string ResultText { get => _resultText; private set { SetProperty(ref _resultText, value); OnPropertyChanged(nameof(ShowResult)); } }
    public bool ShowResult => !string.IsNullOrEmpty(_resultText);
    /// <summary>
    /// Has no setter; SetMessage raises its change after it updates _resultSeverity.
    /// </summary>
    public System.Windows.Media.Brush ResultBrush => SeverityBrush(_resultSeverity);

    // ------------------------------------------------------------------ 命令体

    private async Task ActivateAsync()
    {
        // Repeats the CanExecute check in case the command is run directly.
        if (_service == null) { return; }
        // Set before the await so a second click is blocked; the finally clears it even if the
        // service throws, and the exception still propagates.
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters and
            // ActivationSucceeded run on the UI thread.
            LicenseOpResult r = await _service.ActivateAsync(ActivationKey.Trim(), Environment.MachineName).ConfigureAwait(true);
            SetResult(r, "Lic.Result.Activated");
            if (r.Success)
            {
                // Cleared only on success, so a failed key stays in the box for correction;
                // clearing it also disables ActivateCommand again.
                ActivationKey = "";
                ActivationSucceeded?.Invoke();
            }
        }
        finally { IsBusy = false; }
    }

    private async Task RevalidateAsync()
    {
        if (_service == null) { return; }
        IsBusy = true;
        try
        {
            LicenseOpResult r = await _service.RevalidateAsync().ConfigureAwait(true);
            SetResult(r, "Lic.Result.Revalidated");
        }
        finally { IsBusy = false; }
    }

    private async Task ReleaseAsync()
    {
        if (_service == null) { return; }
        // Closes the inline prompt before the call, whether or not the release succeeds.
        ConfirmingRelease = false;
        IsBusy = true;
        try
        {
            LicenseOpResult r = await _service.ReleaseSelfAsync().ConfigureAwait(true);
            SetResult(r, "Lic.Result.Released");
        }
        finally { IsBusy = false; }
    }

    private async Task DiagnoseAsync()
    {
        if (_service == null) { return; }
        IsBusy = true;
        try
        {
            // Any transport class not listed, including a value added later, is reported as no
            // internet.
            switch (await _service.DiagnoseAsync().ConfigureAwait(true))
            {
                case TransportClass.Ok:
                    SetMessage("Lic.Conn.Ok", Severity.Success);
                    break;
                case TransportClass.TlsFailed:
                    SetMessage("Lic.Conn.TlsFailed", Severity.Warning);
                    break;
                case TransportClass.HttpError:
                    SetMessage("Lic.Conn.ServerError", Severity.Warning);
                    break;
                default:
                    SetMessage("Lic.Conn.NoInternet", Severity.Warning);
                    break;
            }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Both branches call RefreshState, because an operation can change the gate's state even when
    /// it fails.
    /// </summary>
    private void SetResult(LicenseOpResult r, string successKey)
    {
        if (r.Success)
        {
            SetMessage(successKey, Severity.Success);
            RefreshState();
            return;
        }

        // A transport failure means the server was not reached, so it is shown as Warning. A
        // failure with Transport Ok is an answer from the server, so it is shown as Danger.
        Severity sev = r.Transport != TransportClass.Ok ? Severity.Warning : Severity.Danger;
        // A server error code wins over the message key. ErrorCode "invalid_license" becomes
        // "Lic.Err.invalid_license". With no code, a null or empty MessageKey localizes to "" and
        // the result row hides.
        string key = !string.IsNullOrEmpty(r.ErrorCode) ? "Lic.Err." + r.ErrorCode : r.MessageKey;
        SetMessage(key, sev);
        RefreshState();
    }

    private void SetMessage(string messageKey, Severity sev)
    {
        // Set before ResultText so the brush matches the new text. ResultBrush is raised even when
        // the text itself did not change.
        _resultSeverity = sev;
        ResultText = Localize(messageKey);
        OnPropertyChanged(nameof(ResultBrush));
    }

    // ------------------------------------------------------------------ 联动

    /// <summary>门控状态变化时回 UI 线程刷新区块 + 按钮可用性。</summary>
    private void OnServiceStateChanged()
    {
        // Current can be null, for example when no WPF application is running; the refresh then
        // runs directly on the calling thread.
        System.Windows.Threading.Dispatcher d = System.Windows.Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess())
        {
            // Queued asynchronously; the event handler returns without waiting for the refresh.
            d.BeginInvoke(new Action(RefreshState));
            return;
        }

        RefreshState();
    }

    /// <summary>
    /// Must list every property that reads the gate; a new gate-derived property that is not added
    /// here will show stale values.
    /// </summary>
    public void RefreshState()
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsActivated));
        OnPropertyChanged(nameof(IsNotActivated));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(StateBrush));
        OnPropertyChanged(nameof(ShowEdition));
        OnPropertyChanged(nameof(EditionText));
        OnPropertyChanged(nameof(ShowSeats));
        OnPropertyChanged(nameof(SeatsText));
        OnPropertyChanged(nameof(ShowOffline));
        OnPropertyChanged(nameof(ShowTrial));
        OnPropertyChanged(nameof(TrialValueText));
        OnPropertyChanged(nameof(ShowTrialDays));
        OnPropertyChanged(nameof(TrialDaysText));
        OnPropertyChanged(nameof(ShowSupport));
        OnPropertyChanged(nameof(SupportValueText));
        OnPropertyChanged(nameof(ShowSupportNote));
        OnPropertyChanged(nameof(SupportNoteText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(ShowDetail));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>摘掉对 license service 的订阅。</summary>
    public void Detach()
    {
        // Removing a handler that is not attached does nothing, so calling this more than once
        // does no harm.
        if (_service != null)
        {
            _service.StateChanged -= OnServiceStateChanged;
        }
    }

    // ------------------------------------------------------------------ 文案 / 状态映射

    private static Severity SeverityFor(LicenseState s) => s switch
    {
        LicenseState.NotActivated => Severity.Neutral,
        LicenseState.Active => Severity.Success,
        _ => Severity.Warning,
    };

    /// <summary>语义色 token(WPF 资源,主题切换实时跟随;兜底项 DimGray)。</summary>
    private static System.Windows.Media.Brush SeverityBrush(Severity sev)
    {
        string key = sev switch
        {
            Severity.Success => "StatusSuccessInk",
            Severity.Warning => "StatusWarningInk",
            Severity.Danger => "StatusDangerInk",
            _ => "StatusNeutralInk",
        };
        // The resource indexer yields null for a missing key, and Current may be null; either case
        // falls back to DimGray. The lookup runs on each get, so a theme change only appears after
        // the property's change is raised.
        return System.Windows.Application.Current?.Resources[key] as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.DimGray;
    }

    /// <summary>试用态(Active + IsTrial)标"试用中",与激活版的"已激活"区分;否则按枚举映射。</summary>
    private string StateLabelKey() =>
        _gate.State == LicenseState.Active && _gate.IsTrial ? "Lic.State.TrialActive" : StateKey(_gate.State);

    /// <summary>按枚举映射状态文案键。</summary>
    private static string StateKey(LicenseState s) => s switch
    {
        LicenseState.Active => "Lic.State.Active",          // 已激活
        LicenseState.Blocked => "Lic.State.Blocked",
        LicenseState.Revoked => "Lic.State.Revoked",
        LicenseState.TrialExpired => "Lic.State.TrialExpired",
        LicenseState.TamperSuspected => "Lic.State.Tamper",
        _ => "Lic.State.NotActivated",
    };

    /// <summary>状态详情映射:每态固定文案。</summary>
    private static string DetailFor(LicenseState s, string messageKey) => s switch
    {
        LicenseState.Active => messageKey == "Lic.Banner.Alert" ? Localize("Lic.Detail.Grace") : "",
        LicenseState.Blocked => Localize("Lic.Detail.Blocked"),
        LicenseState.Revoked => Localize("Lic.Detail.Revoked"),
        LicenseState.TrialExpired => Localize("Lic.Detail.TrialExpired"),
        LicenseState.TamperSuspected => Localize("Lic.Detail.Tamper"),
        _ => Localize("Lic.Detail.NotActivated"),
    };

    /// <summary>
    /// LocalizationManager.L is taken to return the key itself when no text exists, and the v !=
    /// key check tells a hit from a miss.
    /// </summary>
    private static string Localize(string key)
    {
        if (string.IsNullOrEmpty(key)) { return ""; }
        string v = LocalizationManager.L(key);
        if (v != key) { return v; }

        // 兜底檢查：如果是 Lic.Verify.* 返回 Lic.Err.invalid_license，否则 Lic.Err.Unknown
        if (key.StartsWith("Lic.Verify.")) { return LocalizationManager.L("Lic.Err.invalid_license"); }
        // A missing "Lic.Err.foo" thus shows the Lic.Err.Unknown text rather than the raw key.
        if (key.StartsWith("Lic.Err.")) { return LocalizationManager.L("Lic.Err.Unknown"); }
        // Missing keys outside both prefixes come back as the raw key text.
        return v;
    }
}

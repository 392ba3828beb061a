/*
 * Runs the startup update check and shows its steps, either as a fixed-size dialog or, when the
 * tray option is on and the main shell is hidden, as a small topmost toast near the tray. Both
 * layouts share one flow: once the content loads, CheckVersionAsync tests the network, reads the
 * server version with retries, and compares it to this assembly's version. SetStep, SetStatus,
 * SetBusy and ShowButtons update whichever controls exist for the active layout. An equal version
 * sets IsUpToDate, closes the window and raises Finished. A different version blocks closing and
 * starts the updater, which exits the app on success. RunSilentCheckAsync runs the same comparison
 * with no window.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using lanneren.Services;
using UIColors = Microsoft.UI.Colors;

namespace lanneren.Engine.Windows {
/// <summary>
/// Dark startup check window using the shared AppWindowBase chrome.
/// Tray-optimized mode renders the same content inside a bottom-right Toast surface.
/// </summary>
public sealed partial class UpdateWindow : AppWindowBase
{
    /// <summary>
    /// Chosen once in the constructor and never changed; it decides which layout is shown and which
    /// controls the helpers update.
    /// </summary>
    public bool IsMiniMode { get; private set; }
    /// <summary>
    /// Upper bound on earlier status titles kept in the toast's step list; the oldest one is
    /// dropped first.
    /// </summary>
    private const int MaxMiniHistory = 4;
    private int _miniPercent;
    /// <summary>
    /// Bound to MiniStepsList in the constructor, so adding or removing items updates the toast
    /// directly.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<string> _miniHistory =
        new System.Collections.ObjectModel.ObservableCollection<string>();
    /// <summary>
    /// Becomes true once a newer server version is found; from then on Minimize_func and Exit_func
    /// do nothing.
    /// </summary>
    public bool BlocksStartup { get; private set; }
    public event Action? Finished;

    /// <summary>
    /// Step colours used by SetStep: a grey dot for pending steps, a green dot for active or done
    /// steps, and a red dot for errors, with bright or muted label text.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush PendingBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 74, 74, 74));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ActiveBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 108, 190, 69));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush MuteBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 110, 110, 110));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TextBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 242, 242, 242));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ErrorBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 211, 74, 74));

    public UpdateWindow()
    {
        // The culture is applied before InitializeComponent, so it is already set when the XAML
        // content and its localized strings are created.
        StartupPipeline.ApplyCulture();

        InitializeComponent();
        UseSolidDialogChrome();
        Title = "LanneRen - Update Check";

        if (MiniStepsList != null) MiniStepsList.ItemsSource = _miniHistory;
        IsMiniMode = ShouldUseMiniMode();

        if (IsMiniMode)
            ApplyMiniChrome();
        else
        {
            SetTitleBar(TitleBar);
            SetSize(460, 420);
            CenterOnScreen();
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
            }
        }

        if (IsMiniMode)
        {
            MiniCard.Loaded += OnMiniLoaded;
            // A handler attached after the card has loaded would never run, so in that case it is
            // called straight away.
            if (MiniCard.IsLoaded)
                OnMiniLoaded(MiniCard, new RoutedEventArgs());
        }
        else
        {
            RootBorder.Loaded += OnRootLoaded;
        }
    }

    public static bool ShouldUseMiniMode()
    {
        // Only in tray-optimize mode while the main shell is hidden.
        return App.Current is App app
               && app.TrayOptimizeProgressPopup
               && app.IsMainShellHidden();
    }

    /// <summary>
    /// Silent, no-UI update probe, used while the main shell is hidden.
    /// </summary>
    public static bool ShouldRunSilentCheck()
    {
        return App.Current is App app && app.IsMainShellHidden();
    }

    /// <summary>
    /// Performs the comparison with no UI and swallows every exception. An equal version only sets
    /// IsUpToDate. A well-formed different version starts the updater and exits the app once the
    /// updater is confirmed.
    /// </summary>
    public static async Task RunSilentCheckAsync(App app)
    {
        try
        {
            var fn = new Functions();
            if (fn.CheckForInternetConnection() == "Error") return;

            var raw = await fn.CheckVersionAsync();
            var server = (raw ?? "").Trim().Trim('"');
            var parts = server.Split('.');
            for (var i = 1; i < 8 && parts.Length != 4; i++)
            {
                await Task.Delay(1200);
                raw = await fn.CheckVersionAsync();
                server = (raw ?? "").Trim().Trim('"');
                parts = server.Split('.');
            }
            var local = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

            if (string.Equals(server, local, StringComparison.OrdinalIgnoreCase))
            {
                app.IsUpToDate = true;
                return;
            }

            // Unlike the visible check, a malformed reply never launches the updater here; the
            // probe simply gives up.
            if (string.IsNullOrWhiteSpace(server) || server == "Error" || parts.Length != 4)
                return;

            (bool ok, string text) launch = await UpdaterLaunchHelper.StartAndConfirmAsync("");
            // The updater flag is set before Exit, so code that runs during shutdown can tell that
            // the updater was started.
            if (launch.ok)
            {
                app.UpdaterProcessStarted = true;
                Application.Current.Exit();
            }
        }
        catch { }
    }

    /// <summary>
    /// Toast sits near the tray; once loaded it is positioned and the check starts.
    /// </summary>
    private void OnMiniLoaded(object sender, RoutedEventArgs e)
    {
        MiniCard.Loaded -= OnMiniLoaded;
        // The handler detaches itself, so it runs once per window. Any later start goes through
        // StartMiniAfterShow instead.
        if (!IsMiniMode) return;

        PositionNearTray();
        _ = CheckVersionAsync();
    }

    private void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        RootBorder.Loaded -= OnRootLoaded;
        if (IsMiniMode) return;

        HeroVersionText.Text = LocalBuildLabel();
        TryResizeToDip(460, 420);
        CenterOnScreen();
        _ = CheckVersionAsync();
    }

    /// <summary>
    /// Converts device-independent size to pixels using the XamlRoot scale. For example, at scale
    /// 1.5, 460×420 becomes 690×630. A missing or zero scale falls back to 1.0.
    /// </summary>
    private void TryResizeToDip(int dipWidth, int dipHeight)
    {
        var scale = Content?.XamlRoot?.RasterizationScale ?? 0.0;
        if (scale <= 0) scale = 1.0;
        SetSize(Math.Max(1, (int)Math.Round(dipWidth * scale)),
                Math.Max(1, (int)Math.Round(dipHeight * scale)));
    }

    /// <summary>
    /// Stops CheckVersionAsync from running twice at once. The early-return paths reset it so Retry
    /// can start a new run.
    /// </summary>
    private bool _checkStarted;

    private static string LocalBuildLabel()
    {
        var local = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        return string.Format(
            lanneren.Core.LangExtension.Get("update_check_version_this", "This build {0}"),
            local);
    }

    /// <summary>
    /// Ignored while BlocksStartup is set, so the user cannot hide or close the window while an
    /// update is pending.
    /// </summary>
    private void Minimize_func(object sender, RoutedEventArgs e) {
        if (BlocksStartup) return;
        if (AppWindow.Presenter is OverlappedPresenter p) p.Minimize();
    }
    private void Exit_func(object sender, RoutedEventArgs e) {
        if (BlocksStartup) return;
        Close();
    }

    /// <summary>
    /// Called by the Update button and also directly at the end of CheckVersionAsync. On success it
    /// marks the updater as started and exits the app. On failure it marks the ready step red and
    /// offers both Retry and Update.
    /// </summary>
    private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        SetStatus(lanneren.Properties.Langs.lang.update_check_updater_find, "Updater_LanneRen.exe");
        var result = await UpdaterLaunchHelper.StartAndConfirmAsync("");
        if (result.ok)
        {
            SetStep(DotReady, LabelReady, StepState.Done);
            SetBusy(false);
            SetStatus(lanneren.Properties.Langs.lang.update_check_updater_ok, "Updater_LanneRen.exe");
            if (Application.Current is App appInst)
                appInst.UpdaterProcessStarted = true;
            Application.Current.Exit();
        }
        else
        {
            SetBusy(false);
            SetStep(DotReady, LabelReady, StepState.Error);
            SetStatus(lanneren.Properties.Langs.lang.update_check_updater_fail, result.text);
            ShowButtons(retry: true, update: true);
        }
    }

    /// <summary>
    /// Discards the task; the _checkStarted guard turns a click during a running check into a
    /// no-op.
    /// </summary>
    private void RetryBtn_Click(object sender, RoutedEventArgs e) => _ = CheckVersionAsync();

    private async Task CheckVersionAsync()
    {
        if (_checkStarted) return;
        _checkStarted = true;
        // Each run resets all four steps, so a retry after an error starts again from the network
        // step.
        ShowButtons(retry: false, update: false);
        SetBusy(true);

        SetStep(DotNetwork, LabelNetwork, StepState.Active);
        SetStep(DotServer, LabelServer, StepState.Pending);
        SetStep(DotCompare, LabelCompare, StepState.Pending);
        SetStep(DotReady, LabelReady, StepState.Pending);
        SetStatus(lanneren.Properties.Langs.lang.update_check_network, LocalBuildLabel());

        var fn = new Functions();
        if (fn.CheckForInternetConnection() == "Error")
        {
            SetStep(DotNetwork, LabelNetwork, StepState.Error);
            SetBusy(false);
            SetStatus(lanneren.Properties.Langs.lang.NoInternetConnection, lanneren.Properties.Langs.lang.update_check_network);
            ShowButtons(retry: true, update: false);
            // The flag is cleared before returning, so the Retry button shown here can start
            // another check.
            _checkStarted = false;
            return;
        }

        SetStep(DotNetwork, LabelNetwork, StepState.Done);
        SetStep(DotServer, LabelServer, StepState.Active);
        SetStatus(lanneren.Properties.Langs.lang.update_check_server, "");

        var raw = await fn.CheckVersionAsync();
        var server = (raw ?? "").Trim().Trim('"');
        var serverParts = server.Split('.');

        // Server hiccup / early read: re-read a few times until it looks like a full version
        for (int attempt = 1; attempt < 11 && serverParts.Length != 4; attempt++)
        {
            SetStatus(string.Format(lanneren.Properties.Langs.lang.update_check_retry, attempt), "");
            // Each retry waits 1.5 s before the read and 0.5 s after it, so ten failed retries add
            // about 20 s.
            await Task.Delay(1500);
            raw = await fn.CheckVersionAsync();
            server = (raw ?? "").Trim().Trim('"');
            serverParts = server.Split('.');
            await Task.Delay(500);
        }

        string local = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

        // A server that gave no version ("Error" or empty) after every retry is no update: the
        // server step fails and Retry comes back, as on the no-network path. Any other mismatch
        // is treated as an available update.
        if (string.IsNullOrWhiteSpace(server) || server == "Error")
        {
            SetStep(DotServer, LabelServer, StepState.Error);
            SetBusy(false);
            SetStatus(lanneren.Core.LangExtension.Get("update_check_server_fail", "The server did not give a version. Try again."), lanneren.Properties.Langs.lang.update_check_server);
            ShowButtons(retry: true, update: false);
            _checkStarted = false;
            return;
        }
        SetStep(DotServer, LabelServer, StepState.Done);
        SetStep(DotCompare, LabelCompare, StepState.Active);
        SetStatus(string.Format(lanneren.Properties.Langs.lang.update_check_version_server, server), server);

        // The versions are compared as whole strings, ignoring case, not number by number. Any
        // mismatch, older or newer, falls through to the update path below.
        if (string.Equals(server, local, StringComparison.OrdinalIgnoreCase))
        {
            SetStep(DotCompare, LabelCompare, StepState.Done);
            SetStep(DotReady, LabelReady, StepState.Done);
            SetBusy(false);
            SetStatus(lanneren.Properties.Langs.lang.update_check_uptodate, local);

            if (Application.Current is App appIdle)
                appIdle.IsUpToDate = true;

            // A short pause keeps the up-to-date status visible before the window goes away. The
            // toast stays a little longer than the dialog.
            await Task.Delay(IsMiniMode ? 700 : 420);
            DismissShell();
            return;
        }

        SetStep(DotCompare, LabelCompare, StepState.Done);
        SetStep(DotReady, LabelReady, StepState.Active);
        if (UpdateTextNew != null) UpdateTextNew.Text = lanneren.Properties.Langs.lang.NewVersionIsReady + " " + server;
        SetStatus(lanneren.Properties.Langs.lang.update_check_available, server);
        // The order matters: startup is blocked and closing is disabled before the updater is
        // launched, so the user cannot dismiss the window first.
        BlocksStartup = true;
        SetCloseAllowed(false);
        ShowButtons(retry: false, update: true);
        SetBusy(false);
        _checkStarted = false;

        // The update is started automatically. The Update button shown above only matters if this
        // launch fails and it is shown again.
        UpdateBtn_Click(this, new RoutedEventArgs());
    }

    private void SetStatus(string title, string detail)
    {
        // Every named element is null-checked because each layout uses a different subset of
        // controls.
        if (UpdateText != null) UpdateText.Text = title ?? "";
        if (UpdateTextAddon != null) UpdateTextAddon.Text = detail ?? "";

        if (IsMiniMode)
        {
            // The old toast title is read before it is overwritten, so it can be pushed into the
            // history list as a finished step.
            var previous = MiniStatusText?.Text ?? "";
            if (MiniStatusText != null) MiniStatusText.Text = title ?? "";
            if (MiniDetailText != null) MiniDetailText.Text = detail ?? "";
            PushMiniHistory(previous, title);
            SetMiniPercentFromStatus(title);
            PositionNearTray();
        }
    }

    private void SetBusy(bool busy)
    {
        if (CheckProgress != null)
        {
            // The dialog bar spins while busy and fills to 100 when idle.
            CheckProgress.IsIndeterminate = busy;
            if (!busy) CheckProgress.Value = 100;
        }

        if (MiniProgress != null)
        {
            // The mini bar mirrors _miniPercent instead of running indeterminate.
            MiniProgress.IsIndeterminate = false;
            // While busy, the toast bar shows at least 8 percent. For example, with _miniPercent
            // at 0 it shows 8, and when idle it shows 100.
            MiniProgress.Value = busy ? Math.Max(_miniPercent, 8) : 100;
        }
    }

    private void ShowButtons(bool retry, bool update)
    {
        if (IsMiniMode)
        {
            // The toast has no Update button; only the Retry row is shown or hidden, and the
            // update flag is ignored.
            if (MiniActions != null) MiniActions.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            if (MiniRetry != null) MiniRetry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            PositionNearTray();
        }
        else
        {
            RetryBtn.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            UpdateBtn.Visibility = update ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void SetCloseAllowed(bool allowed)
    {
        if (TitleCloseBtn != null)
            TitleCloseBtn.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        // Besides hiding the close button, this also turns off the minimize ability of the
        // presenter.
        if (AppWindow.Presenter is OverlappedPresenter op)
            op.IsMinimizable = allowed;
    }

    private void ApplyMiniChrome()
    {
        Title = "LanneRen";
        RootBorder.Visibility = Visibility.Collapsed;
        MiniCard.Visibility = Visibility.Visible;

        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
            op.IsAlwaysOnTop = true;
        }

        // Must not show as a normal app window in taskbar/alt-tab.
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        UseToastChrome(false);

        // The toast is re-set as topmost and non-activating every time it is activated. The
        // handler is removed when the window closes.
        Activated += OnMiniActivatedKeepNoActivate;
        Closed += (_, _) => Activated -= OnMiniActivatedKeepNoActivate;
    }

    public void DismissShell()
    {
        try
        {
            // The toast is dismissed through SafeDismiss, while the dialog is closed normally.
            // Finished is raised either way, even if dismissal throws.
            if (IsMiniMode) SafeDismiss();
            else Close();
        }
        catch { }
        try { Finished?.Invoke(); } catch { }
    }

    /// <summary>
    /// Lets the caller start the toast check after showing the window. If a check is already
    /// running, the _checkStarted guard makes this call a no-op.
    /// </summary>
    public void StartMiniAfterShow()
    {
        if (!IsMiniMode) return;
        PositionNearTray();
        _ = CheckVersionAsync();
    }

    private void OnMiniActivatedKeepNoActivate(object sender, WindowActivatedEventArgs e)
    {
        // Deactivation is ignored; only activation re-applies the non-activating topmost style.
        if (e.WindowActivationState == WindowActivationState.Deactivated) return;
        try { WindowDwmHelper.ApplyNoActivateTopMost(this); } catch { }
    }

    private void PushMiniHistory(string previous, string next)
    {
        // Blank titles, unchanged titles and the "…" placeholder are never recorded.
        if (string.IsNullOrWhiteSpace(previous) ||
            string.Equals(previous, next, StringComparison.Ordinal) ||
            previous == "…")
            return;
        // A title already at the end of the list is not added twice. For example, with history [A,
        // B], pushing B does nothing, while pushing C gives [A, B, C].
        if (_miniHistory.Count > 0 &&
            string.Equals(_miniHistory[_miniHistory.Count - 1], previous, StringComparison.Ordinal))
            return;

        _miniHistory.Add(previous);
        while (_miniHistory.Count > MaxMiniHistory)
            _miniHistory.RemoveAt(0);
    }

    private void SetMiniPercentFromStatus(string title)
    {
        // The toast percentage is taken from which localized title is shown. For example, the
        // server title gives 42 and the up-to-date title gives 100. Any title not listed, such as
        // a formatted retry message, falls back to 12.
        int p = 12;
        if (!string.IsNullOrEmpty(title))
        {
            if (title == lang.update_check_network || title == lang.NoInternetConnection) p = 18;
            else if (title == lang.update_check_network_ok || title == lang.update_check_server) p = 42;
            else if (title == lang.update_check_compare) p = 68;
            else if (title == lang.update_check_uptodate || title == lang.update_check_available) p = 100;
            else if (title == lang.update_check_updater_find || title == lang.update_check_updater_dl) p = 80;
            else if (title == lang.update_check_updater || title == lang.update_check_updater_ok) p = 100;
        }
        _miniPercent = p;
        if (MiniProgress != null) MiniProgress.Value = p;
        if (MiniPercentText != null) MiniPercentText.Text = p.ToString() + "%";
    }

    private void PositionNearTray()
    {
        if (!IsMiniMode) return;
        try
        {
            // Errors while placing the toast are swallowed so they cannot stop the check.
            TrayIconAnchorHelper.MoveToastWindow(this, TrayIconAnchorHelper.GetToastPixelSize(), 0);
        }
        catch { /* safe: do not break update */ }
    }

    private enum StepState { Pending, Active, Done, Error }

    private static void SetStep(
        Microsoft.UI.Xaml.Shapes.Ellipse dot,
        Microsoft.UI.Xaml.Controls.TextBlock label,
        StepState state)
    {
        // A missing dot or label is skipped, because the step controls may be absent from the
        // active layout.
        if (dot == null || label == null) return;
        switch (state)
        {
            case StepState.Active:
                dot.Fill = ActiveBrush;
                label.Foreground = TextBrush;
                break;
            case StepState.Done:
                dot.Fill = ActiveBrush;
                label.Foreground = MuteBrush;
                break;
            case StepState.Error:
                dot.Fill = ErrorBrush;
                label.Foreground = TextBrush;
                break;
            default:
                dot.Fill = PendingBrush;
                label.Foreground = MuteBrush;
                break;
        }
    }
}
}

/*
 * Offers an update in a small non-activating window near the tray when the version string fetched
 * from the server differs from the running assembly's version. StartBackgroundCheck runs one check
 * per process and retries the fetch until the string has four dot-separated segments. A mismatch
 * is stored in _pendingVersion and handed to the UI thread. While a fullscreen game or an active
 * pro engine is detected, showing is deferred, and a repeating two-second timer retries until the
 * toast is placed or the pending version is cleared. Clicking Update starts the updater and exits
 * the app on success; on failure it restores the button and shows an error.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using global::Windows.Foundation;

namespace lanneren.Engine.Windows;

public sealed partial class UpdateAvailableToast : AppWindowBase
{
    public const int ToastDipWidth = 292;
    public const int ToastDipHeight = 96;
    private const int PollMs = 2000;

    /// <summary>
    /// Single toast window, created lazily in TryPresent and reused for every later presentation.
    /// </summary>
    private static UpdateAvailableToast? _instance;
    /// <summary>
    /// Zero or one; set through Interlocked so StartBackgroundCheck launches at most one check.
    /// </summary>
    private static int _checkStarted;
    /// <summary>
    /// Version waiting to be shown; only a confirmed updater start clears it, so withdrawing the
    /// window keeps the offer alive.
    /// </summary>
    private static string? _pendingVersion;
    private bool _placed;
    private bool _answered;
    private bool _showBusy;
    /// <summary>
    /// Set when a withdraw arrives while ShowNearTray is running, so that its finally block hides
    /// the window afterwards.
    /// </summary>
    private bool _hideAfterShow;
    private bool _updating;
    private DispatcherQueueTimer? _placeRetryA;
    private DispatcherQueueTimer? _placeRetryB;
    private static DispatcherQueueTimer? _pollTimer;

    /// <summary>
    /// True while a version waits to be shown, or while the toast is placed and unanswered.
    /// </summary>
    public static bool IsPendingOrVisible =>
        !string.IsNullOrWhiteSpace(_pendingVersion) ||
        (_instance is not null && _instance._placed && !_instance._answered);

    public UpdateAvailableToast()
    {
        this.InitializeComponent();
        UseToastChrome(false);
        TitleText.Text = LangExtension.Get("update_check_available", "New version is ready");
        UpdateBtn.Content = LangExtension.Get("update_toast_action", "Update");

        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }

        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
    }

    public static void StartBackgroundCheck()
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app) return;
        // CompareExchange returns the previous value, so only the first caller sees 0 and starts
        // the check.
        if (Interlocked.CompareExchange(ref _checkStarted, 1, 0) != 0) return;
        _ = CheckAndOfferAsync(app);
    }

    /// <summary>
    /// Fire-and-forget wrapper; exceptions stay in the returned task and are not observed.
    /// </summary>
    public static void WithdrawBecauseGameReturned() => _ = WithdrawBecauseGameReturnedAsync();

    public static Task WithdrawBecauseGameReturnedAsync()
    {
        var tcs = new TaskCompletionSource();
        RunOnUi(() =>
        {
            try
            {
                _instance?.WithdrawUiKeepPending();
                EnsurePoll();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    public static void FlushPending() => RunOnUi(TryPresent);

    private static async Task CheckAndOfferAsync(App app)
    {
        try
        {
            var fn = new Functions();
            if (fn.CheckForInternetConnection() == "Error") return;

            // A null result becomes empty, and surrounding whitespace and double quotes are
            // stripped.
            string version = (await fn.CheckVersionAsync().ConfigureAwait(true) ?? "").Trim().Trim('"');
            var segments = version.Split('.');
            var t = 1;
            // Makes up to ten more attempts, about two seconds apart, until the string has four
            // segments. After that, the last value is used even if it is still malformed.
            for (; segments.Length != 4 && t < 11; t++)
            {
                await Task.Delay(1500).ConfigureAwait(true);
                version = (await fn.CheckVersionAsync().ConfigureAwait(true) ?? "").Trim().Trim('"');
                segments = version.Split('.');
                await Task.Delay(500).ConfigureAwait(true);
            }

            var installed = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
            if (string.Equals(version, installed, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(version) || version == "Error")
            {
                app.IsUpToDate = true;
                return;
            }

            // Offer touches static state that the UI-thread timer also reads, so it is marshalled
            // to the UI thread.
            RunOnUi(() => Offer(version));
        }
        catch { }
    }

    private static void Offer(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        _pendingVersion = version.Trim();
        TryPresent();
    }

    private static void TryPresent()
    {
        var version = _pendingVersion;
        if (string.IsNullOrWhiteSpace(version)) return;
        if (ShouldWaitForDesktop())
        {
            EnsurePoll();
            return;
        }

        // Reuses the existing window, so Present must refresh every text it shows.
        _instance ??= new UpdateAvailableToast();
        _instance.Present(version);
    }

    private static bool ShouldWaitForDesktop()
    {
        if (UpsellDeferralHelper.IsForegroundFullscreenGame()) return true;
        return OptimizeRunner.HasActiveProEngine(Microsoft.UI.Xaml.Application.Current as App);
    }

    /// <summary>
    /// Keeps at most one poll timer. Each tick stops polling if nothing is pending, hides the toast
    /// while the desktop is busy, and otherwise tries to present again.
    /// </summary>
    private static void EnsurePoll()
    {
        if (_pollTimer is not null) return;
        var timer = UiDispatcher.Queue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(PollMs);
        timer.IsRepeating = true;
        timer.Tick += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_pendingVersion))
            {
                StopPoll();
                return;
            }

            if (ShouldWaitForDesktop())
            {
                _instance?.WithdrawUiKeepPending();
                return;
            }

            TryPresent();
        };
        _pollTimer = timer;
        timer.Start();
    }

    private static void StopPoll()
    {
        // The field is cleared before Stop, so a nested call sees no timer and Stop errors are
        // swallowed.
        var t = _pollTimer;
        _pollTimer = null;
        if (t is null) return;
        try { t.Stop(); } catch { }
    }

    private static void RunOnUi(Action action)
    {
        // Already on the UI thread, the action runs synchronously; otherwise it is queued and runs
        // later.
        if (UiDispatcher.CheckAccess())
        {
            action();
            return;
        }

        UiDispatcher.BeginInvoke(action);
    }

    private void Present(string version)
    {
        // Once the user has answered or an update is starting, later presents are ignored.
        if (_answered || _updating) return;

        if (ShouldWaitForDesktop())
        {
            EnsurePoll();
            return;
        }

        TitleText.Text = LangExtension.Get("update_check_available", "New version is ready");
        DetailText.Text = string.Format(LangExtension.Get("update_check_version_server", "Server {0}"), version);
        UpdateBtn.Content = LangExtension.Get("update_toast_action", "Update");
        UpdateBtn.IsEnabled = true;

        ShowNearTray();
        // Polling stops only if placement got past the steps that can throw, since _placed is set
        // after them.
        if (_placed) StopPoll();
    }

    public override void SafeDismiss()
    {
        StopPlaceRetries();
        _placed = false;
        CancelPendingToastPaint();
        try { WindowDwmHelper.HideWindow(this); } catch { }
    }

    private void ShowNearTray()
    {
        // Marks the show as in progress so WithdrawUiKeepPending defers its hide to the finally
        // block.
        _showBusy = true;
        try
        {
            StopPlaceRetries();
            WindowDwmHelper.ShowNoActivate(this);
            ForceClientPaint();
            PlaceOnPrimaryTray();
            _placed = true;
            // Placement is repeated on the next dispatcher turn and at 50 and 200 ms, in addition
            // to the immediate call.
            DispatcherQueue.TryEnqueue(PlaceOnPrimaryTray);
            SchedulePlaceRetry(50);
            SchedulePlaceRetry(200);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("UpdateAvailableToast.ShowNearTray", ex);
        }
        finally
        {
            _showBusy = false;
            // Hides the toast if a withdraw arrived mid-show or the user has already answered.
            if (_hideAfterShow || _answered) SafeDismiss();
        }
    }

    private void WithdrawUiKeepPending()
    {
        if (_showBusy)
        {
            _hideAfterShow = true;
            return;
        }
        SafeDismiss();
    }

    private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_answered || _updating) return;
        _updating = true;
        UpdateBtn.IsEnabled = false;
        UpdateBtn.Content = LangExtension.Get("update_check_updater", "Starting updater");

        // ConfigureAwait(true) resumes on the UI thread, which the button and text updates below
        // require.
        var (ok, err) = await UpdaterLaunchHelper.StartAndConfirmAsync("").ConfigureAwait(true);
        if (ok)
        {
            _answered = true;
            // Cleared before exiting so IsPendingOrVisible reports false and the poll timer stops.
            _pendingVersion = null;
            StopPoll();
            if (Microsoft.UI.Xaml.Application.Current is App app) app.UpdaterProcessStarted = true;
            SafeDismiss();
            Microsoft.UI.Xaml.Application.Current.Exit();
            return;
        }

        // On failure the pending version stays set, so the offer can be retried.
        _updating = false;
        UpdateBtn.IsEnabled = true;
        UpdateBtn.Content = LangExtension.Get("update_toast_action", "Update");
        DetailText.Text = err ?? LangExtension.Get("update_check_updater_fail", "Updater did not start.");
    }

    private void PlaceOnPrimaryTray()
    {
        try { TrayIconAnchorHelper.MoveToastWindow(this, GetPixelSize(), 0); }
        catch { }
    }

    private static global::Windows.Graphics.SizeInt32 GetPixelSize() =>
        TrayIconAnchorHelper.GetToastPixelSize(ToastDipWidth, ToastDipHeight);

    private void SchedulePlaceRetry(int delayMs)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(delayMs);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The timer stops itself first and only moves the window while it is still placed, so
            // a dismissed toast is not moved.
            if (_placed) PlaceOnPrimaryTray();
        };
        // A 50 ms delay goes to slot A and anything longer to slot B; a newer timer in the same
        // slot replaces the stored reference.
        if (delayMs <= 50) _placeRetryA = timer;
        else _placeRetryB = timer;
        timer.Start();
    }

    private void StopPlaceRetries()
    {
        StopPlaceTimer(ref _placeRetryA);
        StopPlaceTimer(ref _placeRetryB);
    }

    /// <summary>
    /// Passed by ref so the caller's field is nulled before the timer is stopped.
    /// </summary>
    private static void StopPlaceTimer(ref DispatcherQueueTimer? timer)
    {
        var t = timer;
        timer = null;
        if (t is null) return;
        try { t.Stop(); } catch { }
    }
}

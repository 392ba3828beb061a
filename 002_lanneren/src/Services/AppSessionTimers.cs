/*
 * Runs the app's background session work on System.Timers timers that Start creates once: an
 * hourly login and license check, a staggered heartbeat and release stamp, an internet poll, and
 * one-minute trial, free-usage and footer ticks. Connectivity lives in the shared pair
 * App.IsOfflineLimitedUi and _offlineAlert. The poll, network-change events, the hourly check and
 * ApplyOnlineFromSuccessfulApi all update this pair, and they switch the poll between 5 minutes
 * and 30 seconds as it changes. UI work goes to the dispatcher after a CheckAccess test, and
 * PauseForTray and ResumeFromTray stop and restart only the UI-facing timers. Most callbacks catch
 * their own exceptions.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using lanneren.Core;
using lanneren.Core.Compat;
using Microsoft.UI.Xaml;
using Windows.Networking.Connectivity;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Shell;
using Timer = System.Timers.Timer;

namespace lanneren.Services;

/// <summary>
/// Session timers: license check 1h, heartbeat and client stamp 15–16.5m, internet poll 5m,
/// shell refresh 10s, trial and free-usage ticks 1m.
/// </summary>
internal static class AppSessionTimers
{
    private static Timer? _canUseApp;
    private static Timer? _heartbeat;
    private static Timer? _stamp;
    private static Timer? _internet;
    private static Timer? _restart;
    private static DateTime _startedUtc;
    /// <summary>
    /// Mirrors the offline flag on App; connectivity checks compare both, so a mismatch between
    /// them is corrected on the next apply.
    /// </summary>
    private static bool _offlineAlert;
    /// <summary>
    /// 0 or 1, claimed atomically so only one free-user alert is shown at a time; it is cleared
    /// when the window closes or showing it fails.
    /// </summary>
    private static int _freeAlertShowing;

    /// <summary>Tray hide: UI refresh timers are stopped; license checks and CanUseApp keep running.</summary>
    private static bool _pausedForTray;
    /// <summary>
    /// Set once through Interlocked.Exchange so the network events are subscribed a single time,
    /// even if HookNetwork is reached again.
    /// </summary>
    private static int _netHooked;
    /// <summary>
    /// Guard for ApplyConnectivityAsync: a call that finds it at 1 returns at once instead of
    /// running a second check in parallel.
    /// </summary>
    private static int _applyBusy;
    /// <summary>
    /// Debounce source for network-change events; each new event cancels the pending apply of the
    /// previous one. Only touched under NetSync.
    /// </summary>
    private static CancellationTokenSource? _netCts;
    private static readonly object NetSync = new();

    /// <summary>
    /// Poll intervals: 5 minutes while online, 30 seconds while the limited offline UI is shown.
    /// </summary>
    private const double InternetPollOnlineMs = 300_000;
    private const double InternetPollLimitedMs = 30_000;

    public static void Start()
    {
        // The hourly timer doubles as the started flag, so repeated Start calls do nothing.
        if (_canUseApp != null)
            return;

        _startedUtc = DateTime.UtcNow;

        _canUseApp = Create(3_600_000, static (_, _) => _ = CanUseAppAsync());
        // The upper bound is exclusive, so the stagger is 0 to 90,000 ms. Heartbeat and stamp
        // share it, giving 15 to 16.5 minutes, e.g. 900,000 + 42,000 = 942,000 ms.
        var staggerMs = Random.Shared.Next(0, 90_001);
        _heartbeat = Create(900_000 + staggerMs, static (_, _) => _ = HeartbeatAsync());
        _stamp = Create(900_000 + staggerMs, static (_, _) => _ = StampAsync());
        _internet = Create(InternetPollOnlineMs, static (_, _) => _ = InternetTickAsync());
        _restart = Create(10_000, static (_, _) => RefreshShell());
        _trial = Create(60_000, static (_, _) => TrialTick());
        _freeUsage = Create(60_000, static (_, _) => FreeUsageTick());
        // If the app is already offline, switch the poll to 30 s before its first tick.
        if (Application.Current is App curApp && curApp.IsOfflineLimitedUi)
            SetInternetPollMs(InternetPollLimitedMs);
        HookNetwork();
        // PauseForTray may have run before Start, while these timers were still null and nothing
        // could be stopped; the flag is applied here to the new UI timers.
        if (_pausedForTray)
        {
            TryStop(_restart);
            TryStop(_trial);
            TryStop(_freeUsage);
        }
        // One-off early work on the thread pool, each step only once data is loaded and the app is
        // online. A heartbeat goes at 12 s and a stamp 420 s after that (about 7 min 12 s), so
        // neither waits for the 15-minute timers.
        _ = Task.Run(static async () =>
        {
            try
            {
                await Task.Delay(12_000).ConfigureAwait(false);
                if (Application.Current is App app && app.all_data_loaded && !app.IsOfflineLimitedUi)
                {
                    await new Functions().OnlineHeartbeatAsync().ConfigureAwait(false);
                }
            }
            catch { }

            try
            {
                await Task.Delay(420_000).ConfigureAwait(false);
                if (Application.Current is App app && app.all_data_loaded && !app.IsOfflineLimitedUi)
                {
                    await StampAsync().ConfigureAwait(false);
                }
            }
            catch { }
        });
    }

    /// <summary>Tray hide: stop UI refresh timers; keep license checks + CanUseApp running.</summary>
    public static void PauseForTray()
    {
        // Repeated pauses are ignored; the hourly, heartbeat, stamp and internet timers keep
        // running.
        if (_pausedForTray)
            return;
        _pausedForTray = true;
        TryStop(_restart);
        TryStop(_trial);
        TryStop(_freeUsage);
    }

    /// <summary>Window brought back: resume timers.</summary>
    public static void ResumeFromTray()
    {
        if (!_pausedForTray)
            return;
        _pausedForTray = false;
        TryStart(_restart);
        TryStart(_trial);
        TryStart(_freeUsage);
        // One trial tick and footer refresh run at once so the restored window does not show state
        // up to a minute old.
        TrialTick();
        RefreshShell();
    }

    /// <summary>
    /// Stop and start wrappers accept a null timer and ignore any exception from it.
    /// </summary>
    private static void TryStop(Timer? timer)
    {
        try { timer?.Stop(); }
        catch { }
    }

    private static void TryStart(Timer? timer)
    {
        try { timer?.Start(); }
        catch { }
    }

    private static Timer? _trial;
    private static Timer? _freeUsage;

    /// <summary>
    /// The trial remaining is updated only when trialbool or trialPartner is set; the footer
    /// refresh still runs every tick, even after a failure.
    /// </summary>
    private static void TrialTick()
    {
        try
        {
            if (Application.Current is App app &&
                (app.trialbool || app.trialPartner))
            {
                new Functions().TryGetTrialRemaining(out _, true);
            }
        }
        catch
        {
        }
        RefreshShell();
    }

    /// <summary>
    /// Timers repeat and start immediately. Elapsed runs on a thread-pool thread, so handlers must
    /// marshal any UI work themselves.
    /// </summary>
    private static Timer Create(double intervalMs, System.Timers.ElapsedEventHandler handler)
    {
        var t = new Timer(intervalMs) { AutoReset = true };
        t.Elapsed += handler;
        t.Start();
        return t;
    }

    private static async Task HeartbeatAsync()
    {
        try
        {
            // Skipped while the limited offline UI is shown; ApplyConnectivityAsync sends one as
            // soon as it finds the app online again.
            if (Application.Current is App app && app.IsOfflineLimitedUi)
                return;
            await new Functions().OnlineHeartbeatAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static async Task StampAsync()
    {
        try
        {
            if (Application.Current is App app && app.IsOfflineLimitedUi)
                return;
            var f = new Functions();
            // A failed validity refresh is ignored so the forced-update check below still runs.
            try
            {
                await f.RefreshReleaseValidityAsync().ConfigureAwait(false);
            }
            catch
            {
            }
            // When an update is forced, the gate is awaited and the client stamp is not sent.
            if (lanneren.Engine.ApiCrypto.ReleaseValidity.ShouldForceUpdate())
            {
                await lanneren.Engine.ApiCrypto.ForcedUpdateGate.DemandThenExitAsync(null)
                    .ConfigureAwait(false);
                return;
            }
            await f.ClientStampAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>Clears the offline state after an API call succeeded.</summary>
    public static void ApplyOnlineFromSuccessfulApi()
    {
        // Does nothing unless either offline flag is set, so frequent successful calls cost only
        // these checks.
        if (Application.Current is not App app)
            return;
        if (!app.IsOfflineLimitedUi && !_offlineAlert)
            return;
        app.IsOfflineLimitedUi = false;
        _offlineAlert = false;
        // Drop back to the 5-minute poll now that an API call has succeeded.
        SetInternetPollMs(InternetPollOnlineMs);
        RefreshShell();
        app.NotifyLicenseUiChanged();
    }

    private static void HookNetwork()
    {
        // The managed NetworkChange events and the WinRT NetworkStatusChanged event all feed the
        // same debounced apply.
        if (Interlocked.Exchange(ref _netHooked, 1) != 0)
            return;

        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, _) =>
            {
                try
                {
                    ScheduleConnectivityApply();
                }
                catch
                {
                }
            };

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
            {
                try
                {
                    ScheduleConnectivityApply();
                }
                catch
                {
                }
            };
        }
        catch
        {
        }

        // The WinRT subscription is made on the UI thread when possible; if dispatching throws, it
        // is tried on the current thread instead.
        try
        {
            if (UiDispatcher.CheckAccess())
                HookWinRt();
            else
                UiDispatcher.BeginInvoke(HookWinRt);
        }
        catch
        {
            HookWinRt();
        }
    }

    private static void HookWinRt()
    {
        try
        {
            NetworkInformation.NetworkStatusChanged += _ =>
            {
                try
                {
                    ScheduleConnectivityApply();
                }
                catch
                {
                }
            };
        }
        catch
        {
        }
    }

    private static void ScheduleConnectivityApply()
    {
        CancellationToken token;
        // A fresh token source is swapped in under the lock and the previous one is cancelled, so
        // a burst of events leaves only the last delay alive.
        lock (NetSync)
        {
            var previous = _netCts;
            var cts = new CancellationTokenSource();
            _netCts = cts;
            try
            {
                previous?.Cancel();
                previous?.Dispose();
            }
            catch
            {
            }

            try
            {
                token = cts.Token;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // 2-second debounce: another event within that time cancels this delay and this
                // apply never runs.
                await Task.Delay(2000, token).ConfigureAwait(false);
                await ApplyConnectivityAsync(retryWhileLimited: true).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Timer poll: one check, no retries.
    /// </summary>
    private static async Task InternetTickAsync()
    {
        try
        {
            await ApplyConnectivityAsync(retryWhileLimited: false).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static async Task ApplyConnectivityAsync(bool retryWhileLimited)
    {
        if (Application.Current as App is not { } app)
            return;
        // Only one apply runs at a time; overlapping calls from the poll and from events are
        // dropped, not queued.
        if (Interlocked.CompareExchange(ref _applyBusy, 1, 0) != 0)
            return;
        try
        {
            var wasLimited = app.IsOfflineLimitedUi;
            var wan = Functions.LooksLikeWan();

            // Still limited and LooksLikeWan is false: no ping. Keep the 30 s poll and make sure
            // both flags say offline.
            if (wasLimited && !wan)
            {
                SetInternetPollMs(InternetPollLimitedMs);
                if (!app.IsOfflineLimitedUi || !_offlineAlert)
                {
                    app.IsOfflineLimitedUi = true;
                    _offlineAlert = true;
                    RefreshShell();
                }
                return;
            }

            var fn = new Functions();
            // An event-driven apply that finds the app limited while a WAN is present gets up to 3
            // pings 2 s apart, e.g. fail, wait, fail, wait, success; every other case gets a
            // single ping.
            var attempts = retryWhileLimited && wasLimited && wan ? 3 : 1;
            var online = false;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                fn.InvalidateInternetCache();
                var pingResult = fn.CheckForInternetConnection();
                // Any result other than "Error", in any case, counts as online.
                online = !string.Equals(pingResult, "Error", StringComparison.OrdinalIgnoreCase);
                if (online)
                    break;
                if (attempt + 1 < attempts)
                    await Task.Delay(2000).ConfigureAwait(false);
            }

            // The interval is set before the early return so the poll matches the result even when
            // the flags are unchanged.
            SetInternetPollMs(online ? InternetPollOnlineMs : InternetPollLimitedMs);

            // Both flags already agree with the result, so no refresh or notification is needed.
            if (app.IsOfflineLimitedUi == !online && _offlineAlert == !online)
                return;

            app.IsOfflineLimitedUi = !online;
            _offlineAlert = !online;
            RefreshShell();
            app.NotifyLicenseUiChanged();

            // Coming back online sends a heartbeat at once, because HeartbeatAsync skipped them
            // while limited.
            if (online && wasLimited)
                _ = HeartbeatAsync();
        }
        catch
        {
        }
        finally
        {
            // The guard is released on every path, including early returns and exceptions.
            Interlocked.Exchange(ref _applyBusy, 0);
        }
    }

    private static void SetInternetPollMs(double ms)
    {
        if (_internet == null)
            return;
        try
        {
            // Setting Interval on a running System.Timers.Timer restarts its countdown. An
            // unchanged value (within 1 ms) is skipped so that repeated applies with 30,000 ms do
            // not keep putting off the next poll.
            if (Math.Abs(_internet.Interval - ms) < 1)
                return;
            _internet.Interval = ms;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each one-minute tick adds 60 for eligible users before the alert check.
    /// </summary>
    private static void FreeUsageTick()
    {
        if (Application.Current is not App app) return;
        if (!FreeUserDiscountService.IsEligible(app)) return;
        FreeUserDiscountService.AddUsageTick(60);

        if (!FreeUserDiscountService.ShouldShowAutoAlert())
            return;
        // Exchange claims the showing flag, so nothing more is shown while an alert is up; a
        // failed dispatch releases it.
        if (Interlocked.Exchange(ref _freeAlertShowing, 1) != 0)
            return;
        try
        {
            if (UiDispatcher.CheckAccess())
                ShowFreeUserAlert();
            else
                UiDispatcher.BeginInvoke(ShowFreeUserAlert);
        }
        catch { Interlocked.Exchange(ref _freeAlertShowing, 0); }
    }

    /// <summary>
    /// Called only from the hourly check, once the 5-minute start window has passed.
    /// </summary>
    private static async Task CheckUpdateBannerAsync()
    {
        try
        {
            if (App.ResolveMainWindow()?.AppShell is { } shell)
                await shell.CheckUpdateBannerIfNeededAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Timer callbacks run off the UI thread, so the footer refresh is posted to the dispatcher
    /// unless the caller is already on it.
    /// </summary>
    private static void RefreshShell()
    {
        try
        {
            if (UiDispatcher.CheckAccess())
                RefreshFooterStatusUi();
            else
                UiDispatcher.BeginInvoke(RefreshFooterStatusUi);
        }
        catch
        {
        }
    }

    private static void RefreshFooterStatusUi()
    {
        try
        {
            App.ResolveMainWindow()?.RefreshFooterStatusUiPublic();
        }
        catch
        {
        }
    }

    private static void ShowFreeUserAlert()
    {
        try
        {
            // The pending step chooses the alert variant and which step is marked shown. Marks are
            // set when the window is built, and the showing flag clears only when the window
            // closes; other step values mark nothing.
            var step = FreeUserDiscountService.GetPendingAlertStep();
            var coupon = step == FreeDiscountAlertStep.CouponOffer;

            GameSafeWindow.Show(() =>
            {
                var w = new FreeUser_Alert(coupon);
                w.Closed += (_, _) => Interlocked.Exchange(ref _freeAlertShowing, 0);
                if (step == FreeDiscountAlertStep.RecapNoCoupon)
                    FreeUserDiscountService.MarkStep1Shown();
                else if (step == FreeDiscountAlertStep.CouponOffer)
                    FreeUserDiscountService.MarkStep2Shown();
                return w;
            });
        }
        catch
        {
            Interlocked.Exchange(ref _freeAlertShowing, 0);
        }
    }

    /// <summary>
    /// Hourly: ping first, then an update-banner check, then for logged-in users the login, license
    /// status, license type and HWID checks in that order. The first failure forces a logout and
    /// stops the rest.
    /// </summary>
    private static async Task CanUseAppAsync()
    {
        try
        {
            if (Application.Current is not App app)
                return;
            var fn = new Functions();

            fn.InvalidateInternetCache();
            var pingResult = fn.CheckForInternetConnection();
            // Offline: set the limited state and the 30 s poll, and skip every license check until
            // the next hour.
            if (string.Equals(pingResult, "Error", StringComparison.OrdinalIgnoreCase))
            {
                app.IsOfflineLimitedUi = true;
                _offlineAlert = true;
                SetInternetPollMs(InternetPollLimitedMs);
                RefreshShell();
                return;
            }

            if (app.IsOfflineLimitedUi)
            {
                app.IsOfflineLimitedUi = false;
                _offlineAlert = false;
                SetInternetPollMs(InternetPollOnlineMs);
                RefreshShell();
                app.NotifyLicenseUiChanged();
            }

            if ((DateTime.UtcNow - _startedUtc).TotalMinutes < 5)
                return;

            _ = CheckUpdateBannerAsync();

            if (!app.IsLoggedIn)
                return;

            var loginData = fn.GetLoginData();
            // Missing entries become empty strings, so a short array still reaches
            // CheckLoginAsync.
            var username = loginData.Length != 0 ? loginData[0] : "";
            var password = loginData.Length > 1 ? loginData[1] : "";
            if (!await fn.CheckLoginAsync(username, password).ConfigureAwait(false))
            {
                await Functions.ForceLogoutRecoverAsync("login expired").ConfigureAwait(false);
                return;
            }

            if (!await fn.CheckLicenseStatusAsync().ConfigureAwait(false))
            {
                await Functions.ForceLogoutRecoverAsync("license").ConfigureAwait(false);
                return;
            }

            var licenseType = await fn.CheckLicenseTypeAsync(false).ConfigureAwait(false);
            // The old type is kept so the UI is notified only when the type changed; the new value
            // is stored before it is validated.
            var prevLicense = app.license_type ?? "";
            app.license_type = licenseType;
            // Accepted types are "basic" in any case and whatever App.IsProLicenseType allows; any
            // other type forces a logout.
            if (!string.Equals(licenseType, "basic", StringComparison.OrdinalIgnoreCase) && !App.IsProLicenseType(licenseType))
            {
                await Functions.ForceLogoutRecoverAsync("license type").ConfigureAwait(false);
                return;
            }

            var hwidResult = await fn.CheckHwidOrSetIfEmptyAsync(username, password).ConfigureAwait(false);
            if (!string.Equals(hwidResult, "OK", StringComparison.OrdinalIgnoreCase))
            {
                await Functions.ForceLogoutRecoverAsync("Wrong PC").ConfigureAwait(false);
                return;
            }

            if (!string.Equals(prevLicense, licenseType, StringComparison.OrdinalIgnoreCase))
                app.NotifyLicenseUiChanged();

            RefreshShell();
        }
        catch (Exception ex)
        {
            // Failures are only logged; the next try is the next hourly tick.
            CrashProbe.Line($"CanUseApp {ex.GetType().Name}: {ex.Message}");
        }
    }
}

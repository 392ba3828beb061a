/*
 * Runs the application's start-up after the shell window exists, as one long async sequence. It
 * sets the culture and checks that the API is reachable, then passes the security notice and the
 * forced and optional update checks, the EULA revision and sign-in with license, partner and trial
 * resolution. After that it reads settings, starts session services and warms catalogs, inventory
 * and hardware data, and may finally show the login window. Most awaits use ConfigureAwait(false),
 * so the code may resume off the UI thread, and shell changes are therefore queued on the window's
 * dispatcher. Slow steps are bounded by timeouts and most failures are swallowed, so start-up
 * keeps going. The finally block runs on every path, including early exits and exceptions: it
 * marks the pipeline done, hides the overlay and starts the heal tasks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Legal;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services.Config;
using lanneren.Shell;

namespace lanneren.Services;

public static partial class StartupPipeline
{
    /// <summary>
    /// Set to true only in the finally block of RunAfterLaunchAsync, so it also becomes true after
    /// an early return or an exception.
    /// </summary>
    public static bool Done { get; private set; }

    /// <summary>
    /// Steps run in a fixed order: later steps read state that earlier ones set (online flag,
    /// login, license type, settings), so moving a step can change which branches run.
    /// </summary>
    public static async Task RunAfterLaunchAsync(Window shellWindow)
    {
        try
        {
            ApplyCulture();
            var app = Application.Current as App;
            // Returning here still runs the finally block, which sets Done but skips the
            // all_data_loaded update because there is no App instance.
            if (app == null) return;

            EnqueueShell(shellWindow, shell => shell.ShowLoadingOverlay());
            app.SetStartupLoadStep(0, "Łączenie...", "Connecting...", "SW.startup.connect");
            CrashProbe.Line("Pipeline overlay queued");
            StartupDebugLog.Info("RunStartupPipeline begin");

            var api = new SwApiClient();
            var func = new Functions();
            // The HWID is stored on the app and handed to the offline bundle service before any
            // network call, so both have it even when offline.
            var hwid = api.GetHwid();
            app.hwid = hwid;
            OptimizeOfflineBundleService.RememberHwid(hwid);

            // A failed server-date fetch is ignored; only ItsOkAsync decides online. When the
            // first probe (3, 3000) fails, a second round runs with smaller arguments (2, 1500).
            try { await func.GetCurrentServerDateAsync().ConfigureAwait(false); } catch (Exception) { }
            var online = await api.ItsOkAsync(3, 3000).ConfigureAwait(false);
            if (!online)
            {
                try { await func.GetCurrentServerDateAsync().ConfigureAwait(false); } catch { }
                online = await api.ItsOkAsync(2, 1500).ConfigureAwait(false);
            }

            // The two flags are always complements: reachable means the full UI, unreachable means
            // the limited offline UI.
            app.StartupApiReachable = online;
            app.IsOfflineLimitedUi = !online;
            CrashProbe.Line("Pipeline after API online=" + online);

            // The security notice is shown only when online; a true result ends start-up here,
            // though the finally block still runs.
            if (online && await SecurityNoticeGate.RunAsync(shellWindow, null).ConfigureAwait(true))
                return;

            if (online)
            {
                // A failed refresh is ignored, so ShouldForceUpdate below reads whatever
                // ReleaseValidity already holds; when offline no refresh is made at all.
                try { await func.RefreshReleaseValidityAsync().ConfigureAwait(false); } catch (Exception) { }
                try
                {
                    await UpdaterLaunchHelper.EnsureUpdaterFreshAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    CrashProbe.Fail("Pipeline updater heal", ex);
                }
            }

            // A forced update always ends the process: exit code 0 when the updater process
            // started, 1 when it could not, both with the same log message.
            if (ReleaseValidity.ShouldForceUpdate())
            {
                if (await ForcedUpdateGate.TryStartAsync().ConfigureAwait(true))
                {
                    app.UpdaterProcessStarted = true;
                    ExitManager.ExitWithLog(0, "Wymagana aktualizacja.", true);
                    return;
                }
                ExitManager.ExitWithLog(1, "Wymagana aktualizacja.", true);
                return;
            }

            // The update check can start the updater itself, which it reports through
            // UpdaterProcessStarted; in that case the app exits with 0 instead of continuing.
            await ShowUpdateCheckAsync(shellWindow, app).ConfigureAwait(true);
            CrashProbe.Line("Pipeline update-check done updater=" + app.UpdaterProcessStarted);
            if (app.UpdaterProcessStarted)
            {
                ExitManager.ExitWithLog(0, "Updater started from UpdateWindow.", true);
                return;
            }

            // A declined EULA revision exits with code 0, before any sign-in attempt.
            if (!await EulaUpdateAccept.EnsureRevisionAcceptedAsync(shellWindow).ConfigureAwait(true))
            {
                CrashProbe.Line("Pipeline eula revision declined");
                ExitManager.ExitWithLog(0, "EULA revision declined.", true);
                return;
            }

            CrashProbe.Line("Pipeline login begin");
            app.SetStartupLoadStep(0, "Logowanie...", "Signing in...", "SW.startup.login");
            try
            {
                // Task.WhenAny only stops waiting after 90 s; loginTask itself is not cancelled.
                // On timeout the app is put into the guest state and a block reason is recorded.
                var loginTask = HandleTrialAndLoginAsync(app, func, shellWindow);
                if (await Task.WhenAny(loginTask, Task.Delay(90000)).ConfigureAwait(false) != loginTask)
                {
                    app.IsLoggedIn = false;
                    app.username = "";
                    App.Username = App.Password = null;
                    app.StartupContinuedOffline = false;
                    app.SetStartupBlockReason("Timeout logowania (90 s) - kontynuacja jako gość.",
                        "Login timeout (90 s) - continuing as guest.");
                }
                else
                {
                    // Awaiting the finished task rethrows any exception it ended with, and the
                    // catch below then resets the app to guest.
                    await loginTask.ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                app.IsLoggedIn = false;
                app.username = "";
                App.Username = App.Password = null;
            }

            app.NotifyLicenseUiChanged();
            // The next payment date is fetched only for a signed-in PRO license that is neither a
            // trial nor a partner license; its failure is ignored.
            if (app.IsLoggedIn && App.IsProLicenseType(app.license_type) && !app.trialbool && !app.trialPartner)
            {
                try { await func.GetNextPaymentDateAsync(false, default).ConfigureAwait(false); } catch { }
                app.NotifyLicenseUiChanged();
            }

            app.SetStartupLoadStep(2, "Odczyt ustawień...", "Reading settings...", "SW.startup.settings");
            // Settings are read only after sign-in has settled; the stored theme is queued on the
            // UI thread because this code may be on a pool thread.
            app.ReadSettings();
            await app.UseFunctionFromSettings().ConfigureAwait(false);
            // Settings > Backup lists a copy of the settings taken at each start (skipped when unchanged).
            _ = Task.Run(() => SettingsProfileStore.AutoSnapshot(true, "start"));
            // The stored theme and glass (the free look without PRO access) replace the XAML defaults.
            EnqueueShell(shellWindow, _ => AppearanceAccess.ApplyStored(app));

            // Captured once for the branch below and the autostart log line; the later checks read
            // StartupHideToTray again.
            var hideToTray = app.StartupHideToTray;
            if (hideToTray)
                HideShell(shellWindow);
            else
                EnqueueShell(shellWindow, shell => shell.HideLoadingOverlay());

            try
            {
                // A failure in the crash prompt is logged and start-up continues.
                await CrashPending.PromptIfNeededAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Pipeline crash prompt", ex);
            }

            app.NotifyLicenseUiChanged();
            // These services start only after login and settings are in place, because the timers
            // and the FPS, overlay and zone services run for the rest of the session.
            app.StartLicenseRefreshTimer();
            AppSessionTimers.Start();
            // The lock/unlock watch that quiets the FPS tick, the PRO loop and the display watch while the session is locked.
            WindowsSessionGate.EnsureHooked();
            // The FPS counter and its hotkeys, the saved overlay (its hotkeys and the OBS browser source; it
            // moves to the UI thread itself) and the saved window zones (hooked on the UI thread).
            FpsSessionService.Start();
            FpsSessionService.BindHotkey();
            OverlayHudService.Start();
            // ZoneEngine.Start is queued on the shell's dispatcher because this method may be
            // running on a pool thread here.
            shellWindow.DispatcherQueue.TryEnqueue(Zones.ZoneEngine.Start);
            RamCleanSchedule.ArmFromSettings();
            // HideShell also calls TrayIdleService.Enter in its tray branch, so with hide-to-tray
            // on and InTray true, Enter is reached from both places.
            if (app.StartupHideToTray && MainWindow.InTray(app))
                TrayIdleService.Enter();
            try
            {
                if (shellWindow is MainWindow readyWindow)
                    readyWindow.RefreshFooterStatusUiPublic();
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Pipeline footer", ex);
            }

            CrashProbe.Line($"Pipeline autostart begin hide={hideToTray} loaded={app.all_data_loaded} autoBasic={app.AutostartOptimize} optimizeOn={app.optimize}");
            try
            {
                // A null license_type is passed as "basic"; a failure only logs and the autostart
                // optimisations below still start.
                await OptimizeOfflineBundleService.WarmBeforeAutostartAsync(
                    app.license_type ?? "basic",
                    app.trialbool).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Pipeline opti bundle", ex);
            }

            // Started but awaited only at the finish step, so catalog warming and the start-up API
            // calls run while the optimisations work.
            var autoOptTask = app.RunAutostartOptimizationsAfterUiAsync();

            app.SetStartupLoadStep(3, "Ładowanie katalogów...", "Loading catalogs...", "SW.startup.catalogs");
            try
            {
                // Waits at most 25 s; on timeout the warm-up keeps running in the background and
                // start-up moves on.
                await AwaitOrTimeout(app.WarmProCatalogCachesIfEligibleAsync(), 25000).ConfigureAwait(false);
            }
            catch { }

            // These warm-ups are not awaited. The hardware monitor is preloaded only when enabled
            // and the shell is not being hidden to the tray.
            _ = WarmCatalogCachesAsync(api, app);

            _ = WarmInstalledInventoryDelayedAsync();
            if (app.PreloadHardwareMonitorAtStartup && !app.StartupHideToTray)
                _ = WarmHardwareMonitorAsync();

            app.SetStartupLoadStep(4, "Pobieranie danych startowych...", "Fetching startup data...", "SW.startup.data");
            try
            {
                // Bounded to 30 s like the catalog step; errors and timeouts are ignored.
                await AwaitOrTimeout(RunFreeStartupApiCallsAsync(app, func, shellWindow), 30000).ConfigureAwait(false);
            }
            catch { }

            app.SetStartupLoadStep(5, "Kończenie startu...", "Finishing startup...", "SW.startup.finish");
            try
            {
                await autoOptTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Pipeline autostart", ex);
            }
            CrashProbe.Line("Pipeline autostart done");
            // Leftover cleanup runs on the thread pool, and any failure is ignored.
            try { await Task.Run(() => Cleaner.RemoveSysLeftover()).ConfigureAwait(false); } catch { }

            // The shell is hidden again at the end of start-up when hide-to-tray is set, after the
            // windows opened during the steps above.
            if (app.StartupHideToTray)
                HideShell(shellWindow);

            // The login window appears only for a user who is not signed in but has autologin on
            // or saved credentials, and only if the trial-warning dialog returns true.
            var showLogin = ShouldShowLoginOnStartup(app, api);
            if (showLogin)
                showLogin = await LoginTrialWarnDialog.ConfirmIfNeededAsync().ConfigureAwait(true);
            if (showLogin)
                await ShowLoginWindowAsync(shellWindow).ConfigureAwait(false);

            StartupDebugLog.Info("RunStartupPipeline done");
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("StartupPipeline", ex);
        }
        finally
        {
            // The finally block runs after success, early return or a caught exception, so the
            // overlay is always asked to hide and the heal tasks always start.
            Done = true;
            if (Application.Current is App app)
                app.all_data_loaded = true;
            EnqueueShell(shellWindow, shell => shell.HideLoadingOverlay());
            if (shellWindow is MainWindow mw)
            {
                mw.AppShell.CheckAndShowAlertsIfNeeded();
                // The banner check is started but not awaited.
                mw.AppShell.CheckUpdateBannerIfNeededAsync();
            }
            // Each heal or recovery task runs on the thread pool and is not awaited, so start-up
            // does not wait for them.
            _ = Task.Run(() => SystemOptiHealService.TryHealOnStartup());
            _ = Task.Run(() => Cs2ConfigHealService.TryHealOnStartup());
            _ = Task.Run(() => lanneren.Views.OptimizeGpuV.ApplyBootTune());
            _ = Task.Run(() => Configurator.RecoverIfNeeded());
        }
    }

    /// <summary>
    /// Called only from RunAfterLaunchAsync, under its 90 s timeout. Saved credentials are checked
    /// first. A user who passes CheckLoginAsync is marked logged in, and only the exact HWID result
    /// "OK" keeps that session; any other result logs out to guest through AppLogoutService. The
    /// license is then resolved: signed-in users get CheckLicenseTypeAsync, everyone without PRO
    /// gets the partner check, and the trial check runs when hasPro is still false. Example: an
    /// active partner license sets trialPartner and license "pro", which gives hasPro false, so the
    /// trial check still runs.
    /// </summary>
    private static async Task HandleTrialAndLoginAsync(App app, Functions func, Window shell)
    {
        app.SetStartupLoadAction("Odczyt zapisanych danych logowania...",
            "Reading saved login data...", "SW.startup.login.read");
        var data = func.GetLoginData();
        // Missing entries in the saved data become "", which fails the whitespace test below and
        // skips the login attempt.
        var user = data.Length != 0 ? data[0] : "";
        var password = data.Length > 1 ? data[1] : "";
        if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(password)
            && await func.CheckLoginAsync(user, password).ConfigureAwait(false))
        {
            app.IsLoggedIn = true;
            app.username = user;
            app.SetStartupLoadStep(1, "Sprawdzanie licencji...", "Checking license...", "SW.startup.license");
            await func.CheckLicenseStatusAsync().ConfigureAwait(false);
            var hwidResult = await Functions.WithTimeoutAsync(
                func.CheckHwidSetLoginAsync(user, password, false), 30000, "OK").ConfigureAwait(false);
            if (hwidResult == "OK")
            {
                app.username = user;
            }
            else
            {
                await AppLogoutService.ApplyGuestLogoutAsync().ConfigureAwait(true);
                app.SetStartupLoadAction("HWID nie pasuje do konta - wylogowano (zaloguj ponownie w Twoje Konto)...",
                    "HWID mismatch - logged out (sign in again in Your Account)...", "SW.startup.license.hwid_fail");
            }
        }

        app.SetStartupLoadStep(1, "Sprawdzanie licencji...", "Checking license...", "SW.startup.license");
        bool hasPro;
        if (!app.IsLoggedIn)
        {
            app.SetStartupLoadAction("Sprawdzanie licencji partnerskiej...",
                "Checking partner license...", "SW.startup.license.partner");
            await HandlePartnerLicenseAsync(app, func, shell).ConfigureAwait(false);
            hasPro = App.IsProLicenseType(app.license_type) && !app.trialPartner;
        }
        else
        {
            // For signed-in users the license type comes from the API and replaces any earlier
            // value.
            app.license_type = await func.CheckLicenseTypeAsync(false).ConfigureAwait(false);
            hasPro = App.IsProLicenseType(app.license_type) && !app.trialPartner;
            if (!hasPro)
            {
                app.SetStartupLoadAction("Sprawdzanie licencji partnerskiej...",
                    "Checking partner license...", "SW.startup.license.partner");
                await HandlePartnerLicenseAsync(app, func, shell).ConfigureAwait(false);
                // A partner license is reported as "pro", yet hasPro stays false because it
                // excludes trialPartner.
                if (app.trialPartner)
                    app.license_type = "pro";
                hasPro = App.IsProLicenseType(app.license_type) && !app.trialPartner;
            }
        }

        if (!hasPro)
        {
            app.SetStartupLoadAction("Sprawdzanie okresu trial...",
                "Checking trial period...", "SW.startup.license.trial");
            await HandleTrialLicenseAsync(app, func, shell).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing unless the window is a MainWindow. The action runs later on its dispatcher, any
    /// exception it throws is swallowed, and the result of TryEnqueue is ignored.
    /// </summary>
    private static void EnqueueShell(Window shell, Action<AppShell> action)
    {
        if (shell is not MainWindow mw) return;
        mw.DispatcherQueue.TryEnqueue(() =>
        {
            try { action(mw.AppShell); } catch { }
        });
    }

    /// <summary>
    /// Accepted means the file eula.txt under AppPaths.Root holds "true" (case ignored, whitespace
    /// trimmed). Both Finished and Closed complete the wait; TrySetResult makes the second event a
    /// no-op. After three minutes the window is dismissed and the answer is read from the file
    /// again.
    /// </summary>
    public static async Task<bool> EnsureEulaAcceptedStandaloneAsync()
    {
        var eulaPath = Path.Combine(AppPaths.Root, "eula.txt");
        if (IsEulaAccepted(eulaPath))
            return true;

        var tcs = new TaskCompletionSource<bool>();
        var eulaWindow = new LicenseAccept();
        eulaWindow.Finished += () => tcs.TrySetResult(IsEulaAccepted(eulaPath));
        eulaWindow.Closed += (_, _) => tcs.TrySetResult(IsEulaAccepted(eulaPath));
        eulaWindow.ActivatePainted();
        if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(3))).ConfigureAwait(true) != tcs.Task)
        {
            CrashProbe.Line("EULA wait timeout");
            try { eulaWindow.SafeDismiss(); } catch { }
            return IsEulaAccepted(eulaPath);
        }

        return await tcs.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// A missing file, a read error or any other text counts as not accepted.
    /// </summary>
    private static bool IsEulaAccepted(string eulaPath)
    {
        try
        {
            if (!File.Exists(eulaPath)) return false;
            return File.ReadAllText(eulaPath).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Restores the session from the API client's saved data: if the first entry is not blank and
    /// CheckLoginAsync passes, the user is marked logged in and the license type is fetched.
    /// </summary>
    private static async Task TryRestoreSessionAsync(App app, SwApiClient api)
    {
        var data = api.GetLoginData();
        if (!string.IsNullOrWhiteSpace(data[0]))
        {
            var ok = await api.CheckLoginAsync(data[0], data[1]).ConfigureAwait(false);
            if (ok)
            {
                app.IsLoggedIn = true;
                app.username = data[0];
                app.license_type = await api.CheckLicenseTypeAsync(false).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Uses the non-short-circuit | on two bools that are already computed, so the result equals
    /// ||. Saved login needs both the user and the password to be non-blank.
    /// </summary>
    private static bool ShouldShowLoginOnStartup(App app, SwApiClient api)
    {
        if (app.IsLoggedIn) return false;
        var data = api.GetLoginData();
        var hasSavedLogin = !string.IsNullOrWhiteSpace(data[0]) && !string.IsNullOrWhiteSpace(data[1]);
        return app.autologinbool | hasSavedLogin;
    }

    /// <summary>
    /// skipupdate is honoured only when no forced update is pending. With the main shell hidden the
    /// check runs silently and may start the background toast. Otherwise an UpdateWindow is shown
    /// on the owner's thread and awaited until it closes, finishes or times out.
    /// </summary>
    private static async Task ShowUpdateCheckAsync(Window owner, App app)
    {
        if (app.skipupdate && !ReleaseValidity.ShouldForceUpdate())
            return;

        if (app.IsMainShellHidden())
        {
            await UpdateWindow.RunSilentCheckAsync(app).ConfigureAwait(true);
            if (!app.UpdaterProcessStarted && !app.IsUpToDate)
                UpdateAvailableToast.StartBackgroundCheck();
            return;
        }

        var tcs = new TaskCompletionSource();
        UpdateWindow? update = null;
        // Predicted before the window exists. If the window is only queued, the timeout below uses
        // this prediction, because the queued code may not have replaced it yet.
        bool mini = UpdateWindow.ShouldUseMiniMode();

        void ShowUpdateWindow()
        {
            try
            {
                update = new UpdateWindow();
                mini = update.IsMiniMode;
                update.Closed += (_, _) => tcs.TrySetResult();
                update.Finished += () => tcs.TrySetResult();
                if (mini)
                {
                    WindowDwmHelper.ShowNoActivate(update);
                    update.StartMiniAfterShow();
                }
                else
                {
                    update.Activate();
                }
            }
            catch (Exception)
            {
                // A failure while creating or showing the window completes the wait, so start-up
                // is not held.
                tcs.TrySetResult();
            }
        }

        if (owner.DispatcherQueue.HasThreadAccess)
            ShowUpdateWindow();
        else if (!owner.DispatcherQueue.TryEnqueue(() => ShowUpdateWindow()))
            return;

        // Example: 25000 ms in mini mode, 90000 ms in full mode.
        var timeoutMs = mini ? 25000 : 90000;
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(true) != tcs.Task)
        {
            // A window that blocks start-up is waited on with no further limit; otherwise it is
            // dismissed and the wait is completed.
            if (update?.BlocksStartup ?? false)
            {
                await tcs.Task.ConfigureAwait(true);
                return;
            }

            try { update?.DismissShell(); } catch { }
            tcs.TrySetResult();
        }

        await tcs.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Waits until the login window closes, with no timeout. With autologin set, the window starts
    /// its external auto-login right after activation.
    /// </summary>
    private static async Task ShowLoginWindowAsync(Window owner)
    {
        var tcs = new TaskCompletionSource();
        // The pipeline runs off the UI thread here: the window is made on the owner's thread, as the update window is.
        void Show()
        {
            try
            {
                var login = new LoginWindow();
                login.Closed += (_, _) => tcs.TrySetResult();
                login.Activate();
                if (Application.Current is App app && app.autologinbool)
                    login.StartAutoLoginFromExternal();
            }
            catch (Exception) { tcs.TrySetResult(); }
        }
        if (owner.DispatcherQueue.HasThreadAccess) Show();
        else if (!owner.DispatcherQueue.TryEnqueue(Show)) return;
        await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Returns apiStart unchanged when it is not blank, and only otherwise queries
    /// CheckTrialDataStart on the thread pool. HandleTrialLicenseAsync reuses its result, so the
    /// second call makes no query when the first one returned a value.
    /// </summary>
    private static async Task<string> ResolveTrialApiStartAsync(Functions func, string apiStart)
    {
        if (!string.IsNullOrWhiteSpace(apiStart))
            return apiStart;
        apiStart = await Task.Run(() => func.CheckTrialDataStart()).ConfigureAwait(false);
        return apiStart;
    }

    /// <summary>
    /// Skipped for a signed-in PRO license that is not a partner license. The partner result is
    /// bounded to 20 s with "None" passed to WithTimeoutAsync. A sentinel or blank result ends any
    /// earlier partner state: license back to "basic", partner data reset, optimizer stopped and
    /// the trial-ended UI queued. Any other result must parse as a date, or the method returns
    /// without changing state.
    /// </summary>
    private static async Task HandlePartnerLicenseAsync(App app, Functions func, Window shell)
    {
        if (app.IsLoggedIn && string.Equals(app.license_type, "pro", StringComparison.OrdinalIgnoreCase) && !app.trialPartner)
            return;

        var end = await Functions.WithTimeoutAsync(Task.Run(() => func.PartnerLicense()), 20000, "None").ConfigureAwait(false);
        if (end == "None" || end == "Expired" || end == "ErrorLicense" || end == "Invalid" || end == "Error" || string.IsNullOrWhiteSpace(end))
        {
            if (app.trialPartner)
            {
                app.license_type = "basic";
                app.trialPartner = false;
                App.PartnerLic = new Models.LicenseDataPLL();
                OptimizeRunner.StopIfLicenseNotPro();
                EnqueueShell(shell, s => s.ApplyTrialEndedUi());
            }
            return;
        }

        // The invariant round-trip format is tried first and the current culture second; if both
        // fail, state stays as it was.
        if (!DateTime.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind | DateTimeStyles.AllowWhiteSpaces, out var endParsed)
            && !DateTime.TryParse(end, out endParsed))
            return;

        app.trialPartner = true;
        app.license_type = "pro";
        // The partner name is read here so that the queued UI action only uses the captured
        // values.
        var partnerName = func.GetPartnerName();
        EnqueueShell(shell, s => s.ApplyPartnerBanner(partnerName, endParsed));
    }

    /// <summary>
    /// Decides whether a trial applies. When the trial-finished file is present and the API start
    /// date shows the seven-day trial used up, the offer is locked; otherwise WriteTestIni("1") is
    /// written and the checks go on. A trial counts as existing if the trial file reports "active",
    /// the stored license snapshot is a trial, or the API start date parses and is not used up.
    /// BTNTrial then runs, and a banner is shown only when trialbool is set, tb is "tr" and the
    /// remaining time can be read.
    /// </summary>
    private static async Task HandleTrialLicenseAsync(App app, Functions func, Window shell)
    {
        var apiStart = "";
        if (func.CheckTrialFinishedFile())
        {
            apiStart = await ResolveTrialApiStartAsync(func, apiStart).ConfigureAwait(false);
            if (func.HasParseableTrialStart(apiStart) && func.IsSevenDayTrialConsumedOnApi(apiStart))
            {
                app.TrialOfferLocked = true;
                EnqueueShell(shell, s => s.ApplyTrialEndedUi());
                return;
            }

            UserDataVault.WriteTestIni("1");
        }

        var trialExists = func.CheckTrialFileResponse() == "active";
        // The snapshot is consulted only when the trial file is not "active", and only when it
        // loads.
        if (!trialExists && UserDataVault.TryLoadLicenseSnapshot(out var startupLic) && startupLic!.IsTrial)
            trialExists = true;
        if (!trialExists)
        {
            apiStart = await ResolveTrialApiStartAsync(func, apiStart).ConfigureAwait(false);
            if (func.HasParseableTrialStart(apiStart) && func.IsSevenDayTrialConsumedOnApi(apiStart))
            {
                app.TrialOfferLocked = true;
                EnqueueShell(shell, s => s.ApplyTrialEndedUi());
                return;
            }

            // A parseable API start that is not used up counts as a trial even with no local trial
            // file.
            if (func.HasParseableTrialStart(apiStart) && !func.IsSevenDayTrialConsumedOnApi(apiStart))
                trialExists = true;
        }

        if (!trialExists)
            return;

        await func.BTNTrial().ConfigureAwait(false);

        if (!app.trialbool || app.tb != "tr")
            return;

        // No readable remaining time locks the trial offer and shows the ended UI, with
        // license_type left unchanged.
        if (!func.TryGetTrialRemaining(out var left, true))
        {
            app.TrialOfferLocked = true;
            EnqueueShell(shell, s => s.ApplyTrialEndedUi());
            return;
        }
        app.TrialOfferLocked = false;
        app.license_type = "pro";
        var leftText = TrialUpsellService.FormatRemaining(left);
        EnqueueShell(shell, s => s.ApplyActiveTrialBanner(leftText));
    }

    /// <summary>
    /// A guest session is registered only for a user who is not logged in and has no saved
    /// username; a failed read of login data counts as none. Then the game addon name list is
    /// fetched, and any failure leaves addon_gamenames_list as it was.
    /// </summary>
    private static async Task RunFreeStartupApiCallsAsync(App app, Functions func, Window shell)
    {
        if (!app.IsLoggedIn)
        {
            string[] loginData = Array.Empty<string>();
            try
            {
                loginData = func.GetLoginData();
            }
            catch { }

            if (loginData.Length < 1 || string.IsNullOrWhiteSpace(loginData[0]))
            {
                app.SetStartupLoadAction("Rejestracja sesji gościa...",
                    "Registering guest session...", "SW.startup.data.guest");
                await func.FreeApiLoginAsync().ConfigureAwait(false);
            }
        }

        app.SetStartupLoadAction("Lista nazw dodatków gier...",
            "Loading game addon names...", "SW.startup.data.addons");
        try
        {
            var nRaw = await func.PostRequestAsync(func.mysqlapiurl(), new System.Collections.Generic.Dictionary<string, string>
            {
                { "action", "get_games_addon_names_list" }, { "api_user", func.mysqlapilogin() }, { "api_password", func.mysqlapipass() }, { "secret_code", func.mysqlapihash() }
            }).ConfigureAwait(false);
            // Regex.Unescape removes escapes in the response; a null response becomes "".
            app.addon_gamenames_list = Regex.Unescape(nRaw ?? "");
        }
        catch { }
    }

    /// <summary>
    /// The game and app catalogs are fetched only when the cache is empty or older than its
    /// DefaultMaxAge, and empty responses are not saved, so the old cache stays. The PRO app list
    /// also needs HasProCatalog plus a session: a trial, a partner license or complete saved
    /// credentials. A fresh cache fills app.appslist without a network call. One catch covers the
    /// whole pass, so an exception in an early step skips every later one.
    /// </summary>
    private static async Task WarmCatalogCachesAsync(SwApiClient api, App app)
    {
        try
        {
            var needGames = GameCatalogLiteCache.TryLoad();
            if (!needGames.HasGames || needGames.IsStale(GameCatalogLiteCache.DefaultMaxAge))
            {
                var games = await api.GetGameCatalogLiteAsync().ConfigureAwait(false);
                if (games.Count > 0)
                    GameCatalogLiteCache.Save(games.ToArray());
            }

            var needApps = AppCatalogLiteCache.TryLoad();
            if (!needApps.HasApps || needApps.IsStale(AppCatalogLiteCache.DefaultMaxAge))
            {
                var apps = await api.GetAppCatalogLiteAsync().ConfigureAwait(false);
                if (apps.Count > 0)
                    AppCatalogLiteCache.Save(apps.ToArray());
            }

            if (LicenseAccessGate.HasProCatalog(app))
            {
                var hasSession = app.trialbool || app.trialPartner;
                if (!hasSession)
                {
                    try
                    {
                        var loginData = api.GetLoginData();
                        hasSession = loginData.Length >= 2 && !string.IsNullOrWhiteSpace(loginData[0]) && !string.IsNullOrWhiteSpace(loginData[1]);
                    }
                    catch
                    {
                        hasSession = false;
                    }
                }

                if (hasSession)
                {
                    var apps = AppListCache.TryLoad();
                    if (!apps.HasApps || apps.IsStale(AppListCache.DefaultMaxAge))
                    {
                        var appsArray = await api.GetAppsAsync().ConfigureAwait(false);
                        if (appsArray.Length > 0)
                        {
                            AppListCache.Save(appsArray);
                            app.appslist = appsArray;
                        }
                    }
                    else
                    {
                        app.appslist = apps.Apps;
                    }
                }
            }
        }
        catch { }
    }

    private static void HideShell(Window shellWindow)
    {
        // With the tray off there is no icon to bring the shell back by: it is minimised instead.
        if (!MainWindow.InTray(Application.Current as App))
        {
            shellWindow.DispatcherQueue.TryEnqueue(() => (shellWindow.AppWindow?.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize());
            return;
        }
        // In tray mode the window is hidden and tray idle is entered on the UI thread, either
        // directly or through the dispatcher queue.
        if (shellWindow.DispatcherQueue.HasThreadAccess)
        {
            WindowAppWindow.TryHide(shellWindow);
            TrayIdleService.Enter();
        }
        else
        {
            shellWindow.DispatcherQueue.TryEnqueue(() =>
            {
                WindowAppWindow.TryHide(shellWindow);
                TrayIdleService.Enter();
            });
        }
    }

    /// <summary>
    /// A null task returns at once. A task that does not finish within timeoutMs is left running
    /// and not awaited; one that finishes in time is awaited again so that its exception reaches
    /// the caller. Example: with 25000 the caller waits at most 25 s.
    /// </summary>
    private static async Task AwaitOrTimeout(Task task, int timeoutMs)
    {
        if (task == null) return;
        if (await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false) == task)
            await task.ConfigureAwait(false);
    }

    /// <summary>
    /// The title and message are joined with a blank line into one window text. The returned task
    /// completes when that window closes.
    /// </summary>
    private static Task ShowBlockingDialogAsync(Window owner, string message, string title)
    {
        var tcs = new TaskCompletionSource();
        owner.DispatcherQueue.TryEnqueue(() =>
        {
            var w = new OptimizeMessageWindow(title + "\n\n" + message);
            w.Closed += (_, _) => tcs.TrySetResult();
            w.Activate();
        });

        return tcs.Task;
    }

    /// <summary>
    /// Opens the hardware collector and takes one reading on the thread pool, so the first view has
    /// data; errors at either level are ignored.
    /// </summary>
    private static async Task WarmHardwareMonitorAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    HardwareDataCollector.Instance.EnsureOpen();
                    HardwareDataCollector.Instance.TryCollectOnce(true);
                }
                catch (Exception)
                {
                }
            }).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Waits 20 s before starting the inventory pass, then goes through the same once-only guard as
    /// the public entry.
    /// </summary>
    private static async Task WarmInstalledInventoryDelayedAsync()
    {
        try { await Task.Delay(20000).ConfigureAwait(false); } catch { }
        await EnsureInstalledInventoryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Single background pass that warms the installed-games and installed-apps caches.
    /// Runs at most once per process lifetime.
    /// </summary>
    private static int _installedInventoryStarted;

    public static async Task EnsureInstalledInventoryAsync()
    {
        // CompareExchange sets it from 0 to 1 atomically, so only the first caller runs the pass.
        // Later callers, including the delayed start-up call, return at once without waiting for
        // that pass to finish.
        if (Interlocked.CompareExchange(ref _installedInventoryStarted, 1, 0) != 0) return;
        await WarmInstalledInventoryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Games are scanned before apps on the thread pool; each scan has its own catch, so a failure
    /// in the first does not skip the second.
    /// </summary>
    private static async Task WarmInstalledInventoryAsync()
    {
        try
        {
            await Task.Run(async () =>
            {
                try { await new optimizeGames().GetAllInstalledKeys().ConfigureAwait(false); } catch (Exception) { }
                try { InstalledAppScanner.GetInstalledApplications(); } catch (Exception) { }
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

}

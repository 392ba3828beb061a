/*
 * Reads the user's stored settings into an App instance at startup, after first running several
 * recovery steps that undo leftover system changes. LoadFromVault splits each settings line into a
 * key and value, handles theme colours and a legacy Defender key itself, and passes every other
 * key to ApplyLine, which turns the value into a bool and sets the matching App property. After
 * that loop it fills in defaults for keys that were never seen, reads the addon lines for numbers
 * and strings, and loads overlay presets last. ApplyBoolSetting reuses the same ApplyLine path for
 * single UI toggles, so a toggle has the same side effects as a full load.
 */
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Scripts.Basic;

namespace lanneren.Services;

public static class AppSettingsLoader
{
    /// <summary>
    /// Counts completed calls to LoadFromVault, so callers can compare the current value with one
    /// they saved earlier to tell whether settings were reloaded since.
    /// </summary>
    private static int _generation;

    /// <summary>Bumped on each settings load.</summary>
    public static int Generation => _generation;

    /// <summary>
    /// Loads all settings in a fixed order: startup recovery, the main key/value lines, defaults
    /// for keys that were absent, addon lines, then overlay presets. Later steps may overwrite
    /// values set by earlier ones, so reordering changes which source wins.
    /// </summary>
    public static void LoadFromVault(App app)
    {
        // The recovery calls and the generation bump run before the vault check, so they happen on
        // every load even when no settings can be read.
        SearchIndexerTweak.RecoverAtStartup();
        System.Threading.Interlocked.Increment(ref _generation);
        ProSessionTweaks.RecoverAtStartup();
        ProCpuSets.Recover();
        // Clear a stale Pro minimum-CPU value left in these power plans at startup.
        ProSessionTweaks.ResetLeftoverMinCpu(new System.Guid[]
        {
            new System.Guid("381b4222-f694-41f0-9685-ff5bb260df2e"),
            new System.Guid("5ccf1c47-24f8-4735-8805-5d4666b05446")
        });
        // Without an initialized vault the App keeps whatever values it already had; none of the
        // defaults below are applied.
        if (!UserDataVault.IsInitialized)
            return;
        // These flags record whether a key appeared at all in the settings lines, because an
        // absent key gets a derived default after the loop rather than false.
        bool trayOptimizeProgressPopupExplicit = false;
        bool overlayShowGpuTempExplicit = false;
        bool legacyDefenderOffPending = false;
        // Lines are applied in file order, so if a key appears twice the later line wins.
        foreach (string line in UserDataVault.GetSettingsLines())
        {
            // Whitespace lines are skipped, and so are lines with no '=' or with '=' as the first
            // character, since they have no key.
            if (string.IsNullOrWhiteSpace(line)) continue;
            int sep = line.IndexOf('=');
            if (sep <= 0) continue;
            // Only the first '=' splits the line, so the value may itself contain '='; for example
            // "UiTheme = dark" gives key "UiTheme" and value "dark".
            string key = line.Substring(0, sep).Trim();
            string value = line.Substring(sep + 1).Trim();
            // The flag is set here, but the key still falls through to ApplyLine below, which sets
            // the actual property.
            if (key.Equals("TrayOptimizeProgressPopup", StringComparison.OrdinalIgnoreCase))
                trayOptimizeProgressPopupExplicit = true;
            if (key.Equals("OverlayShowGpuTemp", StringComparison.OrdinalIgnoreCase))
                overlayShowGpuTempExplicit = true;
            // UI theme: string presets + hex colors (not CheckSettingFunc bool form).
            if (key.Equals("UiTheme", StringComparison.OrdinalIgnoreCase))
                app.UiTheme = RedesignThemeService.Normalize(value);
            else if (key.Equals("UiThemeCustomBg", StringComparison.OrdinalIgnoreCase))
                app.UiThemeCustomBg = RedesignThemeService.NormalizeHex(value, app.UiThemeCustomBg);
            else if (key.Equals("UiThemeCustomCard", StringComparison.OrdinalIgnoreCase))
                app.UiThemeCustomCard = RedesignThemeService.NormalizeHex(value, app.UiThemeCustomCard);
            else if (key.Equals("UiThemeCustomAcc", StringComparison.OrdinalIgnoreCase))
                app.UiThemeCustomAcc = RedesignThemeService.NormalizeHex(value, app.UiThemeCustomAcc);
            else if (key.Equals("UiThemeCustomFg", StringComparison.OrdinalIgnoreCase))
                app.UiThemeCustomFg = OptionalHex(value);
            else if (key.Equals("UiThemeCustomIcon", StringComparison.OrdinalIgnoreCase))
                app.UiThemeCustomIcon = OptionalHex(value);
            // Legacy key: a true value triggers a one-time undo of the old Defender changes.
            else if (key.Equals("DefenderServiceOff", StringComparison.OrdinalIgnoreCase))
                legacyDefenderOffPending = CheckSettingFunc(value);
            else
                ApplyLine(app, key, value);
        }

        // This runs after the loop so that OverlayShowTemp already holds its final loaded value;
        // for example, with OverlayShowTemp=true and no OverlayShowGpuTemp line, the GPU
        // temperature is shown too.
        if (!overlayShowGpuTempExplicit)
            app.OverlayShowGpuTemp = app.OverlayShowTemp;

        // The undo runs once after the whole loop, so only the last DefenderServiceOff line in the
        // file decides whether it happens.
        if (legacyDefenderOffPending)
            UndoLegacyDefenderOff();

        // Addon values are read after the main lines, so an addon setting overrides any App field
        // that a main line also set.
        ReadAddonStrings(app);

        // When the settings lines never mention the popup key, the value is looked up through the
        // App's own string reader instead.
        if (!trayOptimizeProgressPopupExplicit)
        {
            // A missing or blank stored value means the popup is on: "" gives true, "false" gives
            // false, and "True" gives true.
            string vaultPopup = app.SettingStringRead("TrayOptimizeProgressPopup", "");
            app.TrayOptimizeProgressPopup = string.IsNullOrWhiteSpace(vaultPopup) || CheckSettingFunc(vaultPopup);
        }

        // Vault-backed overlay presets override the key-value settings layer.
        OverlayPrefs.Load(app);
    }

    /// <summary>Empty / default black theme color counts as unset ("" → built-in).</summary>
    private static string OptionalHex(string value)
    {
        // The input is normalized with "#010101" as the fallback; if the result is "#010101" but
        // the input never contained "010101", the fallback must have been used, so the colour
        // counts as unset and "" is returned. An input that really names "#010101" is kept as that
        // colour.
        string norm = RedesignThemeService.NormalizeHex(value, "#010101");
        return norm == "#010101" && !value.Contains("010101", StringComparison.OrdinalIgnoreCase)
            ? ""
            : norm;
    }

    /// <summary>Apply one bool setting to the app (UI toggle path — no full reload).</summary>
    public static void ApplyBoolSetting(App app, string key, bool enabled)
        => ApplyLine(app, key, enabled ? "true" : "false");

    /// <summary>
    /// Converts the value once and assigns it to the App property whose case label matches the key.
    /// C# string switches compare exactly, so a key whose casing differs from a label, or any
    /// unknown key, matches no case and is silently ignored.
    /// </summary>
    private static void ApplyLine(App app, string key, string value)
    {
        // Any value containing "true" gives true; everything else, including empty values, gives
        // false.
        bool enabled = CheckSettingFunc(value);
        // Several case labels differ from the property they set, for example "systemTR" sets
        // systemTray and "suspendprocesslist" sets suspend_list_onoff, so the stored key names
        // must stay as they are for existing settings to load.
        switch (key)
                {
                    case "optimizeautostart":
                        app.AutostartOptimize = enabled;
                        break;
                    case "optimizeproautostart":
                        app.autostartoptimizepro = enabled;
                        break;
                    case "xboxServiceOff":
                        app.TurnOfXbox = enabled;
                        break;
                    case "MemoryCompression":
                        app.MemoryCompression = enabled;
                        break;
                    case "ChangePowerPlan":
                        app.PowerPlanChange = enabled;
                        break;
                    case "FlipOptimizeEnabled":
                        app.FlipOptimizeEnabled = enabled;
                        break;
                    case "CleanTempOnBasic":
                        app.CleanTempOnBasic = enabled;
                        break;
                    case "BasicSvcTelemetry":
                        app.BasicSvcTelemetry = enabled;
                        break;
                    case "BasicSvcLocation":
                        app.BasicSvcLocation = enabled;
                        break;
                    case "BasicSvcRemote":
                        app.BasicSvcRemote = enabled;
                        break;
                    case "BasicSvcNetwork":
                        app.BasicSvcNetwork = enabled;
                        break;
                    case "BasicSvcSearch":
                        app.BasicSvcSearch = enabled;
                        break;
                    case "BasicNetBoost":
                        app.BasicNetBoost = enabled;
                        break;
                    case "BasicNetIntModOff":
                        app.BasicNetIntModOff = enabled;
                        break;
                    case "BasicNetGamePriority":
                        app.BasicNetGamePriority = enabled;
                        break;
                    case "BasicNvidiaFloor":
                        app.BasicNvidiaFloor = enabled;
                        break;
                    case "BasicNvidiaVsyncOff":
                        app.BasicNvidiaVsyncOff = enabled;
                        break;
                    case "SystemGuardian":
                        app.SystemGuardian = enabled;
                        break;
                    case "GamesOnDgpu":
                        app.GamesOnDgpu = enabled;
                        break;
                    case "Test_Optimize_Probtn_show":
                        app.Test_Optimize_Probtn_show = enabled;
                        break;
                    case "ProSessionStatsToast":
                        app.ProSessionStatsToast = enabled;
                        break;
                    case "ProDetectVoice":
                        app.ProDetectVoice = enabled;
                        break;
                    case "FpsSessionMeasure":
                        app.FpsSessionMeasure = enabled;
                        break;
                    case "FpsMeasureVoice":
                        app.FpsMeasureVoice = enabled;
                        break;
                    case "OverlayHudEnabled":
                        app.OverlayHudEnabled = enabled;
                        break;
                    case "OverlayMenuFocus":
                        app.OverlayMenuFocus = enabled;
                        break;
                    case "OverlayShowKeyHints":
                        app.OverlayShowKeyHints = enabled;
                        break;
                    case "OverlayShowBaseHints":
                        app.OverlayShowBaseHints = enabled;
                        break;
                    case "OverlayAlwaysOn":
                        app.OverlayAlwaysOn = enabled;
                        break;
                    case "OverlayAlwaysFollow":
                        app.OverlayAlwaysFollow = enabled;
                        break;
                    case "OverlayCrosshair":
                        app.OverlayCrosshair = enabled;
                        break;
                    case "OverlayXhShown":
                        app.OverlayXhShown = enabled;
                        break;
                    case "OverlayShowFps":
                        app.OverlayShowFps = enabled;
                        break;
                    case "OverlayShowAvg":
                        app.OverlayShowAvg = enabled;
                        break;
                    case "OverlayShowMs":
                        app.OverlayShowMs = enabled;
                        break;
                    case "OverlayShowMetrics":
                        app.OverlayShowMetrics = enabled;
                        break;
                    case "OverlayShowCpu":
                        app.OverlayShowCpu = enabled;
                        break;
                    case "OverlayShowRam":
                        app.OverlayShowRam = enabled;
                        break;
                    case "OverlayShowGpu":
                        app.OverlayShowGpu = enabled;
                        break;
                    case "OverlayShowTemp":
                        app.OverlayShowTemp = enabled;
                        break;
                    case "OverlayShowSession":
                        app.OverlayShowSession = enabled;
                        break;
                    case "OverlayShowChart":
                        app.OverlayShowChart = enabled;
                        break;
                    case "OverlayShowBottleneck":
                        app.OverlayShowBottleneck = enabled;
                        break;
                    case "OverlayShowClocks":
                        app.OverlayShowClocks = enabled;
                        break;
                    case "OverlayShowHz":
                        app.OverlayShowHz = enabled;
                        break;
                    case "OverlayShowFrameGraph":
                        app.OverlayShowFrameGraph = enabled;
                        break;
                    case "FpsTrackBackground":
                        app.FpsTrackBackground = enabled;
                        break;
                    case "FpsWatchCore":
                        app.FpsWatchCore = enabled;
                        // OFF releases the hot-core sampler.
                        if (!enabled)
                            OverlayOsSampler.ReleaseHotCore();
                        break;
                    case "FpsWatchClock":
                        app.FpsWatchClock = enabled;
                        // OFF resets pacing so a later re-enable starts fresh.
                        if (!enabled)
                            OverlayOsSampler.ResetPace();
                        break;
                    case "FpsWatchVram":
                        app.FpsWatchVram = enabled;
                        break;
                    case "FpsWatchGpuTemp":
                        app.FpsWatchGpuTemp = enabled;
                        break;
                    case "OverlayShowGpuTemp":
                        app.OverlayShowGpuTemp = enabled;
                        break;
                    case "FpsAutoPro":
                        app.FpsAutoPro = enabled;
                        break;
                    case "explorer_exe":
                        app.explorer_exe = enabled;
                        break;
                    case "optimize_pro_explorer_mask":
                        app.optimize_pro_explorer_mask = enabled;
                        break;
                    case "delay_10_sec":
                        app.delay_10_sec = enabled;
                        break;
                    case "suspendprocesslist":
                        app.suspend_list_onoff = enabled;
                        break;
                    case "killprocesslist":
                        app.kill_list_onoff = enabled;
                        break;
                    case "KillRelaunchAskToast":
                        app.KillRelaunchAskToast = enabled;
                        break;
                    case "ApiSuspendList":
                        app.ApiSuspendListOnOff = enabled;
                        break;
                    case "ApiKillList":
                        app.ApiKillListOnOff = enabled;
                        break;
                    case "ApiExcludeList":
                        app.ApiExcludeListOnOff = enabled;
                        break;
                    case "CriticalButton":
                        app.CriticalButtonOnOff = enabled;
                        break;
                    case "Afinity_pro":
                        app.AfinityProOnOff = enabled;
                        break;
                    case "CustomDetectListPro":
                        app.CustomDetectListPro = enabled;
                        break;
                    case "excludeslist":
                        app.excludes_list_onoff = enabled;
                        break;
                    case "AutostartMobileServer":
                        app.AutostartMobileAppBool = enabled;
                        break;
                    case "PINCodeMobileAppBool":
                        app.PINCODEMobileAppBool = enabled;
                        break;
                    case "MobileShotEnabled":
                        app.MobileShotEnabled = enabled;
                        break;
                    case "MobileShotNotify":
                        app.MobileShotNotify = enabled;
                        break;
                    case "MobileFeatClip":
                        app.MobileFeatClip = enabled;
                        break;
                    case "MobileFeatClipSync":
                        app.MobileFeatClipSync = enabled;
                        break;
                    case "MobileFeatFiles":
                        app.MobileFeatFiles = enabled;
                        break;
                    case "MobileFeatMedia":
                        app.MobileFeatMedia = enabled;
                        break;
                    case "MobileFeatPower":
                        app.MobileFeatPower = enabled;
                        break;
                    case "MobileFeatOpt":
                        app.MobileFeatOpt = enabled;
                        break;
                    case "MobileFeatOptPro":
                        app.MobileFeatOptPro = enabled;
                        break;
                    case "MobileFeatCounters":
                        app.MobileFeatCounters = enabled;
                        break;
                    case "MobileFeatProc":
                        app.MobileFeatProc = enabled;
                        break;
                    case "MobileFeatProcKill":
                        app.MobileFeatProcKill = enabled;
                        break;
                    case "MobileFeatProcStart":
                        app.MobileFeatProcStart = enabled;
                        break;
                    case "MobileFeatSpec":
                        app.MobileFeatSpec = enabled;
                        break;
                    case "MobileFeatMacros":
                        app.MobileFeatMacros = enabled;
                        break;
                    case "MobileFeatMic":
                        app.MobileFeatMic = enabled;
                        break;
                    case "MobileFeatMicSpk":
                        app.MobileFeatMicSpk = enabled;
                        break;
                    case "MobileFeatFind":
                        app.MobileFeatFind = enabled;
                        break;
                    case "MobileFeatCam":
                        app.MobileFeatCam = enabled;
                        break;
                    case "MobileFeatView":
                        app.MobileFeatView = enabled;
                        break;
                    case "MobileFeatShare":
                        app.MobileFeatShare = enabled;
                        break;
                    case "MobileVcamAutostart":
                        app.MobileVcamAutostart = enabled;
                        break;
                    case "MobileVcamWindowsVisible":
                        app.MobileVcamWindowsVisible = enabled;
                        break;
                    case "MobileCamPreviewShow":
                        app.MobileCamPreviewShow = enabled;
                        break;
                    case "MobileCamSmooth":
                        app.MobileCamSmooth = enabled;
                        break;
                    case "MobileDeepLogs":
                        app.MobileDeepLogs = enabled;
                        break;
                    case "MobileLogToFile":
                        app.MobileLogToFile = enabled;
                        break;
                    case "ram_ussage_background":
                        app.Ram_ussage_background_pro = enabled;
                        break;
                    case "KernelTimer_High_Freq":
                        app.KernelTimer_High_Freq_onoff = enabled;
                        break;
                    case "FocusAssist_pro":
                        app.FocusAssist_pro_onoff = enabled;
                        break;
                    case "GamePriority_pro":
                        app.GamePriority_pro_onoff = enabled;
                        break;
                    case "MmcssGames_pro":
                        app.MmcssGames_pro_onoff = enabled;
                        break;
                    case "CpuMinState_pro":
                        app.CpuMinState_pro_onoff = enabled;
                        break;
                    case "StandbyPurge_pro":
                        app.StandbyPurge_pro_onoff = enabled;
                        break;
                    case "RamCleanStandby":
                        app.RamCleanStandby = enabled;
                        break;
                    case "KernelTimer_SkipList":
                        app.KernelTimer_SkipList_onoff = enabled;
                        break;
                    case "GamePriority_AutoOnLaunch":
                        app.GamePriority_AutoOnLaunch = enabled;
                        break;
                    // When this case is reached during LoadFromVault, the popup flag was marked
                    // explicit, so the vault fallback after the loop is skipped.
                    case "TrayOptimizeProgressPopup":
                        app.TrayOptimizeProgressPopup = enabled;
                        break;
                    case "startMinimized":
                        app.startMinimized = enabled;
                        break;
                    case "HardwareMonitorPreload":
                        app.PreloadHardwareMonitorAtStartup = enabled;
                        break;
                    case "HideHwMismatchNotices":
                        app.HideHwMismatchNotices = enabled;
                        break;
                    case "McpServerEnabled":
                        app.McpServerEnabled = enabled;
                        break;
                    case "McpAutoApprove":
                        app.McpAutoApprove = enabled;
                        break;
                    case "McpShowChanges":
                        app.McpShowChanges = enabled;
                        break;
                    case "RamCleanCatalogPreview":
                        app.RamCleanCatalogPreview = enabled;
                        break;
                    case "systemTR":
                        app.systemTray = enabled;
                        break;
                    case "NavCollapsed":
                        app.NavCollapsed = enabled;
                        break;
                    case "UiWindowGlass":
                        app.UiWindowGlass = enabled;
                        break;
        }
    }

    /// <summary>
    /// Every addon line is offered to every key; each TryReadAddon call ignores lines that do not
    /// begin with its own key, so at most the matching calls act on a given line.
    /// </summary>
    private static void ReadAddonStrings(App app)
    {
        foreach (string line in UserDataVault.GetSettingsAddonLines())
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Prefix matching includes the '=', so "delay_time" does not match a
            // "delay_idle_time=..." line.
            TryReadAddonInt(line, "delay_time", v => app.delay_time_ms = v);
            // Preview FPS is held within 0 to 60; a stored 90 becomes 60 and -5 becomes 0.
            TryReadAddonInt(line, "MobileCamPreviewFps", v => app.MobileCamPreviewFps = Math.Clamp(v, 0, 60));
            TryReadAddonInt(line, "delay_idle_time", v => app.delay_idle_time_ms = v);
            TryReadAddonInt(line, "LodBias_NPI_Version", v => app.LodBias_NPI_Version = Math.Max(0, v));
            // The unprefixed PowerPlan*Timeout keys and the PowerPlanFast*Timeout keys write the
            // same Fast fields, so whichever line comes later in the addon list wins. Negative
            // minutes become 0.
            TryReadAddonInt(line, "PowerPlanMonitorTimeout", v => app.PowerPlanFastMonitorTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanSleepTimeout", v => app.PowerPlanFastSleepTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanDiskTimeout", v => app.PowerPlanFastDiskTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanFastMonitorTimeout", v => app.PowerPlanFastMonitorTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanFastSleepTimeout", v => app.PowerPlanFastSleepTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanFastDiskTimeout", v => app.PowerPlanFastDiskTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanBasicMonitorTimeout", v => app.PowerPlanBasicMonitorTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanBasicSleepTimeout", v => app.PowerPlanBasicSleepTimeoutMin = Math.Max(0, v));
            TryReadAddonInt(line, "PowerPlanBasicDiskTimeout", v => app.PowerPlanBasicDiskTimeoutMin = Math.Max(0, v));
            // A zero or negative interval falls back to 4500 ms; for example,
            // "HardwareRefreshIntervalMs=0" sets 4500.
            TryReadAddonInt(line, "HardwareRefreshIntervalMs", v => app.HardwareRefreshIntervalMs = v > 0 ? v : 4500);
            // String keys only apply when their value is not empty, so "PowerPlanFastName=" leaves
            // the current name unchanged.
            TryReadAddonString(line, "PowerPlanFastName", v => app.PowerPlanFastName = v);
            TryReadAddonString(line, "PowerPlanFastDesc", v => app.PowerPlanFastDesc = v);
            TryReadAddonString(line, "PowerPlanBasicName", v => app.PowerPlanBasicName = v);
            TryReadAddonString(line, "GamePriority_pro_level", v => app.GamePriority_pro_level = v);
            TryReadAddonString(line, "MmcssGames_pro_level", v => app.MmcssGames_pro_level = v);
            TryReadAddonString(line, "CpuTempSourceMode", v => app.CpuTempSourceMode = v);
            TryReadAddonString(line, "CpuTempSourceSensor", v => app.CpuTempSourceSensor = v);
            TryReadAddonString(line, "MobileVcamWaitImg", v => app.MobileVcamWaitImg = v ?? "");
            // Only "independent" (any casing) is kept, and it is stored in lower case; any other
            // non-empty value is stored as "legacy".
            TryReadAddonString(line, "FlipOptimizeMode", v => app.FlipOptimizeMode =
                string.Equals(v, "independent", StringComparison.OrdinalIgnoreCase) ? "independent" : "legacy");
        }
    }

    /// <summary>
    /// Legacy <c>DefenderServiceOff=true</c>: restore the Defender preferences once (admin only),
    /// then persist false.
    /// </summary>
    private static void UndoLegacyDefenderOff()
    {
        if (!lanneren.Core.AdminElevationHelper.IsRunningAsAdmin())
            return;
        // If the restore throws, the method returns before saving false, so the undo is retried on
        // the next load instead of being marked done.
        try { new OptimizePC().RestoreWindowsDefenderPreferences(); }
        catch (System.Exception)
        {
            return;
        }
        // Saving false after a successful restore makes later loads read DefenderServiceOff as
        // false, so the restore runs only once.
        UserDataVault.UpsertSettingBool("DefenderServiceOff", false);
    }

    /// <summary>
    /// Turns a stored setting value into a bool by a case-insensitive substring search. Null or
    /// empty gives false, "TRUE" and " true " give true, and "1" or "yes" give false.
    /// </summary>
    private static bool CheckSettingFunc(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return value.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Applies an integer addon value when the line starts with "key=" or "key ="
    /// (case-insensitive). The number is taken from after the first '=' and trimmed; if it does not
    /// parse, the apply action is not called and the field keeps its earlier value.
    /// </summary>
    private static void TryReadAddonInt(string line, string key, Action<int> apply)
    {
        // Only zero or one space before '=' is accepted; "key  =5" with two spaces matches neither
        // form and is ignored.
        if (!line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)
            && !line.StartsWith(key + " =", StringComparison.OrdinalIgnoreCase))
            return;

        int eq = line.IndexOf('=');
        if (eq <= 0)
            return;

        if (int.TryParse(line.Substring(eq + 1).Trim(), out int parsed))
            apply(parsed);
    }

    /// <summary>
    /// Uses the same prefix rules as TryReadAddonInt, but hands the trimmed text after the first
    /// '=' to the apply action.
    /// </summary>
    private static void TryReadAddonString(string line, string key, Action<string> apply)
    {
        if (!line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)
            && !line.StartsWith(key + " =", StringComparison.OrdinalIgnoreCase))
            return;

        int eq = line.IndexOf('=');
        if (eq <= 0)
            return;

        string val = line.Substring(eq + 1).Trim();
        // An empty value after trimming is skipped, so a present but blank key never overwrites an
        // existing value, and the apply action never receives null or "".
        if (!string.IsNullOrEmpty(val))
            apply(val);
    }
}

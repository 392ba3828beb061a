/*
 * Drives the selected app's detail panel: hero and icon image brushes, the "already installed /
 * already added" badge, the start-command label, the process-priority picker, the Steam client
 * settings pickers, the config-run summary, the backup folder button and the NVIDIA Control Panel
 * options. Steam settings follow a fixed cycle. BindSteamUi reads Steam's own file, caches that
 * state under a serial number, paints the five pickers and queues a low-priority repaint.
 * Steam_Apply_Click writes the pickers back, then rebinds from the file. The priority picker and
 * the NVIDIA options each convert between stored strings and UI positions, with guard flags or
 * caches so that values set in code are not written back.
 */
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
{
    /// <summary>
    /// A null source returns early and leaves the current images in place. Otherwise Right_image
    /// gets the source, and HeroAppIcon gets it as a centred UniformToFill background; each is set
    /// only if that control exists.
    /// </summary>
    private void ApplyAppHeroIconSource(ImageSource? source)
    {
        if (source is null) return;

        if (Right_image is not null)
            Right_image.Source = source;

        if (HeroAppIcon is not null)
        {
            HeroAppIcon.Background = new ImageBrush
            {
                ImageSource = source,
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center,
            };
        }
    }

    /// <summary>
    /// Passes 480 to the decode helper. Any exception during decoding is swallowed, so an
    /// unreadable or missing file leaves the previous hero background unchanged.
    /// </summary>
    private void ApplyAppHeroBitmap(string path)
    {
        try
        {
            ApplyAppHeroSource(BitmapDecodeHelper.LoadFromFile(path, 480));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike ApplyAppHeroIconSource, a null source here clears both backgrounds instead of keeping
    /// the old ones.
    /// </summary>
    private void ApplyAppHeroSource(ImageSource? source)
    {
        if (GamingBackgroundFront is not null)
        {
            GamingBackgroundFront.Background = source is null
                ? null
                : new ImageBrush
                {
                    ImageSource = source,
                    Stretch = Stretch.UniformToFill,
                    AlignmentY = AlignmentY.Center,
                };
        }

        if (FunctionsMirrorFill is not null)
        {
            FunctionsMirrorFill.Background = source is null
                ? null
                : new ImageBrush
                {
                    ImageSource = source,
                    Stretch = Stretch.UniformToFill,
                    AlignmentY = AlignmentY.Center,
                    RelativeTransform = new ScaleTransform { ScaleX = 1, ScaleY = -1, CenterX = .5, CenterY = .5 },
                    Opacity = .42,
                };
        }

        // The blur host is only refreshed when a new image was actually set; clearing skips it.
        if (source is not null && FunctionsHeroMirrorHost is not null)
            BlurAcrylicRefreshHelper.ScheduleRefresh(FunctionsHeroMirrorHost);
    }

    /// <summary>
    /// Returns an already-completed task if the selection changed to another app or the token was
    /// cancelled. Otherwise the list lookup runs on the thread pool, and the badge update is
    /// marshalled back to the UI.
    /// </summary>
    Task CheckIfAppInstalledAsync(string name, CancellationToken token)
    {
        if (_selected is not { } app || !SameApp(app.Name, name) || token.IsCancellationRequested) return Task.CompletedTask;

        return Task.Run(async () =>
        {
            bool installed = _installedApps.Any(a => SameApp(a.Name, name) && a.IsInstalled);
            bool added = IsInAppsMode(name);

            if (DispatcherQueue is not null)
            {
                RunOnMainOrNow(() =>
                {
                    // The selection is checked again on the UI side, because the user may have
                    // picked another app while the lookup ran; a late result must not label the
                    // wrong app.
                    if (token.IsCancellationRequested || _selected is null || !SameApp(_selected.Name, name)) return;
                    AppInstalledOrAdded.Visibility = installed || added ? Visibility.Visible : Visibility.Collapsed;
                    // Installed takes precedence over added. When neither applies, the text is
                    // emptied and the badge is collapsed on the line above.
                    AppInstalledOrAdded.Text = installed ? (IsPl() ? "Już zainstalowana" : "Already installed") : added ? (IsPl() ? "Już w LanneRen" : "Already in LanneRen") : "";
                });
            }

            await Task.Yield();
        }, token);
    }

    /// <summary>
    /// A blank command hides the label and text and removes the tooltip, so a previous app's
    /// command does not linger. Otherwise the text shows the UI-formatted command, and the tooltip
    /// keeps the raw command.
    /// </summary>
    void ApplyStartCommandUi(string command)
    {
        if (StartCommandLabel is null || StartCommandText is null) return;

        if (string.IsNullOrWhiteSpace(command))
        {
            StartCommandLabel.Visibility = Visibility.Collapsed;
            StartCommandText.Visibility = Visibility.Collapsed;
            StartCommandText.Text = "";
            ToolTipService.SetToolTip(StartCommandText, null);
            return;
        }

        StartCommandLabel.Text = IsPl() ? "Komenda startu" : "Start command";
        StartCommandText.Text = InstalledAppScanner.FormatStartCommandForUi(command);
        StartCommandLabel.Visibility = Visibility.Visible;
        StartCommandText.Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(StartCommandText, command);
    }

    async Task LoadAppPriorityAsync(CancellationToken token)
    {
        if (_games is null || _selected is null) return;

        string? exe = _selected.Exe;
        if (string.IsNullOrWhiteSpace(exe)) return;

        // Strips a trailing ".exe" case-insensitively before the lookup, e.g. "Game.EXE" becomes
        // "Game".
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            exe = exe[..^4];

        PriorityApp app = await _games.GetPriorityApp(exe);
        // After the await the panel may have been closed or switched, so a cancelled or unselected
        // state drops the result.
        if (token.IsCancellationRequested || _selected is null) return;

        // While this flag is set, SelectionChange_Priority skips ApplyPriority, so loading the
        // stored value does not immediately write it back.
        _suppressPrioritySave = true;
        // "Above normal" maps to 1 and "High" to 2. Any other string, including an unknown one,
        // maps to 0 (Normal).
        ChoosePriority.SelectedIndex = app.Priority switch
        {
            "Above normal" => 1,
            "High" => 2,
            _ => 0
        };
        _suppressPrioritySave = false;

        AppPriority.Visibility = Visibility.Visible;
        Log(exe, "Priority loaded", app.Priority);
    }

    /// <summary>
    /// With no InstallFolder control, an empty path is passed to TryOpen.
    /// </summary>
    void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        ExplorerFolder.TryOpen(InstallFolder?.Text ?? "");

    // ─────────────────────────── Steam client ───────────────────────────

    // Adds a Steam entry to the app list when Steam is installed and no entry exists yet.
    void EnsureLocalSteamApp()
    {
        if (!SteamClientSettings.IsInstalled()) return;

        // Matches an existing entry by exe or by name, ignoring case. A match only gets the
        // default image when its LaunchImageUrl is blank, and no duplicate is added.
        AppsListDataSimple? existing = _allApps.FirstOrDefault(a =>
            string.Equals(a.Exe, "steam.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a.Name, "Steam", StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            if (string.IsNullOrWhiteSpace(existing.LaunchImageUrl))
                existing.LaunchImageUrl = "pack://application:,,,/Images/addon_apps/steam.png";
            return;
        }

        // The pipe-separated line goes through the same parser as the other app entries; a null
        // result means it could not be parsed, and nothing is added.
        AppsListDataSimple? item = ParseAppLine("steam|Steam|pack://application:,,,/Images/addon_apps/steam.png|steam.exe|steam;steam_overlay=0;steam_gpu=0;steam_h264=0;steam_shaderbg=0;steam_downloads=0|0");
        if (item is null) return;
        item.OnClick = () => ShowApplicationConfirm(item);
        // The item goes into both _allApps and _apps, and its click handler captures the item
        // itself.
        _allApps.Add(item);
        _apps.Add(item);
    }

    // Hook the five pickers' change events once.
    void HookSteamChoices()
    {
        // Without this guard, each bind would add another subscription, and every picker change
        // would run SteamChoice_Changed once per bind.
        if (_steamChoiceHooked) return;
        _steamChoiceHooked = true;
        Steam_OptOverlay.SelectionChanged += SteamChoice_Changed;
        Steam_OptGpu.SelectionChanged += SteamChoice_Changed;
        Steam_OptH264.SelectionChanged += SteamChoice_Changed;
        Steam_OptShader.SelectionChanged += SteamChoice_Changed;
        Steam_OptDownloads.SelectionChanged += SteamChoice_Changed;
    }

    void PaintSteamChoices(SteamClientSettings.State state)
    {
        // Easy action settings follow Steam's actual file instead of remembering the
        // last ComboBox position after another surface has changed it.
        SetSteamChoice(Steam_OptOverlay, state.OverlayOff);
        SetSteamChoice(Steam_OptGpu, state.GpuWebOff);
        SetSteamChoice(Steam_OptH264, state.H264Off);
        SetSteamChoice(Steam_OptShader, state.ShaderBackgroundOff);
        SetSteamChoice(Steam_OptDownloads, state.DownloadsWhilePlayingOff);
    }

    void BindSteamUi()
    {
        HookSteamChoices();

        FillSteamChoices();

        // When Steam is absent, all five options are forced to off, so the pickers show a defined
        // state instead of the file's defaults.
        SteamClientSettings.State state = SteamClientSettings.Read();
        if (!state.Installed)
        {
            state.OverlayOff = true;
            state.GpuWebOff = true;
            state.H264Off = true;
            state.ShaderBackgroundOff = true;
            state.DownloadsWhilePlayingOff = true;
        }

        _steamChoiceState = state;
        // Bumping the serial invalidates any restore queued by an earlier bind, so only the newest
        // bind's callback repaints.
        _steamChoiceSerial++;
        PaintSteamChoices(state);
        SteamStatus.Text = state.Installed ? "" : Lang.Get("steam_missing", "Steam was not found.");

        ScheduleSteamChoiceRestore();
    }

    /// <summary>
    /// Captures the current serial and queues work at low priority. If another bind happened in
    /// between, or no state is cached, the callback exits. Otherwise it repaints any opened combo
    /// and then reapplies the cached state, so the values from Steam's file win over leftover
    /// picker positions.
    /// </summary>
    void ScheduleSteamChoiceRestore()
    {
        int serial = _steamChoiceSerial;
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (serial != _steamChoiceSerial || _steamChoiceState is null) return;
            SupersampledTextBoxHelper.RepaintOpenedCombo(Steam_OptOverlay);
            SupersampledTextBoxHelper.RepaintOpenedCombo(Steam_OptGpu);
            SupersampledTextBoxHelper.RepaintOpenedCombo(Steam_OptH264);
            SupersampledTextBoxHelper.RepaintOpenedCombo(Steam_OptShader);
            SupersampledTextBoxHelper.RepaintOpenedCombo(Steam_OptDownloads);
            PaintSteamChoices(_steamChoiceState);
        });
    }

    // Suppress closed picks before rebinding.
    void SuppressSteamPicks()
    {
        // Null-conditional calls let this run before the pickers exist.
        Steam_OptOverlay?.SuppressClosedPick();
        Steam_OptGpu?.SuppressClosedPick();
        Steam_OptH264?.SuppressClosedPick();
        Steam_OptShader?.SuppressClosedPick();
        Steam_OptDownloads?.SuppressClosedPick();
    }

    /// <summary>
    /// Suppresses closed picks and refills the choices first. It then builds a State holding only
    /// the five off flags, read from the current pickers, and passes it to
    /// SteamClientSettings.Apply.
    /// </summary>
    SteamClientSettings.ApplyResult ApplySteamFromUi()
    {
        SuppressSteamPicks();
        FillSteamChoices();
        return SteamClientSettings.Apply(new SteamClientSettings.State
        {
            OverlayOff = SteamChoiceIsOff(Steam_OptOverlay),
            GpuWebOff = SteamChoiceIsOff(Steam_OptGpu),
            H264Off = SteamChoiceIsOff(Steam_OptH264),
            ShaderBackgroundOff = SteamChoiceIsOff(Steam_OptShader),
            DownloadsWhilePlayingOff = SteamChoiceIsOff(Steam_OptDownloads),
        });
    }

    /// <summary>
    /// Precedence is missing Steam first, then write failure, then success. A running Steam client
    /// gets the restart hint instead of the plain "Saved".
    /// </summary>
    void PaintSteamStatus(SteamClientSettings.ApplyResult result)
    {
        if (SteamStatus is null) return;
        if (result.SteamMissing) { SteamStatus.Text = Lang.Get("steam_missing", "Steam was not found."); return; }
        if (!result.Ok) { SteamStatus.Text = Lang.Get("steam_fail", "Could not write the Steam settings."); return; }
        SteamStatus.Text = result.SteamRunning
            ? Lang.Get("steam_restart", "Saved. Restart Steam so it picks this up.")
            : Lang.Get("steam_saved", "Saved.");
    }

    private void Steam_Apply_Click(object sender, RoutedEventArgs e)
    {
        SteamClientSettings.ApplyResult result = ApplySteamFromUi();
        // A successful write rebinds from Steam's file. The status is painted afterwards because
        // BindSteamUi resets SteamStatus to empty when Steam is installed, which would erase the
        // message.
        if (result.Ok) BindSteamUi();
        PaintSteamStatus(result);
    }

    // ─────────────────────────── Optimize / Backup ───────────────────────────

    void ShowGConfigRunSummary(bool pickCancelled, bool ok, GConfigRunSummary? sum)
    {
        // A cancelled pick shows nothing. A summary with issues takes precedence over the failure
        // message, and a successful run without issues shows nothing.
        if (pickCancelled) return;

        if (sum is not null && sum.HasIssues)
        {
            bool pl = IsPl();
            OptimizeMessageWindow.ShowSummaryOnUi(sum.Format(pl), pl ? "Podsumowanie konfiguracji" : "Config summary");
            return;
        }

        if (!ok)
            OptimizeMessageWindow.ShowOnUi(IsPl() ? "Optymalizacja nie dokończyła configu. Uruchom aplikację choć raz i spróbuj ponownie." : "Config optimize did not finish. Launch the app once, then try again.", null, null, null);
    }

    void BackupFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        // The folder the config run writes the app's backups to (Backup\Apps\<id>).
        string path = lanneren.Services.GConfig.GConfigAppPaths.ResolveBackupFolder(_selected?.Id ?? "", null, "app");
        // CreateDirectory also builds the missing parents, so Explorer always has a folder to open.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        ExplorerFolder.TryOpen(path);
    }

    /// <summary>
    /// Uses the detail-load token, so this load is cancelled along with the current detail load.
    /// CancellationToken.None is used when no load is active.
    /// </summary>
    void GetPr_click(object sender, RoutedEventArgs e) =>
        _ = LoadAppPriorityAsync(_detailLoadCts?.Token ?? CancellationToken.None);

    private void SelectionChange_Priority(object sender, EventArgs e)
    {
        if (_suppressPrioritySave) return;
        ApplyPriority(ChoosePriority.SelectedIndex);
    }

    private void Priority_Normal_Click(object sender, RoutedEventArgs e) => ApplyPriority(0);
    private void Priority_AboveNormal_Click(object sender, RoutedEventArgs e) => ApplyPriority(1);
    private void Priority_High_Click(object sender, RoutedEventArgs e) => ApplyPriority(2);

    /// <summary>
    /// Indices 1 and 2 map to "AboveNormal" and "High". Any other index, including -1 from an empty
    /// selection, writes "Normal".
    /// </summary>
    void ApplyPriority(int index)
    {
        if (_selected is null || string.IsNullOrWhiteSpace(_selected.Exe)) return;
        string priority = index switch
        {
            1 => "AboveNormal",
            2 => "High",
            _ => "Normal"
        };
        _games.Priority(priority, _selected.Exe);
    }

    // ─────────────────────────── NVIDIA Control Panel ───────────────────────────

    private void NvidiaCp_NpiVersion_Changed(object sender, EventArgs e)
    {
        // Stores both the picked index and the version resolved from it.
        var selectedVersion = NvidiaNpiCatalog.GetSelectedVersion(ChooseNvidiaCpNpiVersion);
        NvidiaNpiCatalog.SaveSelection(ChooseNvidiaCpNpiVersion.SelectedIndex, selectedVersion);
    }

    async Task RefreshNvidiaCpUiAsync(string? functionsFromApi = null)
    {
        await NvidiaNpiCatalog.HydrateFromConfigAsync();
        // ConfigureAwait(false) lets the code after this await continue off the UI thread, which
        // is why the control update below goes through TryEnqueue.
        await NvidiaNpiCatalog.RefreshNpiReferencesAsync().ConfigureAwait(false);

        // Only a non-blank argument replaces the cache. Calling without one re-applies the last
        // functions string, or an empty string if none was ever cached.
        if (!string.IsNullOrWhiteSpace(functionsFromApi))
            _nvidiaCpFunctionsCache = functionsFromApi;

        DispatcherQueue.TryEnqueue(() => ApplyNvidiaCpOptionsFromApi(_nvidiaCpFunctionsCache ?? ""));
    }

    void ApplyNvidiaCpOptionsFromApi(string functions)
    {
        var o = NvidiaControlPanel.ParseOptionsFromFunctions(functions);
        // Power, texture filtering and pre-render are checked unless the value is "off" or "-".
        // Threaded is checked only for "1" or "on". Vsync and LOD are checked for their "0" value
        // or "off"/"clamp".
        if (NvidiaCp_OptPower is not null) NvidiaCp_OptPower.IsChecked = o.Power != "off" && o.Power != "-";
        if (NvidiaCp_OptTex is not null) NvidiaCp_OptTex.IsChecked = o.TexFilter != "off" && o.TexFilter != "-";
        if (NvidiaCp_OptThreaded is not null) NvidiaCp_OptThreaded.IsChecked = o.Threaded == "1" || o.Threaded.Equals("on", StringComparison.OrdinalIgnoreCase);
        if (NvidiaCp_OptPreRender is not null) NvidiaCp_OptPreRender.IsChecked = o.PreRender != "off" && o.PreRender != "-";
        if (NvidiaCp_OptVsync is not null) NvidiaCp_OptVsync.IsChecked = o.Vsync == "0" || o.Vsync.Equals("off", StringComparison.OrdinalIgnoreCase);
        if (NvidiaCp_OptLod is not null) NvidiaCp_OptLod.IsChecked = o.LodBias == "0" || o.LodBias.Equals("clamp", StringComparison.OrdinalIgnoreCase);

        if (NvidiaCp_LlmMode is not null)
        {
            // A null value counts as "0". "1"/"on" selects index 1, "2"/"ultra" selects index 2,
            // and anything else selects 0. The index is only applied if the mode control has that
            // many items.
            var ll = o.LowLatency ?? "0";
            int idx = 0;
            if (ll == "1" || ll.Equals("on", StringComparison.OrdinalIgnoreCase)) idx = 1;
            else if (ll == "2" || ll.Equals("ultra", StringComparison.OrdinalIgnoreCase)) idx = 2;
            if (idx < NvidiaCp_LlmMode.ItemCount) NvidiaCp_LlmMode.SetSelectedIndex(idx, raise: false);
        }
    }

    /// <summary>
    /// Checked options keep the parsed value from the cached functions string unless it is empty or
    /// "off", in which case a fallback is used. For example, TexFilter "16" stays "16", while "off"
    /// becomes "20". Unchecked options become "off". Threaded is "1" or "0", and LowLatency is the
    /// selected tag, or "0" when there is none.
    /// </summary>
    NvidiaControlPanel.PresetOptions CollectNvidiaCpOptionsFromUi()
    {
        var catalog = NvidiaControlPanel.ParseOptionsFromFunctions(_nvidiaCpFunctionsCache ?? "");
        return new NvidiaControlPanel.PresetOptions
        {
            Power = NvidiaCp_OptPower?.IsChecked == true
                ? (string.IsNullOrEmpty(catalog.Power) || catalog.Power == "off" ? "1" : catalog.Power)
                : "off",
            TexFilter = NvidiaCp_OptTex?.IsChecked == true
                ? (string.IsNullOrEmpty(catalog.TexFilter) || catalog.TexFilter == "off" ? "20" : catalog.TexFilter)
                : "off",
            Threaded = NvidiaCp_OptThreaded?.IsChecked == true ? "1" : "0",
            PreRender = NvidiaCp_OptPreRender?.IsChecked == true
                ? (string.IsNullOrEmpty(catalog.PreRender) || catalog.PreRender == "off" ? "1" : catalog.PreRender)
                : "off",
            Vsync = NvidiaCp_OptVsync?.IsChecked == true ? "0" : "off",
            LodBias = NvidiaCp_OptLod?.IsChecked == true ? "0" : "off",
            LowLatency = (NvidiaCp_LlmMode?.SelectedTag as string) ?? "0",
        };
    }

}

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Views
{
    public sealed partial class ToolsView : UserControl
    {

        private void ToolsView_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshDnsCurrent();
            RefreshClassicRightClickTile();
            RefreshEndTaskTile();
            ApplyDiskUsageCopy();
            InitSystemTweaks();
            ApplyToolsCopy();
            ApplyToolHints();
            SyncToolNew();
            LoadShaderOpts();
            AddShortcutButtons();
            // Reflow runs after the calls that change tile visibility or add buttons, so it lays
            // out the final set of tiles.
            ReflowTools(ActualWidth);
            InitToolsView();
            // Cursor defaults are applied last so they also reach the shortcut buttons added
            // above.
            lanneren.Core.UiCursor.ApplyClickableDefaults(this);
        }

        // ---- RAMClean --------------------------------------------------

        private void RamClean_Click(object sender, RoutedEventArgs e) => RamCleanAsync();

        private void RamSkip_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                // Without a pro catalog entitlement the upsell is shown instead of the skip list.
                if (app is null || !app.HasProCatalogAccess())
                {
                    ShowRamUpsell();
                    return;
                }

                // One shared instance is created on first use and reused after that.
                app.optimizeProApp ??= new optimizePRO();
                app.optimizeProApp.EnsureRamCleanSkipDefaults();
                new lanneren.Engine.Windows.ProProcessListWindow(lanneren.Engine.Windows.ProProcessListMode.RamCleanSkip).ActivatePainted();
            }
            catch { /* best effort */ }
        }
        // ---- TempClean -------------------------------------------------

        private void TempClean_Click(object sender, RoutedEventArgs e) => TempCleanAsync();

#if TOOLS_PROGRESSWINDOW_GENERATION // stays out: older generation of the temp clean (ProgressWindow + OptimizePC.TempClean); ToolsView.TempClean OnTempClean runs TempCleanSession (see ToolsView.Members)
        private async Task TempCleanAsync()
        {
            var progress = new ProgressWindow();
            TagForDiskDashboard(progress);
            progress.Activate();
            progress.Show("TempClean");

            await Task.Run(() => new OptimizePC().TempClean());
            await Task.Delay(1000);

            progress.Complete();
            await Task.Delay(3000);
            progress.Close();
        }
#endif

        // ---- Shader cache ----------------------------------------------

        private void LoadShaderOpts()
        {
            try
            {
                var t = lanneren.Services.ShaderCachePrefs.Load();
                // The saved preference is a flag set, and each checkbox reflects one bit.
                ToolsShaderDx.IsChecked = (t & lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.DirectX) != 0;
                ToolsShaderNvidia.IsChecked = (t & lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Nvidia) != 0;
                ToolsShaderAmd.IsChecked = (t & lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Amd) != 0;
                ToolsShaderIntel.IsChecked = (t & lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Intel) != 0;
                ToolsShaderVulkan.IsChecked = (t & lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Vulkan) != 0;
            }
            catch { /* best effort */ }
        }

        private lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget ShaderTargets()
        {
            // Starts with None, so when no box is checked the cleaner receives None.
            var t = lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.None;
            if (ToolsShaderDx.IsChecked == true) t |= lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.DirectX;
            if (ToolsShaderNvidia.IsChecked == true) t |= lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Nvidia;
            if (ToolsShaderAmd.IsChecked == true) t |= lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Amd;
            if (ToolsShaderIntel.IsChecked == true) t |= lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Intel;
            if (ToolsShaderVulkan.IsChecked == true) t |= lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.Vulkan;
            return t;
        }

        private void ShaderOpt_Click(object sender, RoutedEventArgs e)
        {
            // The current selection is saved on every click, so the checkboxes and the saved
            // preference stay in step.
            try { lanneren.Services.ShaderCachePrefs.Save(ShaderTargets()); }
            catch { }
        }

        private void ShaderClean_Click(object sender, RoutedEventArgs e) => ShaderCleanAsync();

        // ---- Layout ------------------------------------------------------

        private void ToolsView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            lanneren.Core.BlurAcrylicRefreshHelper.ScheduleRefresh(this);
            ReflowTools(e.NewSize.Width);
        }

        // ---- DNS -------------------------------------------------------

        private void DNS_LOADED(object sender, RoutedEventArgs e) => RefreshDnsCurrent();

        
        private void OpenTrayConfig_Click(object sender, RoutedEventArgs e)
        {
			new lanneren.Engine.Windows.TraySettingsWindow().ActivatePainted();
        }

		private void OpenCockpitTrayPinsSettings_Click(object sender, RoutedEventArgs e) =>
			lanneren.Services.CockpitTrayActions.RunAsync("cockpit_pins_settings", null);

		// ---- Shortcuts -------------------------------------------------

		private void TaskMgr_Click(object sender, RoutedEventArgs e) =>
			lanneren.Services.CockpitTrayActions.RunAsync("task_manager", null);

		private void ProcessKiller_Click(object sender, RoutedEventArgs e) =>
			lanneren.Services.CockpitTrayActions.RunAsync("process_killer", null);

		private void Configurator_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The tool is marked as seen before navigation, so the badge is already updated
				// when the user returns.
				lanneren.Core.SeenNew.Mark("tool-config");
				SyncToolNew();
				App.ResolveMainWindow()?.AppShell.NavigateToConfigurator();
			}
			catch { }
		}
		private void BrowserTool_Click(object sender, RoutedEventArgs e) =>
			lanneren.Engine.Windows.WebBrowserWindow.ShowFromTray();

		// ---- Overlay zones ----------------------------------------------

		private void ZonesSwitch_Loaded(object sender, RoutedEventArgs e)
		{
			SyncZonesSwitch();
			// Removing the handler before adding it keeps a single subscription when Loaded fires
			// more than once.
			lanneren.Services.Zones.ZoneSettings.Changed -= OnZonesChanged;
			lanneren.Services.Zones.ZoneSettings.Changed += OnZonesChanged;
		}

		private void ZonesSwitch_Unloaded(object sender, RoutedEventArgs e) =>
			lanneren.Services.Zones.ZoneSettings.Changed -= OnZonesChanged;

		private void OnZonesChanged() =>
			DispatcherQueue.TryEnqueue(SyncZonesSwitch);

		// The user's flip turns zones on or off as the Zones window's switch does; a sync from the settings is skipped.
		private void ZonesSwitch_Toggled(object sender, RoutedEventArgs e)
		{
			if (_zonesSyncing) return;
			bool on = ZonesSwitch.IsOn;
			lanneren.Services.Zones.ZoneSettings.Update(d => d.Enabled = on);
			lanneren.Services.Zones.ZoneEngine.Start();
		}

		private void SyncZonesSwitch()
		{
			if (ZonesSwitch == null) return;
			// This flag marks the switch change as programmatic so its own change handler can
			// ignore it.
			_zonesSyncing = true;
			ZonesSwitch.IsOn = lanneren.Services.Zones.ZoneSettings.Snapshot().Enabled;
			_zonesSyncing = false;
		}

        private void ApplyToolsCopy()
        {
            bool pl = (Application.Current as App)?.language == "pl-PL";

            ToolsIntro.Text             = pl ? "Wybierz, czego potrzebujesz. Przy każdym narzędziu jest opis i podpowiedź, kiedy go użyć." : "Pick what you need. Every tool says what it does and when to use it.";
            ToolsFilterAllText.Text     = pl ? "Wszystkie" : "All";
            ToolsFilterSpaceText.Text   = pl ? "Miejsce na dysku" : "Disk space";
            ToolsFilterFixText.Text     = pl ? "Naprawa" : "Repair";
            ToolsFilterSpeedText.Text   = pl ? "Wydajność" : "Performance";
            ToolsFilterWindowsText.Text = pl ? "Windows" : "Windows";
            ToolsSectionSpace.Text      = pl ? "Zwolnij miejsce na dysku" : "Free up disk space";
            ToolsCapSpace.Text          = pl ? "Sprawdź, co zajmuje dysk, i usuń to, czego nie potrzebujesz: pliki tymczasowe, cache, stare programy, hibernacja." : "See what fills the disk and remove what you don't need: temp files, caches, old programs, hibernation.";
            ToolsSectionFix.Text        = pl ? "Napraw problemy z Windowsem" : "Fix Windows problems";
            ToolsCapFix.Text            = pl ? "Gdy coś się sypie: naprawa po custom OS, pliki systemowe, punkt przywracania i raporty awarii." : "When things break: custom OS repair, system files, restore points and crash reports.";
            ToolsSectionSpeed.Text      = pl ? "Gdy komputer zwalnia" : "When the PC slows down";
            ToolsCapSpeed.Text          = pl ? "Pomoc tu i teraz: wolna pamięć, zawieszone programy i to, co naprawdę obciąża komputer." : "Help right now: free memory, frozen programs and what really loads the PC.";
            ToolsSectionWindows.Text    = pl ? "Wygoda w Windows" : "Windows comfort";
            ToolsCapWindows.Text        = pl ? "Drobne ustawienia systemu: DNS, menu prawego przycisku, zasobnik, pasek zadań i czystszy wygląd." : "Small system settings: DNS, right-click menu, tray, taskbar and a cleaner look.";
        }

        // Fixed hints, added once when the page loads.

        private void ApplyToolHints()
        {
            // Loaded can fire again each time the control re-enters the tree. Without this flag
            // every load would append another "When:" line to each tile.
            if (_hintsAdded) return;
            _hintsAdded = true;

            bool pl = (Application.Current as App)?.language == "pl-PL";
            var hints = new (Border Tile, string PlText, string EnText)[]
            {
                (ToolsTileDiskUsage, "brakuje miejsca i nie wiesz, co je zjada", "you're short on space and don't know what's eating it"),
                (ToolsTileTemp, "raz na jakiś czas albo przed instalacją dużej gry", "every now and then, or before installing a big game"),
                (ToolsTileShader, "gra się tnie po aktualizacji sterownika albo samej gry", "a game stutters after a driver or game update"),
                (ToolsTileUninstall, "program nie chce się odinstalować albo zostawił śmieci", "a program won't uninstall or left junk behind"),
                (ToolsTileHiber, "nie używasz hibernacji, a na dysku C: brakuje miejsca", "you don't use hibernation and drive C: is short on space"),
                (ToolsTileReserve, "mały dysk systemowy i każdy GB się liczy", "a small system drive where every GB counts"),
                (ToolsTileCustomOs, "po AtlasOS, ReviOS, VainOS albo ISO z Discorda coś przestało działać", "something stopped working after AtlasOS, ReviOS, VainOS or a Discord ISO"),
                (ToolsTileFth, "gra chodzi wolniej, odkąd kilka razy się wywaliła", "a game runs slower since it crashed a few times"),
                (ToolsTileCleanWin, "chcesz prostszy Windows jak po custom OS, ale bez reinstalacji", "you want a leaner Windows like a custom OS, without reinstalling"),
                (ToolsTileFix, "Windows się sypie, pojawiają się błędy systemu", "Windows misbehaves or shows system errors"),
                (ToolsTileRestore, "przed większymi zmianami w systemie", "before bigger system changes"),
                (ToolsTileCrash, "gra albo komputer się wywala i chcesz wiedzieć dlaczego", "a game or the PC crashes and you want to know why"),
                (ToolsTileRam, "przed grą, gdy przeglądarka i programy zajęły pamięć", "before gaming, when the browser and apps took the memory"),
                (ToolsTileKiller, "program się zawiesił i nie chce się zamknąć", "a program froze and won't close"),
                (ToolsTileTaskMgr, "chcesz zobaczyć, co obciąża komputer", "you want to see what loads the PC"),
                (ToolsTileConfigurator, "chcesz sprawdzić, które optymalizacje dają u Ciebie FPS", "you want to check which tweaks give you FPS"),
                (ToolsTileDns, "strony wolno się otwierają (na ping w grach nie wpływa)", "websites open slowly (it doesn't change game ping)"),
                (ToolsTileTray, "chcesz mieć swoje skróty pod ikoną LanneRen przy zegarze", "you want your shortcuts under the LanneRen tray icon"),
                (ClassicRightClickTile, "brakuje Ci pełnego menu prawego przycisku z Windows 10", "you miss the full Windows 10 right-click menu"),
                (ToolsTileEndTask, "chcesz zamykać programy prosto z paska zadań", "you want to close programs right from the taskbar"),
            };
            // The indexer needs this brush key to exist in the application resources.
            var hintBrush = (Brush)Application.Current.Resources["SwAccHiBrush"];

            foreach (var (tile, pl1, en1) in hints)
            {
                var grid = tile?.Child as Grid;
                if (grid == null) continue;
                // The hint goes into the StackPanel at column 1, row 0 of the tile's grid. Tiles
                // without such a grid or panel are skipped silently.
                var col = grid.Children.OfType<StackPanel>()
                              .FirstOrDefault(s => Grid.GetColumn(s) == 1 && Grid.GetRow(s) == 0);
                if (col == null) continue;

                var line = new TextBlock();
                // The style is applied only if the view defines it, otherwise the default
                // TextBlock style is used.
                if (Resources.TryGetValue("ToolWhen", out var st) && st is Style s) line.Style = s;
                line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = pl ? "Kiedy: " : "When: ", Foreground = hintBrush });
                line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = pl ? pl1 : en1 });
                col.Children.Add(line);
            }
        }

        private void ToolsFilter_Click(object sender, RoutedEventArgs e)
        {
            // A sender without a string Tag falls back to showing every group. Tags must match
            // these keys exactly, including case.
            string f = (sender as FrameworkElement)?.Tag as string ?? "all";
            var groups = new (StackPanel Panel, string Key)[]
            {
                (ToolsGroupSpace, "Space"),
                (ToolsGroupFix, "Fix"),
                (ToolsGroupSpeed, "Speed"),
                (ToolsGroupWindows, "Windows"),
            };
            foreach (var (panel, key) in groups)
                panel.Visibility = (f == "all" || f == key) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyDiskUsageCopy()
        {
            bool pl = (Application.Current as App)?.language == "pl-PL";
            if (DiskUsageTitle != null)
                DiskUsageTitle.Text = pl ? "Analizator dysku" : "Disk analyzer";
            if (DiskUsageDesc != null)
            {
                DiskUsageDesc.Text = pl
                    ? "Pokazuje, co zajmuje miejsce na dysku: foldery, największe pliki, typy plików i mapa. Usuwanie do Kosza."
                    : "Shows what takes up disk space: folders, largest files, file types and a map. Deleting goes to the Recycle Bin.";
                // The tooltip repeats the description text.
                ToolTipService.SetToolTip(DiskUsageDesc, DiskUsageDesc.Text);
            }
        }

        // Restores Windows DNS to automatic.
        private async void DNS_Reset_Click(object sender, RoutedEventArgs e)
        {
            // The netsh/ipconfig calls run off the UI thread, and the returned text becomes the
            // status line.
            string current = await Task.Run(() => new OptimizePC().DNSOptimize("reset"));
            SetDnsCurrentDisplay(current);
        }

#if TOOLS_PROGRESSWINDOW_GENERATION // stays out: older generation of the system repair (OptimizationLock, FixOptimizePC, Serilog log move); ToolsView.FixAndDns FixSystemBTN_Click runs SystemFixSession (see ToolsView.Members)
        private async void FixSystem_Click(object sender, RoutedEventArgs e)
        {
            var hold = lanneren.Services.Optimization.OptimizationLock.TryHold(
                lanneren.Services.Optimization.OptimizationKind.WindowsOptimizeWizard);
            if (hold == null) { _ = ShowWaitDialog(); return; }

            var progress = new ProgressWindow();
            progress.Activate();
            progress.Show("SystemFiles");

            string systemSfcDism;
            // A repair that throws still releases the wizard lock, so later optimizations can start.
            try { systemSfcDism = await Task.Run(() => new FixOptimizePC().SystemFilesOptimize()); }
            catch { hold.Dispose(); throw; }
            await Task.Delay(1000);

            progress.Complete();
            hold.Dispose();

            await Task.Delay(3000);
            progress.Close();
            // The logger is flushed and closed first so the log file is released and can be moved.
            Serilog.Log.CloseAndFlush();

            var srcPath = Path.Combine(AppContext.BaseDirectory, "Logs", "log.log");
            // The timestamp in the name keeps each run's log separate in the session folder.
            var destPath = Path.Combine(
                LogPathResolver.SessionLogsDir,
                $"systemfiles_log_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}.log");

            // When a log file exists it is moved into the session folder and no dialog is shown.
            // The dialog shows the repair output only when there is no log file and the output is
            // not empty.
            if (File.Exists(srcPath))
            {
                Directory.CreateDirectory(LogPathResolver.SessionLogsDir);
                File.Move(srcPath, destPath);
            }
            else if (systemSfcDism.Length > 0)
            {
                bool pl = (Application.Current as App)?.language == "pl-PL";
                var dlg = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title   = pl ? "Naprawa plików systemowych" : "System file repair",
                    Content = HintText(systemSfcDism.ReplaceLineEndings()),
                    CloseButtonText = pl ? "OK" : "OK",
                    DefaultButton = ContentDialogButton.Close
                };
                _ = dlg.ShowAsync();
            }
        }
#endif

        private void RestorePoint_open_settings(object sender, RoutedEventArgs e)
            => Engine.Management.RestorePoint.RestorePointSettingOpen();

        private async void RestorePoint_create(object sender, RoutedEventArgs e)
        {
            bool pl = (Application.Current as App)?.language == "pl-PL";
            var progress = new ProgressWindow();
            TagForDiskDashboard(progress);
            progress.Activate();
            progress.Show("RestorePoint");

            // A result other than zero both stamps the registry value and shows the "not created"
            // dialog below.
            int result = await Task.Run(() => Engine.Management.RestorePoint.RestorePointCreate());

            // The stored value is a whole OLE Automation day count rounded up, so any time on a
            // given day gives the next integer, for example 45000.25 becomes 45001.
            if (result != 0) RestorePointTimer.SetStringRegistryValue("LastRestorePoint", (int)Math.Ceiling(DateTime.Now.ToOADate()));

            await Task.Delay(2000);
            progress.Complete();
            await Task.Delay(1000);
            progress.Close();

            if (result != 0)
            {
                var dlg = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = pl ? "Punkt przywracania" : "Restore point",
                    Content = HintText(pl
                        ? "Windows nie utworzył nowego punktu przywracania. Najczęściej oznacza to limit tworzenia punktów przywracania dostępny raz na 24 godziny."
                        : "Windows did not create a new restore point. This usually means the restore point creation limit has been reached, which is available once per 24 hours."),
                    CloseButtonText = pl ? "OK" : "OK",
                    DefaultButton = ContentDialogButton.Close
                };
                _ = dlg.ShowAsync();
            }
        }

        private void ClassicRightClickSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // A programmatic change from SetSwitch must not run the enable or disable action
            // again.
            if (_syncing || ClassicRightClickSwitch == null)
                return;
            ApplyClassicRightClick(ClassicRightClickSwitch.IsOn ? "enable" : "disable");
        }

        private void RefreshDnsCurrent()
        {
            try
            {
                SetDnsCurrentDisplay(new OptimizePC().GetCurrentDnsDisplay());
            }
            catch
            {
                // Any failure while reading the DNS shows "-" instead of an error.
                SetDnsCurrentDisplay("-");
            }
        }

        // Single writer for the Tools-tab DNS status line.
        private void SetDnsCurrentDisplay(string displayDns)
        {
            if (DNS_CURRENT == null)
                return;

            // Empty, whitespace and "No Data" all show as "-".
            DNS_CURRENT.Text = string.IsNullOrWhiteSpace(displayDns) || displayDns == "No Data"
                ? "-"
                : displayDns;
        }

        private static bool IsWindows11()
        {
            // Windows 11 reports a version within the Windows 10 number range, so the
            // check must use the build number (22000+), never the major/minor triple.
            return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);
        }

        private void RefreshClassicRightClickTile()
        {
            if (ClassicRightClickTile == null)
                return;

            // Classic (Windows 10) right-click only applies on Windows 11, so the
            // tile is hidden elsewhere.
            if (!IsWindows11())
            {
                ClassicRightClickTile.Visibility = Visibility.Collapsed;
                // Hiding or showing a tile changes the layout, so the grid is reflowed each time.
                ReflowTools(ActualWidth);
                return;
            }

            ClassicRightClickTile.Visibility = Visibility.Visible;
            ReflowTools(ActualWidth);

            // The check runs in the background and is not awaited, so the tile appears before its
            // state is known.
            _ = CheckClassicRightClickAsync();
        }

        private async Task CheckClassicRightClickAsync()
        {
            // The check runs off the UI thread, and the result is applied to the switch on return.
            var check = await Task.Run(() => new optimizePRO().ClassicRightCLickWin11("check"));
            ApplyClassicRightClickUi(check);
        }

        private void ApplyClassicRightClick(string action)
        {
            string result;
            try
            {
                result = new optimizePRO().ClassicRightCLickWin11(action);
            }
            catch
            {
                // A failed change is shown as disabled, so the switch never claims a state that
                // was not confirmed.
                result = "disabled";
            }

            ApplyClassicRightClickUi(result);
        }

        private void ApplyClassicRightClickUi(string state)
        {
            // Only "enabled", ignoring case, counts as on. Any other text turns the switch off.
            _classicEnabled = string.Equals(state, "enabled", StringComparison.OrdinalIgnoreCase);
            SetSwitch(ClassicRightClickSwitch, _classicEnabled);
        }

        private void EndTaskSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing)
                return;
            // The button handler flips the setting from its current state rather than following
            // IsOn. Reading the state again afterwards snaps the switch back when the upsell
            // appears or the change fails.
            EndTaskBtn_Click(sender, e);
            ApplyEndTaskUi(lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.Check());
        }

        private void EndTaskBtn_Click(object sender, RoutedEventArgs e)
        {
            var app = Application.Current as App;
            if (app is null || !app.HasProCatalogAccess())
            {
                ShowEndTaskUpsell();
                return;
            }
            // Opening the tool marks it as seen, and the badge is refreshed right away.
            Core.SeenNew.Mark("tool-endtask");
            SyncToolNew();

            var current = lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.Check();
            // Any state other than "enabled" is treated as off, so the click turns the setting on.
            var enable = current != "enabled";
            try
            {
                if (enable)
                    lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.Apply();
                else
                    lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.RestoreWindows();
            }
            catch
            {
                /* best effort */
            }

            ApplyEndTaskUi(lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.Check());
        }

        private void RefreshEndTaskTile()
        {
            ApplyEndTaskCopy();

            if (ToolsTileEndTask == null)
                return;

            // When the feature is not present, the tile is hidden and its new marker leaves the
            // group count.
            if (!lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.IsPresent())
            {
                ToolsTileEndTask.Visibility = Visibility.Collapsed;
                SyncToolNew();
                ReflowTools(ActualWidth);
                return;
            }

            ToolsTileEndTask.Visibility = Visibility.Visible;
            ApplyEndTaskUi(lanneren.Scripts.SystemOpt.TaskbarEndTaskOptimization.Check());
            SyncToolNew();
            ReflowTools(ActualWidth);
        }

        private void SyncToolNew()
        {
            if (ToolNewUninstall != null)
                ToolNewUninstall.Visibility =
                    SeenNew.Has("tool-uninstall") ? Visibility.Collapsed : Visibility.Visible;
            if (ToolNewCrash != null)
                ToolNewCrash.Visibility =
                    SeenNew.Has("tool-crash") ? Visibility.Collapsed : Visibility.Visible;
            if (ToolNewEndTask != null)
                ToolNewEndTask.Visibility =
                    SeenNew.Has("tool-endtask") ? Visibility.Collapsed : Visibility.Visible;
            if (ToolNewConfig != null)
                ToolNewConfig.Visibility =
                    SeenNew.Has("tool-config") ? Visibility.Collapsed : Visibility.Visible;
            if (ToolNewZones != null)
                ToolNewZones.Visibility =
                    SeenNew.Has("tool-zones") ? Visibility.Collapsed : Visibility.Visible;

            // This is the set of tools that count as new for the "tools" group badge.
            var allNew = new List<string> { "tool-uninstall", "tool-crash", "tool-config", "tool-zones" };
            // End task only counts when its tile is shown, so a hidden tile cannot leave an unseen
            // marker. RefreshEndTaskTile sets that visibility before it calls this method.
            if (ToolsTileEndTask?.Visibility == Visibility.Visible)
                allNew.Add("tool-endtask");
            allNew.AddRange(SyncSystemTweaksNew());
            SeenNew.SetGroup("tools", allNew.ToArray());
        }

        private void SetSwitch(ToggleSwitch? toggle, bool on)
        {
            // Skipping when the value already matches avoids raising Toggled at all.
            if (toggle == null || toggle.IsOn == on)
                return;
            var was = _syncing;
            // Save and restore the previous flag instead of clearing it, so a nested call made
            // while a sync is already running does not end suppression early for the outer caller.
            _syncing = true;
            // Setting IsOn raises Toggled synchronously, and the _syncing flag set above makes
            // those handlers return without applying anything.
            toggle.IsOn = on;
            _syncing = was;
        }
    }
}

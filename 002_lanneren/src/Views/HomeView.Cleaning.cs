using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Models;
using lanneren.Services;
using lanneren.Shell;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class HomeView : UserControl
    {
#if HOME_COORDINATOR_GENERATION // stays out: another generation of the cockpit cleaning (TempCleanCoordinator, TempCleanProvider, GpuDriverCache, ProLockMenu/ProLockAlert, NavigationService/DiagnosticsView, MiniInfoDialog, HomeActionTile, RamSnapshotFlyout exist nowhere); the built cockpit runs TempCleanSession/ShaderCacheSession (HomeView.Actions RunClearTempAsync/RunClearShaderCacheAsync)
        private void Cockpit_ActionsList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // A pair holds one or two tiles; each tile that maps to an action runs in order, first
            // then second.
            if (e.ClickedItem is not CockpitInfoPair pair) return;
            var first = GetActivationAction(pair.First.ToTileAction());
            if (first != null) ExecuteHomeAction(first);
            if (pair.Second is HomeActionTile secondAction)
            {
                var second = GetActivationAction(secondAction.ToTileAction());
                if (second != null) ExecuteHomeAction(second);
            }
        }
#endif

#if HOME_COORDINATOR_GENERATION // stays out: another generation of the cockpit cleaning (TempCleanCoordinator, TempCleanProvider, GpuDriverCache, ProLockMenu/ProLockAlert, NavigationService/DiagnosticsView, MiniInfoDialog, HomeActionTile, RamSnapshotFlyout exist nowhere); the built cockpit runs TempCleanSession/ShaderCacheSession (HomeView.Actions RunClearTempAsync/RunClearShaderCacheAsync)
        private async void RamUsedFooter_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                await lanneren.Services.RamSnapshotFlyout.ToggleAsync(RamUsedFooter);
            }
            catch
            {
                // RAM flyout should never crash the Home view.
            }
        }
#endif

        private async void BoostRamButton_Click(object sender, RoutedEventArgs e)
        {
            // Without Pro access, or when the app object is not App, the upsell shows in place of
            // a clean.
            if (Microsoft.UI.Xaml.Application.Current is not App a || !a.HasProCatalogAccess())
            {
                ShowHomeClearRamUpsellBriefly();
                return;
            }
            // Disabled for the whole clean so it cannot start twice; the finally turns it back on
            // even if the clean throws.
            if (ClearRamBTN != null) ClearRamBTN.IsEnabled = false;
            try
            {
                await RamCleanSession.RunAsync(false, App.ResolveMainWindow());
                // Only trial users have the clean recorded for the trial tracker.
                if (a.trialbool) TrialActivityTracker.RecordRamClean();
            }
            finally
            {
                if (ClearRamBTN != null) ClearRamBTN.IsEnabled = true;
            }
        }

        private void ShaderCheckBox_CheckedChanged(object sender, RoutedEventArgs e) =>
            UpdateCockpitStatusUi();

        private async void RunShaderClean_Click(object sender, RoutedEventArgs e) =>
            await RunClearShaderCacheAsync();

        private async void RunTempClean_Click(object sender, RoutedEventArgs e) =>
            await RunClearTempAsync();

#if HOME_COORDINATOR_GENERATION // stays out: another generation of the cockpit cleaning (TempCleanCoordinator, TempCleanProvider, GpuDriverCache, ProLockMenu/ProLockAlert, NavigationService/DiagnosticsView, MiniInfoDialog, HomeActionTile, RamSnapshotFlyout exist nowhere); the built cockpit runs TempCleanSession/ShaderCacheSession (HomeView.Actions RunClearTempAsync/RunClearShaderCacheAsync)
        private async void CleanTempMenu_Opening(object sender, object e)
        {
            if (CleanTempMenu == null || CleanTempMenu.Items.Count == 0) return;
            if (CleanTempMenu.Items[0] is not MenuFlyoutItem item) return;
            var window = App.ResolveMainWindow();
            var ok = App.HasFeatureAccess(ProductFeature.BrowserCleanup);
            item.Icon = ok ? ProLockMenu.MakeHealthMenuIcon("Browser") : ProLockMenu.MakeRomMenuIcon();
            item.Text = ok ? "Clean browser caches" : "Pro feature · Browser cleanup";
            item.Tag = ok ? "ok" : "locked";

            // The first open from the inline command bar only styles the menu and tags it, so
            // later opens skip that; the Pro-lock wiring happens on a later open.
            if (sender is CommandBarFlyout && CleanTempMenu.Tag is not string)
            {
                CleanTempMenu.Tag = "inline";
                CleanTempMenu.ApplyCockpitShellMenuStyle();
                return;
            }

            // Wire the locked sub-items once; wiring again would attach the handlers twice.
            if (ProLockMenu.IsWired(CleanTempMenu)) return;
            ProLockMenu.WireProLockedSubItems(CleanTempMenu, window?.MainHost?.XamlRoot);
        }
#endif

#if HOME_COORDINATOR_GENERATION // stays out: another generation of the cockpit cleaning (TempCleanCoordinator, TempCleanProvider, GpuDriverCache, ProLockMenu/ProLockAlert, NavigationService/DiagnosticsView, MiniInfoDialog, HomeActionTile, RamSnapshotFlyout exist nowhere); the built cockpit runs TempCleanSession/ShaderCacheSession (HomeView.Actions RunClearTempAsync/RunClearShaderCacheAsync)
        private async Task RunTempCleanAsync()
        {
            var scope = CurrentTempCleanScope();
            // With neither scope ticked there is nothing to do, so no Pro prompt or dialog is
            // shown.
            if (!scope.AppData && !scope.Windows) return;
            if (!App.HasFeatureAccess(ProductFeature.BasicOptimizer))
            {
                App.SetStatus("LanneRen Pro.");
                await ProLockAlert.ShowAsync(this,
                    "Safe Temp Cleanup",
                    "Temp cleanup is included with LanneRen Pro. The free plan already includes Safe RAM Clean, shader cleanup, Basic Optimization with a Winsock reset and real network sockets, and the dynamic resolution fixes.");
                return;
            }

            var cleanWindows = scope.Windows;
            var cleanAppData = scope.AppData;
            // An empty or blank text means no confirmation is needed and the clean starts at once.
            var riskText = TempCleanCoordinator.BuildConfirmationText(cleanWindows, cleanAppData, force: false);
            if (!string.IsNullOrWhiteSpace(riskText))
            {
                // Declared before the buttons so their handlers can capture it; it is assigned
                // once the panel exists, and the null check guards a click before that point.
                ContentDialog? riskDialog = null;
                var risk = new TextBlock
                {
                    Text = riskText,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 8)
                };
                var noButton = new Button
                {
                    Content = "No",
                    MinWidth = 108
                };
                var yesButton = new Button
                {
                    Content = "Yes, clean active folders",
                    MinWidth = 220
                };
                // Set the Tag before hiding so the Closing handler sees a chosen answer and lets
                // the dialog close.
                yesButton.Click += (_, _) =>
                {
                    yesButton.Tag = "Yes";
                    riskDialog?.Hide();
                };

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 6),
                    Children = { noButton, yesButton }
                };

                var panel = new StackPanel
                {
                    Spacing = 10,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    Children = { risk, buttons }
                };

                riskDialog = new ContentDialog
                {
                    Title = "Careful cleanup",
                    Content = panel,
                    PrimaryButtonText = "",
                    CloseButtonText = "",
                    DefaultButton = ContentDialogButton.Close,
                    RequestedTheme = App.Theme.ActiveTheme,
                    XamlRoot = XamlRoot
                };

                noButton.Click += (_, _) =>
                {
                    noButton.Tag = "No";
                    riskDialog?.Hide();
                };
                // The dialog's own buttons are blanked, so only No or Yes may close it; any other
                // close, such as Escape, is cancelled until one of them has set its Tag.
                riskDialog.Closing += (_, args) =>
                {
                    if (!Equals(noButton.Tag, "No") && !Equals(yesButton.Tag, "Yes"))
                        args.Cancel = true;
                };

                await riskDialog.ShowAsync();
                // Any ending other than Yes aborts the clean; the Tag set by the Yes handler is
                // the only signal of consent.
                if (!Equals(yesButton.Tag, "Yes")) return;
                // Scope is read again after the dialog so the clean uses the checkbox state
                // current at confirmation.
                cleanWindows = scope.Windows;
                cleanAppData = scope.AppData;
            }

            var cleanWinBtn = TempCleanCoordinator.FindButton("RunTempCleanBTN_windows");
            var cleanUserBtn = TempCleanCoordinator.FindButton("RunTempCleanBTN_user");
            if (cleanWinBtn != null) cleanWinBtn.IsEnabled = false;
            if (cleanUserBtn != null) cleanUserBtn.IsEnabled = false;
            if (RunTempCleanBtn != null) RunTempCleanBtn.IsEnabled = false;
            App.SetStatus("Clearing temp files...");

            var records = await TempCleanCoordinator.RunAsync(cleanWindows, cleanAppData);

            TempCleanCoordinator.ApplyCountsToUi(records);
            if (cleanWinBtn != null) cleanWinBtn.IsEnabled = true;
            if (cleanUserBtn != null) cleanUserBtn.IsEnabled = true;
            if (RunTempCleanBtn != null) RunTempCleanBtn.IsEnabled = true;
            // Reload Diagnostics → Cleanup table so the new counts show.
            if (lanneren.Services.NavigationService.IsMounted<lanneren.Views.DiagnosticsView>())
                _ = lanneren.Services.NavigationService.Resolve<lanneren.Views.DiagnosticsView>().ReloadAsync();
            // An empty record list means nothing was removed; the success dialog and the health
            // refresh only run when there are records.
            if (records.Count == 0)
            {
                App.SetStatus("Nothing to clean. Your PC may already be clean.");
            }
            else
            {
                showMsg("Clean temp data", $"Removed {records.Sum(r => r.Removed)} items", result: 1);
                App.SetStatus("Temp cleanup complete.");
                RefreshCockpitHealthNow();
                _ = RefreshHealthAsync();
                // When a dialog is already open the report goes to it, since only one
                // ContentDialog can show at a time.
                var stateDialog = App.GetOpenDialog();
                if (stateDialog != null)
                {
                    _ = MiniInfoDialog.ShowOneClickLandingAsync(
                        "Temp cleanup complete",
                        $"Clean finished.\nItems removed: {records.Sum(r => r.Removed)}\nThis report includes where temp files were removed from.",
                        stateDialog);
                }
                else
                {
                    MiniInfoDialog.Show("Temp cleanup complete",
                        $"Clean finished.\nItems removed: {records.Sum(r => r.Removed)}\nThis report includes where temp files were removed from.");
                }
            }
        }
#endif

        private void ScanHomeBTN_Click(object sender, RoutedEventArgs e)
        { }

        // ---------------- runners ----------------

#if HOME_COORDINATOR_GENERATION // stays out: another generation of the cockpit cleaning (TempCleanCoordinator, TempCleanProvider, GpuDriverCache, ProLockMenu/ProLockAlert, NavigationService/DiagnosticsView, MiniInfoDialog, HomeActionTile, RamSnapshotFlyout exist nowhere); the built cockpit runs TempCleanSession/ShaderCacheSession (HomeView.Actions RunClearTempAsync/RunClearShaderCacheAsync)
        private async Task RunShaderCleanAsync()
        {
            // When no shader target exists the buttons are never disabled and the driver cache is
            // left alone.
            if (!TempCleanProvider.AnyShaderTargetExists())
            {
                showMsg("Clear shader cache", "Shader cache already empty.");
                return;
            }

            var clearShaderBtn = FindName("ClearShaderBTN") as Button;
            if (clearShaderBtn != null) clearShaderBtn.IsEnabled = false;
            if (RunShaderCleanBtn != null) RunShaderCleanBtn.IsEnabled = false;

            var (stopped, detail) = await GpuDriverCache.ClearAsync();

            // The extra note is added only when nothing was stopped, to say that running games
            // keep their caches.
            var note = stopped ? detail : detail + "  (Existing games keep running - fresh caches build as you play.)";
            showMsg("Clear shader cache", note);
            if (clearShaderBtn != null) clearShaderBtn.IsEnabled = true;
            if (RunShaderCleanBtn != null) RunShaderCleanBtn.IsEnabled = true;
        }
#endif

        private async Task RunCockpitHealthActionsAsync(IReadOnlyList<CockpitHealthAction> picked)
        {
            var shell = App.ResolveMainWindow()?.AppShell;
            if (shell == null) return;
            shell.BeginHealthRun(picked);
            var cancelled = false;
            try
            {
                for (var index = 0; index < picked.Count; index++)
                {
                    if (shell.HealthRunCancelRequested)
                    {
                        cancelled = true;
                        // Every step not yet started is marked Skipped so the shell list never
                        // shows an item left pending.
                        for (var rest = index; rest < picked.Count; rest++)
                            shell.SetHealthRunStep(rest, CockpitHealthRunState.Skipped);
                        break;
                    }

                    var action = picked[index];
                    shell.SetHealthRunStep(index, CockpitHealthRunState.Running);
                    var succeeded = true;
                    try
                    {
                        // Pro-only steps are skipped without running when the catalog is not
                        // unlocked; continue still reaches the finally below, so the run is
                        // finished correctly.
                        if (action.RequiresPro && !HasProCatalogNow())
                        {
                            shell.SetHealthRunStep(index, CockpitHealthRunState.Skipped);
                            continue;
                        }

                        // Temp and Shader leave succeeded true because their runners return
                        // nothing; only the other kinds can report failure.
                        switch (action.Kind)
                        {
                            case CockpitHealthActionKind.Temp:
                                // The temp runner reads its scope from these checkboxes, so both
                                // are ticked first to make the run cover AppData and Windows.
                                if (CleanTemp_AppData != null) CleanTemp_AppData.IsChecked = true;
                                if (CleanTemp_Windows != null) CleanTemp_Windows.IsChecked = true;
                                await RunClearTempAsync();
                                break;
                            case CockpitHealthActionKind.Shader:
                                await RunClearShaderCacheAsync();
                                break;
                            case CockpitHealthActionKind.Basic:
                                succeeded = await EnsureOptimizedAsync();
                                break;
                            case CockpitHealthActionKind.Pro:
                                succeeded = await TryRunRecommendedProAsync();
                                break;
                            case CockpitHealthActionKind.System:
                                succeeded = await OptimizeSystem.RunFromCockpitAsync();
                                break;
                            case CockpitHealthActionKind.Games:
                                succeeded = await TryRunRecommendedGameAsync(action);
                                break;
                        }
                    }
                    catch
                    {
                        succeeded = false;
                    }

                    // A step that failed after cancel was requested counts as skipped, not failed,
                    // and ends the run; a step that succeeded despite the request is still marked
                    // Done, and the loop check stops the next one.
                    if (shell.HealthRunCancelRequested && !succeeded)
                    {
                        shell.SetHealthRunStep(index, CockpitHealthRunState.Skipped);
                        cancelled = true;
                        for (var rest = index + 1; rest < picked.Count; rest++)
                            shell.SetHealthRunStep(rest, CockpitHealthRunState.Skipped);
                        break;
                    }

                    shell.SetHealthRunStep(index, succeeded ? CockpitHealthRunState.Done : CockpitHealthRunState.Failed);
                }
            }
            finally
            {
                // Runs even if a step throws past the inner catch, so the shell always leaves the
                // running state; a cancel asked for after the last step still counts as cancelled.
                shell.FinishHealthRun(cancelled || shell.HealthRunCancelRequested);
                UpdateCockpitStatusUi();
                _ = RefreshHealthAsync();
            }
        }

#if HOME_UNCALLED_GENERATION // stays out: nothing calls it (older cover loader, ResolveGameCoverPath/ResolveGameIconPath exist nowhere; HomeView.cs FillCoverBannerAsync paints the covers)
        private static async Task LoadGameCardArtAsync(GameCardItem game, FrameworkElement cover)
        {
            try
            {
                // A null id becomes empty and returns early; cover and icon lookups need an id.
                var id = game.Id ?? "";
                if (string.IsNullOrWhiteSpace(id)) return;

                // Path lookups run off the UI thread; the bitmap and property are set back on it
                // after the await.
                var coverPath = await Task.Run(() => ResolveGameCoverPath(id));
                if (!string.IsNullOrWhiteSpace(coverPath) && File.Exists(coverPath))
                {
                    var bitmap = await BitmapDecodeHelper.LoadFromFileCopiedAsync(coverPath, 480);
                    // The target Image is carried in the cover element's Tag; when it is missing,
                    // the decoded bitmap is dropped.
                    if (bitmap != null && cover.Tag is Image image)
                        image.Source = bitmap;
                }

                var app = Microsoft.UI.Xaml.Application.Current as App;
                // Without the App instance the main folder is passed as empty.
                var main = app != null ? app.mainfolderofapp : "";
                var iconPath = await Task.Run(() => ResolveGameIconPath(id, game, main));
                if (!string.IsNullOrWhiteSpace(iconPath)) game.IconPath = iconPath;
            }
            catch
            {
            }
        }
#endif

        private async void GameCardLaunch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not GameCardItem game) return;
            var command = button.Tag as string ?? "";
            // Only recognised launch commands in the button's Tag start a game.
            if (!IsLaunchCommand(command)) return;
            // Disabled while launching so a double click cannot start the game twice; re-enabled
            // in finally.
            button.IsEnabled = false;
            try
            {
                await new Addons().StartApp(game.Name ?? "", game.Exe ?? "", command, false, null, null, TrayUrlBrowserMode.ReuseTab, null);
                // The game is remembered and its cover promoted only after StartApp returns
                // without throwing.
                TempDataVault.RememberLastRunGame(game.Id ?? "", game.Name ?? "", game.Exe ?? "", command);
                PromoteFoundCover(game);
            }
            catch
            {
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async Task HideShaderDoneStatusLaterAsync()
        {
            // The done status stays visible for 5000 ms, five seconds, then collapses.
            await Task.Delay(5000);
            if (Status_shader_done != null) Status_shader_done.Visibility = Visibility.Collapsed;
        }

        private async Task HideTempDoneStatusLaterAsync()
        {
            await Task.Delay(5000);
            if (Status_temp_done != null) Status_temp_done.Visibility = Visibility.Collapsed;
        }
    }

    internal sealed record TempCleanScope(bool AppData, bool Windows);
}

/*
 * Backs the Tools page's system switches and RAM cleaner. Each toggle handler disables its switch,
 * applies the requested state on a background task, then reads the state back and shows that
 * reading. RefreshToolTilesAsync reads hibernation, the fault-tolerant heap and the clean-up items
 * in one background call, then chains into RefreshReserveAsync, which can hide the reserved
 * storage tile altogether. Toggle handlers return early while _tweakSync is set, and
 * _tweaksLoading keeps refreshes from overlapping.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;

namespace lanneren.Views;

// Tools page: the switches re-read the real system state after every change, so a tile only shows
// what Windows actually reports.
public sealed partial class ToolsView
{
    // -------- Fault-Tolerant Heap --------

    private async void FthToggle_Toggled(object sender, RoutedEventArgs __)
    {
        // ToggleSwitch raises Toggled when code sets IsOn too, so returning here keeps a
        // programmatic update from being written back to the system.
        if (_tweakSync) return;
        // Disabled so another flip can't start a second Set before this one reads back; the
        // finally block re-enables it even when Set throws.
        FthSwitch.IsEnabled = false;
        try
        {
            MarkToolSeen("tool-fth");
            // The wanted state is read on the UI thread before Task.Run, because the background
            // work must not touch the control.
            var want = FeatureOn(FthSwitch.IsOn);
            var (on, list) = await Task.Run(() =>
            {
                FaultTolerantHeap.Set(want);
                // The read-back happens in the same background call, so ShowFth shows what the
                // system reports rather than the switch's requested position.
                return (FaultTolerantHeap.IsOn(), FaultTolerantHeap.Listed());
            });
            ShowFth(on, list);
        }
        catch { }
        finally
        {
            FthSwitch.IsEnabled = true;
        }
    }

    // -------- Hibernation --------

    private async void HiberToggle_Toggled(object sender, RoutedEventArgs __)
    {
        if (_tweakSync) return;
        var ok = false;
        HiberSwitch.IsEnabled = false;
        try
        {
            MarkToolSeen("tool-hiber");
            var want = FeatureOn(HiberSwitch.IsOn);
            // The out value is discarded; ok stays false when SetHibernation returns false or
            // anything in the try throws.
            ok = await Task.Run(() => SpaceTweaks.SetHibernation(want, out _));
            // This read runs even when ok is false, so the switch moves back to the real state
            // after a refused change.
            var (on, bytes) = await Task.Run(() => (SpaceTweaks.HibernationOn(), SpaceTweaks.HiberBytes()));
            ShowHiber(on, bytes);
        }
        catch { }
        finally
        {
            HiberSwitch.IsEnabled = true;
        }
        // This runs after finally, so the switch is already usable again; it also fires after an
        // exception, because ok was never set to true.
        if (!ok) Notify(T("Windows nie zmienił ustawienia hibernacji.", "Windows didn't change the hibernation setting."));
    }

    // -------- RAM cleaner --------
    // The dialog confirms first (memory stats, Run / Skip list / Cancel), then the clean runs.
    private async Task RamCleanPromptAsync()
    {
        // RAM cleaning needs Pro access — checked before the confirm dialog.
        if (Microsoft.UI.Xaml.Application.Current is not App appRam || !appRam.HasProCatalogAccess())
        {
            // A current Application that isn't App counts the same as missing Pro access: upsell,
            // no dialog.
            ShowRamUpsell();
            return;
        }
        var ramWin = ToolWindow("\uE950", L("Czyszczenie RAM", "RAM cleaning"), L("Zwalnia pamięć zajętą przez programy w tle.", "Frees memory held by programs in the background."), 430);
        var ramSteps = new StackPanel { Spacing = 14 };
        // When memory can't be read, the stats card is left out and the dialog still opens.
        if (OsMemoryInfo.TryRead(out var totalGb, out var freeGb, out var usedGb))
        {
            var level = new StackPanel { Spacing = 8 };
            level.Children.Add(Strong(L($"Zajęte {usedGb:0.0} GB z {totalGb:0.0} GB", $"In use: {usedGb:0.0} GB of {totalGb:0.0} GB")));
            // For example, 6.0 GB used of 16.0 GB gives 37.5; a total of zero gives 0 instead of
            // dividing by zero.
            level.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = totalGb > 0 ? usedGb / totalGb * 100.0 : 0, Height = 6, CornerRadius = new CornerRadius(3), Foreground = ResBrush("SwAccBrush") });
            level.Children.Add(Muted(L($"Wolne: {totalGb - usedGb:0.0} GB", $"Free: {totalGb - usedGb:0.0} GB")));
            ramSteps.Children.Add(Card(level));
        }
        ramSteps.Children.Add(Muted(L("Gry i programy działają dalej, Windows odzyskuje tylko pamięć, której nie używają. Programy z listy pomijanych nie są ruszane.", "Games and programs keep running, Windows only takes back memory they don't use. Programs on the skip list are left alone.")));
        ramWin.SetBody(ramSteps);
        ramWin.AddButton("skip", Core.LangExtension.Get("ram_clean_skip_edit", "Skip list"), FriendDialogWindow.Look.Secondary, "\uE70F", null, true);
        ramWin.AddButton("cancel", L("Anuluj", "Cancel"), FriendDialogWindow.Look.Secondary, null, null, false);
        ramWin.AddButton("run", Core.LangExtension.Get("ClearRam_Btn", "Clean RAM"), FriendDialogWindow.Look.Primary, "\uE74D", null, false);
        // Any other result, such as cancel, does nothing.
        switch (await ramWin.ShowModalAsync())
        {
            case "run":
                await RamCleanAsync();
                break;
            case "skip":
                RamSkip_Click(this, new RoutedEventArgs());
                break;
        }
    }

    private async Task RamCleanAsync()
    {
        // The Pro check is repeated here, and the App instance it yields is used for the trial
        // flag after the clean.
        if (Microsoft.UI.Xaml.Application.Current is not App app || !app.HasProCatalogAccess())
        {
            ShowRamUpsell();
            return;
        }
        ToolsRamBtn.IsEnabled = false;
        try
        {
            await RamCleanSession.RunAsync(false, App.ResolveMainWindow());
            // Recorded only when RunAsync completes without throwing.
            if (app.trialbool) TrialActivityTracker.RecordRamClean();
        }
        catch { }
        finally
        {
            ToolsRamBtn.IsEnabled = true;
        }
    }

    // -------- Reserved storage — live read, on its own tile --------
    private async Task RefreshReserveAsync()
    {
        ReserveSwitch.IsEnabled = false;
        ReserveBusy.Visibility = Visibility.Visible;
        ReserveBusy.IsActive = true;
        try
        {
            // null means the feature isn't available; true or false is the reservation state.
            var enabled = await Task.Run(() => SpaceTweaks.ReservedStorageOn(false));
            if (enabled is null)
            {
                // Not available on this system — the whole tile hides.
                ToolsTileReserve.Visibility = Visibility.Collapsed;
                // After the tile is hidden, the new-item markers and the layout are recomputed so
                // no gap or stale badge remains; the tile view, built from the rows shown at load
                // before this read came back, is rebuilt without it.
                SyncToolNew();
                ReflowTools(ActualWidth);
                if (_tiles) SetToolsView(true, persist: false);
                return;
            }
            // Inverted: a reservation reported as enabled shows the switch off.
            SetTweakSwitch(ReserveSwitch, enabled == false); // on = reservation off
            // Re-enabled only after a successful read; after an exception or a hidden tile, the
            // switch stays disabled.
            ReserveSwitch.IsEnabled = true;
        }
        catch { }
        finally
        {
            ReserveBusy.IsActive = false;
            ReserveBusy.Visibility = Visibility.Collapsed;
        }
    }

    // -------- Hibernation, FTH and Windows clean-up items, read together --------
    private async Task RefreshToolTilesAsync()
    {
        // A refresh already running makes this call return at once, and it skips the reserve read
        // as well.
        if (_tweaksLoading) return;
        _tweaksLoading = true;
        HiberSwitch.IsEnabled = FthSwitch.IsEnabled = CleanWinApplyBtn.IsEnabled = false;
        try
        {
            // All reads finish in one tuple before anything is shown, so one failing read skips
            // all three Show calls.
            var (hiberOn, hiberBytes, fthOn, fthList, candidates) = await Task.Run(() => (
                SpaceTweaks.HibernationOn(),
                SpaceTweaks.HiberBytes(),
                FaultTolerantHeap.IsOn(),
                FaultTolerantHeap.Listed(),
                ReadCleanWinItems()));
            ShowHiber(hiberOn, hiberBytes);
            ShowFth(fthOn, fthList);
            ShowCleanWinItems(candidates);
        }
        catch { }
        finally
        {
            HiberSwitch.IsEnabled = FthSwitch.IsEnabled = CleanWinApplyBtn.IsEnabled = true;
            _tweaksLoading = false;
        }
        // Sits outside the try, so the reserve tile is read after the flag is cleared, even when
        // the other reads failed.
        await RefreshReserveAsync();
    }
}

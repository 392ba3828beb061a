// Stays out of the build: the script generation of the Tools page's hibernation, reserved storage and
// FTH switches, cut whole from ToolsView.xaml.cs. It ran PowerShell scripts of a tools bundle the
// product never shipped, so its switches never did anything; its helpers (ToolsBundle, ToolAdminRunner,
// WindowsTweaks, ModeString, ManagedRestore, ShowReserved, _hiberActionOn/_reserveActionOn/_fthActionOn)
// exist nowhere now. The built page drives the same switches in process (ToolsView.Switches/.RestoreAndShader:
// HiberToggle_Toggled, FthToggle_Toggled, OnReserveToggle, RefreshToolTilesAsync).
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Views;

public sealed partial class ToolsView
{
    async Task RefreshSystemTweaksAsync()
    {
        // Does nothing until the tool bundle is ready; the switches then keep whatever state they
        // last had.
        if (!ToolsBundle.IsPrepared) return;
        // This check runs on the UI thread, while the file size, reserved storage and FTH checks
        // below run on the thread pool.
        bool hiberOn = WindowsTweaks.IsHibernationOn();
        _hiberActionOn = !hiberOn;
        long gb = await Task.Run(WindowsTweaks.HiberfilBytes);
        ShowHiber(hiberOn, gb);

        bool reserveOff = await Task.Run(WindowsTweaks.IsReservedStorageOff);
        _reserveActionOn = !reserveOff;
        ShowReserved(reserveOff);

        string[] listed = await Task.Run(WindowsTweaks.FthListedApps);
        _fthActionOn = listed.Length > 0;
        ShowFth(!WindowsTweaks.FthIsOff(), listed);
    }

    async void HiberSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores toggles made by code (_tweakSync) and toggles made while the "done" notice is
        // open.
        if (_tweakSync || HiberDone.IsOpen) return;
        if (HiberSwitch.IsOn == _hiberActionOn) return;
        // The switch stays disabled during the admin run, so a second toggle cannot start another
        // script.
        HiberSwitch.IsEnabled = false;
        bool ok = await ToolAdminRunner.RunAsync(ModeString(Get("Turn_hibernate_off", _hiberActionOn ? "Turn off" : "Turn on")) + " " + Get("Disable_hibernation", "Turn off hibernation"),
                                                 ToolsBundle.Path(ToolsBundle.HibernateScript), "-Restore " + (_hiberActionOn ? "0" : "1"));
        HiberSwitch.IsEnabled = true;
        // The action flag only flips on success. The refresh that follows resets the switch to the
        // real system state either way.
        if (ok) _hiberActionOn = !_hiberActionOn;
        await RefreshSystemTweaksAsync();
    }

    async void ReserveSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_tweakSync || ReserveDone.IsOpen) return;
        if (ReserveSwitch.IsOn == _reserveActionOn) return;
        ReserveSwitch.IsEnabled = false;
        bool ok = await ToolAdminRunner.RunAsync(ModeString(Get("reserve_storage_turn", _reserveActionOn ? "Turn off" : "Turn on")) + " " + Get("reserve_storage", "Turn off Windows reserved storage"),
                                                 ToolsBundle.Path(ToolsBundle.NoReservedScript), _reserveActionOn ? "-Restore" : "");
        ReserveSwitch.IsEnabled = true;
        if (ok) _reserveActionOn = !_reserveActionOn;
        await RefreshReserveAsync();
    }

    async void FthSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_tweakSync || FthDone.IsOpen) return;
        if (FthSwitch.IsOn == _fthActionOn) return;
        FthSwitch.IsEnabled = false;
        bool ok = await ToolAdminRunner.RunAsync(
            ModeString(Get("Turn_fth_off", _fthActionOn ? "Turn off" : "Turn on")) + " " + Get("Disable_fth", "Turn off Fault Tolerant Heap"),
            ToolsBundle.Path(ToolsBundle.FthFixScript),
            _fthActionOn ? ManagedRestore("FTH") : "");
        FthSwitch.IsEnabled = true;
        if (ok) _fthActionOn = !_fthActionOn;
        // After a failed run the description drops the list of slowed apps, because an empty array
        // is passed.
        string[] listed = ok ? await Task.Run(WindowsTweaks.FthListedApps) : Array.Empty<string>();
        ShowFth(!WindowsTweaks.FthIsOff(), listed);
    }
}

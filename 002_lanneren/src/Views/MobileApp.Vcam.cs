/*
 * Handles the mobile page's controls for installing the VB-CABLE virtual microphone and for
 * turning the virtual camera driver on or off. Each handler asks the user to confirm through
 * OptimizeConfirmWindow, stores the choice on AppCurrent both as a property and through
 * SettingUse, then calls MobileVbCable or MobileVirtualCam and refreshes the UI. The
 * _syncingToggles flag is shared state: while it is set, the toggle handlers return at once, so
 * switch changes made by code are not taken as user actions. The error code from
 * MobileVirtualCam.EnableAsync decides whether the stored setting is rolled back and which message
 * is shown.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using System.Net.Sockets;
using System.Text.Json;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Foundation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    public sealed partial class MobileApp : UserControl
    {
        private enum MobileSubTab { Manage, Pair, Files, Desk, Pc, Mic, Cam, Logs }

        // -------------------- VB-CABLE (virtual mic) -------------------
        private async void MobileVbCableInstall_Click(object sender, RoutedEventArgs e)
        {
            // An install already in progress ignores further clicks.
            if (MobileVbCable.IsBusy) return;
            // When the cable is already present, the UI is refreshed and the user is told so,
            // without any prompt.
            if (MobileVbCable.IsInstalled())
            {
                RefreshVbCableUi();
                new OptimizeMessageWindow(FeatLabel("mobile_vbcable_already"), null, null, 0, 0).ActivatePainted();
                return;
            }
            var choice = await OptimizeConfirmWindow.ShowYesNoAsync(
                FeatLabel("mobile_vbcable_confirm_title"),
                FeatLabel("mobile_vbcable_confirm_body"),
                FeatLabel("mobile_vbcable_install"),
                FeatLabel("mobile_hub_back")).ConfigureAwait(true);
            // Any answer other than Yes, including closing the dialog, leaves the UI untouched.
            if (choice != OptimizePromptChoice.Yes) return;

            // Each control is null-checked before use. The progress bar restarts at 0 and the
            // button is disabled for the length of the install.
            if (VbCableProgress != null) { VbCableProgress.Value = 0; VbCableProgress.Visibility = Visibility.Visible; }
            if (VbCableBusy != null) VbCableBusy.Visibility = Visibility.Visible;
            if (VbCableInstallBtn != null) VbCableInstallBtn.IsEnabled = false;
            // Progress<T> posts callbacks to the synchronization context captured here, so the
            // bar's Value is set on the UI thread.
            var progress = new Progress<double>(v =>
            {
                if (VbCableProgress != null) VbCableProgress.Value = v;
            });
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the refresh and the windows
                // that follow can touch UI objects.
                await MobileVbCable.InstallAsync(progress, CancellationToken.None).ConfigureAwait(true);
                RefreshVbCableUi();
                new OptimizeMessageWindow(FeatLabel("mobile_vbcable_reboot"), FeatLabel("mobile_vbcable_title"), null, 520, 280).ActivatePainted();
            }
            catch (Exception ex)
            {
                // The failure path refreshes just as the success path does. ex.Message is the
                // argument to the localized format string.
                RefreshVbCableUi();
                new OptimizeMessageWindow(
                    string.Format(FeatLabel("mobile_vbcable_fail"), ex.Message),
                    FeatLabel("mobile_vbcable_title"), null, 520, 280).ActivatePainted();
            }
        }

        // -------------------- AUTOSTART VCAM DRIVER ---------------
        private async void MobileVcamDriverSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // These guards skip events raised while code is syncing the switches, and events
            // raised before the app or the switch exists.
            if (_syncingToggles || AppCurrent == null || VcamDriverSwitch == null)
                return;

            // Turning autostart off needs no confirmation: the setting is cleared and the camera
            // pump is unregistered.
            if (!VcamDriverSwitch.IsOn)
            {
                AppCurrent.MobileVcamAutostart = false;
                AppCurrent.SettingUse("MobileVcamAutostart", false);
                MobileCamPump.Unregister();
                RefreshVcamUi();
                return;
            }

            // Autostart implies Cam; Win10 has no MF source camera.
            if (!MobileFeatSettings.On("cam"))
            {
                // The switch is set back before the message is shown, so the UI does not claim
                // autostart is on.
                RevertVcamDriverSwitch();
                new OptimizeMessageWindow(FeatLabel("mobile_vcam_need_cam"), null, null, 0, 0).ActivatePainted();
                return;
            }
            if (!MobileWin11.CamSupported)
            {
                RevertVcamDriverSwitch();
                new OptimizeMessageWindow(FeatLabel("mobile_vcam_win10_body"), null, null, 0, 0).ActivatePainted();
                return;
            }

            var choice = await OptimizeConfirmWindow.ShowYesNoAsync(
                FeatLabel("mobile_vcam_confirm_title"),
                FeatLabel("mobile_vcam_confirm_body"),
                FeatLabel("mobile_vcam_enable"),
                FeatLabel("mobile_hub_back")).ConfigureAwait(true);
            if (choice != OptimizePromptChoice.Yes)
            {
                RevertVcamDriverSwitch();
                return;
            }

            // The setting is saved and the UI refreshed before the await, so the choice is
            // recorded while EnableAsync runs.
            AppCurrent.MobileVcamAutostart = true;
            AppCurrent.SettingUse("MobileVcamAutostart", true);
            RefreshVcamUi();
            var verr = await MobileVirtualCam.EnableAsync().ConfigureAwait(true);
            // An empty result or "busy" is not treated as an error: nothing is rolled back and no
            // message is shown.
            if (!string.IsNullOrEmpty(verr) && verr != "busy")
            {
                // The helper answered but we could not install -> autostart off too.
                if (verr == "win10" || verr == "admin" || verr == "dll")
                {
                    AppCurrent.MobileVcamAutostart = false;
                    AppCurrent.SettingUse("MobileVcamAutostart", false);
                    MobileCamPump.Unregister();
                }
                // For example, verr "admin" selects the mobile_vcam_admin label. Any unlisted code
                // is formatted into mobile_vcam_fail.
                var msg = verr == "win10" ? FeatLabel("mobile_vcam_win10_body")
                        : verr == "admin" ? FeatLabel("mobile_vcam_admin")
                        : verr == "dll"   ? FeatLabel("mobile_vcam_dll")
                        : string.Format(FeatLabel("mobile_vcam_fail"), verr);
                // Only the three known codes roll back autostart and show a window. Any other code
                // keeps the setting on.
                if (verr == "win10" || verr == "admin" || verr == "dll")
                    new OptimizeMessageWindow(msg, null, null, 0, 0).ActivatePainted();
            }
            // The second refresh shows the state after EnableAsync has returned.
            RefreshVcamUi();
        }

        // Master Windows toggle.
        private async void MobileVcamWindowsSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingToggles || AppCurrent == null || VcamWindowsSwitch == null)
                return;
            // The master switch is stored as soon as it changes, before any checks.
            var on = VcamWindowsSwitch.IsOn;
            AppCurrent.MobileVcamWindowsVisible = on;
            AppCurrent.SettingUse("MobileVcamWindowsVisible", on);
            if (!on)
            {
                // Switching off puts the camera into its idle state through ApplyVcamIdle, with no
                // prompt.
                MobileFeatSettings.ApplyVcamIdle();
                RefreshVcamUi();
                return;
            }
            if (!MobileFeatSettings.WantVcamDriver())
            {
                // Camera off - nothing to install; revert master.
                AppCurrent.MobileVcamWindowsVisible = false;
                AppCurrent.SettingUse("MobileVcamWindowsVisible", false);
                // The flag is set while the switch is reset, so the handler's own re-entry returns
                // at once. The finally block clears the flag even if the assignment throws.
                _syncingToggles = true;
                try { VcamWindowsSwitch.IsOn = false; }
                finally { _syncingToggles = false; }
                return;
            }
            var verr = await MobileVirtualCam.EnableAsync().ConfigureAwait(true);
            // Unlike the autostart handler, any error other than "busy" clears the stored master
            // setting, while only the three known codes show a window.
            if (!string.IsNullOrEmpty(verr) && verr != "busy")
            {
                AppCurrent.MobileVcamWindowsVisible = false;
                AppCurrent.SettingUse("MobileVcamWindowsVisible", false);
                var msg = verr == "win10" ? FeatLabel("mobile_vcam_win10_body")
                        : verr == "admin" ? FeatLabel("mobile_vcam_admin")
                        : verr == "dll"   ? FeatLabel("mobile_vcam_dll")
                        : string.Format(FeatLabel("mobile_vcam_fail"), verr);
                if (verr == "win10" || verr == "admin" || verr == "dll")
                    new OptimizeMessageWindow(msg, null, null, 0, 0).ActivatePainted();
            }
            RefreshVcamUi();
        }
    }
}

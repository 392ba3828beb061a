using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views
{
    // The older generation of the Mobile page's members (MobileClient's interface cache, FeatureToggle,
    // MobileServer.TryComposeQrPayload with the CDP settings, PowershellHelper's firewall rule), moved
    // out of MobileApp.PanelHandlers.cs; the page builds the newer ones (MobileApp.Vcam: the camera switches,
    // MobileApp.Pairing: RefreshPairingAsync, Repair_Firewall).
    public sealed partial class MobileApp : UserControl
    {
        private async void VcamDriver_Toggled(object sender, RoutedEventArgs e)
        {
            // _syncingToggles is raised whenever code sets a switch itself, so these handlers
            // ignore programmatic changes and react only to the user.
            if (_syncingToggles || AppCurrent == null || VcamDriverSwitch == null) return;
            if (!VcamDriverSwitch.IsOn)
            {
                AppCurrent.MobileCamFeature = false;
                await FeatureToggle.Save(AppCurrent, "cam", false, VcamDriverSwitch, "set '/field2.bool1=0'");
                return;
            }
            // 打开手机视频前先检查手机端环境
            RevertVcamDriverSwitch();
            // If the interface cache is already complete, it skips the loading status and the
            // profile refresh and goes straight to the check.
            if (MobileClient.HasCompletedIfaceCache())
            {
                await GateMobileDevEnvForVcamAsync();
                return;
            }
            if (VcamStatus != null) { VcamStatus.Text = FeatLabel("mobile_loading"); VcamStatus.Foreground = Res("SwSubtleBrush"); }
            await MobileClient.EnsureIfaceHasAsync();
            _profTick = 0;
            await RefreshProfilesAndIfaceAsync();
            await GateMobileDevEnvForVcamAsync();
        }

        private async void VcamWindows_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingToggles || AppCurrent == null) return;
            if (VcamWindowsSwitch.IsOn)
            {
                // On systems without camera support, the switch is forced back off under the guard
                // so this handler is not re-entered.
                if (MobileWin11.CamSupported) await AppCurrent.EnableMobileCamFeature();
                else { _syncingToggles = true; VcamWindowsSwitch.IsOn = false; _syncingToggles = false; }
            }
            else AppCurrent.DisableMobileCamFeature();
        }

        private async void TryToAddLanneRenToFirewallexcludes_click(object sender, RoutedEventArgs e)
        {
            // Disabled while the rule is being added so a second click cannot start another run.
            // The finally block re-enables it even on failure.
            if (FirewallAddBtn != null) FirewallAddBtn.IsEnabled = false;
            try
            {
                PowershellHelper.ADD_LANNEREN_TO_FIREWALL_EXCLUDES();
                // The status is read again only after this pause.
                await Task.Delay(400);
                await RefreshFirewallStatusAsync();
            }
            catch (Exception ex)
            {
                new OptimizeMessageWindow(string.Format(FeatLabel("Firewall_manual_fail"), ex.Message), null, null)
                    .ActivatePainted();
            }
            finally
            {
                if (FirewallAddBtn != null) FirewallAddBtn.IsEnabled = true;
            }
        }

        private async Task RefreshPairPaneAsync()
        {
            // 地址与拼包内容拆开写 —— 二维码和"复制"都吃 #PAYLOAD（带端口的 IP:端口),
            // 地址按钮只摆 IP。
            bool on = AppCurrent?._mobileServer?.CheckServerStatus() ?? false;
            SyncPairServerHint(on);
            _pairIp = await Task.Run(() => MobileLanInfo.BestOrDefault());
            var addrs = await Task.Run(MobileLanInfo.All);
            string pin = AppCurrent?._mobileServer?.DisplayPin;
            // Falls back to the saved PIN when the running server has none.
            if (string.IsNullOrEmpty(pin)) pin = AppCurrent?.SettingGet("LanneRenMobilePIN");
            var ep = await Task.Run(() => MobileServer.TunnelEndpointSafe());
            // The payload grid is hidden first and shown again only when a payload is built. That
            // needs the server running.
            if (PayloadGrid != null) PayloadGrid.Visibility = Visibility.Collapsed;
            if (on && MobileServer.TryComposeQrPayload(ep, _pairIp, pin ?? "",
                    AppCurrent?.MobileCamFeature == true,
                    AppCurrent?.TvTransport ?? "",
                    AppCurrent?.TvFolderSyncMobileCanPush ?? false,
                    AppCurrent?.MobileDeepLogs ?? false,
                    SettingsPage?.CdpWsUrl ?? AppCurrent?.SettingGet("CdpWsUrl"),
                    SettingsPage?.CdpWsSecret ?? AppCurrent?.SettingGet("CdpWsSecret"),
                    SettingsPage?.RemoteDebugPort ?? AppCurrent?.SettingGet("RemoteDebugPort"),
                    AppCurrent?.LiveWindowsMirror == true,
                    lanneren.Core.AppInfo.DisplayVersion,
                    mobileObtCapable: mobileVersionFits(),
                    webTransport: true, webZh: false, out var payload))
            {
                _pairPayload = payload; PayloadBox.Text = payload; PayloadGrid.Visibility = Visibility.Visible;
                if (PairCopied != null) PairCopied.Visibility = Visibility.Collapsed;
                if (PairQr != null)
                {
                    PairQr.ImageSource = await Task.Run(() => MobileServer.BuildPairWebViewQr(payload));
                    PairQr.Visibility = Visibility.Visible;
                }
            }
            else _pairPayload = null;
            // Without a payload the address reads "—", even though an IP was found.
            if (PairIp != null) PairIp.Text = _pairPayload != null ? _pairIp : "—";
            FillPairIpButtons(addrs);
            PaintPairReadouts(pin);
        }

    }
}

/*
 * Event handlers and helpers behind the mobile panel, covering the virtual camera, logging, the
 * four-box PIN entry, the firewall shortcut and the pairing-address picker. Toggle handlers write
 * both the AppCurrent property and the stored setting, and return early while _syncingToggles is
 * set, so switches that code changes to match settings write nothing back. The camera preview is
 * driven by one DispatcherTimer that copies frames from MobileCamPump into a reused BGRA buffer
 * and then into a WriteableBitmap. Handlers that can be reached from other threads marshal to the
 * UI thread through DispatcherQueue before they touch controls.
 */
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
    public sealed partial class MobileApp : Microsoft.UI.Xaml.Controls.UserControl
    {
        // 等待图片：用原生文件对话框选取
        private void VcamWaitImgPick_Click(object sender, RoutedEventArgs e)
        {
            // The main window handle owns the native dialog; without a main window IntPtr.Zero is
            // passed instead.
            MainWindow main = lanneren.App.ResolveMainWindow();
            IntPtr hwnd = main != null ? WinRT.Interop.WindowNative.GetWindowHandle(main) : IntPtr.Zero;
            // The filter uses the Win32 format: description and pattern pairs separated by NUL
            // characters and ended by a double NUL.
            string path = Core.NativeFileDialog.Open(
                hwnd,
                FeatLabel("mobile_vcam_waitimg_pick_title"),
                "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif)\0*.png;*.jpg;*.jpeg;*.bmp;*.gif\0\0",
                "png"
            );
            // An empty path means the dialog was cancelled, so the stored setting stays as it was.
            if (!string.IsNullOrEmpty(path))
            {
                // 先验证能不能解码；解不开就别收
                if (!Core.MobileCamPump.TryAcceptWaitImage(path))
                    new OptimizeMessageWindow(FeatLabel("mobile_vcam_waitimg_bad"), null, null).ActivatePainted();
                else
                    SaveWaitImgPath(path);
            }
        }
        /// <summary>
        /// Saving an empty string is how the wait image is cleared.
        /// </summary>
        private void VcamWaitImgClear_Click(object sender, RoutedEventArgs e) => SaveWaitImgPath("");

        private void VcamPreviewSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // The null checks cover handlers that fire during XAML load, before AppCurrent or the
            // switch exists.
            if (_syncingToggles || AppCurrent == null || VcamPreviewSwitch == null) return;
            AppCurrent.MobileCamPreviewShow = VcamPreviewSwitch.IsOn;
            AppCurrent.SettingUse("MobileCamPreviewShow", VcamPreviewSwitch.IsOn);
            // Refreshing lets the UI apply the new preview visibility straight away.
            RefreshVcamUi();
        }
        private void VcamWindowBtn_Click(object sender, RoutedEventArgs e) => MobileCamViewWindow.ShowOrFocus();

        private void VcamSmoothSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingToggles || AppCurrent == null || VcamSmoothSwitch == null) return;
            AppCurrent.MobileCamSmooth = VcamSmoothSwitch.IsOn;
            AppCurrent.SettingUse("MobileCamSmooth", VcamSmoothSwitch.IsOn);
        }
        private void VcamPreviewFps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingToggles || AppCurrent == null) return;
            if (!(VcamPreviewFps?.SelectedItem is ComboBoxItem it)) return;
            // A Tag that is missing or not numeric gives 0, which StartVcamPreview treats as the
            // fastest rate, a 15 ms interval.
            int v = int.TryParse(it.Tag?.ToString(), out var x) ? x : 0;
            AppCurrent.MobileCamPreviewFps = v;
            AppCurrent.SettingStringSave("MobileCamPreviewFps", v.ToString());
            // StartVcamPreview returns at once while a timer exists, so the old timer must be
            // dropped before a new one can be built with the new interval.
            StopVcamPreview();       // 重建定时器
            RefreshVcamUi();
        }

        private void RevertVcamDriverSwitch()
        {
            if (VcamDriverSwitch == null) return;
            // The earlier flag value is saved and put back in finally, so a call nested inside
            // another synchronised update does not clear the outer update's flag too early.
            bool s = _syncingToggles; _syncingToggles = true;
            try { VcamDriverSwitch.IsOn = false; } finally { _syncingToggles = s; }
        }

        // ──────────────── 实时预览 ────────────────

        private void StartVcamPreview()
        {
            // At most one preview timer exists; a repeat start does nothing, and no timer is
            // started while the shell is idle.
            if (_vcamPreviewTimer != null) return;
            if (TrayIdleService.IsShellIdle()) return;
            // The buffer holds 4 bytes per pixel (BGRA) for the fixed preview size; it and the
            // bitmap are made once and reused by every later start.
            if (_vcamBgra == null) _vcamBgra = new byte[VcamPrevW * VcamPrevH * 4];
            if (_vcamBmp == null) _vcamBmp = new WriteableBitmap(VcamPrevW, VcamPrevH);
            if (VcamPreview != null) VcamPreview.Source = _vcamBmp;
            // Example: 30 fps gives 1000 / 30 = 33 ms; 100 fps gives 10 ms, which is raised to 15
            // ms; 0 gives 15 ms.
            int chosen = AppCurrent?.MobileCamPreviewFps ?? 0;
            // 间隔最短夹到 15ms
            int ms = chosen > 0 ? Math.Max(15, 1000 / chosen) : 15;
            // The sequence counter is passed by ref to TryCopyPreview on every tick, so resetting
            // it starts each new timer from a clean count.
            _vcamSeq = 0;
            _vcamPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            _vcamPreviewTimer.Tick += OnVcamPreviewTick;
            _vcamPreviewTimer.Start();
            // Running one tick at once shows the current frame and status without waiting a full
            // interval.
            OnVcamPreviewTick(_vcamPreviewTimer, this);
        }

        // 只把定时器拆了
        private void StopVcamPreview()
        {
            // The bitmap and buffer are kept, so a later start reuses them.
            if (_vcamPreviewTimer == null) return;
            _vcamPreviewTimer.Stop();
            _vcamPreviewTimer.Tick -= OnVcamPreviewTick;
            _vcamPreviewTimer = null;
        }

        private void OnVcamPreviewTick(object sender, object e)
        {
            if (_vcamBmp == null || _vcamBgra == null) return;
            // From the checks below: 2 means nothing new, 1 means a real frame, and a negative
            // value updates status only; any other value still copies the buffer while the hint
            // stays visible.
            int r = MobileCamPump.TryCopyPreview(_vcamBgra, VcamPrevW, VcamPrevH, ref _vcamSeq, false, 0, 0, 0, 0);
            if (r == 2) return;                                 // 没有新帧，下一拍再看
            if (VcamStatus != null && MobileWin11.CamSupported)
            {
                // Without a real frame the badge tells "off" (the driver feature and the wish for
                // it are both on) apart from "disabled" (either one is off).
                bool driver = MobileFeatSettings.On("cam");
                bool want = MobileFeatSettings.WantVcamDriver();
                var badgeKey = r == 1 ? "mobile_vcam_ok" : (driver && want ? "mobile_vcam_off" : "mobile_vcam_disabled");
                var nextText = FeatLabel(badgeKey);
                // Text is assigned only when it changes, so a tick that brings nothing new does
                // not reset the TextBlock.
                if (VcamStatus.Text != nextText) VcamStatus.Text = nextText;
                PaintStatus(VcamStatus, VcamBadge, r == 1);
            }
            // 提示浮层：收到真帧就藏，否则亮着
            if (VcamPreviewHint != null)
                VcamPreviewHint.Visibility = r == 1 ? Visibility.Collapsed : Visibility.Visible;
            if (r < 0) return;                                  // 这一拍只刷状态
            try
            {
                // The whole buffer is written from offset 0 over the bitmap's pixel memory, and
                // Invalidate makes the Image redraw; if an exception is thrown it is swallowed and
                // the last image stays on screen.
                using (var s = _vcamBmp.PixelBuffer.AsStream())
                {
                    s.Seek(0, SeekOrigin.Begin);
                    s.Write(_vcamBgra, 0, _vcamBgra.Length);
                    _vcamBmp.Invalidate();
                }
            }
            catch { }
        }

        // 外联链接丢进网页浏览器
        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the shell so the default handler opens it; any
            // failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // 显示详细日志
        private void BtnMobileDeepLogs_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingToggles || AppCurrent == null) return;
            bool on = MobileDeepLogs_New.IsOn;
            AppCurrent.MobileDeepLogs = on;
            AppCurrent.SettingUse("MobileDeepLogs", on);
        }

        // 存到文件
        private void BtnMobileLogToFile_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingToggles || AppCurrent == null) return;
            bool on = MobileLogToFile_New.IsOn;
            AppCurrent.MobileLogToFile = on;
            AppCurrent.SettingUse("MobileLogToFile", on);
            // The log-folder button is shown only while logging to file is on.
            SyncLogFileUi(on);
        }

        private void SyncLogFileUi(bool on)
        {
            if (MobileLogFolderBtn != null) MobileLogFolderBtn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnClearMobileLog_Click(object sender, RoutedEventArgs e)
        {
            MobileLiveLog.ClearLogs();
            // Clearing changes the collections, so the empty-state placeholders are updated right
            // away.
            UpdatePhoneLogEmpty();
        }

        private void BtnOpenMobileLogFolder_Click(object sender, RoutedEventArgs e)
            => MobileLiveLog.OpenFolder();

        private void OnPhoneLogCollectionsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Collection events can arrive from other threads, so the UI update is queued to the
            // dispatcher unless already on it.
            if (DispatcherQueue.HasThreadAccess) UpdatePhoneLogEmpty();
            else DispatcherQueue.TryEnqueue(UpdatePhoneLogEmpty);
        }

        private void UpdatePhoneLogEmpty()
        {
            // Each placeholder is shown only while its list is empty.
            if (PhoneEmpty != null) PhoneEmpty.Visibility = MobileLiveLog.Phones.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (LogEmpty != null) LogEmpty.Visibility = MobileLiveLog.Logs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TEST_CLICK(object sender, RoutedEventArgs e)
        {
            // Any null in the chain counts as the server being off.
            bool on = AppCurrent?._mobileServer?.CheckServerStatus() ?? false;
            SetServerChip(on, null);
        }

        private void PinBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Boxes 1 to 3 move focus on only when they hold a digit; each box forwards its text
            // (index 0 to 2), so an emptied box clears its digit of the stored PIN.
            if (PinBox1.Text.Length == 1) PinBox2.Focus(FocusState.Programmatic);
            // Index 0 is the first digit; an emptied box still forwards its empty text.
            AppCurrent?.MobilePin(0, PinBox1.Text);
            // The readout is resynchronised after every box change, so it always matches the four
            // boxes.
            SyncPairPinReadout();
        }
        private void PinBox2_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (PinBox2.Text.Length == 1) PinBox3.Focus(FocusState.Programmatic);
            AppCurrent?.MobilePin(1, PinBox2.Text);
            SyncPairPinReadout();
        }
        private void PinBox3_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (PinBox3.Text.Length == 1) PinBox4.Focus(FocusState.Programmatic);
            AppCurrent?.MobilePin(2, PinBox3.Text);
            SyncPairPinReadout();
        }
        private void PinBox4_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The last box has no box to move focus to.
            AppCurrent?.MobilePin(3, PinBox4.Text);
            SyncPairPinReadout();
        }
        private void PinBox_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            var tb = sender as TextBox;
            // Backspace in an empty box moves focus back one box; the key is not marked handled,
            // so normal deletion still takes place.
            if (e.Key == Windows.System.VirtualKey.Back)
            {
                if (tb == PinBox2 && string.IsNullOrEmpty(PinBox2.Text)) PinBox1.Focus(FocusState.Programmatic);
                else if (tb == PinBox3 && string.IsNullOrEmpty(PinBox3.Text)) PinBox2.Focus(FocusState.Programmatic);
                else if (tb == PinBox4 && string.IsNullOrEmpty(PinBox4.Text)) PinBox3.Focus(FocusState.Programmatic);
                return;
            }
            // 0x30 to 0x39 are the top-row digit keys and 0x60 to 0x69 the number-pad digit keys.
            bool digit = ((int)e.Key >= 0x30 && (int)e.Key <= 0x39) || ((int)e.Key >= 0x60 && (int)e.Key <= 0x69);
            bool nav = e.Key == Windows.System.VirtualKey.Tab || e.Key == Windows.System.VirtualKey.Left || e.Key == Windows.System.VirtualKey.Right || e.Key == Windows.System.VirtualKey.Delete;
            // Tab, arrows and Delete pass so the user can still move between and edit boxes.
            if (!digit && !nav) e.Handled = true;      // 吞掉所有非数字
        }

        private void OpenFirewallsettings(object sender, RoutedEventArgs e) // 打开防火墙设置
        {
            try
            {
                // control.exe with /name opens the Windows Firewall control panel item through the
                // shell.
                var psi = new ProcessStartInfo("control.exe", "/name Microsoft.WindowsFirewall") { UseShellExecute = true };
                Process.Start(psi);
                // The instructions window is shown only after the panel launched without throwing.
                new OptimizeMessageWindow(FeatLabel("Firewall_manual_body"), FeatLabel("Firewall_manual_title"),
                    null, 520, 460).ActivatePainted();
            }
            catch (Exception ex)
            {
                // The launch error text is placed into the localized failure message.
                new OptimizeMessageWindow(string.Format(FeatLabel("Firewall_manual_fail"), ex.Message), null, null)
                    .ActivatePainted();
            }
        }

        /// <summary>
        /// forceRefresh asks for fresh firewall data rather than data already held.
        /// </summary>
        private void RefreshData_click(object sender, RoutedEventArgs e) => RefreshFirewallStatus(forceRefresh: true);

        private static void SetFirewallValue(TextBlock target, string text, bool ok)
        {
            target.Text = text;
            // The ok flag picks the accent brush, otherwise the warning brush, from the
            // application resources.
            target.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                .Resources[ok ? "SwAccHiBrush" : "SwWarnBrush"];
        }

        private static string FormatNetworkStatus(string raw)
        {
            // Null is treated as empty before trimming.
            string v = (raw ?? "").Trim();
            // Empty output, command error text or anything longer than 48 characters becomes "?",
            // so a long error dump never fills the label.
            if (v.Length == 0 || v.Contains("not recognized", StringComparison.OrdinalIgnoreCase)
                || v.Contains("Error:", StringComparison.OrdinalIgnoreCase)
                || v.Contains("is not recognized", StringComparison.OrdinalIgnoreCase)
                || v.Length > 48)
                return "?";
            return v;
        }

        private void SyncPairServerHint(bool on)
        {
            // The "server needed" hint is visible only while the server is off.
            if (PairNeedServer != null) PairNeedServer.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        }

        // 分割线下面那块板：每张网卡一颗按钮，上面是地址，下面是这块卡的名字。
        private void FillPairIpButtons(List<MobileLanInfo.Addr> addrs)
        {
            if (PairIpList == null) return;
            // The signature joins every address and adapter name with the chosen IP; an unchanged
            // signature with buttons already present skips the rebuild.
            string sig = string.Join("|", addrs.Select(a => a.Ip + "," + a.Name)) + "#" + _pairIp;
            if (sig == _pairListSig && PairIpList.Children.Count > 0) return;
            _pairListSig = sig;
            // The list is rebuilt from scratch inside one card Border that holds a vertical stack
            // of buttons.
            PairIpList.Children.Clear();
            var frame = new StackPanel();
            PairIpList.Children.Add(new Border { Background = Res("SwCardBrush"),
                BorderBrush = Res("SwTileBorderBrush"), BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                CornerRadius = (CornerRadius)Microsoft.UI.Xaml.Application.Current.Resources["SwRadiusS"],
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8), Child = frame });
            for (int i = 0; i < addrs.Count; i++)
            {
                var a = addrs[i];
                // Host-only adapters get a different glyph, a dim colour and a virtual tag after
                // their name.
                bool host = MobileLanInfo.IsHostOnly(a);
                var grid = new Grid { ColumnSpacing = 12 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
                    Background = Res("SwCardHiBrush"),
                    Child = new FontIcon { Glyph = host ? "\uE977" : "\uE839", FontSize = 15,
                        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                        Foreground = Res(host ? "SwDimBrush" : "SwAccHiBrush") } });
                var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                txt.Children.Add(new TextBlock { Text = a.Ip,
                    FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"],
                    FontSize = 13, Foreground = Res("SwFgBrush") });
                txt.Children.Add(new TextBlock { Text = host ? a.Name + "  ·  " + FeatLabel("mobile_pair_virtual_tag") : a.Name,
                    FontSize = 12, Foreground = Res("SwMutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(txt, 1); grid.Children.Add(txt);
                // Ordinal comparison marks the button whose address is the current pairing IP.
                bool chosen = string.Equals(a.Ip, _pairIp, StringComparison.Ordinal);
                var hint = new TextBlock { Text = chosen ? FeatLabel("mobile_pair_ip_current") : FeatLabel("mobile_pair_ip_use"),
                    FontSize = 12, Foreground = Res(chosen ? "SwAccHiBrush" : "SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(hint, 2); grid.Children.Add(hint);
                // Only buttons after the first get a 1-pixel top border, which draws dividers
                // between rows but none above the first.
                var btn = new Button { Content = grid, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderBrush = Res("SwTileBorderBrush"), BorderThickness = new Microsoft.UI.Xaml.Thickness(0, i == 0 ? 0 : 1, 0, 0),
                    CornerRadius = new CornerRadius(0), Padding = new Microsoft.UI.Xaml.Thickness(14, 10, 14, 10),
                    Tag = a.Ip };
                ToolTipService.SetToolTip(btn, FeatLabel("mobile_pair_ip_tip"));
                btn.Click += PairPickIp_Click;
                frame.Children.Add(btn);
            }
        }

        private void PairPickIp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string ip)
            {
                // _pairIpUser records that the address came from a user choice; the pane refresh
                // runs without being awaited.
                _pairIp = ip; _pairIpUser = true;
                _ = RefreshPairPaneAsync();
            }
        }

        private void PairCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pkg = new DataPackage();
                // Without a pairing payload the bare IP is copied instead.
                pkg.SetText(string.IsNullOrEmpty(_pairPayload) ? _pairIp : _pairPayload);
                Clipboard.SetContent(pkg);
                // The "copied" label is shown only once the clipboard call has not thrown.
                if (PairCopied != null) PairCopied.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void Open_MobileDownloadWindow(object sender, RoutedEventArgs e)
        {
            // 看是哪个按钮点的
            bool play = (sender as FrameworkElement)?.Name == "gplay_btn";
            new MobileDownloadWindow(play).ActivatePainted();
        }
    }
}

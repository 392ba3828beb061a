/*
 * Runs the mobile-server panel: tab switching, the server on/off toggle and its status chip, the
 * pairing readouts, and the feature-tile grids that are built on demand. Tab radio buttons lead to
 * ShowMobileTab, which swaps pane visibility at once and then queues FinishMobileTab at low
 * priority; that call builds feature grids through EnsureFeat, RebuildFeatUi and FillFeatHost. The
 * _syncingToggles flag is shared by every toggle handler and is raised whenever code sets a switch
 * itself, so the handlers do not write that change back as a user action. App and tray events can
 * arrive on any thread and are moved onto the UI thread with DispatcherQueue.TryEnqueue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;


#nullable enable
namespace lanneren.Views
{
    public sealed partial class MobileApp : UserControl
    {
        /// <summary>
        /// The lock reads app flags that change outside this view, so it is reapplied on the UI
        /// thread whenever the app signals a step change.
        /// </summary>
        private void OnAppOptimizeStepUiChanged(object? sender, EventArgs e)
            => DispatcherQueue.TryEnqueue(() => { ApplyServerSwitchLock(); });

        private void OnAppAutostartUiChanged(object? sender, EventArgs e)
            => DispatcherQueue.TryEnqueue(SyncAutostartFromApp);

        /// <summary>
        /// The switch is locked and the spinner shown while any of three busy states holds: local
        /// _serverBusy, the app's loadingMobile, or a pending cockpit autostart. A null app counts
        /// as not busy.
        /// </summary>
        private void ApplyServerSwitchLock()
        {
            // Returns quietly when called before the named controls exist.
            if (Btn_Mobileserver == null) return;
            bool lockSwitch = _serverBusy || (AppCurrent?.loadingMobile ?? false)
                || (AppCurrent?.CockpitAutostartPendingMobile ?? false);
            Btn_Mobileserver.IsEnabled = !lockSwitch;
            if (loading_anim != null)
                loading_anim.Visibility = lockSwitch ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// The chip reads "on" only when on is true and there is no failure text. Failure text
        /// replaces the localized label and also gets the off colours. Example: SetServerChip(true,
        /// "busy") shows "busy" in the muted brushes.
        /// </summary>
        private void SetServerChip(bool on, string? fail = null)
        {
            if (StatusText == null) return;
            bool okStart = on && string.IsNullOrEmpty(fail);
            StatusText.Text = !string.IsNullOrEmpty(fail)
                ? fail
                : LangExtension.Get(okStart ? "mobile_server_on_chip" : "mobile_server_off_chip");

            // These lookups use the dictionary indexer directly, with no fallback brush like the
            // one in ThemeBrush.
            var resources = Application.Current.Resources;
            if (StatusChip != null)
                StatusChip.Background = (Brush)resources[okStart ? "SwAccSoftBrush" : "SwCardHiBrush"];
            StatusText.Foreground = (Brush)resources[okStart ? "SwAccHiBrush" : "SwMutedBrush"];
            if (StatusChipDot != null)
                StatusChipDot.Fill = (Brush)resources[okStart ? "SwAccBrush" : "SwDimBrush"];
        }

        /// <summary>
        /// Skips the refresh unless the Manage or Pair pane is on screen. RefreshPairPaneAsync is
        /// started and not awaited.
        /// </summary>
        private void MaybeRefreshPair()
        {
            if (ManagePane?.Visibility != Microsoft.UI.Xaml.Visibility.Visible &&
                PairPane?.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                return;
            RefreshPairPaneAsync();
        }

        /// <summary>
        /// The large QR image and the small preview always show the same source.
        /// </summary>
        private void SetPairQr(ImageSource? source)
        {
            if (PairQrImage != null) PairQrImage.Source = source;
            if (PairQrPreview != null) PairQrPreview.Source = source;
        }

        /// <summary>
        /// Joins the four PIN boxes; a missing box or empty text adds nothing. The readout is
        /// hidden when the PIN switch is off or every box is empty. Otherwise the digits are spaced
        /// apart, e.g. "1","2","","4" gives "124", shown as "1  2  4".
        /// </summary>
        private void SyncPairPinReadout()
        {
            if (PairPinReadout == null || PairPinDigits == null) return;
            bool on = PinCode_New?.IsOn ?? false;
            string digits = (PinBox1?.Text) + (PinBox2?.Text) + (PinBox3?.Text) + (PinBox4?.Text);
            if (!on || digits.Length == 0)
            {
                PairPinReadout.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                return;
            }
            PairPinDigits.Text = string.Join("  ", digits.ToCharArray());
            PairPinReadout.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        private void OnVcamChanged()
            => DispatcherQueue.TryEnqueue(RefreshVcamUi);

        /// <summary>
        /// Copies the app's autostart setting into the switch. It returns early when they already
        /// match, and raises _syncingToggles during the assignment so BtnAutoStartSerwer_Click
        /// ignores the change and does not save it again.
        /// </summary>
        private void SyncAutostartFromApp()
        {
            var app = AppCurrent;
            if (app == null || AutostartMobile_New == null) return;
            bool want = app.AutostartMobileAppBool;
            if (AutostartMobile_New.IsOn == want) return;
            _syncingToggles = true;
            try { AutostartMobile_New.IsOn = want; }
            finally { _syncingToggles = false; }
        }

        /// <summary>
        /// While the shell is tray-idle the 5-second status poll, the camera preview and any tile
        /// highlight are stopped.
        /// </summary>
        private void OnTrayIdleEntered()
            => DispatcherQueue.TryEnqueue(() =>
            {
                StopServerStatusTimer();
                StopVcamPreview();
                ClearFeatPulse();
            });

        /// <summary>
        /// On leaving idle, ijb runs and the active feature grid is rebuilt if its width class
        /// changed or it was emptied.
        /// </summary>
        private void OnTrayIdleLeft()
            => DispatcherQueue.TryEnqueue(() =>
            {
                ijb();
                if (_activeFeatGroup != null)
                    EnsureFeat(_activeFeatGroup);
            });

        /// <summary>
        /// At most one poll timer exists. It is not started while this control is hidden or the
        /// shell is idle, and it ticks every 5 seconds on the UI thread.
        /// </summary>
        private void EnsureServerStatusTimer()
        {
            if (_serverStatusTimer != null) return;
            if (Visibility != Microsoft.UI.Xaml.Visibility.Visible) return;
            if (TrayIdleService.IsShellIdle()) return;
            _serverStatusTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _serverStatusTimer.Tick += (_, _) => SyncServerStatusFromBackend();
            _serverStatusTimer.Start();
        }

        /// <summary>
        /// Clearing the field lets EnsureServerStatusTimer create a new timer later.
        /// </summary>
        private void StopServerStatusTimer()
        {
            if (_serverStatusTimer == null) return;
            _serverStatusTimer.Stop();
            _serverStatusTimer = null;
        }

        /// <summary>
        /// Polls the backend and makes the switch match it. Polling is skipped during a local
        /// switch or app loading, so it cannot undo the user's change halfway. An exception from
        /// CheckServerStatus leaves everything as it is until the next tick.
        /// </summary>
        private void SyncServerStatusFromBackend()
        {
            var server = AppCurrent?._mobileServer;
            if (server == null || Btn_Mobileserver == null) return;
            if (_serverBusy || (AppCurrent?.loadingMobile ?? false)) return;

            bool on;
            try { on = server.CheckServerStatus(); }
            catch { return; }

            // The pair-pane hint is refreshed on every poll, even when the switch already matches.
            if (PairPane?.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                SyncPairServerHint(on);

            if (Btn_Mobileserver.IsOn == on) return;

            // Raised so Btn_MobileServer_onoff ignores this change made by code.
            _syncingToggles = true;
            try
            {
                Btn_Mobileserver.IsOn = on;
                SetServerChip(on);
            }
            finally { _syncingToggles = false; }
        }
        /// <summary>
        /// Ignores switch changes made by code. The wanted state is passed with a callback that can
        /// set the switch back to it. When the change fails, the backend is read again so the
        /// switch and chip show the real server state.
        /// </summary>
        private async void Btn_MobileServer_onoff(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var app = AppCurrent;
            if (app == null || Btn_Mobileserver == null || _syncingToggles) return;

            bool wantOn = Btn_Mobileserver.IsOn;
            bool ok = await SetMobileServerOnAsync(wantOn, () => Btn_Mobileserver.IsOn = wantOn);
            if (!ok) SyncServerStatusFromBackend();
        }

        /// <summary>
        /// A ToggleSwitch sender supplies the new value. Any other sender saves the current app
        /// value again unchanged. The value is kept on the app and saved under
        /// "AutostartMobileServer".
        /// </summary>
        private void BtnAutoStartSerwer_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var app = AppCurrent;
            if (app == null || _syncingToggles) return;
            bool on = sender is ToggleSwitch tg ? tg.IsOn : app.AutostartMobileAppBool;
            app.AutostartMobileAppBool = on;
            app.SettingUse("AutostartMobileServer", on);
        }
        /// <summary>
        /// The PIN input panel follows the switch before the app null check, so it updates even
        /// without an app. The value is saved under "PINCodeMobileAppBool", and the pair readout is
        /// redrawn.
        /// </summary>
        private void BtnPinCodeSerwer_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingToggles) return;
            PinCodeInput.Visibility = PinCode_New.IsOn ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            var app = AppCurrent;
            if (app == null) return;
            app.PINCODEMobileAppBool = PinCode_New.IsOn;
            app.SettingUse("PINCodeMobileAppBool", PinCode_New.IsOn);
            SyncPairPinReadout();
        }

        /// <summary>
        /// _tabsReady makes the handler ignore Checked events raised while the tabs are still being
        /// set up. It only acts for the radio that is now checked.
        /// </summary>
        private void MobileTab_Checked(object sender, RoutedEventArgs e)
        {
            if (!_tabsReady) return;
            if (sender is not RadioButton rb || rb.IsChecked != true) return;
            ShowMobileTab(TabFromRadio(rb));
        }

        /// <summary>
        /// Any radio not listed, MobileTabManage included, maps to Manage. RadioFromTab below is
        /// the reverse mapping.
        /// </summary>
        private MobileSubTab TabFromRadio(RadioButton rb)
        {
            if (rb == MobileTabPair) return MobileSubTab.Pair;
            if (rb == MobileTabFiles) return MobileSubTab.Files;
            if (rb == MobileTabDesk) return MobileSubTab.Desk;
            if (rb == MobileTabPc) return MobileSubTab.Pc;
            if (rb == MobileTabMic) return MobileSubTab.Mic;
            if (rb == MobileTabCam) return MobileSubTab.Cam;
            if (rb == MobileTabLogs) return MobileSubTab.Logs;
            return MobileSubTab.Manage;
        }

        private RadioButton RadioFromTab(MobileSubTab tab) => tab switch
        {
            MobileSubTab.Pair => MobileTabPair,
            MobileSubTab.Files => MobileTabFiles,
            MobileSubTab.Desk => MobileTabDesk,
            MobileSubTab.Pc => MobileTabPc,
            MobileSubTab.Mic => MobileTabMic,
            MobileSubTab.Cam => MobileTabCam,
            MobileSubTab.Logs => MobileTabLogs,
            _ => MobileTabManage
        };

        /// <summary>
        /// These five tabs hold feature grids. FeatGroupForTab gives each one the group key that
        /// matches the catalog's Group values and HostForGroup. Manage, Pair and Logs get null.
        /// </summary>
        private static bool IsFeatTab(MobileSubTab tab) =>
            tab is MobileSubTab.Desk or MobileSubTab.Pc or MobileSubTab.Mic or MobileSubTab.Cam or MobileSubTab.Files;

        private static string? FeatGroupForTab(MobileSubTab tab) => tab switch
        {
            MobileSubTab.Desk => "desk",
            MobileSubTab.Pc => "pc",
            MobileSubTab.Mic => "mic",
            MobileSubTab.Cam => "cam",
            MobileSubTab.Files => "files",
            _ => null
        };

        /// <summary>
        /// Pane visibility changes at once. Heavier work waits in FinishMobileTab at low priority
        /// so the new pane can draw first. Each call bumps _tabGen, so only the newest queued
        /// finish runs: switching Desk then Cam quickly queues gens 5 and 6, and gen 5 returns at
        /// once.
        /// </summary>
        private void ShowMobileTab(MobileSubTab tab)
        {
            if (ManagePane != null) ManagePane.Visibility = tab == MobileSubTab.Manage ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (PairPane != null) PairPane.Visibility = tab == MobileSubTab.Pair ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (FilesPane != null) FilesPane.Visibility = tab == MobileSubTab.Files ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (DeskPane != null) DeskPane.Visibility = tab == MobileSubTab.Desk ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (PcPane != null) PcPane.Visibility = tab == MobileSubTab.Pc ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (MicPane != null) MicPane.Visibility = tab == MobileSubTab.Mic ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (CamPane != null) CamPane.Visibility = tab == MobileSubTab.Cam ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (LogsPane != null) LogsPane.Visibility = tab == MobileSubTab.Logs ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

            // Set before the deferred work, so FeatHost_SizeChanged only rebuilds the group that
            // is now visible.
            _activeFeatGroup = FeatGroupForTab(tab);
            int gen = ++_tabGen;
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => FinishMobileTab(tab, gen));
        }

        private void FinishMobileTab(MobileSubTab tab, int gen)
        {
            // A newer tab switch has been queued since this one, so this stale finish is dropped.
            if (gen != _tabGen) return;
            // EnsureFeat does nothing while the host is still unmeasured; FeatHost_SizeChanged
            // builds the grid once a real width arrives.
            if (IsFeatTab(tab) && _activeFeatGroup != null)
                EnsureFeat(_activeFeatGroup);
            if (tab == MobileSubTab.Mic) { RefreshVbCableUi(); _ = FillMicOutAsync(); }
            if (tab == MobileSubTab.Cam) RefreshVcamUi();
            else StopVcamPreview();
            if (tab == MobileSubTab.Files) FilesBoard?.Reload();
            // Pair data is refreshed at most once every 2 seconds across Pair and Manage switches.
            // The time is stamped before the call so a quick second switch does not start another
            // refresh.
            if ((tab == MobileSubTab.Pair || tab == MobileSubTab.Manage) &&
                (DateTime.UtcNow - _pairRefreshed).TotalSeconds > 2)
            {
                _pairRefreshed = DateTime.UtcNow;
                RefreshPairPaneAsync();
            }
        }

        /// <summary>
        /// The breakpoint is 680 px. A rebuild happens only when the group was never built, its
        /// width class changed, or its host is empty. Example: built at 700 (wide), resized to 650
        /// gives narrow and a rebuild, then to 600 is still narrow and is skipped. _featNarrow is
        /// set first because FillFeatHost reads it.
        /// </summary>
        private void EnsureFeat(string group)
        {
            var host = HostForGroup(group);
            if (host == null || host.ActualWidth <= 1) return;
            bool want = host.ActualWidth < 680;
            if (_featBuilt.TryGetValue(group, out var narrow) && narrow == want && host.Children.Count > 0) return;
            _featNarrow = want;
            RebuildFeatUi(group);
            _featBuilt[group] = want;
        }

        /// <summary>
        /// Opens the tab that owns a feature and highlights its tile. Checking the radio may
        /// already call ShowMobileTab through MobileTab_Checked. The direct call covers a radio
        /// that was already checked and so raises no event. Because of _tabGen, only one finish
        /// runs even when both calls happen.
        /// </summary>
        public void FocusFeat(string key)
        {
            string target = ResolveFeatFocusKey(key);

            var tab = TabForFeat(target);
            var rb = RadioFromTab(tab);
            if (rb != null) rb.IsChecked = true;
            ShowMobileTab(tab);   // lazy build only if this tab holds control cards
            _ = PulseFeatAsync(target);
        }

        /// <summary>
        /// Does a case-insensitive scan of the catalog. Unknown keys and unknown groups both go to
        /// Desk.
        /// </summary>
        private static MobileSubTab TabForFeat(string key)
        {
            foreach (var def in MobileFeatSettings.Catalog)
                if (string.Equals(def.Key, key, StringComparison.OrdinalIgnoreCase))
                    return def.Group switch
                    {
                        "pc" => MobileSubTab.Pc,
                        "mic" => MobileSubTab.Mic,
                        "cam" => MobileSubTab.Cam,
                        "files" => MobileSubTab.Files,
                        _ => MobileSubTab.Desk
                    };
            return MobileSubTab.Desk;
        }

        /// <summary>
        /// Some sub-feature keys are sent to a parent key when Raw returns false for that parent,
        /// e.g. "procKill" with Raw("proc") false becomes "proc". Null, empty or blank keys become
        /// "shot".
        /// </summary>
        private static string ResolveFeatFocusKey(string? key)
        {
            string target = (key ?? "").Trim();
            if (target == "optPro" && !MobileFeatSettings.Raw("opt")) return "opt";
            if ((target == "procKill" || target == "procStart") && !MobileFeatSettings.Raw("proc")) return "proc";
            if (target == "clipSync" && !MobileFeatSettings.Raw("clip")) return "clip";
            if (target == "micSpk" && !MobileFeatSettings.Raw("mic")) return "mic";
            if (target == "find" && !MobileFeatSettings.Raw("power")) return "power";
            return string.IsNullOrWhiteSpace(target) ? "shot" : target;
        }

        /// <summary>
        /// The tile may only be built by the deferred FinishMobileTab. So it looks up to 20 times,
        /// once at once and then every 35 ms (about 665 ms in total), and gives up silently. Only a
        /// Border counts as a match.
        /// </summary>
        private async Task PulseFeatAsync(string key)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(attempt == 0 ? 0 : 35);
                var el = FindFeatVisual(key);
                if (el is not Border border) continue;
                DispatcherQueue?.TryEnqueue(() => PulseFeatBorder(border));
                return;
            }
        }

        /// <summary>
        /// Hosts are searched in desk, pc, mic, cam, files order, and the first match wins.
        /// </summary>
        private FrameworkElement? FindFeatVisual(string key)
        {
            Grid[] hosts = { FeatDeskHost, FeatPcHost, FeatMicHost, FeatCamHost, FeatFilesHost };
            foreach (var host in hosts)
            {
                var el = FindTagged(host, key);
                if (el != null) return el;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search for an element whose string Tag equals the key, ignoring case. It
        /// descends through Panel children, a Border's child and a ContentControl's content. Other
        /// element types are leaves, and a blank key returns null.
        /// </summary>
        private static FrameworkElement? FindTagged(DependencyObject? root, string key)
        {
            if (root == null || string.IsNullOrWhiteSpace(key)) return null;
            if (root is FrameworkElement fe && fe.Tag is string tag
                && string.Equals(tag, key, StringComparison.OrdinalIgnoreCase))
                return fe;
            switch (root)
            {
                case Panel panel:
                    foreach (UIElement child in panel.Children)
                    {
                        var found = FindTagged(child, key);
                        if (found != null) return found;
                    }
                    break;
                case Border border when border.Child != null:
                    return FindTagged(border.Child, key);
                case ContentControl cc:
                    return FindTagged(cc.Content as DependencyObject, key);
            }
            return null;
        }

        /// <summary>
        /// Returns an opaque light grey when the resource is missing or is not a Brush. The
        /// fallback is a new brush on each call.
        /// </summary>
        private static Brush ThemeBrush(string key)
        {
            if (Application.Current?.Resources.TryGetValue(key, out var obj) == true && obj is Brush b)
                return b;
            return new SolidColorBrush(Color.FromArgb(255, 230, 232, 230));
        }

        /// <summary>
        /// Colours the status text and, if given, the badge fill and outline by on/off state.
        /// </summary>
        private static void PaintStatus(TextBlock? text, Border? badge, bool on)
        {
            if (text != null) text.Foreground = ThemeBrush(on ? "SwAccBrush" : "SwMutedBrush");
            if (badge == null) return;
            badge.Background = ThemeBrush(on ? "SwAccSoftBrush" : "SwCardHiBrush");
            badge.BorderBrush = ThemeBrush(on ? "SwAccBrush" : "SwLineBrush");
        }

        /// <summary>
        /// Only one tile is highlighted at a time, so any earlier highlight is cleared first. The
        /// highlight clears itself after 2.4 seconds.
        /// </summary>
        private void PulseFeatBorder(Border border)
        {
            ClearFeatPulse();
            _featPulseBorder = border;
            border.BorderBrush = ThemeBrush("SwAccBrush");
            border.BorderThickness = new Thickness(2);
            border.Background = ThemeBrush("SwAccSoftBrush");
            _featPulseTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2400) };
            _featPulseTimer.Tick += (_, _) => ClearFeatPulse();
            _featPulseTimer.Start();
        }

        /// <summary>
        /// Also used on tray idle and before each new highlight. ApplyFeatTileChrome puts back the
        /// tile's normal look before the reference is dropped.
        /// </summary>
        private void ClearFeatPulse()
        {
            _featPulseTimer?.Stop();
            _featPulseTimer = null;
            if (_featPulseBorder != null)
            {
                ApplyFeatTileChrome(_featPulseBorder);
                _featPulseBorder = null;
            }
        }

        /// <summary>
        /// Falls back to the key itself when the resource manager has no string for it.
        /// </summary>
        private static string FeatLabel(string key) =>
            lanneren.Properties.Langs.lang.ResourceManager.GetString(key, lanneren.Properties.Langs.lang.Culture) ?? key;

        /// <summary>
        /// Returns null when the style is missing or is not a Style, so callers can keep the
        /// default template.
        /// </summary>
        private Style? ToggleStyle()
        {
            if (Application.Current.Resources.TryGetValue("ToggleSwitchStyle", out var obj) && obj is Style st)
                return st;
            return null;
        }

        /// <summary>
        /// Subscribes once. The flag stops repeated rebuilds from adding the same SizeChanged
        /// handler again.
        /// </summary>
        private void HookFeatHosts()
        {
            if (_featHostHooked) return;
            _featHostHooked = true;
            foreach (var h in new[] { FeatDeskHost, FeatPcHost, FeatMicHost, FeatCamHost, FeatFilesHost })
                if (h != null) h.SizeChanged += FeatHost_SizeChanged;
        }

        /// <summary>
        /// Uses one column below 680 px and two above. The pair card's gap moves from the right to
        /// the bottom when stacked. Columns is only assigned when it actually changes.
        /// </summary>
        private void PhoneConnectGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (PhoneConnectGrid == null) return;
            int cols = e.NewSize.Width < 680 ? 1 : 2;
            if (PhoneConnectGrid.Columns != cols) PhoneConnectGrid.Columns = cols;
            if (PhonePairCard != null)
                PhonePairCard.Margin = cols == 1
                    ? new Thickness(0, 0, 0, 14)
                    : new Thickness(0, 0, 14, 0);
        }

        /// <summary>
        /// Ignores size changes fired by its own rebuild (_featLayoutBusy), unmeasured widths,
        /// unknown hosts and groups that are not visible.
        /// </summary>
        private void FeatHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_featLayoutBusy || e.NewSize.Width <= 1 || sender is not Grid host) return;
            string? group = GroupForHost(host);
            if (group == null || group != _activeFeatGroup) return;
            EnsureFeat(group);
        }

        private Grid? HostForGroup(string group) => group switch
        {
            "desk" => FeatDeskHost,
            "pc" => FeatPcHost,
            "mic" => FeatMicHost,
            "cam" => FeatCamHost,
            "files" => FeatFilesHost,
            _ => null
        };

        /// <summary>
        /// Reverse of HostForGroup; returns null for any other grid.
        /// </summary>
        private string? GroupForHost(Grid host)
        {
            if (host == FeatDeskHost) return "desk";
            if (host == FeatPcHost) return "pc";
            if (host == FeatMicHost) return "mic";
            if (host == FeatCamHost) return "cam";
            if (host == FeatFilesHost) return "files";
            return null;
        }

        /// <summary>
        /// The guard stops re-entry from size events raised while the host is being refilled.
        /// _syncingToggles is raised during the build so new switches given their initial IsOn do
        /// not run their handlers and save settings. The earlier value is restored, not simply
        /// cleared, so a caller that was already suppressing keeps its suppression.
        /// </summary>
        private void RebuildFeatUi(string? group = null)
        {
            if (_featLayoutBusy) return;
            HookFeatHosts();
            string? g = group ?? _activeFeatGroup;
            if (string.IsNullOrEmpty(g)) return;
            var host = HostForGroup(g);
            if (host == null) return;

            bool suppress = _syncingToggles;
            _syncingToggles = true;
            _featLayoutBusy = true;
            try
            {
                FillFeatHost(host, g);
            }
            finally
            {
                _featLayoutBusy = false;
                _syncingToggles = suppress;
            }
        }

        /// <summary>
        /// Fills two equal star columns. Two neighbouring non-wide tiles share a row; any other
        /// tile spans both columns. Example with catalog order A, B(wide), C, D, E: A is alone
        /// because its neighbour is wide, then B, then C with D, then E alone because it has no
        /// partner. Every row sizes to its content.
        /// </summary>
        private void FillFeatHost(Grid host, string group)
        {
            host.Children.Clear();
            host.ColumnDefinitions.Clear();
            host.RowDefinitions.Clear();
            host.ColumnSpacing = 10;
            host.RowSpacing = 10;
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Catalog order is kept, so the pairing depends on how entries are ordered in
            // MobileFeatSettings.Catalog.
            var defs = MobileFeatSettings.Catalog.Where(d => d.Group == group).ToList();
            // Prefer 2 columns; fall back to 1 column only when the pane is genuinely
            // narrow and both tiles couldn't fit.
            bool singleColumn = _featNarrow
                || (host.ActualWidth > 1 && host.ActualWidth < 680);

            int i = 0, row = 0;
            while (i < defs.Count)
            {
                var def = defs[i];
                bool pairWide = !singleColumn && !FeatIsWide(def)
                    && i + 1 < defs.Count && !FeatIsWide(defs[i + 1]);

                host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                if (pairWide)
                {
                    var left  = BuildFeatTile(def);
                    var right = BuildFeatTile(defs[i + 1]);
                    Grid.SetRow(left, row); Grid.SetColumn(left, 0);
                    Grid.SetRow(right, row); Grid.SetColumn(right, 1);
                    host.Children.Add(left);
                    host.Children.Add(right);
                    i += 2;
                }
                else
                {
                    var tile = BuildFeatTile(def);
                    Grid.SetRow(tile, row); Grid.SetColumn(tile, 0); Grid.SetColumnSpan(tile, 2);
                    host.Children.Add(tile);
                    i++;
                }
                row++;
            }
        }

        /// <summary>
        /// The "shot" tile and any tile with child entries always span the full width.
        /// </summary>
        private static bool FeatIsWide(MobileFeatDef def) =>
            def.Key == "shot" || (def.Kids?.Length ?? 0) > 0;
    }

}

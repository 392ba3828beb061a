/*
 * Fills the microphone output picker, shows firewall and pairing status, scrolls to a feature
 * card, and handles the firewall repair and optimize switches. Async refreshes use generation
 * counters (_firewallRefreshGen, _pairRefreshGen), so a result that finishes after a newer call is
 * dropped. The _syncingMicOut and _syncingToggles flags stop change handlers from acting on
 * updates the code makes itself. Pairing data is built on a background thread from a PairContext
 * snapshot, then shown on the UI thread as text, IP buttons and a QR image. The QR image is
 * decoded again only when the payload changes.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using static lanneren.Core.MobileIconsCore;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using CommunityToolkit.WinUI.Media;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class MobileApp : UserControl
    {
        private async Task FillMicOutAsync()
        {
            if (MicOutCombo == null) return;
            var outs = await MobileAudioOut.ListRenderAsync().ConfigureAwait(true);
            string saved = "";
            try { saved = UserDataVault.GetSettingValue("MobileMicOutId") ?? ""; } catch { saved = ""; }
            // sel is the id PickId chooses from the device list and the saved id, so it can differ
            // from saved. For example, saved is empty and sel names a listed device.
            string sel = MobileAudioOut.PickId(outs, saved);
            // The flag makes MicOutCombo_SelectionChanged return early while the items are rebuilt
            // and selected, so those steps don't write the setting or reapply the output.
            _syncingMicOut = true;
            try
            {
                MicOutCombo.Items.Clear();
                ComboBoxItem? pick = null;
                foreach (var o in outs)
                {
                    var it = new ComboBoxItem { Content = o.Name, Tag = o.Id };
                    MicOutCombo.Items.Add(it);
                    // The first case-insensitive id match wins. If nothing matches, pick stays
                    // null and the combo shows no selection.
                    if (pick == null && string.Equals(o.Id, sel, StringComparison.OrdinalIgnoreCase)) pick = it;
                }
                MicOutCombo.SelectedItem = pick;
                // An empty device list leaves the picker disabled.
                MicOutCombo.IsEnabled = outs.Count > 0;
            }
            finally { _syncingMicOut = false; }
            // Persist and apply only when the shown choice differs from the stored one, so the
            // pump follows what the picker displays.
            if (!string.IsNullOrEmpty(sel) && !string.Equals(sel, saved, StringComparison.OrdinalIgnoreCase))
            {
                try { UserDataVault.UpsertSettingValue("MobileMicOutId", sel); } catch { }
                await MobileMicPump.ApplyOutputAsync().ConfigureAwait(true);
            }
        }

        private async void MicOutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user changes reach past this check, because programmatic fills set
            // _syncingMicOut.
            if (_syncingMicOut || MicOutCombo?.SelectedItem is not ComboBoxItem it) return;
            var id = it.Tag as string ?? "";
            if (string.IsNullOrEmpty(id)) return;
            // A failed store is ignored, and the output is still applied for this session.
            try { UserDataVault.UpsertSettingValue("MobileMicOutId", id); } catch { }
            await MobileMicPump.ApplyOutputAsync().ConfigureAwait(true);
        }
        private async Task ScrollToFeatAsync(string key)
        {
            // Up to 8 tries: the first after 90 ms, the rest 120 ms apart, about 930 ms at most. A
            // try is skipped while the page is hidden or the feature's visual can't be found yet.
            for (int i = 0; i < 8; i++)
            {
                await Task.Delay(i == 0 ? 90 : 120).ConfigureAwait(true);
                if (Visibility != Visibility.Visible) continue;
                var el = FindFeatVisual(key);
                if (el == null) continue;
                // A ratio of 0.18 puts the element near the top of the viewport. If the call with
                // options throws, the plain call is tried.
                try { el.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.18 }); }
                catch { try { el.StartBringIntoView(); } catch { } }
                // Only a Border target gets the highlight pulse. The loop stops after the first
                // element it finds.
                if (el is global::Microsoft.UI.Xaml.Controls.Border b) PulseFeatBorder(b);
                break;
            }
        }

        private async void RefreshFirewallStatus(bool forceRefresh)
        {
            // Each call bumps the counter. An older call that resumes later sees a mismatch and
            // leaves the labels alone.
            int gen = ++_firewallRefreshGen;
            Firewall_status.Text = "...";
            Network_private_or_public.Text = "...";
            LanneRen_firewall_excludes.Text = "...";
            try
            {
                var snap = await MobileFunctions.GetStatusSnapshotAsync(forceRefresh).ConfigureAwait(true);
                if (gen != _firewallRefreshGen) return;
                string net = FormatNetworkStatus(snap.Item2);
                // Private is detected by a substring of the formatted network text, and "?" means
                // the network is unknown.
                bool isPrivate = net.Contains("Private", StringComparison.OrdinalIgnoreCase);
                SetFirewallValue(Firewall_status, LangExtension.Get(snap.Item1 ? "mobile_fw_on" : "mobile_fw_off", null), true);
                SetFirewallValue(Network_private_or_public, net == "?" ? "?" : LangExtension.Get(isPrivate ? "mobile_fw_net_private" : "mobile_fw_net_public", null), isPrivate);
                SetFirewallValue(LanneRen_firewall_excludes, LangExtension.Get(snap.Item3 ? "mobile_fw_access_ok" : "mobile_fw_access_missing", null), snap.Item3);
                // The summary is good when the access rule exists and the network is private or
                // unknown. For example, Item3 true with net "?" gives ok.
                bool allOk = snap.Item3 && (isPrivate || net == "?");
                if (FirewallSummaryText != null) SetFirewallValue(FirewallSummaryText, LangExtension.Get(allOk ? "mobile_fw_summary_ok" : "mobile_fw_summary_bad", null), allOk);
            }
            catch
            {
                // Failures show "?" in the three labels. The summary text is left as it was.
                if (gen != _firewallRefreshGen) return;
                Firewall_status.Text = "?";
                Network_private_or_public.Text = "?";
                LanneRen_firewall_excludes.Text = "?";
            }
        }

        private async Task RefreshPairingAsync()
        {
            if (PairPane == null) return;
            int gen = ++_pairRefreshGen;
            var server = MobileApp.AppCurrent?._mobileServer;
            bool on = server != null && server.CheckServerStatus();
            // Falls back to 55691 when there is no server or its port is not positive.
            int port = server != null && server.TCP_PORT > 0 ? server.TCP_PORT : 55691;
            SyncPairServerHint(on);
            // The page's values are copied into the pairing context before Task.Run so the
            // background work reads a stable snapshot, not fields that change on the UI thread.
            var ctx = new PairContext { wantIp = _pairIp, userPick = _pairIpUser, port = port, user = Environment.UserName, on = on, server = server, page = this };

            string ip;
            List<MobileLanInfo.Addr> lanIps;
            string payload;
            byte[] qrPng;
            try
            {
                // The QR carries the server's discovery format with the pairing ticket
                // (MobileLanInfo.Payload), which the server accepts in place of the PIN.
                var baked = await System.Threading.Tasks.Task.Run(ctx.BuildPairData).ConfigureAwait(true);
                // The tuple order is LAN list, chosen IP, payload, then PNG bytes. Any exception
                // in BuildPairData ends the refresh silently and keeps the old display.
                lanIps = baked.Item1;
                ip = baked.Item2;
                payload = baked.Item3;
                qrPng = baked.Item4;
            }
            catch { return; }

            // Checked after the await, so a newer refresh that already ran isn't overwritten.
            if (gen != _pairRefreshGen) return;
            // The chosen IP is kept so the next refresh's context passes it as wantIp.
            _pairIp = ip;
            _pairPayload = payload;
            // The error box under the QR: the live log's last error, or the discovery note while
            // the server runs without its UDP answerer.
            ctx.ShowPairError();

            if (lanIps.Count == 0)
            {
                // The cache markers are cleared so that, once an address appears, the QR and IP
                // list are redrawn.
                _pairQrShown = "";
                _pairListSig = "";
                if (PairIpText != null) PairIpText.Text = "-";
                if (PairPortText != null) PairPortText.Text = $"{FeatLabel("mobile_pair_port")}: {port}";
                if (PairNicText != null) PairNicText.Text = "";
                SetPairQr(null);
                if (PairIpList != null) PairIpList.Children.Clear();
                ShowPairHint(FeatLabel("mobile_pair_no_ip"));
                return;
            }

            // Prefers the first address that is not host-only, else the first one.
            var active = lanIps.FirstOrDefault(c => !MobileLanInfo.IsHostOnly(c)) ?? lanIps[0];
            if (PairIpText != null) PairIpText.Text = active.Ip;
            if (PairPortText != null) PairPortText.Text = $"{FeatLabel("mobile_pair_port")}: {port}";
            if (PairNicText != null)
            {
                // "wifi" and "eth" get friendly names, other kinds show raw, and an empty kind
                // adds no brackets. For example, Name "LAN", Kind "eth" gives "LAN (Ethernet)".
                var kindLabel = active.Kind == "wifi" ? "Wi-Fi" : active.Kind == "eth" ? "Ethernet" : active.Kind;
                var nic = $"{active.Name}{(string.IsNullOrEmpty(kindLabel) ? "" : $" ({kindLabel})")}";
                if (MobileLanInfo.IsHostOnly(active)) nic += $" - {FeatLabel("mobile_pair_virtual")}";
                PairNicText.Text = nic;
            }
            FillPairIpButtons(lanIps);

            // Fewer than 8 bytes can't hold even a PNG signature, so it is treated as no image.
            if (qrPng == null || qrPng.Length < 8)
            {
                SetPairQr(null);
                _pairQrShown = "";
                ShowPairHint("");
                return;
            }

            // Same payload and an image already shown: nothing is decoded, and only the preview is
            // pointed at the current source.
            if (string.Equals(_pairQrShown, payload, StringComparison.Ordinal) && PairQrImage?.Source != null)
            {
                if (PairQrPreview != null) PairQrPreview.Source = PairQrImage.Source;
                ShowPairHint("");
                return;
            }

            try
            {
                var bmp = new BitmapImage();
                using (var ms = new InMemoryRandomAccessStream())
                {
                    using (var w = new DataWriter(ms.GetOutputStreamAt(0)))
                    {
                        w.WriteBytes(qrPng);
                        await w.StoreAsync();
                    }
                    // The generation is checked again after each await, so a stale decode never
                    // replaces a newer QR.
                    if (gen != _pairRefreshGen) return;
                    // Rewinds the stream so the decoder reads from the first byte.
                    ms.Seek(0);
                    await bmp.SetSourceAsync(ms);
                }
                if (gen != _pairRefreshGen) return;
                SetPairQr(bmp);
                // The payload is recorded only after a successful decode, so a failure forces a
                // retry next time.
                _pairQrShown = payload;
                ShowPairHint("");
            }
            catch (Exception ex)
            {
                SetPairQr(null);
                _pairQrShown = "";
                // The error goes into the live log first, so that ShowPairError can display it
                // right away under the QR.
                MobileLiveLog.NoteError("QR", $"{ex.GetType().Name}: {ex.Message}");
                ctx.ShowPairError();
                ShowPairHint("");
            }
        }

        private async void Repair_Firewall(object sender, RoutedEventArgs e)
        {
            await new MobileFunctions().CheckFirewallRule(repairFirewall: true).ConfigureAwait(true);
            // The cache is cleared before the forced refresh, so the refresh reads the rule state
            // after the repair.
            MobileFunctions.InvalidateStatusCache();
            RefreshFirewallStatus(forceRefresh: true);
        }

        private async void OptimizeToggle_Toggled(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Ignores toggles that the code sets while syncing state.
            if (MobileOptimizeToggle == null || _syncingToggles) return;
            var want = MobileOptimizeToggle.IsOn;
            if (!want)
            {
                // The off path runs command 8. The remembered state changes only on success, and
                // the switch is then reloaded from the real state.
                var off = await MobileFunctions.ExecuteCommandAsync(8).ConfigureAwait(true);
                if (off) _prevOptimizeOn = false;
                await LoadMobileOptimizeToggleStateAsync().ConfigureAwait(true);
                return;
            }
            var choice = await MobileFunctions.EnsureTermsPromptAsync().ConfigureAwait(true);
            if (choice == lanneren.Engine.Windows.OptimizePromptChoice.Back)
            {
                // Back puts the switch back to the last known state without running any command.
                MobileOptimizeToggle.IsOn = _prevOptimizeOn;
                return;
            }
            if (choice == lanneren.Engine.Windows.OptimizePromptChoice.Cancel)
            {
                await LoadMobileOptimizeToggleStateAsync().ConfigureAwait(true);
                return;
            }
            // Command 7 turns optimize on. _prevOptimizeOn becomes true only if it succeeds, and a
            // reload then shows the actual state either way.
            var ok = await MobileFunctions.ExecuteCommandAsync(7).ConfigureAwait(true);
            if (ok) _prevOptimizeOn = true;
            await LoadMobileOptimizeToggleStateAsync().ConfigureAwait(true);
        }
    }
}

/*
 * Drives the PC section of the About view. Tab pills switch among seven panes, and the device and
 * driver lists are loaded the first time their tab opens, then re-rendered from the cached lists
 * on later visits. The overview card builds a hero with the machine name, an OS/board/BIOS line
 * and a device-problem chip, followed by a responsive grid of quick tiles (devices, monitors, GPU
 * driver, uptime) and disk usage cards. The fields _devices, _drivers and _pcMonitors count as not
 * yet loaded while they are null, and the renderers show "…" placeholders in that case. Exceptions
 * in each section are caught and written to PcInfoLog. FillSpecFallbacks fills empty OS, board or
 * BIOS strings from the registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using lanneren.Core;
using lanneren;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.Hardware;

namespace lanneren.Views
{
    public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
    {
        // Klik piguły zakładki.
        private void PcTab_Checked(object sender, RoutedEventArgs e)
        {
            // The pill's Tag must hold the tab index as a numeric string; a pill without a
            // parsable Tag is ignored.
            if (sender is not RadioButton rb || rb.Tag is not string tag || !int.TryParse(tag, out var tab))
                return;
            // The chosen tab is stored before the null check, so it is kept even when the panes
            // are not built yet.
            _pcTab = tab;
            if (PcPaneOverview == null || PcPaneInfo == null) return; // control not yet loaded
            try
            {
                // Opening a tab = seen: its NEW badge disappears.
                if (NewTabIds.TryGetValue(tab, out var newId)) SeenNew.Mark(newId);
                // The dots are refreshed right after marking, so the badge of the tab just opened
                // disappears at once.
                SyncPcNewDots();
                // Exactly one pane is made visible; an index outside 0–6 collapses all seven.
                PcPaneOverview.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
                PcPaneSpecs.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
                PcPaneSensors.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
                PcPaneDevices.Visibility = tab == 3 ? Visibility.Visible : Visibility.Collapsed;
                PcPaneDrivers.Visibility = tab == 4 ? Visibility.Visible : Visibility.Collapsed;
                PcPaneLog.Visibility = tab == 5 ? Visibility.Visible : Visibility.Collapsed;
                PcPaneInfo.Visibility = tab == 6 ? Visibility.Visible : Visibility.Collapsed;

                if (tab == 3)
                {
                    // On the first visit the load task is started and not awaited; on later visits
                    // the cached list is rendered again.
                    if (_devices == null) _ = LoadDevicesAsync(); else RenderDevices();
                }
                else if (tab == 4)
                {
                    if (_drivers == null) _ = LoadDriversAsync(); else RenderDrivers();
                }
                else if (tab == 5) RenderLog();
                else if (tab == 6) RenderInfo();
            }
            catch (Exception ex)
            {
                // The section number goes into the message so the log shows which tab failed.
                lanneren.Services.Hardware.PcInfoLog.Add("ui", "Sekcja " + tab + ": " + ex.Message, true);
            }
        }
        private void SyncPcNewDots()
        {
            try
            {
                // Each dot is checked for null on its own because the named elements may not exist
                // before the control loads.
                if (PcNew_Devices != null) PcNew_Devices.Visibility = NewDotVisibility("pc-devices");
                if (PcNew_Drivers != null) PcNew_Drivers.Visibility = NewDotVisibility("pc-drivers");
                if (PcNew_Log != null) PcNew_Log.Visibility = NewDotVisibility("pc-log");
                if (PcNew_Info != null) PcNew_Info.Visibility = NewDotVisibility("pc-info");
            }
            catch (Exception ex) { lanneren.Services.Hardware.PcInfoLog.Add("ui", "Kropki nowości: " + ex.Message, true); }
        }
        // Zaznaczenie pigułki wywołuje PcTab_Checked (przełączenie pane'u).
        private void SelectPcTab(int tab)
        {
            // Any value outside 1–6 falls back to the Overview pill.
            var pill = tab switch
            {
                1 => PcTab_Specs,
                2 => PcTab_Sensors,
                3 => PcTab_Devices,
                4 => PcTab_Drivers,
                5 => PcTab_Log,
                6 => PcTab_Info,
                _ => PcTab_Overview
            };
            pill.IsChecked = true;
        }

        /// <summary>
        /// Converts a MHz text to GHz by taking the first number in the string; a comma decimal is
        /// treated like a dot.
        /// </summary>
        public string ToGhz(string mhz)
        {
            if (string.IsNullOrWhiteSpace(mhz)) return "-";
            // The pattern has no sign, so "-5" matches as 5; only a literal 0 reaches the v <= 0
            // check.
            var m = System.Text.RegularExpressions.Regex.Match(mhz, @"\d+(?:[.,]\d+)?");
            if (!m.Success || !double.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0) return "-";
            // Example: "3600 MHz" gives 3600, then 3.6 is formatted as "3.60 GHz" in the current
            // culture's decimal style. Blank input or input without a number gives "-".
            return (v / 1000.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " GHz";
        }


        // ---------------- Karta główna (hero + kafelki) ----------------
        private void UpdatePcHero()
        {
            if (PcHeroHost == null) return;
            // The flag is set before the load starts, so the background is queued once per
            // instance however often the hero is refreshed.
            if (!_backgroundQueued) { _backgroundQueued = true; _ = LoadBackgroundAsync(); }
            try
            {
                // Prefer the name shown in PCName; else live machine name.
                var host = PCName?.Text;
                // "PCNAME" is treated as an unfilled placeholder, like an empty name.
                var pc = (!string.IsNullOrEmpty(host) && host != "PCNAME") ? host : Environment.MachineName;
                // Blank parts are dropped so the joined line has no stray separators.
                var subParts = new[] { _heroLines.Os, _heroLines.Board, _heroLines.Bios }.Where(x => !string.IsNullOrWhiteSpace(x));
                var chips = new List<FrameworkElement>();
                // The status chip appears only after devices are loaded; a problem count above
                // zero sets the chip's warning flag.
                if (_devices != null)
                {
                    var bad = _devices.Items.Count(d => d.HasProblem);
                    chips.Add(SwUi.StatusChip(bad > 0 ? string.Format(LangExtension.Get("pc_hero_dev_bad", "{0}"), bad) : LangExtension.Get("pc_hero_dev_ok", "All devices work"), bad > 0));
                }
                // The host is cleared first, so each call replaces the hero instead of stacking
                // another one.
                PcHeroHost.Children.Clear();
                PcHeroHost.Children.Add(SwUi.Hero(
                    new Viewbox { Width = 26, Height = 26, Child = SwUi.Glyph("\uE977", "SwAccHiBrush", 20) },
                    SwUi.HeroTitle(pc),
                    string.Join("  ·  ", subParts),
                    chips.ToArray()));
                // Tiles and disks are rebuilt on every hero update.
                RenderQuickTiles();
                RenderDisks();
            }
            catch (Exception ex) { lanneren.Services.Hardware.PcInfoLog.Add("ui", "Karta główna: " + ex.Message, true); }
        }

        // ---------------- Karta Urządzenia (kafelki + Dyski) ----------------

        private void RenderQuickTiles()
        {
            if (PcQuickHost == null) return;
            try
            {
                // A width of 0 means layout has not run yet, and that case gets the wide 4-column
                // layout.
                PcQuickHost.Children.Clear();
                // Wrapping grid (responsive): 4 wide, 2 below ~820 px.
                var grid = new AutoHeightUniformGrid { Columns = ActualWidth >= 820 || ActualWidth == 0 ? 4 : 2, Margin = new Thickness(0, 0, -8, 4) };

                // Devices: count + how many need attention.
                if (_devices == null) grid.Children.Add(QuickTile("\uE772", LangExtension.Get("pc_quick_devices", "Devices"), "…", "", false, () => SelectPcTab(3)));
                else
                {
                    // The number of devices with HasProblem sets both the tile's subtitle and its
                    // warning flag.
                    var bad = _devices.Items.Count(d => d.HasProblem);
                    grid.Children.Add(QuickTile("\uE772", LangExtension.Get("pc_quick_devices", "Devices"), _devices.Items.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
                        bad > 0 ? string.Format(LangExtension.Get("pc_quick_dev_bad", "{0}"), bad) : LangExtension.Get("pc_quick_dev_ok", "OK"), bad > 0, () => SelectPcTab(3)));
                }

                // Monitors: count, main monitor's current Hz, below-max warning.
                if (_pcMonitors == null) grid.Children.Add(QuickTile("\uE7F4", LangExtension.Get("pc_quick_monitors", "Monitors"), "…", "", false, NavigateMonitors));
                else
                {
                    // The first monitor in the list counts as the main one. A below-max warning
                    // anywhere takes priority over its name and Hz, and an empty list shows count
                    // 0 with no subtitle.
                    var main = _pcMonitors.FirstOrDefault();
                    bool below = _pcMonitors.Any(m => m.BelowMax);
                    grid.Children.Add(QuickTile("\uE7F4", LangExtension.Get("pc_quick_monitors", "Monitors"), _pcMonitors.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
                        below ? LangExtension.Get("pc_quick_mon_below", "below max") : main != null ? main.Name + "  ·  " + main.CurrentHz + " Hz" : "", below, NavigateMonitors));
                }

                // Graphics card driver: date (warn when it's over a year old).
                var gpuDrv = GpuDriver();
                // The value is the driver version. It shows "…" while drivers are still loading
                // and "-" when they are loaded but no GPU driver was found. The warning is set
                // once AgeYears of the driver date reaches 1.0.
                grid.Children.Add(QuickTile("\uE90F", LangExtension.Get("pc_quick_gpu_driver", "GPU driver"), gpuDrv?.Version ?? (_drivers == null ? "…" : "-"),
                    gpuDrv == null ? "" : gpuDrv.Provider + (gpuDrv.Date is DateTime dv ? "  ·  " + dv.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : ""), gpuDrv != null && AgeYears(gpuDrv.Date) >= 1.0, () => SelectPcTab(4)));

                // Uptime.
                var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
                // Example: an uptime of 1 day 5 h 20 min shows "1 d 5 h"; 3 h 12 min shows "3 h 12
                // min". The start time is the current time minus the uptime. This tile has no
                // click action.
                grid.Children.Add(QuickTile("\uE916", LangExtension.Get("pc_quick_uptime", "Uptime"),
                    up.Days > 0 ? string.Format(LangExtension.Get("pc_uptime_fmt", "{0} d {1} h"), up.Days, up.Hours) : string.Format(LangExtension.Get("pc_uptime_fmt_short", "{0} h {1} min"), up.Hours, up.Minutes),
                    string.Format(LangExtension.Get("pc_uptime_since", "since {0}"), (DateTime.Now - up).ToString("g", System.Globalization.CultureInfo.CurrentCulture)), false, null));

                // The grid is attached only at the end, so an exception partway through leaves the
                // host empty rather than half filled.
                PcQuickHost.Children.Add(grid);
            }
            catch (Exception ex) { lanneren.Services.Hardware.PcInfoLog.Add("ui", "Kafelki: " + ex.Message, true); }
        }

        // The graphics card driver: DISPLAY class with a non-Microsoft provider,
        // preferring a known GPU name; else the first such driver.
        private DeviceInventory.DriverEntry? GpuDriver()
        {
            if (_drivers == null) return null;
            var display = _drivers.Items.Where(d => d.ClassKey.Equals("DISPLAY", StringComparison.OrdinalIgnoreCase)
                && !d.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)).ToList();
            // With no known GPU name matched, the first non-Microsoft display driver is used; an
            // empty list gives null.
            return display.FirstOrDefault(IsRealGpu) ?? display.FirstOrDefault();
        }

        private static bool IsRealGpu(DeviceInventory.DriverEntry d)
        {
            // A case-insensitive substring match of the driver name against any entry of
            // RealGpuNames.
            return RealGpuNames.Any(n => d.Name.Contains(n, StringComparison.OrdinalIgnoreCase));
        }

        // Open the Monitors section.
        private static void NavigateMonitors()
        {
            // When no main window resolves, nothing happens.
            try { App.ResolveMainWindow()?.AppShell.NavigateToMonitors(); }
            catch (Exception ex) { lanneren.Services.Hardware.PcInfoLog.Add("ui", "Monitory: " + ex.Message, true); }
        }
        private void RenderDisks()
        {
            if (PcDisksHost == null) return;
            // Clearing happens before the try, so even a failed enumeration removes the old cards.
            PcDisksHost.Children.Clear();
            try
            {
                var list = new AutoHeightUniformGrid { Columns = ActualWidth >= 760 || ActualWidth == 0 ? 2 : 1, Margin = new Thickness(0, 0, -8, 0) };
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    // Each drive has its own try, so one failing drive is logged and the remaining
                    // drives still render.
                    try
                    {
                        // Only fixed, ready drives with a positive size are shown; the size check
                        // also prevents a division by zero below.
                        if (d.DriveType != System.IO.DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                        // Example: 500 GB total and 40 GB free give 92% used, which is at least 90
                        // and switches the bar and hint to the warning brush.
                        var usedPct = 100.0 * (d.TotalSize - d.TotalFreeSpace) / d.TotalSize;
                        bool full = usedPct >= 90;
                        // "C:\" becomes "C:", followed by the volume label when one is set.
                        var name = d.Name.TrimEnd('\\') + (d.VolumeLabel.Length > 0 ? "  " + d.VolumeLabel : "");
                        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = usedPct, Height = 6, Margin = new Thickness(0, 8, 0, 2),
                            Foreground = SwUi.Brush(full ? "SwWarnBrush" : "SwAccBrush"), Background = SwUi.Brush("SwCardHiBrush") };
                        var inner = new StackPanel();
                        inner.Children.Add(new TextBlock { Text = name, Style = SwUi.StyleOf("SwSetRowTitle") });
                        inner.Children.Add(new TextBlock { Text = string.Format(LangExtension.Get("pc_disk_free", "{0} free of {1}"), Size(d.TotalFreeSpace), Size(d.TotalSize)) + "  ·  " + d.DriveFormat,
                            Style = SwUi.StyleOf("SwSetRowHint"), Foreground = SwUi.Brush(full ? "SwWarnBrush" : "SwMutedBrush") });
                        inner.Children.Add(bar);
                        inner.Children.Add(new TextBlock { Text = string.Format(LangExtension.Get("pc_disk_used", "{0}% used"), Math.Round(usedPct)), Style = SwUi.StyleOf("SwSetRowHint") });
                        list.Children.Add(Card(SwUi.Glyph("\uEDA2", "SwIconBrush", 16), inner));
                    }
                    catch (Exception exd) { lanneren.Services.Hardware.PcInfoLog.Add("specs", "Dysk " + d.Name + ": " + exd.Message, true); }
                }
                // Without any qualifying drive, neither the section header nor the grid is added.
                if (list.Children.Count == 0) return;
                PcDisksHost.Children.Add(SwUi.Section(LangExtension.Get("pc_disks", "Disks")));
                PcDisksHost.Children.Add(list);
            }
            catch (Exception ex) { lanneren.Services.Hardware.PcInfoLog.Add("specs", "Dyski: " + ex.Message, true); }
        }
        private static string Size(long bytes)
        {
            // Uses binary units. Example: 1536 GiB is at least 1000, so it shows "1.5 TB"; 256 GiB
            // shows "256 GB". Values from 1000 to 1023 GiB show below 1 TB.
            var gb = bytes / 1024.0 / 1024 / 1024;
            return gb >= 1000 ? (gb / 1024).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " TB" : gb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " GB";
        }

        // ---------------- Specyfikacja ----------------

        // Registry fallbacks for OS/board/BIOS when the WMI values are empty.
        // Windows 11 still reports "Windows 10" in ProductName, so builds 22000+
        // get the name corrected from the build number.
        private static void FillSpecFallbacks(ref string os, ref string board, ref string bios)
        {
            try
            {
                // The OS string is also replaced when it equals Environment.OSVersion text, which
                // is treated as no real product name.
                if (string.IsNullOrWhiteSpace(os) || os == Environment.OSVersion.ToString())
                {
                    using var cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    var product = cv?.GetValue("ProductName") as string ?? "";
                    var display = cv?.GetValue("DisplayVersion") as string ?? "";
                    var build = cv?.GetValue("CurrentBuild") as string ?? "";
                    // Example: CurrentBuild "22631" parses to at least 22000, so "Windows 10 Pro"
                    // becomes "Windows 11 Pro".
                    if (int.TryParse(build, out var b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");
                    // Empty values are skipped, giving a line such as product · display version ·
                    // build number.
                    var built = string.Join(" · ", new[] { product, display, build.Length > 0 ? "build " + build : "" }.Where(x => x.Length > 0));
                    // os is overwritten only when at least one registry value was read.
                    if (built.Length > 0) { os = built; lanneren.Services.Hardware.PcInfoLog.Add("specs", LangExtension.Get("pc_log_os_registry", "OS from registry"), false); }
                }
                if (string.IsNullOrWhiteSpace(board) || string.IsNullOrWhiteSpace(bios))
                {
                    using var bk = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    if (string.IsNullOrWhiteSpace(board))
                    {
                        // Concatenating null strings yields "", so when both values are missing
                        // the trimmed result is empty and nothing is logged.
                        board = ((bk?.GetValue("BaseBoardManufacturer") as string) + " " + (bk?.GetValue("BaseBoardProduct") as string)).Trim();
                        if (board.Length > 0) lanneren.Services.Hardware.PcInfoLog.Add("specs", LangExtension.Get("pc_log_board_registry", "Board from registry"), false);
                    }
                    if (string.IsNullOrWhiteSpace(bios))
                    {
                        // Vendor and version are joined with " · ", and blank or whitespace-only
                        // parts are left out.
                        bios = string.Join(" · ", new[] { bk?.GetValue("BIOSVendor") as string ?? "", bk?.GetValue("BIOSVersion") as string ?? "" }.Where(x => x.Trim().Length > 0));
                        if (bios.Length > 0) lanneren.Services.Hardware.PcInfoLog.Add("specs", LangExtension.Get("pc_log_bios_registry", "BIOS from registry"), false);
                    }
                }
            }
            catch (Exception ex) { lanneren.Services.Hardware.PcInfoLog.Add("specs", "Rejestr: " + ex.Message, true); }
        }
    }
}

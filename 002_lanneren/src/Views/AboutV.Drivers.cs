/*
 * Rebuilds the drivers pane from cached driver entries, the device inventory and the Windows
 * Update search results kept in fields. RenderDrivers lays out a header with search and refresh
 * buttons, then status rows for a running search, a pending install or the last result. After that
 * come sections for devices with missing drivers, available Windows Update packages, a short list
 * of key drivers and a filterable list of all drivers grouped by class. The filter box refills
 * only its host panel through FillDriverGroups, so the rest of the pane is not rebuilt while
 * typing. DriverLine and AgeYears build the per-driver text shared by the key list and the full
 * list.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Services.Hardware;
using static lanneren.Services.Hardware.DeviceInventory;
using static lanneren.Services.Hardware.DriverUpdates;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Views
{
    public sealed partial class AboutV
    {
        /// <summary>
        /// Every call rebuilds the whole pane from _drivers, _devices, _wu and the _wuSearching,
        /// _wuInstalling and _wuStatus fields. A null _drivers is treated as an empty list. The
        /// per-device search button calls this method again after a successful search.
        /// </summary>
        private void RenderDrivers()
        {
            // This sits outside the try, so when an exception occurs the catch appends its error
            // row to a pane that is already empty.
            PcPaneDrivers.Children.Clear();
            try
            {
                var all = _drivers?.Items ?? new List<DriverEntry>();
                // Key drivers are entries of a class in KeyDriverClasses whose provider does not
                // contain "Microsoft" in any casing. They are deduplicated on device name plus
                // version, so "GPU|31.0" reported twice shows once. They are sorted display, net,
                // media, then the rest, each by device name.
                var key = all.Where(d => KeyDriverClasses.Contains(d.ClassKey)
                                         && !d.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(d => d.Device + "|" + d.Version)
                    .Select(g => g.First())
                    .OrderBy(d => KeyOrder(d.ClassKey))
                    .ThenBy(d => d.Device)
                    .ToList();
                // The old-driver count feeds the header badge only when Windows Update has no
                // results to show.
                int old = key.Count(IsOldDriver);

                // The button is disabled while a search runs or while an install is pending,
                // meaning _wuInstalling is not null.
                var btnScan = new Button
                {
                    Content = LangExtension.Get(_wuSearching ? "pc_wu_searching_btn" : "pc_wu_check", "Check for updates"),
                    Style = SwUi.StyleOf("SwAccentButton"),
                    IsEnabled = !_wuSearching && _wuInstalling == null
                };
                AutomationProperties.SetAutomationId(btnScan, "PcWuCheck");
                btnScan.Click += async (_, _) => await CheckUpdatesAsync();

                var btnUpd = new Button { Content = LangExtension.Get("pc_drv_update", "Windows Update"), Style = SwUi.StyleOf("SwBtn2") };
                btnUpd.Click += (_, _) => Launch("ms-settings:windowsupdate-optionalupdates", "drivers");
                var btnRefDrv = new Button { Content = LangExtension.Get("pc_refresh", "Refresh"), Style = SwUi.StyleOf("SwBtn2") };
                btnRefDrv.Click += async (_, _) => await RefreshAsync();

                // A non-empty _wu takes precedence and shows the update count. An empty or null
                // _wu falls back to the old count: for example, old = 2 gives a highlighted "2
                // old" chip, and old = 0 gives a plain "Fresh" chip.
                Border hBadge = _wu is { Count: > 0 }
                    ? SwUi.StatusChip(string.Format(LangExtension.Get("pc_wu_available", "{0}"), _wu.Count), true)
                    : SwUi.StatusChip(old > 0
                        ? string.Format(LangExtension.Get("pc_drv_old", "{0} old"), old)
                        : LangExtension.Get("pc_drv_fresh", "Fresh"), old > 0);
                // The summary counts every driver entry, not the deduplicated key list. The source
                // shows "-" when no driver data is loaded.
                PcPaneDrivers.Children.Add(SwUi.Hero(
                    new Viewbox { Width = 26, Height = 26, Child = SwUi.Glyph("\uE90F", "SwAccHiBrush", 20) },
                    SwUi.HeroTitle(LangExtension.Get("pc_tab_drivers", "Drivers")),
                    string.Format(LangExtension.Get("pc_drv_summary", "{0} drivers. Source: {1}"), all.Count, _drivers?.Source ?? "-"),
                    hBadge, btnScan, btnRefDrv));

                // These three status rows are independent, so a search row, an install row and a
                // result row can appear together.
                if (_wuSearching)
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE895", "SwIconBrush", 16),
                        LangExtension.Get("pc_wu_searching", "Searching"), LangExtension.Get("pc_wu_searching_hint", ""),
                        new ProgressRing { IsActive = true, Width = 20, Height = 20 }, false));
                // The title of the installing update is looked up by UpdateId in _wu. It is left
                // empty when _wu is null or holds no such id.
                if (_wuInstalling != null)
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE896", "SwIconBrush", 16),
                        string.Format(LangExtension.Get("pc_wu_installing_row", "{0}"), _wu?.FirstOrDefault(x => x.UpdateId == _wuInstalling)?.Title ?? ""),
                        LangExtension.Get("pc_wu_installing_hint", ""),
                        new ProgressRing { IsActive = true, Width = 20, Height = 20 }, false));
                // An error status switches the icon and brush, adds a log button and highlights
                // the row.
                if (_wuStatus != null)
                    PcPaneDrivers.Children.Add(SwUi.Row(
                        SwUi.Glyph(_wuStatusError ? "\uE7BA" : "\uE73E", _wuStatusError ? "SwWarnBrush" : "SwAccHiBrush", 16),
                        LangExtension.Get(_wuStatusError ? "pc_wu_status_err" : "pc_wu_status_ok", "Windows Update"),
                        _wuStatus, _wuStatusError ? LogButton() : null, _wuStatusError));

                var missing = (_devices?.Items ?? new List<DeviceEntry>()).Where(d => d.MissingDriver)
                    .OrderBy(d => d.Name).ToList();
                PcPaneDrivers.Children.Add(SwUi.Section(LangExtension.Get("pc_drv_missing", "Missing drivers")));
                // A null _devices means the inventory has not been read yet, so a progress row is
                // shown instead of an empty-state row.
                if (_devices == null)
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE895", "SwIconBrush", 16), LangExtension.Get("pc_dev_loading", "Reading"), "",
                        new ProgressRing { IsActive = true, Width = 20, Height = 20 }, false));
                else if (missing.Count == 0)
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE73E", "SwAccHiBrush", 16),
                        LangExtension.Get("pc_drv_missing_none", "None"), LangExtension.Get("pc_drv_missing_none_hint", ""), null, false));

                foreach (var d in missing)
                {
                    var id = d.MainHardwareId;
                    var bits = new List<string> { id, d.ClassName };
                    var vendor = DriverUpdates.VendorHint(id);
                    if (vendor.Length > 0) bits.Add(vendor);
                    // czy ten akurat sprzęt ma paczkę w Windows Update
                    var found = _wu == null ? null : DriverUpdates.ForDevice(_wu, d.HardwareIds);
                    // found has three states. It is null when no search has been done, so nothing
                    // is added. It is empty when the search ran without a match, which adds "Not
                    // in Windows Update". Otherwise it names the first matching package.
                    if (found != null) bits.Add(found.Count > 0
                        ? string.Format(LangExtension.Get("pc_wu_has_driver", "{0}"), found[0].Title)
                        : LangExtension.Get("pc_wu_no_driver", "Not in Windows Update"));

                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    actions.Children.Add(CopyIdButton(id));
                    // A matching package gets an install button. The search button appears only
                    // before any search has been done. A device that was searched but not found
                    // gets only the copy button.
                    if (found is { Count: > 0 })
                        actions.Children.Add(InstallButton(found[0]));
                    else if (_wu == null)
                    {
                        var find = new Button
                        {
                            Content = LangExtension.Get("pc_wu_search_device", "Search Windows Update"),
                            Style = SwUi.StyleOf("SwBtn2"),
                            IsEnabled = !_wuSearching
                        };
                        // The pane is rebuilt only when EnsureWuSearchedAsync reports true.
                        find.Click += async (_, _) => { if (await EnsureWuSearchedAsync()) RenderDrivers(); };
                        actions.Children.Add(find);
                    }

                    // A non-zero problem code is shown through a localized text chosen by
                    // ProblemKey, with the code as {0}. The trailing separator joins it to the
                    // rest of the hint.
                    string why = d.Problem != 0
                        ? string.Format(LangExtension.Get(lanneren.Services.Hardware.DeviceInventory.ProblemKey(d.Problem), "{0}"), d.Problem) + "  ·  "
                        : "";
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph(ClassGlyph(d.ClassKey), "SwWarnBrush", 16),
                        d.Name, why + string.Join("  ·  ", bits), actions, true));
                }

                // Windows Update (Software distribution) - sterowniki do sprzętu w tym systemie
                if (_wu != null)
                {
                    PcPaneDrivers.Children.Add(SwUi.Section(LangExtension.Get("pc_wu_section", "Windows Update")));
                    // The empty-result hint shows the search time in the short time format, or an
                    // empty string when _wuSearchedAt is null.
                    if (_wu.Count == 0)
                        PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE73E", "SwAccHiBrush", 16),
                            LangExtension.Get("pc_wu_none", "No updates"),
                            string.Format(LangExtension.Get("pc_wu_none_hint", "{0}"), _wuSearchedAt?.ToString("t", System.Globalization.CultureInfo.CurrentCulture) is var t && t != null ? t : ""), null, false));
                    foreach (var w in _wu)
                    {
                        var bits = new List<string>();
                        if (w.Model.Length > 0 && !w.Title.Contains(w.Model, StringComparison.OrdinalIgnoreCase))
                            bits.Add(w.Model); // w tytule jest często sama data + link - sprzęt tylko tutaj
                        bits.Add(string.Format(LangExtension.Get("pc_wu_date", "{0}"), WuDate(w)));
                        if (w.Provider.Length > 0) bits.Add(w.Provider);
                        // Sizes of 1 GiB or more go through Size. Smaller sizes are whole MiB from
                        // a 20-bit shift, with a floor of 1. For example, 512000 bytes shifts to 0
                        // and shows "1 MB", and 314572800 bytes shows "300 MB".
                        if (w.SizeBytes > 0) bits.Add(w.SizeBytes >= (1L << 30) ? Size(w.SizeBytes) : (Math.Max(1L, w.SizeBytes >> 20).ToString(System.Globalization.CultureInfo.CurrentCulture) + " MB"));
                        bits.Add(string.Format(LangExtension.Get("pc_wu_for", "{0}"), DeviceFor(w)));
                        // When any device has the same class key ignoring case, that device's
                        // spelling is passed to ClassGlyph. Otherwise the update's own DriverClass
                        // is used.
                        var dk = _devices?.Items.FirstOrDefault(x => x.ClassKey.Equals(w.DriverClass, StringComparison.OrdinalIgnoreCase))?.ClassKey
                                 ?? w.DriverClass;
                        PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph(ClassGlyph(dk), "SwIconBrush", 16),
                            w.Title, string.Join("  ·  ", bits), InstallButton(w), false));
                    }
                }

                // With no driver entries the method stops here. The missing-driver and Windows
                // Update sections are already added, but the optional-updates row, the key list
                // and the full list are skipped.
                if (all.Count == 0)
                {
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE7BA", "SwWarnBrush", 16),
                        LangExtension.Get("pc_drv_none", "No data"), LangExtension.Get("pc_dev_none_hint", "See Log"), LogButton(), true));
                    return;
                }

                PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE895", "SwIconBrush", 16),
                    LangExtension.Get("pc_wu_optional", "Optional updates"), LangExtension.Get("pc_wu_optional_hint", ""), btnUpd, false));

                PcPaneDrivers.Children.Add(SwUi.Section(LangExtension.Get("pc_drv_key", "Most important")));
                foreach (var d in key)
                {
                    var extra = DriverLine(d);
                    FrameworkElement action = null;
                    // Only the first Windows Update package for the driver's ids is offered. The
                    // row is highlighted when the driver is old or has a newer package.
                    var match = _wu == null ? null : DriverUpdates.ForDevice(_wu, IdsFor(d)).FirstOrDefault();
                    if (match != null)
                    {
                        extra += "  ·  " + string.Format(LangExtension.Get("pc_wu_newer", "{0}"),
                            match.Model.Length > 0 ? match.Model : match.Title, WuDate(match));
                        action = InstallButton(match);
                    }
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph(ClassGlyph(d.ClassKey), "SwIconBrush", 16),
                        d.Device, extra, action, IsOldDriver(d) || match != null));
                }
                if (key.Count == 0)
                    PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE946", "SwIconBrush", 16),
                        LangExtension.Get("pc_drv_key_none", "None"), "", null, false));

                // Wszystkie - do znalezienia konkretnego sterownika
                PcPaneDrivers.Children.Add(SwUi.Section(LangExtension.Get("pc_drv_all", "All drivers")));

                var host = new StackPanel();
                // The callback captures host and all from this render. Typing stores the filter
                // and refills only the group list, so the search box itself is never recreated.
                var filterBox = SearchBox("PcDrvSearch", LangExtension.Get("pc_drv_search", "Search"), _driverFilter, f =>
                {
                    _driverFilter = f;
                    // tylko zawartość listy - nie budujemy sekcji od nowa (klawisze nie gubią filtra)
                    host.Children.Clear();
                    FillDriverGroups(host, all);
                });
                PcPaneDrivers.Children.Add(filterBox);
                PcPaneDrivers.Children.Add(host);

                // The initial fill uses the stored _driverFilter, so the filter survives full
                // rebuilds of the pane.
                FillDriverGroups(host, all);
            }
            catch (Exception ex)
            {
                // The message goes to the log under the "ui" tag before the error row is shown in
                // the pane.
                PcInfoLog.Add("ui", "Sterowniki: " + ex.Message, true);
                PcPaneDrivers.Children.Add(SwUi.Row(SwUi.Glyph("\uE7BA", "SwWarnBrush", 16),
                    LangExtension.Get("pc_err_view", "Error"), ex.Message, LogButton(), true));
            }
        }

        /// <summary>
        /// FillDriverGroups clears host itself. It keeps entries whose device name, provider or
        /// class display name contains the trimmed filter, ignoring case; an empty filter keeps
        /// everything. Entries with an empty class key are grouped under "?". Groups are ordered by
        /// key ordinally, and items within a group by device name in the current culture.
        /// </summary>
        private void FillDriverGroups(StackPanel host, List<DriverEntry> all)
        {
            host.Children.Clear();
            var f = _driverFilter.Trim();
            foreach (var g in all.Where(d => f.Length == 0
                         || d.Device.Contains(f, StringComparison.OrdinalIgnoreCase)
                         || d.Provider.Contains(f, StringComparison.OrdinalIgnoreCase)
                         || DriverClassName(d.ClassKey).Contains(f, StringComparison.OrdinalIgnoreCase))
                         .GroupBy(d => d.ClassKey.Length > 0 ? d.ClassKey : "?")
                         .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var items = g.OrderBy(d => d.Device, StringComparer.CurrentCultureIgnoreCase).ToList();
                var panel = new StackPanel { Spacing = 4, Margin = new Thickness(49, 0, 0, 8) };
                foreach (var d in items)
                {
                    var col = new StackPanel();
                    col.Children.Add(new TextBlock { Text = d.Device, Style = SwUi.StyleOf("SwSetRowTitle"), FontSize = 12, IsTextSelectionEnabled = true });
                    col.Children.Add(new TextBlock { Text = DriverLine(d), Style = SwUi.StyleOf("SwSetRowHint"), IsTextSelectionEnabled = true });
                    panel.Children.Add(col);
                }
                // The group header receives its class key, item count and whether a filter is
                // active.
                host.Children.Add(Group(ClassGlyph(g.Key),
                    g.Key,
                    items.Count, false, panel, f.Length > 0, null));
            }
        }

        // Sterowniki: Display/Net/Media najpierw, reszta wg klasy
        private static int KeyOrder(string cls) => cls.ToUpperInvariant() switch
        {
            "DISPLAY" => 0, "NET" => 1, "MEDIA" => 2, _ => 3
        };

        /// <summary>
        /// Returns 0 for a null date or one in 1990 or earlier. Otherwise it divides elapsed local
        /// days by 365.25; for example, 1296 days gives about 3.55.
        /// </summary>
        private static double AgeYears(DateTime? date)
            => date is { Year: > 1990 } x ? (DateTime.Now - x).TotalDays / 365.25 : 0;

        // Jedna linia sterownika
        private static string DriverLine(DriverEntry d)
        {
            var bits = new List<string> { string.Format(LangExtension.Get("pc_drv_version", "Version {0}"), d.Version) };
            // Null dates and dates in 1990 or earlier are left out of the line entirely, so no age
            // is shown for them.
            if (d.Date is { Year: > 1990 } dt)
            {
                double a = AgeYears(dt);
                // The age is floored, so 3.55 shows as "3 y". Anything under one year shows the
                // "<1 y" text.
                string age = a >= 1 ? string.Format(LangExtension.Get("pc_drv_age_years", "{0} y"), Math.Floor(a))
                    : LangExtension.Get("pc_drv_age_fresh", "<1 y");
                bits.Add(dt.ToString("d", System.Globalization.CultureInfo.CurrentCulture) + " (" + age + ")");
            }
            if (d.Provider.Length > 0) bits.Add(d.Provider);
            // Only an explicit false adds "unsigned". A null signature state adds nothing.
            if (d.Signed == false) bits.Add(LangExtension.Get("pc_drv_unsigned", "unsigned"));
            return string.Join("  ·  ", bits);
        }
    }
}

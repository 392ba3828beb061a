namespace lanneren.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Services.Hardware;
using static lanneren.Services.Hardware.DeviceInventory;
using static lanneren.Services.Hardware.DriverUpdates;

// About → dział PC: sterowniki i stan urządzeń (PnP).
public sealed partial class AboutV
{
    // ========================= Menedżer urządzeń =========================
    private void RenderDevices()
    {
        PcPaneDevices.Children.Clear();
        try
        {
            // With no inventory loaded, this uses an empty list, so the hero shows 0 devices and
            // the pane ends at the "No data" row.
            var all = _devices?.Items ?? new List<DeviceEntry>();
            var bad = all.Where(d => d.HasProblem).OrderBy(d => d.ClassName).ToList();
            // A device that is both disabled and has a problem appears in both lists.
            var disabled = all.Where(d => d.Disabled).OrderBy(d => d.ClassName)
                              .ThenBy(d => d.Name).ToList();
            int classes = all.Select(d => d.ClassName).Distinct().Count();

            Button OpenBtn = new Button { Content = LangExtension.Get("pc_dev_open", "Device Manager"), Style = SwUi.StyleOf("SwBtn2") };
            OpenBtn.Click += (_, _) => Launch("devmgmt.msc", "devices");
            Button RefreshBtn = new() { Content = LangExtension.Get("pc_refresh", "Refresh"), Style = SwUi.StyleOf("SwBtn2") };
            RefreshBtn.Click += async (_, _) => await LoadDevicesAsync();

            PcPaneDevices.Children.Add(SwUi.Hero(
                new Viewbox { Width = 26, Height = 26,
                    Child = SwUi.Glyph("\uE772", "SwAccHiBrush", 20) },
                SwUi.HeroTitle(LangExtension.Get("pc_tab_devices", "Device Manager")),
                string.Format(LangExtension.Get("pc_dev_summary", "{0} devices, {1} classes. Source: {2}"),
                    all.Count, classes, _devices?.Source ?? "-"),
                SwUi.StatusChip(bad.Count > 0
                        ? string.Format(LangExtension.Get("pc_hero_dev_bad", "{0}"), bad.Count)
                        : LangExtension.Get("pc_hero_dev_ok", "OK"), bad.Count > 0),
                OpenBtn, RefreshBtn));

            // When there are no devices, the pane stops after the hero and shows no sections or
            // search box.
            if (all.Count == 0)
            {
                PcPaneDevices.Children.Add(SwUi.Row(SwUi.Glyph("\uE7BA", "SwWarnBrush", 16),
                    LangExtension.Get("pc_dev_none", "No data"), LangExtension.Get("pc_dev_none_hint", "See Log"),
                    LogButton()));
                return;
            }

            PcPaneDevices.Children.Add(SwUi.Section(LangExtension.Get("pc_dev_attention", "Needs attention")));
            // The "Needs attention" header is always shown, with a "No problems" row when there
            // are no problem devices.
            if (bad.Count == 0)
                PcPaneDevices.Children.Add(SwUi.Row(SwUi.Glyph("\uE73E", "SwAccHiBrush", 16),
                    LangExtension.Get("pc_dev_all_ok", "No problems"), LangExtension.Get("pc_dev_all_ok_hint", ""), null));
            foreach (var d in bad)
            {
                string hint = string.Format(LangExtension.Get(DeviceInventory.ProblemKey(d.Problem), "Problem {0}"),
                    d.Problem);
                PcPaneDevices.Children.Add(SwUi.Row(
                    SwUi.Glyph(ClassGlyph(d.ClassKey), "SwIconBrush", 16),
                    d.Name, hint + "  ·  " + d.ClassName,
                    CopyIdButton(d.InstanceId)));
            }

            if (disabled.Count > 0)
            {
                var txt = new StackPanel { Spacing = 2, Margin = new Thickness(49, 0, 0, 8) };
                foreach (var d in disabled)
                    txt.Children.Add(new TextBlock { Text = d.Name + "  ·  " + d.ClassName,
                        Style = SwUi.StyleOf("SwSetRowHint"), IsTextSelectionEnabled = true });
                PcPaneDevices.Children.Add(Group("\uE7E8", LangExtension.Get("pc_dev_disabled", "Disabled"),
                    disabled.Count, false, txt, false, hint: LangExtension.Get("pc_dev_disabled_hint", "")));
            }

            PcPaneDevices.Children.Add(SwUi.Section(LangExtension.Get("pc_dev_all", "All devices")));
            var host = new StackPanel();
            PcPaneDevices.Children.Add(SearchBox("PcDevSearch", LangExtension.Get("pc_dev_search", "Search"), _deviceFilter,
                q => { _deviceFilter = q; FillDeviceGroups(host, all); }));
            PcPaneDevices.Children.Add(host);
            FillDeviceGroups(host, all);
        }
        catch (Exception ex)
        {
            // Any failure leaves the hero and rows already added in place, then logs the error and
            // adds an error row.
            Services.Hardware.PcInfoLog.Add("ui", "Menedżer urządzeń: " + ex.Message, true);
            PcPaneDevices.Children.Add(SwUi.Row(SwUi.Glyph("\uE7BA", "SwWarnBrush", 16),
                LangExtension.Get("pc_err_view", "Error"), ex.Message, LogButton()));
        }
    }

    // Urządzenia wg klas, z filtrem wyszukiwania odświeżanym na żywo (bez ponownej enumeracji).
    private void FillDeviceGroups(StackPanel host, List<DeviceEntry> all)
    {
        host.Children.Clear();
        var q = _deviceFilter.Trim();
        // The filter runs over the cached list only, so typing never starts a new enumeration. An
        // empty or whitespace-only query keeps every device. Matching ignores case across name,
        // class and instance ID.
        foreach (var grp in all
            .Where(d => q.Length == 0
                || d.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || d.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || d.InstanceId.Contains(q, StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => d.ClassName)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var devs = grp.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var txt = new StackPanel { Spacing = 2, Margin = new Thickness(49, 0, 0, 8) };
            foreach (var d in devs)
            {
                // The manufacturer and its separator are added only when the manufacturer is not
                // empty.
                string line = d.Name + (d.Manufacturer.Length > 0 ? "  ·  " + d.Manufacturer : "");
                txt.Children.Add(new TextBlock { Text = line, Style = SwUi.StyleOf("SwSetRowHint"),
                    Foreground = SwUi.Brush(d.HasProblem ? "SwWarnBrush" : "SwMutedBrush"),
                    IsTextSelectionEnabled = true });
            }
            // devs[0] is safe here because GroupBy never yields an empty group. The icon comes
            // from the first device of the class after sorting by name.
            host.Children.Add(Group(ClassGlyph(devs[0].ClassKey), grp.Key, devs.Count,
                devs.Any(d => d.HasProblem), txt, q.Length > 0, ""));
        }
    }

    // Zestaw glifów Fluent (Segoe Fluent Icons) pasujący do klas SetupAPI.
    private static string ClassGlyph(string cls) => cls.ToUpperInvariant() switch
    {
        "DISPLAY" or "MONITOR" => "\uE7F4",
        "BATTERY" => "\uE83F",
        "NET" => "\uE839",
        "USB" or "USBDEVICE" => "\uECF0",
        "HDC" or "DISKDRIVE" or "VOLUME" or "SCSIADAPTER" => "\uEDA2",
        "MEDIA" or "AUDIOENDPOINT" => "\uE767",
        "CAMERA" or "IMAGE" => "\uE722",
        "BLUETOOTH" => "\uE702",
        "PROCESSOR" => "\uE950",
        "PRINTER" or "PRINTQUEUE" => "\uE749",
        "KEYBOARD" => "\uE765",
        "MOUSE" => "\uE962",
        "HIDCLASS" => "\uE7FC",
        "SOFTWARECOMPONENT" or "SOFTWAREDEVICE" => "\uE74C",
        _ => "\uE950",
    };

    // ========================= Sterowniki =========================
    private async System.Threading.Tasks.Task LoadDriversAsync()
    {
        PcPaneDrivers.Children.Clear();
        PcPaneDrivers.Children.Add(SwUi.Row(
            SwUi.Glyph("\uE777", "SwAccBrush", 18),
            LangExtension.Get("pc_drv_load", "Loading drivers..."),
            LangExtension.Get("pc_drv_load_hint", "Windows is checking the current driver inventory."), null));

        // The inventory is built on a worker thread so the UI thread does not block during
        // enumeration.
        try { _drivers = await System.Threading.Tasks.Task.Run(DeviceInventory.ReadDrivers); }
        catch (Exception ex) { PcInfoLog.Add("drivers", ex.GetType().Name + ": " + ex.Message, true); _drivers = new DeviceInventory.Result<DriverEntry>(new List<DriverEntry>(), "-", true); }
        // The drivers view is redrawn only when tab 4 is the active tab. If another tab is active,
        // _drivers is still refreshed for later use.
        if (_pcTab == 4) RenderDrivers();
    }

    // Przestarzały: starszy niż 1 rok (karta graficzna) lub 3 lata (pozostałe).
    // Sterowniki Microsoftu pomijamy.
    private static bool IsOldDriver(DriverEntry d)
    {
        // Any provider name that contains "Microsoft", in any case, is never flagged as outdated.
        if (d.Provider.Contains("Microsoft", System.StringComparison.OrdinalIgnoreCase)) return false;
        // Video drivers are flagged after 1 year and all others after 3. For example, a
        // non-Microsoft audio driver that is 3 years old or more counts as outdated.
        return AgeYears(d.Date) >= (IsRealGpu(d) ? 1 : 3);
    }

#if ABOUT_WU_PROBE_GENERATION // stays out: older generation of the Windows Update search (WindowsUpdateDrivers.Probe, ShellPrefs, a status object in _wu); nothing calls it, AboutV.SpecsAndSensors SearchWindowsUpdateDriversAsync searches through DriverUpdates
    // ========================= Windows Update: szukanie i instalacja =========================
    // Przycisk „Wyszukaj” w dziale Sterowniki.
    private async System.Threading.Tasks.Task SearchWindowsUpdateAsync()
    {
        // The first render shows the searching state before the probe starts. The probe runs off
        // the UI thread, and the second render appears only if tab 4 is still active.
        _wu.Searching = true;
        RenderDrivers();
        // Recommended mode is also forced by ShellPrefs.S0, whatever CheckMode says.
        bool recommended = _wu.CheckMode == "recommended" || ShellPrefs.S0;
        var (updates, error) = await System.Threading.Tasks.Task.Run(() => WindowsUpdateDrivers.Probe(recommended));
        _wu.Searching = false; _wu.Status = updates; _wu.Error = error;
        RenderDriversIfVisible();
    }
#endif

    // Instalacja pojedynczego wybranego sterownika (jego UpdateId).
    private async System.Threading.Tasks.Task InstallWindowsUpdateAsync(WuDriver w) =>
        await InstallWu(w);

    /// <summary>Odświeża zakładkę sterowników, jeśli jest aktywna (np. po szukaniu / wyszukaniu).</summary>
    private void RenderDriversIfVisible()
    {
        if (_pcTab == 4) RenderDrivers();
    }

    // Pokazujemy datę lokalną, a brak daty lub datę sprzed 1991 oznaczamy myślnikiem.
    private static string WuDate(WuDriver w) =>
        w.Date is { Year: > 1990 } d ? d.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : "-";

    // Identyfikatory sprzętu urządzenia odpowiadającego sterownikowi.
    private System.Collections.Generic.IEnumerable<string> IdsFor(DriverEntry d)
    {
        // The device is found by display name alone, and the first case-insensitive match wins, so
        // two devices with the same name give the first one's IDs.
        var dev = _devices?.Items.FirstOrDefault(
            x => x.Name.Equals(d.DeviceName, StringComparison.OrdinalIgnoreCase));
        if (dev != null) return dev.HardwareIds;
        // With no matching device, the result falls back to the driver's own hardware ID, or is
        // empty if it has none.
        return d.HardwareId.Length > 0 ? [d.HardwareId] : System.Array.Empty<string>();
    }

    // Opis urządzenia dla pozycji WU: nazwa dopasowanego urządzenia, a bez niej sprzętowy ID pozycji.
    private string DeviceFor(WuDriver w) =>
        _devices?.Items.FirstOrDefault(
            d => d.HardwareIds.Contains(w.HardwareId, StringComparer.OrdinalIgnoreCase))
            ?.Name ?? w.HardwareId;

    // Wspólny przycisk „Zainstaluj” wiersza WU.
    private Button InstallButton(WuDriver w)
    {
        // Instalacja tylko jednego sterownika naraz: przycisk jest zablokowany, dopóki trwa inna,
        // a etykieta pokazuje, który sterownik jest instalowany.
        bool busy = _wuInstalling != null;
        // The button is disabled whenever any install is running, and only the row whose UpdateId
        // matches _wuInstalling shows the "installing" label. The click handler sets _wuInstalling
        // back to null, so the next SchedulePcPane render enables every button again.
        var b = new Button
        {
            Content = LangExtension.Get(_wuInstalling == w.UpdateId ? "pc_wu_installing" : "pc_wu_install", "Install"),
            Style = SwUi.StyleOf("SwAccentButton"), IsEnabled = !busy,
        };
        // The automation id carries the UpdateId, so every WU row gets its own id and UI tests can
        // pick out one driver's button.
        AutomationProperties.SetAutomationId(b, "PcWuInstall_" + w.UpdateId);
        b.Click += async (_, _) => await InstallWu(w);
        return b;
    }
}

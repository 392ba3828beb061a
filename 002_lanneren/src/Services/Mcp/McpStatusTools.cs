using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.Zones;
using lanneren.Views;
using static lanneren.Scripts.SystemOpt.DisplayMonitors;

namespace lanneren.Services.Mcp;

/// <summary>
/// The MCP tools for GPU status, window zones, the FIX tab tools and the agent's browser. GPU state is only
/// read; zone changes and desktop shortcuts ask the user before they are applied.
/// </summary>
public static class McpStatusTools
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Live GPU tuning state. NVIDIA through NVML, other cards through their vendor.
    /// Read-only in every case; the chat never tunes the GPU.</summary>
    public static async Task<JObject> GetGpuStatusAsync()
    {
        var o = new JObject { ["ok"] = true, ["read_only"] = "Agents never change GPU tuning. The user does it on the GPU tab (PRO): power limit %, core / memory offset, core clock limit (Undervolt BETA, NVIDIA), fan % or AUTO, profiles after a passed load test; AMD and Intel Arc tuning is BETA." };
        var nv = await Task.Run(NvmlGpu.TryRead).ConfigureAwait(false);
        if (nv.Ok) o["nvidia"] = NvidiaJson(nv);

        // Every display card with a known vendor is read through that vendor; the others are skipped.
        var amd = new JArray();
        var cards = await Task.Run(GpuCards).ConfigureAwait(false);
        foreach (var card in cards)
        {
            var vendor = GpuVendorTune.VendorOf(card);
            // An empty vendor means the card cannot be read this way, so it is left out of the
            // list.
            if (vendor.Length == 0) continue;
            var t = await GpuVendorTune.ReadAsync(card).ConfigureAwait(false);
            // A null read still gives an entry, marked as not offered, just without knobs or fan
            // data.
            var entry = new JObject { ["card"] = card, ["vendor"] = vendor, ["tuning"] = t?.Any == true ? "beta" : "not offered by the driver" };
            if (t is not null)
            {
                entry["knobs"] = new JArray(t.Knobs.Select(k => new JObject { ["id"] = k.Id, ["value"] = k.Value, ["min"] = k.Min, ["max"] = k.Max, ["unit"] = k.Unit }));
                if (t.Fan) { entry["fan_percent"] = t.FanPercent; entry["fan_mode"] = FanMode(t.FanMode); }
            }
            amd.Add(entry);
        }
        if (amd.Count > 0) o["amd_intel"] = amd;
        // The note appears only when neither path produced anything.
        if (!nv.Ok && amd.Count == 0) o["note"] = "No NVIDIA card through NVML and no AMD / Intel Arc card: the GPU tab only reads.";
        var boot = GpuBootTune.Read();
        // Without a stored start setting, or with it switched off, "off" is reported.
        o["apply_at_start"] = boot.HasValue && boot.Value.On ? boot.Value.Gpu : "off";
        return o;
    }

    static JObject NvidiaJson(NvmlGpu.Snapshot nv)
    {
        var t = nv.Tune;
        var o = new JObject { ["card"] = nv.Name };
        foreach (var (k, v) in nv.Metrics ?? new List<(string, string)>()) o[k] = v;
        // Percent of the default limit. For example, 250 W of 200 W default gives 125. A zero
        // default gives 0, which avoids dividing by zero.
        if (t.Power) { o["power_limit_w"] = t.PowerW; o["power_default_w"] = t.PowerDefaultW; o["power_limit_percent"] = t.PowerDefaultW > 0 ? (int)Math.Round(100.0 * t.PowerW / t.PowerDefaultW) : 0; }
        if (t.Offsets) { o["core_offset_mhz"] = t.CoreOffset; o["mem_offset_mhz"] = t.MemOffset; }
        if (t.Fan) { o["fan_percent"] = t.FanPercent; o["fan_mode"] = FanMode(t.FanMode); }
        // A limit of 0 or below is reported as "none".
        if (t.ClockLock) o["core_clock_limit_mhz"] = t.ClockLimitMhz > 0 ? (JToken)t.ClockLimitMhz : "none";
        return o;
    }

    static string FanMode(int mode) => mode switch { 0 => "AUTO", 1 => "MANUAL", _ => "unknown" };

    /// <summary>The display adapters the app knows, distinct, in monitor order.</summary>
    static List<string> GpuCards()
    {
        // A failing monitor read gives an empty list, so the status call still succeeds.
        try { return DisplayMonitors.Read().Select(m => m.Gpu).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().ToList(); }
        catch { return new List<string>(); }
    }

    /// <summary>The window-zone state: the global switch and every seen monitor with its active layout.</summary>
    public static Task<JObject> GetZonesAsync() => Task.Run(() =>
    {
        var s = ZoneSettings.Snapshot();
        var monitors = new JArray();
        foreach (var m in SafeMonitors())
        {
            var instance = DisplayMonitors.MonitorInstanceOf(m.Device);
            // The layout depends on orientation; taller than wide counts as portrait.
            var lay = ZoneSettings.LayoutFor(s, instance, m.Height > m.Width);
            // The \\.\ prefix is stripped here, and SetZonesAsync accepts the device in this same
            // form.
            monitors.Add(new JObject { ["monitor"] = m.Name, ["device"] = m.Device.Replace(@"\\.\", ""), ["primary"] = m.Primary, ["layout"] = lay.Name, ["layout_id"] = lay.Id });
        }
        return new JObject
        {
            ["ok"] = true,
            ["pro"] = HasPro(),
            ["enabled"] = s.Enabled,
            ["how"] = "Hold " + (ZoneSettings.DragKeyName(s.DragKey) ?? "nothing (always on)") + " while dragging a window, release over a zone. Digits while dragging pick a zone or a layout; the zones window is in Tools > Window zones.",
            ["spacing_px"] = s.Spacing,
            ["layouts"] = new JArray(s.Layouts.Select(l => new JObject { ["id"] = l.Id, ["name"] = l.Name, ["zones"] = l.ZoneCount, ["digit"] = l.Hotkey.HasValue ? (JToken)l.Hotkey.Value : JValue.CreateNull() })),
            ["monitors"] = monitors,
        };
    });

    /// <summary>
    /// Switch window zones on or off and/or put a layout on a monitor (the primary one when none is named). Asks before applying, the same as everything else that changes the machine.
    /// </summary>
    public static async Task<JObject> SetZonesAsync(bool? enabled, string monitor, string layout)
    {
        if (!HasPro()) return Error("Window zones need a PRO license.");
        var cur = ZoneSettings.Snapshot();
        // A layout is picked by id, by name or by its digit.
        ZoneLayout pick = null;
        string instance = null;
        if (!string.IsNullOrWhiteSpace(layout))
        {
            // Id is matched exactly first, then the name without case, then the digit. A name that
            // reads as a number wins over another layout's digit.
            pick = cur.Layouts.FirstOrDefault(l => l.Id == layout)
                ?? cur.Layouts.FirstOrDefault(l => string.Equals(l.Name, layout.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(layout, NumberStyles.Integer, Inv, out var hot) ? cur.Layouts.FirstOrDefault(l => l.Hotkey == hot) : null);
            if (pick is null) return Error("Unknown layout. Call get_zones.");
            var mons = await Task.Run(SafeMonitors).ConfigureAwait(false);
            // Without a monitor the primary one is used; with one, the device without its \\.\
            // prefix or the display name is matched, ignoring case.
            var m = string.IsNullOrWhiteSpace(monitor) ? mons.FirstOrDefault(x => x.Primary) : mons.FirstOrDefault(x => string.Equals(x.Device.Replace(@"\\.\", ""), monitor.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, monitor.Trim(), StringComparison.OrdinalIgnoreCase));
            instance = m is null ? null : MonitorInstanceOf(m.Device);
            // Also covers no primary monitor found, or a device whose instance cannot be resolved.
            if (instance is null) return Error("Unknown monitor. Use device or monitor from get_zones.");
        }
        // Reached only when layout is empty, since an unknown layout has already returned.
        if (!enabled.HasValue && pick is null) return Error("Pass enabled and/or layout.");

        var polish = SupportGuide.Polish();
        // Only the parts actually changing are listed. For example, enabled false with no layout
        // gives "Window zones: off".
        var what = string.Join(", ", new[] { !enabled.HasValue ? null : polish ? "Strefy okien: " + (enabled.Value ? "włączone" : "wyłączone") : "Window zones: " + (enabled.Value ? "on" : "off"), pick is null ? null : (polish ? "układ monitora: " : "monitor layout: ") + pick.Name }.Where(x => x is not null));
        // The prompt runs on the UI thread; nothing is written unless the user accepts.
        if (!await OnUi(() => McpConfirm.AskAsync(what)).ConfigureAwait(false)) return Error("The user declined the change.");

        // Both changes go in one update, so a layout is only stored once the monitor instance has
        // been resolved.
        ZoneSettings.Update(d => { if (enabled.HasValue) d.Enabled = enabled.Value; if (pick is not null && instance is not null) d.Monitors[instance] = pick.Id; });
        // Runs after the settings are written, so the engine picks up the new switch and layout.
        await OnUi(() => { ZoneEngine.Start(); return Task.FromResult(true); }).ConfigureAwait(false);   // re-concile the engine to the new setting
        return new JObject { ["ok"] = true, ["changed"] = what };
    }

    /// <summary>
    /// One TOOL button on the FIX tab. shortcut also creates a desktop shortcut; without it the tool only
    /// runs. Asks before creating the shortcut.
    /// </summary>
    public static Task<JObject> ToolAsync(string id, bool shortcut) => OnUi(async () =>
    {
        var shell = App.ResolveMainWindow()?.AppShell;
        // The shortcut prompt is never shown before the window exists.
        if (shell is null) return Error("The LanneRen window is not ready.");
        if (shortcut && !await McpConfirm.AskAsync((SupportGuide.Polish() ? "Skrót na pulpicie: " : "Desktop shortcut: ") + SupportGuide.ToolName(id, SupportGuide.Polish())).ConfigureAwait(true))
            return Error("The user declined the change.");
        return await shell.McpOpenToolsShortcutAsync(id, shortcut).ConfigureAwait(true);
    });

    // One step of the agent's browser in the viewer: open a page, read a tab, or a tab operation.
    public static Task<JObject> BrowserStepAsync(string op, string value)
        => OnUi(async () =>
        {
            // "open" uses value as the address, so the tab is 0. Otherwise a value that is not a
            // number also means tab 0, the current tab.
            var tab = op == "open" ? 0 : int.TryParse(value, out var n) ? n : 0;
            // Reading a page can expose a logged-in session, so the text is only shared after a
            // yes.
            if (op == "read" && !await McpConfirm.AskAsync((SupportGuide.Polish() ? "Udostępnić asystentowi AI tekst " + (tab > 0 ? "karty " + tab : "bieżącej karty") + " przeglądarki?" : "Share the text of " + (tab > 0 ? "tab " + tab : "the current tab") + " with the AI assistant?"), true)
                .ConfigureAwait(true)) return Error("The user declined.");
            // Only close asks; new and switch go straight through.
            if (op == "close" && !await McpConfirm.AskAsync((SupportGuide.Polish() ? "Zamknąć kartę " : "Close tab ") + tab + "?").ConfigureAwait(true)) return Error("The user declined the change.");
            return op switch
            {
                "open" => OverlayWebCard.AgentOpen(value, null),
                "read" => await OverlayWebCard.AgentReadAsync(null, tab).ConfigureAwait(true),
                // new / switch / close
                _ => OverlayWebCard.AgentTab(null, tab, op),
            };
        });


    /// <summary>What the agent sees open in one browser: id, title, address, unread, how long it has been dead.</summary>
    public static Task<JObject> BrowserTabsAsync() => OnUi(() => Task.FromResult(OverlayWebCard.AgentTabs()));

    /// <summary>Open a tab on a page. No window id, or one we do not know, is the viewer (the AI button).</summary>
    public static Task<JObject> BrowserOpenAsync(string url, string window) => OnUi(() => Task.FromResult(OverlayWebCard.AgentOpen(url, window)));

    /// <summary>Switch / new / close a tab in a window (the pane and a card are windows of the same shape). No window id is the viewer. Closing asks first.</summary>
    public static Task<JObject> BrowserTabAsync(string window, int tab, string op) => OnUi(async () =>
    {
        // Only close needs a confirmation in this path.
        if (op == "close" && !await McpConfirm.AskAsync((SupportGuide.Polish() ? "Zamknąć kartę " : "Close tab ") + tab + "?").ConfigureAwait(true)) return Error("The user declined the change.");
        return OverlayWebCard.AgentTab(window, tab, op);
    });

    /// <summary>Read the text of a tab in a window (no window id is the viewer). Asks first: the page can carry a login.</summary>
    public static Task<JObject> BrowserReadAsync(string window, int tab) => OnUi(async () =>
    {
        if (!await McpConfirm.AskAsync((SupportGuide.Polish() ? "Udostępnić asystentowi AI tekst " + (tab > 0 ? "karty " + tab : "bieżącej karty") + " przeglądarki?" : "Share the text of " + (tab > 0 ? "tab " + tab : "the current tab") + " with the AI assistant?"), true)
            .ConfigureAwait(true)) return Error("The user declined.");
        return await OverlayWebCard.AgentReadAsync(window, tab).ConfigureAwait(true);
    });

    /// <summary>
    /// The chat's context lines: the current NVIDIA tuning values and the window-zone state. Read only.
    /// </summary>
    public static string ChatLines()
    {
        var lines = new List<string>();
        try
        {
            // Runs on the calling thread, unlike GetGpuStatusAsync, which reads on the thread
            // pool.
            var snap = NvmlGpu.TryRead();
            if (snap.Ok)
            {
                var t = snap.Tune; var bits = new List<string> { snap.Name };
                // The percentage is skipped when the default is 0, rather than showing 0%.
                if (t.Power && t.PowerDefaultW > 0) bits.Add("power " + (int)Math.Round(100.0 * t.PowerW / t.PowerDefaultW) + "%");
                // The sign is always shown, for example +150 or -50. Zero is shown as 0.
                if (t.Offsets) bits.Add("core " + t.CoreOffset.ToString("+0;-0;0", Inv) + " MHz, mem " + t.MemOffset.ToString("+0;-0;0", Inv) + " MHz");
                if (t.Fan) bits.Add("fan " + t.FanPercent + "% " + FanMode(t.FanMode));
                if (t.ClockLimitMhz > 0) bits.Add("clock limit " + t.ClockLimitMhz + " MHz");
                lines.Add("gpu_status: " + string.Join(", ", bits));
            }
            else lines.Add("gpu_status: no NVIDIA tuning read (AMD / Intel Arc tuning BETA is on the GPU tab)");
        }
        catch { lines.Add("gpu_status: unknown"); }
        lines.Add("gpu_chat: read only, the chat never tunes the GPU");
        // A failing zone read just drops its line, leaving the GPU lines intact.
        try { var s = ZoneSettings.Snapshot(); lines.Add("zones: " + (s.Enabled ? "on" : "off") + ", layouts " + s.Layouts.Count); } catch { }
        return string.Join("\n", lines);
    }

    static List<MonitorInfo> SafeMonitors() { try { return DisplayMonitors.Read(); } catch { return new List<MonitorInfo>(); } }
    /// <summary>
    /// False when the current application is not App, for example before the app starts.
    /// </summary>
    static bool HasPro() => Application.Current is App app && app.HasProCatalogAccess();
    static JObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

    static Task<T> OnUi<T>(Func<Task<T>> work)
    {
        var window = App.ResolveMainWindow();
        var q = window?.DispatcherQueue;
        // With no window or already on the UI thread the work runs inline; queuing from the UI
        // thread and waiting on it would stall.
        if (q is null || q.HasThreadAccess) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is async void, so a throw would be lost; the catch forwards it into the task
        // the caller awaits. The continuations run asynchronously so the caller never resumes
        // inside the dispatcher callback.
        if (!q.TryEnqueue(new DispatcherQueueHandler(async () => { try { done.SetResult(await work().ConfigureAwait(true)); } catch (Exception ex) { done.SetException(ex); } })))
            done.SetException(new InvalidOperationException("The LanneRen window is busy."));
        return done.Task;
    }
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using static lanneren.Scripts.SystemOpt.DisplayTopology;
using static lanneren.Scripts.SystemOpt.DisplayMonitors;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class MonitorsView : UserControl
{
    FrameworkElement InfoTiles(MonitorInfo m)
    {
        var g = new AutoHeightUniformGrid { Columns = 3, Margin = new Thickness(0, 0, -8, 0) };
        // Each grid is kept so ApplyColumns can reflow it when the view is resized.
        _tileGrids.Add(g);

        // VRR bare når skjermen har et intervall i EDID-en.
        g.Children.Add(m.HasVrr
            ? SwUi.Tile("VRR", $"{m.VrrMinHz}-{m.VrrMaxHz} Hz",
                $"{(m.VrrKind == "FreeSync" ? "FreeSync / G-Sync Compatible" : m.VrrKind)}")
            : SwUi.Tile("VRR", LangExtension.Get("mon_vrr_none", "No data"), LangExtension.Get("mon_vrr_none_sub", "Not in EDID")));
        g.Children.Add(SwUi.Tile(LangExtension.Get("mon_tile_connector", "Connector"), ConnectorText(m.Connector), m.Gpu));
        g.Children.Add(SwUi.Tile(LangExtension.Get("mon_tile_color", "Color"),
            m.BitsPerColor > 0 ? string.Format(LangExtension.Get("mon_bits_short", "{0} bit"), m.BitsPerColor) : "-",
            LangExtension.Get("mon_color_sub", "per color channel")));
        g.Children.Add(SwUi.Tile(LangExtension.Get("mon_tile_native", "Native"),
            m.NativeWidth > 0 ? $"{m.NativeWidth} × {m.NativeHeight}" : "-",
            m.NativeMaxHz > 0 ? string.Format(LangExtension.Get("mon_native_sub", "up to {0} Hz"), NativeMaxHzText(m)) : ""));
        g.Children.Add(SwUi.Tile(LangExtension.Get("mon_tile_size", "Size"),
            m.DiagonalInch > 0 ? string.Format(LangExtension.Get("mon_inches", "{0}\""), Math.Round(m.DiagonalInch, 1)) : "-",
            m.Year > 0 ? string.Format(LangExtension.Get("mon_year", "{0}"), m.Year) : ""));
        var role = m.IsClone
            ? LangExtension.Get("mon_role_clone", "Duplicate")
            : LangExtension.Get(m.Primary ? "mon_role_primary" : "mon_role_extra", m.Primary ? "Primary" : "Secondary");
        g.Children.Add(SwUi.Tile(LangExtension.Get("mon_tile_role", "Role"), role, m.Device.Replace(@"\\.\", "")));
        return g;
    }

    /// <summary>
    /// An empty string is returned when nothing is cloned to this monitor, so the caller can append
    /// it without checks.
    /// </summary>
    static string SharedNote(MonitorInfo m)
        => m.ClonedTo.Count == 0 ? "" : " " + string.Format(LangExtension.Get("mon_shared_note", "Shared with {0}."), string.Join(", ", m.ClonedTo));

    // Peker til skjermen som sender bildet, knappen åpner det den er speilet fra.
    FrameworkElement CloneRow(MonitorInfo m)
    {
        // The leader is the non-clone monitor on the same source (DisplayMonitors.Read gives a
        // clone its leader's Device, and CloneOf its name); if none matches, the row has no button.
        var leader = _monitors!.FirstOrDefault(o => !o.IsClone && o.Device.Equals(m.Device, StringComparison.OrdinalIgnoreCase));
        var desc = string.Format(LangExtension.Get("mon_clone_hint", "{0} × {1}, {2} Hz. Set on {3}."),
            m.Width, m.Height, m.CurrentHzText, m.CloneOf);
        Button? go = null;
        if (leader != null)
        {
            go = new Button { Content = string.Format(LangExtension.Get("mon_clone_go", "Open {0}"), leader.Name), Style = SwUi.StyleOf("SwBtn2") };
            AutomationProperties.SetAutomationId(go, "MonCloneGo_" + DeviceId(m));
            // The index is looked up at click time, so the leader found when the row was built
            // must still be in _monitors.
            go.Click += (_, _) => SelectMonitor(_monitors!.IndexOf(leader));
        }
        return SwUi.Row("M3,3 H10 V5 H5 V10 H3 Z M14,3 H21 V10 H19 V5 H14 Z M3,14 H5 V19 H10 V21 H3 Z M19,14 H21 V21 H14 V19 H19 Z",
            LangExtension.Get("mon_clone_title", "Picture from another monitor"), desc, go);
    }

    // Endre visning: utvidet eller kopiert.
    FrameworkElement DisplayModeRow(MonitorInfo m)
    {
        var title = LangExtension.Get("mon_mode_title", "Display mode");
        var desc = m.IsClone
            ? string.Format(LangExtension.Get("mon_mode_now_clone", "Duplicates {0}"), m.CloneOf)
            : (m.ClonedTo.Count > 0
                ? string.Format(LangExtension.Get("mon_mode_now_cloned", "Duplicated on {0}"), string.Join(", ", m.ClonedTo))
                : (_monitors!.Count > 1 ? LangExtension.Get("mon_mode_now_extend", "Extended desktop") : LangExtension.Get("mon_mode_now_single", "Only this monitor")));

        var menu = new MenuFlyout();
        void Wire(string text, string what, Func<Snapshot, int> apply, bool enabled)
        {
            // Items are also disabled while a refresh-rate change is being applied, so a layout
            // change cannot start in the middle of it.
            var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled && !RefreshRateFlow.IsApplying };
            AutomationProperties.SetAutomationId(item, $"MonMode_{DeviceId(m)}_{what}");
            item.Click += async (_, _) => await RunLayoutAsync(title, what, apply);
            menu.Items.Add(item);
        }
        Wire(LangExtension.Get("mon_mode_extend", "Extend to all monitors"), LangExtension.Get("mon_mode_desc_extend", "Extended desktop"),
            _ => DisplayTopology.ExtendAll(), true);

        if (m.Target is { } target)
        {
            // Only non-clone monitors with a target can lead a clone, and the monitor itself is
            // skipped so it is never offered as its own source.
            foreach (var o in _monitors.Where(o => !o.IsClone && o.Target != null && !ReferenceEquals(o, m)))
            {
                var leaderTarget = o.Target!.Value;
                // Cloning across graphics adapters is listed but left disabled; the text marks it
                // as another card.
                var sameAdapter = DisplayTopology.SameAdapter(target, leaderTarget);
                var text = string.Format(LangExtension.Get("mon_mode_clone_with", "Duplicate {0}"), o.Name) + (sameAdapter ? "" : " " + LangExtension.Get("mon_mode_other_gpu", "(other graphics card)"));
                Wire(text, string.Format(LangExtension.Get("mon_mode_desc_clone", "{0} duplicates {1}"), m.Name, o.Name),
                    s => DisplayTopology.CloneInto(s, target, leaderTarget), sameAdapter);
            }
            // "Only this monitor" and "duplicate on all" make sense only with at least two
            // monitors.
            if (_monitors.Count > 1)
                Wire(LangExtension.Get("mon_mode_only", "Show only on this monitor"),
                    string.Format(LangExtension.Get("mon_mode_desc_only", "Only {0}"), m.Name),
                    s => DisplayTopology.OnlyTarget(s, target), true);
        }
        if (_monitors.Count > 1)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            Wire(LangExtension.Get("mon_mode_clone_all", "Duplicate on all monitors"),
                LangExtension.Get("mon_mode_desc_clone_all", "Same picture on all monitors"),
                _ => DisplayTopology.CloneAll(), true);
        }

        var btn = new Button { Content = LangExtension.Get("mon_mode_change", "Change"),
            Style = SwUi.StyleOf("SwBtn2"), Flyout = menu, IsEnabled = !RefreshRateFlow.IsApplying };
        AutomationProperties.SetAutomationId(btn, "MonMode_" + DeviceId(m));
        return SwUi.Row("M2,4 H11 V11 H2 Z M4,6 V9 H9 V6 Z M13,4 H22 V11 H13 Z M15,6 V9 H20 V6 Z M7,14 H17 V21 H7 Z M9,16 V19 H15 V16 Z",
            title, desc, btn);
    }

#if MONITORSVIEW_OLDER_COPY // stays out: another generation (BootSequence, DisplayLayoutPlan exist nowhere); MonitorsView.LayoutRun holds the copy its callers use
    async Task RunLayoutAsync(string what, string description, Func<Snapshot, int> apply)
    {
        // The layout is captured before apply so its hash and snapshot describe the state to
        // revert to; if it cannot be read, nothing is changed.
        var snap = DisplayTopology.Capture();
        if (!DisplayTopology.Ok(snap))
        { ToolUi.ShowError(LayoutHost, what, Mx.ErrorText("err_read"), null, null); return; }
        var before = DisplayTopology.Hash(snap);
        int err;
        try { err = apply(snap); }
        catch (Exception ex) { ToolUi.ShowError(LayoutHost, what, ex.Message, null, null); return; }
        if (!DisplayTopology.Ok(err))
        { ToolUi.ShowError(LayoutHost, what, DisplayTopology.Text(err), null, null); return; }

        Diag.Write(DisplayTopology.LogName, $"{what}: {DisplayTopology.Text(err)} ({before})");

        // A second capture after apply records what Windows settled on, which can differ from the
        // request; an unreadable result stops before the confirm step.
        var current = DisplayTopology.Capture();
        if (!DisplayTopology.Ok(current))
        { ToolUi.ShowError(LayoutHost, what, Mx.ErrorText("err_read"), null, null); return; }

        const string resultName = "LanneRen_Layout_Result";
        const string ackName = "LanneRen_Layout_Ack";
        // Both the pre-change snapshot and the layout Windows actually resolved are written out,
        // so the confirm flow has the exact state to return to.
        var snapshots = new SnapshotFileSet(new()
        {
            { "Before", DisplayTopology.Encode(snap) },
            { "Resolved", DisplayTopology.Encode(current) },
        });
        // The plan is built from the snapshot captured before apply, with a copy whose Revision is
        // one higher as the target; the confirm step compares against these, not against the
        // layout that actually resolved.
        var plan = new DisplayLayoutPlan(-2, before, snap, snap with { Revision = snap.Revision + 1 },
            resultName, ackName, LayoutTimeoutMs, true, snapshots);
        var result = await BootSequence.ApplyWithConfirmAsync(LayoutHost, plan);
        switch (result.Status)
        {
            // Only status 0 with code 0 counts as accepted and goes on to the user confirmation;
            // status 0 with any other code falls through to the revert branch.
            case 0 when result.Code == 0:
                await ConfirmLayoutAsync(what, description, snap);
                break;
            case 0:
            case 5:
                // Snap-back to the old layout happens only when the code says the new layout may
                // have landed.
                if (ShouldTouchCurrent(result.Code)) SnapBackIfLanded(snap);
                // Only the first eight characters of the before-hash are shown, or the whole hash
                // if it is shorter.
                var h = before.Length >= 8 ? before[..8] : before;
                ToolUi.ShowError(LayoutHost, what,
                    Mx.ErrorText(CodeToken(result.Code)) + "\r\n" + string.Format(Lx.Get("conf_revert_restart"), h), null, null);
                break;
            case 14:
                ToolUi.ShowError(LayoutHost, what, Lx.Get("conf_timeout_title"), null, null);
                break;
            case 1: case 8: case 17: case 18:
                ToolUi.ShowError(LayoutHost, what, Mx.ErrorText("err_bootstrap"), null, null);
                break;
            default:
                ToolUi.ShowError(LayoutHost, what, string.Format(Mx.ErrorText("err_layout"), result.Status, result.NativeError), null, null);
                break;
        }
        // The page is rebuilt after every outcome, success or error, so the tiles match whatever
        // layout is now active.
        Refresh();
    }
#endif

    static ComboBox Combo(string automationId)
    {
        var c = new ComboBox { MinWidth = 220, IsEnabled = !RefreshRateFlow.IsApplying };
        AutomationProperties.SetAutomationId(c, automationId);
        return c;
    }

    static ComboBoxItem Item(string text, int tag) => new() { Content = text, Tag = tag };

    /// <summary>
    /// When the monitor already runs at its native size and top rate, the exact current rate text
    /// is shown instead of the rounded integer.
    /// </summary>
    static string NativeMaxHzText(MonitorInfo m)
        => m.NativeWidth == m.Width && m.NativeHeight == m.Height && m.NativeMaxHz == m.CurrentHz
            ? m.CurrentHzText
            : m.NativeMaxHz.ToString();

    /// <summary>
    /// The device prefix is stripped and '#' is replaced so the key can serve as part of an
    /// automation id.
    /// </summary>
    static string DeviceId(MonitorInfo m) => m.Key.Replace(@"\\.\", "").Replace('#', '_');

    static string ConnectorText(string c) => c switch
    {
        "" => "-",
        "Internal" => LangExtension.Get("mon_conn_internal", "Built-in"),
        "Other" => LangExtension.Get("mon_conn_other", "Other"),
        _ => c,
    };

    void ApplyColumns(double width)
    {
        // Column breakpoints: 900 px or more gives 3, 560 to 899 gives 2, less gives 1. Example:
        // 700 px gives 2 columns.
        var cols = width >= 900 ? 3 : width >= 560 ? 2 : 1;
        foreach (var g in _tileGrids)
            if (g.Columns != cols) g.Columns = cols;
    }

    void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Content width is the view width minus 48 of padding, capped at MonRoot.MaxWidth; the
        // padding is added back before choosing columns.
        var content = Math.Min(e.NewSize.Width - 48, MonRoot.MaxWidth);
        ApplyColumns(content + 48);
        LayoutSizeChanged(content);
    }
}

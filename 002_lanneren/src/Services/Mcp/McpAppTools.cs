using System.Globalization;
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Shell;
using lanneren.Views;

namespace lanneren.Services.Mcp;

/// <summary>
/// The agent's hands: checks the app's UI and acts on it.
///
/// Every value is read from the controls and every change is made by feeding the real control, so the
/// screen always shows the truth.
///
/// Options and buttons get a short id, PageTag.ControlName (the XAML name), discovered on each
/// read. The answer also holds kind, label, value, choices, range, settable, needs_confirm, visible and note.
///
/// Monitor settings are not options: their ids are handed to McpMonitorSet.
///
/// Pages are reached through AppShell.McpOpenPageAsync, or peeked with AppShell.McpPeekPageAsync when
/// changes stay in the background.
/// </summary>
public static class McpAppTools
{
    // Options an agent may never flip on its own, even though they are plain checkboxes: they only
    // change on a real click, after the user has seen the highlight.
    private static readonly HashSet<string> ClickOnly = new(StringComparer.Ordinal)
    {
        "AutoHealAfterWindowsCheckBox", "TelemetryPolicyCheck", "TelemetryHostsCheck", "TelemetryTasksCheck",
        "ExplorerCompactCheck", "ExplorerFullPathCheck", "ExplorerQuickAccessCheck", "ExplorerAltTabCheck",
        "MousePrecisionCheck",
    };

    // Changes an agent can always reach, but which are never a casual follow-up to a game: they fix,
    // tune or take away, so everything on these pages goes back to the user first.
    private static readonly HashSet<string> SystemPages = new(StringComparer.Ordinal)
    {
        "Menu_OptimizeSystem", "Menu_OptimizeGpu", "Menu_OptimizeBios",
    };

    // Pages that always ask the user first, even with everything else on auto-approve: they change
    // Windows outside the app (FPS tweaks), touch a PC part, or can turn the PC off.
    private static readonly HashSet<string> AlwaysAskPages = new(StringComparer.Ordinal)
    {
        "Menu_OptimizeSystem", "Menu_OptimizeGpu", "Menu_OptimizeBios", "Menu_Tools",
    };

    // These live on the MCP Server Settings card but describe the agent, not the app.
    private static readonly HashSet<string> McpOwnControls = new(StringComparer.Ordinal)
    { "McpServerSwitch", "McpModeCombo", "McpShowSwitch", "ChatMcpSwitch", "ChatMcpStrip" };

    // Controls that always ask the user first, wherever they are.
    private static readonly HashSet<string> ConfirmControls = new(StringComparer.Ordinal)
    { "BtnOptimize_New", "BtnOptimizePro_New", "Btn_Mobileserver", "EnableSwitch" };

    /// <summary>A discovered control: the control itself (what set_option and run_action act on) and the info.</summary>
    private sealed record Found(FrameworkElement Element, JObject Info);

    /// <summary>The Settings switch that decides whether an agent's change is shown first or lands under the user.</summary>
    public static bool ShowChanges => (Application.Current as App)?.McpShowChanges ?? false;

    /// <summary>The current system snapshot: the app's snapshot lines, parsed into a JSON object.</summary>
    public static Task<JObject> GetStateAsync() => OnUi(async () =>
    {
        string line = await SupportAppBridge.SnapshotAsync().ConfigureAwait(true);
        var state = new JObject();
        // Each line is "key: value", split at the first colon, so "Uptime: 3:12" keeps "3:12".
        // Lines without a colon, or starting with one, are skipped, and a repeated key keeps the
        // last value.
        foreach (string part in line.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            int at = part.IndexOf(':');
            if (at > 0) state[part[..at].Trim()] = part[(at + 1)..].Trim();
        }
        // Set after the loop, so these fields override any snapshot line with the same key.
        state["mcp_approval"] = McpConfirm.AutoApprove
            ? "auto: most changes run without a dialog; monitors, Windows, GPU, BIOS, Tools and quit_app still ask"
            : "manual: actions and important changes ask the user in the app";
        state["current_page"] = PageId(Shell?.McpCurrentPage());
        // An assembly without a version reports "".
        state["version"] = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
        return state;
    });

    /// <summary>Every page an agent can open: PageId, title, and what the page is for when the app has that line.</summary>
    public static Task<JObject> ListPagesAsync() => OnUi(() =>
    {
        var pages = new JArray();
        // Without a shell the list is empty rather than an error.
        foreach ((string nav, string title) in Shell?.McpPages() ?? Array.Empty<(string, string)>())
        {
            var item = new JObject { ["page"] = PageId(nav), ["title"] = title };
            // Pages missing from PageGuideKeys get no "about".
            if (PageGuideKeys.TryGetValue(nav, out string? key)) item["about"] = key.Get();
            pages.Add(item);
        }

        // The basic configurator has no tab of its own: it lives inside Basic Optimization.
        if (!pages.Any(p => (string?)p["page"] == "Configurator"))
            pages.Add(new JObject { ["page"] = "Configurator",
                ["title"] = SupportGuide.Polish() ? "Konfigurator" : "Configurator",
                ["about"] = "cfg_lead".Get() });
        // Wrapped in a task because OnUi takes async work.
        return Task.FromResult(new JObject { ["pages"] = pages });
    });

    /// <summary>What the app is, where everything lives and the rules an agent must follow. One call sets an agent up.</summary>
    public static async Task<JObject> GetGuideAsync()
    {
        JObject pages = await ListPagesAsync().ConfigureAwait(false);
        return new JObject
        {
            ["app"] = "LanneRen",
            ["what_it_is"] = "About_2".Get(),
            ["language"] = "About_3".Get("").StartsWith("Aktualna", StringComparison.Ordinal) ? "pl" : "en",
            ["pages"] = pages["pages"],
            ["simplest_path"] = "tour_end_body".Get(),
            ["rules"] = new JArray
            {
                "Ids are Page.ControlName from list_options. Never guess an id: list the page first.",
                "Changes go through the real control on the page, so the screen shows the new state. Read the value back from set_option.",
                "Options with needs_confirm=true and every run_action ask the user in the app. If the user declines, tell them and stop.",
                "PRO features (Optymalizacje Pro, Gry, Aplikacje, BIOS, GPU, overlay crosshair) need a PRO license: check get_app_state.pro.",
                "Options inside Basic and PRO can only be edited while that optimization is off (settable=false otherwise).",
                "BIOS is read-only: LanneRen never writes BIOS settings. Do not promise BIOS changes.",
                "Monitors: read them with get_monitors (refresh rates, VRR range, resolution, HDR, layout, Duplicate). Change them only with set_monitor (hz, resolution, hdr, scale, primary, mode), never set_option. The user allows it in the app, then Hz, resolution, primary and mode show a 15 s countdown and revert unless the user clicks Keep (Ctrl+Alt+Shift+Backspace reverts at once). Read back with get_monitors. Monitor overclock is never done by an agent.",
                "Dual PC streaming: recommend the capture card as a second display in Duplicate mode (Monitors page: capture card > Display mode > Duplicate the gaming monitor, gaming monitor set as primary at max Hz), not passthrough, so the gaming monitor keeps its max refresh rate. Both on the same graphics card. get_monitors marks capture cards with capture_card=true.",
                "Hardware and FPS from games: get_pc. Temperatures, RAM slots, drivers and device problems: get_pc_details. Benchmark scores and stability tests: get_benchmark_results. Read before giving hardware advice; never start a benchmark, the user does it.",
                "Games and Apps (PRO): list_games / list_apps (installed by default) show functions and optimization state; open_game / open_app open one and return its card's buttons and options. Optimizing a game is run_action on its Optimize button, which the user confirms.",
                "BIOS Optimization (PRO): get_bios_tune reads the diagnosis, the open session and its planned changes. It is a suggestion only: say so, advise consulting someone who knows tuning (otherwise at the user's own risk) and a phone photo of the BIOS reset steps first. Use open=guide to show the configurator.",
                "PRO lists: get_process_usage first (light, one short sample) to see what really eats CPU or RAM, then get_pro_lists and set_pro_list. Suspend (freeze while gaming) suits heavy background apps the user keeps open; kill only things not needed while gaming (never chat or voice the user is using, never anything protected). Explain each choice and ask before changing.",
                "Confirmations: get_app_state.mcp_approval says manual or auto. In auto most changes run without a dialog, but monitors, Windows, GPU, BIOS, Tools and quit_app always ask.",
                "GPU tab (PRO): read it with get_gpu_status only. Never change GPU tuning (power limit %, core / memory offset, core clock limit Undervolt BETA, fan % or AUTO, AMD / Intel Arc tuning BETA, profiles): the user does it on the GPU tab after a load test. Do not set_option or run_action on OptimizeGpu.",
                "Monitors tab: the EDID editor and monitor overclock (PRO) are never used by an agent; point the user to Monitors and explain the safe trial.",
                "Window zones (Tools, PRO, BETA, like PowerToys FancyZones): get_zones / set_zones for on/off and a monitor's layout; editing zones, digits and shortcuts is in Tools > Window zones.",
                "Apps (PRO): the AMD Software card (functions token amdcp, BETA on AMD GPUs) sets Radeon Anti-Lag, Chill, Boost, AFMF, RSR, Enhanced Sync, VSync, FRTC, MLAA, tessellation, anisotropic filtering and Image Sharpening through the signed SwAmdTune.exe; it is not GPU overclocking. New catalog apps: Brave, Opera, Opera GX, Wallpaper Engine, SteelSeries GG, Medal, AMD Software (list_apps / open_app).",
                "Beta optimizations (games / apps marked beta): after Optimize the app asks the player a few short questions; answers help us check what we cannot measure. Skip asks again after 7 days.",
                "Tools tab Windows tiles: turn off hibernation (frees hiberfil.sys, also turns off Fast startup), turn off reserved storage (~7 GB), repair after a custom OS (AtlasOS, ReviOS...), turn off Fault Tolerant Heap, Clean Windows (looks only, not FPS; Explorer restarts). They change Windows: explain and let the user confirm.",
                "Overlay browser (PRO): Alt+I opens it over the game; the tray Browser item opens a desktop window. Tabs, history, bookmarks, saved passwords (Windows DPAPI). Agents do not read or fill it.",
                "Settings > MCP 'Switch to the changed option' is off by default: changes run in the background and the user stays where they are; use highlight only when the user asks where something is.",
                "When the user asks where something is, use highlight instead of describing the path.",
                "Answer in the user's language. Use the names shown in the app (labels from list_options).",
            },
            ["help"] = new JObject
            {
                ["guide_url"] = "tour_help_url".Get("https://support.example/pl/co-i-jak/"),
                ["discord"] = "https://chat.support.example",
            },
        };
    }

    /// <summary>Opens a page (so the tools work there) and returns everything on it an agent can use.</summary>
    public static Task<JObject> ListOptionsAsync(string page) => OnUi(async () =>
    {
        (FrameworkElement? root, Action restore) = await ReachAsync(page).ConfigureAwait(true);
        if (root == null) return Error($"Unknown page: {page}. Call list_pages.");
        var items = new JArray(Discover(root, NavName(page)).Select(f => f.Info));
        // The option info is already copied into JSON, so the page can be put back before
        // replying.
        restore();
        var result = new JObject { ["page"] = PageId(NavName(page)), ["options"] = items };
        if (NavName(page) == "Menu_Monitors")
            result["note"] = "Monitor settings are not options here: read them with get_monitors and change them with set_monitor.";
        return result;
    });

    /// <summary>Opens the page and highlights the control there.</summary>
    public static Task<JObject> HighlightAsync(string target) => OnUi(async () =>
    {
        (string tabTag, string rest) = SplitId(target);
        FrameworkElement? root = await OpenAsync(tabTag).ConfigureAwait(true);
        if (root == null) return Error($"Unknown page: {tabTag}");
        // Monitor ids open their page but highlight nothing here, since they are not named
        // controls.
        if (rest.Length > 0 && !McpMonitorSet.TryParseId(target, out _, out _))
        {
            // Checked first so a wrong name returns an error instead of a silent highlight.
            if (root.FindName(rest) is not FrameworkElement)
                return Error($"No control {rest} on {tabTag}. Call list_options.");
            Shell?.McpHighlight(NavName(tabTag), rest);
        }
        return new JObject { ["ok"] = true, ["shown"] = target };
    });

    // ---------- Set an option ----------

    /// <summary>Sets a switch, box or combo through its own control, so the screen and the saved settings follow on their own.</summary>
    public static Task<JObject> SetOptionAsync(string id, JToken value, bool preConfirmed = false)
    {
        return OnUi(async () =>
        {
            // Monitor ids are handled by McpMonitorSet, apart from the option catalogue.
            if (McpMonitorSet.TryParseId(id, out string tag, out string key))
                return await McpMonitorSet.SetAsync(key, tag, value.ToString(), preConfirmed).ConfigureAwait(true);

            (Found? found, string asked, Action restore) = await FindAsync(id).ConfigureAwait(true);
            // restore runs on every exit, including declines and errors, so a peeked page is
            // always put back.
            try
            {
                if (found == null) return Error(asked);
                JObject info = found.Info;
                // Checked before the kind, so a disabled button reports its note rather than the
                // run_action hint.
                if (!info.Value<bool>("settable"))
                    return Error(info.Value<string>("note") ?? "This option can't be changed from here.");
                if (info.Value<string>("kind") == "action") return Error("This is a button. Use run_action.");

                string name = info.Value<string>("label") ?? id;
                // Strings are shown bare in the dialog; other values as compact JSON, e.g. true as
                // "true".
                string display = value.Type == JTokenType.String ? (string)value! : value.ToString(Formatting.None);
                (string tab, string controlName) = SplitId(id);

                // Anything that can override an option and break the user's game needs a yes first.
                bool ask = !preConfirmed && info.Value<bool>("needs_confirm");
                // Only controls marked needs_confirm reach this dialog. alwaysForSystem makes
                // Tools, Windows, GPU and BIOS ask even on auto-approve.
                if (ask && !await McpConfirm.AskAsync(string.Format("mcp_confirm_set".Get(), name, display),
                                                      alwaysForSystem: AlwaysAskPages.Contains(NavName(tab))))
                    return Error("The user declined the change.");

                string? apply = Apply(found.Element, value);
                if (apply != null) return Error(apply);
                if (ShowChanges) Shell?.McpHighlight(NavName(tab), controlName);
                await Task.Delay(250).ConfigureAwait(true); // so the switch really lands before we read it back

                // Read from the control after the change, so the reply shows what really landed,
                // e.g. a clamped slider value.
                return new JObject { ["ok"] = true, ["id"] = id, ["label"] = name, ["value"] = ReadValue(found.Element) };
            }
            finally { restore(); }
        });
    }

    /// <summary>Presses a button on its page, exactly as the user would.</summary>
    public static Task<JObject> RunActionAsync(string id, bool preConfirmed = false) => OnUi(async () =>
    {
        (Found? found, string asked, Action restore) = await FindAsync(id).ConfigureAwait(true);
        try
        {
            if (found == null) return Error(asked);
            FrameworkElement element = found.Element;
            if (element is not ButtonBase button) return Error("Not a button. Use set_option.");
            // Checked before asking, so the user is never asked to approve a press that cannot
            // happen.
            if (!button.IsEnabled) return Error("The button is disabled right now.");
            string name = found.Info.Value<string>("label") ?? id;

            (string tabTag, string controlName) = SplitId(id);
            // Unlike set_option, the highlight comes before the dialog, so the user sees which
            // button is meant.
            if (ShowChanges) Shell?.McpHighlight(NavName(tabTag), controlName);

            if (!preConfirmed && !await McpConfirm.AskAsync(string.Format("mcp_confirm_run".Get(), name),
                                                            alwaysForSystem: AlwaysAskPages.Contains(NavName(tabTag))))
                return Error("The user declined the action.");

            // The press goes through the automation Invoke pattern, so the button's own click
            // handling runs. An existing peer is reused, otherwise one is created.
            var peer = FrameworkElementAutomationPeer.FromElement(button)
                       ?? FrameworkElementAutomationPeer.CreatePeerForElement(button);
            if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke) invoke.Invoke();
            else return Error("This button can't be pressed from here.");

            // The reply only says the button was invoked; it does not wait for whatever the press
            // starts.
            return new JObject { ["ok"] = true, ["id"] = id, ["label"] = name, ["ran"] = name };
        }
        finally { restore(); }
    });

    /// <summary>
    /// What PageTag.ControlName already shows, but only when its page has been opened: never a page
    /// walk, because this runs while the tool list is being built. Otherwise "" and the app name stays.
    /// </summary>
    public static string LabelIfLoaded(string id)
    {
        // Any failure here only means the app name is kept, so every exception becomes "".
        try
        {
            (string tabTag, string name) = SplitId(id);
            // Only a page that is already loaded is used; no navigation happens while the tool
            // list is built.
            FrameworkElement? root = Shell?.McpLoadedPage(NavName(tabTag));
            if (root == null || name.Length == 0) return "";
            return Discover(root, NavName(tabTag)).FirstOrDefault(f => f.Element.Name == name)?.Info.Value<string>("label") ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// The restore action comes back even on failure, so the caller's finally can always run it.
    /// </summary>
    private static async Task<(Found? found, string asked, Action restore)> FindAsync(string id)
    {
        (string tabTag, string name) = SplitId(id);
        // No page was reached, so there is nothing to restore.
        if (name.Length == 0) return (null, "Id must be Page.ControlName (from list_options).", Nothing);

        (FrameworkElement? root, Action restore) = await ReachAsync(tabTag).ConfigureAwait(true);
        if (root == null) return (null, $"Unknown page: {tabTag}", restore);

        Found? found = Discover(root, NavName(tabTag)).FirstOrDefault(f => f.Element.Name == name);
        return found == null
            ? (null, $"No control {name} on {tabTag}. Call list_options.", restore)
            : (found, "", restore);
    }

    /// <summary>
    /// Shared no-op restore for paths that changed nothing.
    /// </summary>
    private static void Nothing() { }

    // ---------- Reaching a page ----------

    /// <summary>Opens a page, shows it (unless changes are meant to stay in the background), and returns its root with an action that puts things back.</summary>
    private static async Task<(FrameworkElement?, Action)> ReachAsync(string page)
    {
        // With ShowChanges on, the page is opened for real and left open. Otherwise it is peeked,
        // and the shell's own restore puts the view back.
        if (ShowChanges)
        {
            FrameworkElement? visible = await OpenAsync(page).ConfigureAwait(true);
            return (visible, Nothing); // the user asked for it, so the page stays where the user can see it
        }
        AppShell? shell = Shell;
        return shell == null ? (null, Nothing) : await shell.McpPeekPageAsync(NavName(page)).ConfigureAwait(true);
    }

    // ---------- Discovery ----------

    /// <summary>Everything on the live page an agent can see. Guessing is never needed: ids come from here.</summary>
    internal static JArray VisibleOptions(FrameworkElement root, string nav)
        => new(Discover(root, nav).Where(f => f.Info.Value<bool>("visible")).Select(f => f.Info));

    private static List<Found> Discover(FrameworkElement root, string nav)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<Found>();

        foreach (DependencyObject node in Walk(root))
        {
            if (node is not FrameworkElement fe || string.IsNullOrEmpty(fe.Name)) continue;
            // The first element with a given name wins, even if a later filter then drops it.
            // Because the walk is breadth-first, that is the one closest to the page root.
            if (!seen.Add(fe.Name)) continue;
            if (fe.Name.StartsWith("Menu_", StringComparison.Ordinal)) continue;
            if (fe.Name.Contains("CatNav", StringComparison.Ordinal)) continue;

            // Options on the MCP Server card itself are not options anyone is changing for an agent.
            if (McpOwnControls.Contains(fe.Name)) continue;

            // Buttons named ...Toggle are skipped, and so is any control that is not the one the page finds by its name.
            if (fe is ButtonBase && fe.Name.EndsWith("Toggle", StringComparison.Ordinal)) continue;
            // Only elements that the page resolves by this exact name are kept. HighlightAsync and
            // McpHighlight look controls up by name, so a listed id always points at the same
            // element.
            if (root.FindName(fe.Name) != fe) continue;

            // Arm order matters here. The checks below rely on GameDropList, CheckBox and
            // RadioButton also being ButtonBase. CheckBox derives from ToggleButton, so those arms
            // must stay above the ButtonBase arm or they would be listed as actions.
            string? kind = fe switch
            {
                GameDropList => "choice",
                ToggleSwitch => "toggle",
                CheckBox => "checkbox",
                ComboBox => "choice",
                Slider => "number",
                _ when fe is RadioButton => null,
                _ when fe is ButtonBase => "action",
                _ => null,
            };
            if (kind == null) continue;

            (string label, string description) = LabelFor(fe);
            // Controls without a label are not listed, so FindAsync cannot reach them by id
            // either.
            if (label.Length == 0) continue;

            bool visible = IsShown(fe);
            // Elements that are not a Control have no IsEnabled and count as enabled.
            bool enabled = fe is not Control c || c.IsEnabled;
            // ClickOnly is only honoured for checkboxes.
            bool clickOnly = fe is CheckBox && ClickOnly.Contains(fe.Name);
            bool settable = enabled && !clickOnly;
            string? note = !enabled ? "Disabled right now (e.g. the optimization is running or it needs PRO)."
                         : clickOnly ? "Applies only on a real click: highlight it and ask the user to click."
                         : null;

            var info = new JObject
            {
                ["id"] = $"{PageId(nav)}.{fe.Name}",
                ["kind"] = kind,
                ["label"] = label,
                ["value"] = ReadValue(fe),
                ["settable"] = settable,
                ["needs_confirm"] = kind == "action" || SystemPages.Contains(nav) || ConfirmControls.Contains(fe.Name),
                ["visible"] = visible,
            };
            if (description.Length > 0) info["description"] = description;
            if (note != null) info["note"] = note;
            if (fe is ComboBox combo)
                info["choices"] = new JArray(combo.Items.Select(ItemText));
            if (fe is GameDropList drop)
                info["choices"] = new JArray(Enumerable.Range(0, drop.ItemCount).Select(drop.GetText));
            if (fe is Slider slider) { info["min"] = slider.Minimum; info["max"] = slider.Maximum; }

            found.Add(new Found(fe, info));
        }
        return found;
    }

    /// <summary>Breadth-first so labels are found closest to the control first.</summary>
    private static IEnumerable<DependencyObject> Walk(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            DependencyObject node = queue.Dequeue();
            // Yielded before its children are queued, so a caller that stops early never walks the
            // rest of the tree.
            yield return node;
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>True when the control and everything holding it are visible.</summary>
    private static bool IsShown(FrameworkElement fe)
    {
        DependencyObject walk = fe;
        // Climbs until the parent is no longer a UIElement; any collapsed ancestor hides the
        // control.
        while (walk is UIElement element)
        {
            if (element.Visibility != Visibility.Visible) return false;
            walk = VisualTreeHelper.GetParent(walk);
        }
        return true;
    }

    /// <summary>What a person calls this control: its automation name or its own text, falling back to the line next to it.</summary>
    private static (string, string) LabelFor(FrameworkElement fe)
    {
        string automation = AutomationProperties.GetName(fe) ?? "";

        // Buttons carry their own text; a heading close by is put in front of it when it says something else.
        if (fe is ButtonBase button and not GameDropList)
        {
            string own = string.Join(" ", ContentTexts(button.Content)).Trim();
            if (own.Length > 0)
            {
                (string heading, string help) = NearbyTexts(fe, automation, 2);
                // A heading equal to the button text, ignoring case, is not repeated. With heading
                // "Game mode" and button "Apply", the label is "Game mode: Apply".
                bool prefixed = heading.Length > 0 && !heading.Equals(own, StringComparison.OrdinalIgnoreCase);
                // A description is given only when a heading was put in front; a bare button text
                // gets none.
                return (prefixed ? $"{heading}: {own}" : own, prefixed ? help : "");
            }
        }
        return NearbyTexts(fe, automation, 5);
    }

    /// <summary>
    /// The texts standing closest to the control: the page's line (AutomationProperties) or the first text found, and the
    /// helper line after it. The search walks up at most maxDepth parents and stops at the first one holding any usable text;
    /// texts inside the control, inside another button, in a hidden panel or next to another kind of control are skipped.
    /// </summary>
    private static (string Label, string Description) NearbyTexts(FrameworkElement fe, string own, int maxDepth)
    {
        DependencyObject? node = VisualTreeHelper.GetParent(fe);
        // Each level widens the search to one parent higher. The first level holding any usable
        // text ends the search. Buttons look 2 levels up, everything else 5.
        for (int level = 0; level < maxDepth && node != null; level++)
        {
            var found = WalkInOrder(node).OfType<TextBlock>()
                .Where(t => !(IsInside(t, fe) || InOtherButton(t, node) || HiddenBelow(t, node) || LabelOfOther(t, fe)))
                .Select(t => (t.Text ?? "").Trim())
                .Where(t => t.Length > 1 && !double.TryParse(t, out _))
                .Distinct().Take(2).ToList();

            // An automation name always wins as the label. The second text found is still used as
            // the description.
            if (found.Count > 0) return (own.Length > 0 ? own : found[0], found.Count > 1 ? found[1] : "");
            node = VisualTreeHelper.GetParent(node);
        }
        return (own, "");
    }

    /// <summary>Walk in visual-tree order: the node first, then each child's subtree in turn.</summary>
    private static IEnumerable<DependencyObject> WalkInOrder(DependencyObject node)
    {
        yield return node;
        int n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++)
            foreach (DependencyObject child in WalkInOrder(VisualTreeHelper.GetChild(node, i)))
                yield return child;
    }

    /// <summary>The words shown on content: plain text, or the text bits inside a panel (a stack holding an icon and words).</summary>
    private static IEnumerable<string> ContentTexts(object? content)
    {
        switch (content)
        {
            case string text when !string.IsNullOrWhiteSpace(text): yield return text.Trim(); break;
            case TextBlock block when !string.IsNullOrWhiteSpace(block.Text): yield return block.Text!.Trim(); break;
            case Panel panel:
                foreach (UIElement child in panel.Children)
                    foreach (string text in ContentTexts(child)) yield return text;
                break;
            case Border border:
                foreach (string text in ContentTexts(border.Child)) yield return text;
                break;
            case ContentControl control:
                foreach (string text in ContentTexts(control.Content)) yield return text;
                break;
        }
    }

    /// <summary>True when the walk from a text up to stopAt passes through a button: the text belongs to that button.</summary>
    private static bool InOtherButton(DependencyObject text, DependencyObject stopAt)
    {
        DependencyObject? parent = VisualTreeHelper.GetParent(text);
        while (parent != null && parent != stopAt)
        {
            if (parent is ButtonBase) return true;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return false;
    }

    /// <summary>True when a collapsed (not visible) element holds the text below stopAt.</summary>
    private static bool HiddenBelow(DependencyObject text, DependencyObject stopAt)
    {
        // The walk starts at the text itself, so a collapsed TextBlock is skipped too; stopAt
        // itself is not checked.
        for (DependencyObject? walk = text; walk != null && walk != stopAt; walk = VisualTreeHelper.GetParent(walk))
            if (walk is UIElement element && element.Visibility != Visibility.Visible) return true;
        return false;
    }

    /// <summary>True when the text sits in a panel next to some other option control, so it is that control's label.</summary>
    private static bool LabelOfOther(DependencyObject text, FrameworkElement fe)
    {
        // When fe itself sits in this panel, the panel is fe's own row and its text is not another
        // control's label.
        if (VisualTreeHelper.GetParent(text) is not Panel panel || IsInside(fe, panel)) return false;
        return panel.Children.Any(c => c is GameDropList or ComboBox or ToggleSwitch or Slider or CheckBox);
    }

    private static bool IsInside(DependencyObject child, DependencyObject ancestor)
    {
        for (DependencyObject? walk = child; walk != null; walk = VisualTreeHelper.GetParent(walk))
            if (walk == ancestor) return true;
        return false;
    }

    // ---------- Values ----------

    private static JToken ReadValue(FrameworkElement fe) => fe switch
    {
        GameDropList drop => drop.SelectedText.Trim(),
        ToggleSwitch toggle => toggle.IsOn,
        CheckBox check => check.IsChecked ?? false,
        ComboBox combo => combo.SelectedItem == null ? JValue.CreateNull() : ItemText(combo.SelectedItem),
        Slider slider => slider.Value,
        _ => JValue.CreateNull(),
    };

    /// <summary>The visible words of a combo item: the text of a ComboBoxItem's content, or the item's own text.</summary>
    private static string ItemText(object item)
        => item is ComboBoxItem row ? row.Content?.ToString() ?? "" :
           item?.ToString() ?? "";

    private static string? Apply(FrameworkElement fe, JToken value)
    {
        if (fe is GameDropList drop)
        {
            string wanted = value.ToString().Trim();
            var names = Enumerable.Range(0, drop.ItemCount).Select(i => drop.GetText(i).Trim()).ToList();
            int match = names.FindIndex(t => string.Equals(t, wanted, StringComparison.OrdinalIgnoreCase));
            // The index fallback only runs after no name matched. A choice whose text is "2" wins
            // over index 2, and "-1" or an index past the end still gives the error.
            if (match < 0 && int.TryParse(wanted, out int numeric) && numeric >= 0 && numeric < names.Count) match = numeric;
            if (match < 0) return $"Unknown choice. Pick one of: {string.Join(", ", names)}";
            drop.SetSelectedIndex(match, raise: true);
            return null;
        }

        switch (fe)
        {
            case ToggleSwitch toggle:
                if (!TryBool(value, out bool on)) return "Expected true/false.";
                toggle.IsOn = on;
                return null;
            case CheckBox check:
                if (!TryBool(value, out bool set)) return "Expected true/false.";
                check.IsChecked = set;
                return null;
            case ComboBox combo:
            {
                string wanted = value.ToString().Trim();
                var names = combo.Items.Select(ItemText).ToList();
                // Item texts are trimmed and compared ignoring case.
                int match = names.FindIndex(t => string.Equals(t.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
                // Same rule as the drop list: the name match first, then a zero-based index in
                // range.
                if (match < 0 && int.TryParse(wanted, out int numeric) && numeric >= 0 && numeric < combo.Items.Count) match = numeric;
                if (match < 0) return $"Unknown choice. Pick one of: {string.Join(", ", combo.Items.Select(ItemText))}";
                combo.SelectedIndex = match;
                return null;
            }
            case Slider slider:
                // Invariant culture, so "1.5" parses the same on a Polish Windows where the comma
                // is the decimal sign.
                if (!double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return "Expected a number.";
                // Out-of-range numbers are clamped, not rejected: 150 on a 0..100 slider becomes
                // 100, and the read-back reports 100.
                slider.Value = Math.Clamp(number, slider.Minimum, slider.Maximum);
                return null;
        }
        return "This control can't be set.";
    }

    private static bool TryBool(JToken value, out bool on)
    {
        string text = value.ToString().Trim().ToLowerInvariant();
        // Both Polish and English words are accepted. For example, "Tak" becomes "tak" and means
        // true. Anything unknown, such as "maybe", sets on to false and returns false.
        on = text is "true" or "on" or "1" or "yes" or "tak";
        return on || text is "false" or "off" or "0" or "no" or "nie";
    }

    // ---------- Plumbing ----------

    private static AppShell? Shell => (App.ResolveMainWindow())?.AppShell;

    private static string NavName(string? page)
    {
        string p = (page ?? "").Trim();
        // Idempotent: "Tools" and "Menu_Tools" both give "Menu_Tools"; null or blank gives
        // "Menu_".
        return p.StartsWith("Menu_", StringComparison.Ordinal) ? p : $"Menu_{p}";
    }

    private static string PageId(string? nav)
    {
        string p = nav ?? "";
        // The reverse of NavName: "Menu_Tools" gives "Tools", and a name without the prefix is
        // returned as it is.
        return p.StartsWith("Menu_", StringComparison.Ordinal) ? p["Menu_".Length..] : p;
    }

    private static (string, string) SplitId(string id)
    {
        string value = (id ?? "").Trim();
        int dot = value.IndexOf('.');
        // Splits at the first dot: "Tools.A.B" gives ("Tools", "A.B"). Without a dot the name is
        // "", which callers treat as a page-only id.
        return dot < 0 ? (value, "") : (value[..dot], value[(dot + 1)..]);
    }

    private static async Task<FrameworkElement?> OpenAsync(string page)
    {
        AppShell? shell = Shell;
        return shell == null ? null : await shell.McpOpenPageAsync(NavName(page)).ConfigureAwait(true);
    }
    private static JObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

    /// <summary>Runs on the window's own thread, since that is where its controls live.</summary>
    private static Task<JObject> OnUi(Func<Task<JObject>> work)
    {
        // No main window yet gives an error instead of an exception.
        DispatcherQueue? queue = (App.ResolveMainWindow())?.DispatcherQueue;
        if (queue == null) return Task.FromResult(Error("The LanneRen window is not ready."));
        // Already on the window's thread, so the work runs directly rather than waiting behind the
        // queue.
        if (queue.HasThreadAccess) return work();

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside SetResult on the UI thread. Every failure becomes an error object, so the
        // returned task never faults on this path.
        var done = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TryEnqueue returns false when the queue refuses the work; the caller then gets the busy
        // error instead of a task that never finishes.
        if (!queue.TryEnqueue(async () =>
        {
            try { done.SetResult(await work().ConfigureAwait(true)); }
            catch (Exception e) { done.SetResult(Error(e.Message)); }
        })) done.SetResult(Error("The LanneRen window is busy."));
        return done.Task;
    }

    /// <summary>
    /// Text keys read with Get for each page's "about" line; pages not listed here have none.
    /// </summary>
    private static readonly Dictionary<string, string> PageGuideKeys = new(StringComparer.Ordinal)
    {
        ["Menu_Welcome"] = "tour_kokpit_body",
        ["Menu_Tools"] = "tour_tools_body",
        ["Menu_Fps"] = "tour_fps_body",
        ["Menu_Overlay"] = "tour_overlay_body",
        ["Menu_OptimizeStatus"] = "tour_basic_body",
        ["Menu_OptimizePro"] = "tour_pro_body",
        ["Menu_OptimizeGames"] = "tour_games_body",
        ["Menu_OptimizeApps"] = "tour_apps_body",
        ["Menu_OptimizeSystem"] = "tour_system_body",
        ["Menu_OptimizeBios"] = "tour_bios_body",
        ["Menu_OptimizeGpu"] = "tour_gpu_body",
        ["Menu_About"] = "tour_pc_body",
        ["Menu_Monitors"] = "nav_tip_monitors",
        ["Menu_Benchmark"] = "bench_lead",
        ["Menu_Configurator"] = "cfg_lead",
        ["Menu_Friends"] = "nav_tip_friends",
        ["Menu_Requests"] = "nav_tip_requests",
        ["Menu_AboutApp"] = "nav_tip_about",
        ["Menu_Account"] = "account_upgrade_lead",
        ["Menu_Counters"] = "tour_phone_body",
        ["Menu_Settings"] = "tour_settings_body",
        ["Menu_Support"] = "tour_support_body",
    };
}

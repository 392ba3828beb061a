using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Services.Mcp;

namespace lanneren.Services;

/// <summary>
/// The AI may point at the window's controls. A block looks like this and is
/// never drawn to the user:
///
///   ```sw-action
///   {"do":"show","nav":"Menu_OptimizePro","focus":"autostart_pro"}
///   ```
///
/// "show" brings the window forward and highlights one control that is already
/// there. "set" changes a control and asks first.
/// </summary>
public static class SupportGuide
{
    /// <summary>
    /// Lazy .*? stops at the first closing brace followed by the fence, so two blocks in one reply
    /// are not merged into one match.
    /// </summary>
    private static readonly Regex Fence = new Regex(
        @"```sw-action\s*(\{.*?\})\s*```", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>Set by MainWindow so a step can run off a background thread.</summary>
    public static Func<SupportGuideStep, Task<JObject>>? Handler;

    /// <summary>The user-visible part of an answer, and the step, if it had one.</summary>
    public static string Visible(string raw, out SupportGuideStep? step)
    {
        step = null;
        if (string.IsNullOrEmpty(raw)) return "";
        var match = Fence.Match(raw);
        if (!match.Success) return raw.Trim();

        step = Parse(match.Groups[1].Value);
        // Only the first fenced block is cut out and turned into a step; any later block stays in
        // the visible text. The text around the cut is joined and trimmed, so a reply that was
        // only a block becomes "".
        return (raw[..match.Index] + raw[(match.Index + match.Length)..]).Trim();
    }

    private static SupportGuideStep? Parse(string json)
    {
        try
        {
            // A root that is not an object, or a property that is not a string, throws and lands
            // in the catch below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var op = Str(root, "do");
            var nav = Str(root, "nav");
            var focus = Str(root, "focus");
            var value = Str(root, "value");
            // nav may be left out when focus itself says where the control is.
            // A tool or browser step lives on the tools menu; a generic id names
            // its menu before the dot.
            if (nav.Length == 0 && (IsTool(focus) || IsBrowser(focus))) nav = "Menu_Tools";
            // For a generic id such as "Gpu.Fan" this gives nav "Menu_Gpu". IsGeneric guarantees
            // exactly one dot, so IndexOf never returns -1 here.
            if (nav.Length == 0 && IsGeneric(focus)) nav = "Menu_" + focus[..focus.IndexOf('.')];
            // A step with no route to any screen is dropped rather than shown on the wrong page.
            if (nav.Length == 0)
            {
                return null;
            }

            // Any op other than "set", including a missing one, is treated as a harmless "show".
            if (op != "set") op = "show";
            // A set the control cannot take falls back to only showing it.
            if (op == "set" && !CanSet(focus, value)) op = "show";
            return new SupportGuideStep(op, nav, focus, value);
        }
        catch
        {
            // A step that does not parse means no guide is offered this turn.
            return null;
        }
    }

    /// <summary>An id of the form Menu.Control, one level deep.</summary>
    public static bool IsGeneric(string focus) => Regex.IsMatch(focus ?? "",
        @"^[A-Za-z]+\.[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// focus[5..] runs only after the prefix check succeeds, because &amp;&amp; short-circuits, so
    /// a short id never slices out of range.
    /// </summary>
    public static bool IsTool(string focus) =>
        (focus ?? "").StartsWith("tool:", StringComparison.Ordinal)
        && ToolShortcut.Ids.Contains(focus[5..]);

    /// <summary>
    /// The "is ... or ..." pattern binds to the slice, so exactly one of the listed eight suffixes
    /// is accepted.
    /// </summary>
    public static bool IsBrowser(string focus) =>
        (focus ?? "").StartsWith("browser:", StringComparison.Ordinal)
        && focus[8..] is "open" or "live" or "read" or "pin" or "freeze" or "close" or "unpin" or "activate";

    private static bool CanSet(string focus, string value)
    {
        // A tool step may only open the tool or place a shortcut; nothing else sets a tool.
        if (IsTool(focus)) return value is "open" or "shortcut";
        if (IsBrowser(focus))
            return focus == "browser:open"
                ? value.Length > 0 && value.Length <= 400
                : focus == "browser:read" && (value is "" or "active")
                  || int.TryParse(value, out var tab) && tab > 0 && tab < 100;
        if (IsGeneric(focus))
            return value.Length > 0 && value.Length <= 80 && ChatMayChange(focus);
        // Remaining ids are plain switches and take exactly "on" or "off".
        if (value is not ("on" or "off")) return false;
        return focus is "autostart_app" or "autostart_pro" or "autostart_basic"
            or "overlay" or "endtask" or "optimize_basic" or "optimize_pro" or "mobile" or "autostart_mobile";
    }

    /// <summary>
    /// GetString throws for numbers, booleans and objects, so a value like "value": 3 makes the
    /// whole step unparsable.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var item) ? (item.GetString() ?? "").Trim() : "";

    public static bool ChatMayChange(string focus) => ChatGpuGuard.MayChange(focus);

    /// <summary>Fire and forget from the chat. The caller never waits for the window.</summary>
    public static void Ask(SupportGuideStep step) => _ = AskAsync(step);

    /// <summary>Runs the step and returns the window's own answer.</summary>
    public static Task<JObject?> AskAsync(SupportGuideStep step)
    {
        // Handler is copied once so a reset between the null check and the call cannot null it
        // out.
        var handler = Handler;
        if (handler == null) return Task.FromResult<JObject?>(null);

        var dispatcher = App.ResolveMainWindow()?.DispatcherQueue;
        // With no window, or already on its thread, the handler runs directly; queuing from the UI
        // thread would only delay the step.
        if (dispatcher == null || dispatcher.HasThreadAccess) return handler(Normalize(step, ""));

        // Off the UI thread the step is queued to the window, and its answer
        // comes back through a completion source.
        var done = new TaskCompletionSource<JObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the queue refuses the callback the task completes with null, so a caller never waits
        // forever on a window that is shutting down.
        if (!dispatcher.TryEnqueue(async () =>
        {
            // A handler that throws still completes the task, with an ok:false object carrying the
            // message, so the chat side always gets an answer object.
            try { done.SetResult(await handler(Normalize(step, ""))); }
            catch (Exception ex) { done.SetResult(new JObject { ["ok"] = false, ["error"] = ex.Message }); }
        })) done.SetResult(null);
        return done.Task;
    }

    // Optimize ids the chat tends to name by a neighbour. around is the other
    // sentences of the same answer and is used only to catch a switch that was
    // named in a different sentence.
    public static SupportGuideStep Normalize(SupportGuideStep step, string around)
    {
        var focus = step.Focus;
        // "optimize_basic" becomes "optimize_pro" only when the surrounding text names Pro as a
        // whole word and never names basic in either language. "product" does not count as "pro".
        if (focus == "optimize_basic" && HasWord(around, "pro") && !MentionsBasic(around))
            focus = "optimize_pro";

        var nav = NavFor(focus);
        // A known control always gets its own menu; otherwise the step's nav stays.
        if (nav.Length == 0) nav = step.Nav ?? "";
        if (opOf(step.Do) == "set" && nav.Length == 0) nav = NavFor(focus);
        return new SupportGuideStep(opOf(step.Do), nav, focus, step.Value);
    }

    /// <summary>True when the loaded language file is Polish.</summary>
    public static bool Polish() => LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);

    public static string ConfirmTitle() => Polish() ? "Zmiana z czatu" : "Change from chat";

    public static string ConfirmBody(SupportGuideStep step)
    {
        var pl = Polish();
        if (McpMonitorSet.TryParseId(step.Focus, out _, out _))
            return McpMonitorSet.Describe(step.Focus, step.Value, pl);
        if (IsBrowser(step.Focus))
        {
            var tab = pl ? $"kartę {step.Value}" : $"tab {step.Value}";
            // Slicing at 8 drops "browser:". The default arm covers "live", the remaining suffix
            // that IsBrowser accepts.
            return step.Focus[8..] switch
            {
                "open" => pl ? $"Czat chce otworzyć w przeglądarce LanneRen: {step.Value}" : $"Chat wants to open in the LanneRen browser: {step.Value}",
                "read" => pl
                    ? $"Czat chce przeczytać tekst {(step.Value is "" or "active" ? "bieżącej karty" : $"karty {step.Value}")}. Fragment strony trafi do czatu jako Twoja wiadomość (bez stron z hasłem i płatności)."
                    : $"Chat wants to read the text of {(step.Value is "" or "active" ? "the current tab" : $"tab {step.Value}")}. A part of the page goes to the chat as your message (never pages with a password or payments).",
                "activate" => pl ? $"Czat chce przełączyć na {tab}." : $"Chat wants to switch to {tab}.",
                "close" => pl ? $"Czat chce zamknąć {tab}." : $"Chat wants to close {tab}.",
                "pin" => pl ? $"Czat chce przypiąć {tab}." : $"Chat wants to pin {tab}.",
                "unpin" => pl ? $"Czat chce odpiąć {tab}." : $"Chat wants to unpin {tab}.",
                "freeze" => pl ? $"Czat chce zamrozić {tab} (mniej pamięci)." : $"Chat wants to freeze {tab} (less memory).",
                _ => pl ? $"Czat chce obudzić {tab}." : $"Chat wants to wake {tab}.",
            };
        }
        if (IsTool(step.Focus))
        {
            var name = ToolName(step.Focus[5..], pl);
            return step.Value == "shortcut"
                ? (pl ? $"Czat chce dodać na pulpit skrót do: {name}." : $"Chat wants to put a desktop shortcut to: {name}.")
                : (pl ? $"Czat chce otworzyć: {name}. Nic się nie uruchomi bez Twojego kliknięcia w oknie narzędzia."
                      : $"Chat wants to open: {name}. Nothing runs before you click in the tool's window.");
        }
        if (IsGeneric(step.Focus))
        {
            // The name the control is known by; without it the part after the dot.
            var name = McpAppTools.LabelIfLoaded(step.Focus);
            // A generic id always has a dot, so the fallback name is the control part, e.g. "Fan"
            // for "Gpu.Fan".
            if (name.Length == 0) name = step.Focus[(step.Focus.IndexOf('.') + 1)..];
            if (step.Value == "run")
                return pl ? $"Czat chce kliknąć: „{name}”." : $"Chat wants to press: \"{name}\".";

            var word = step.Value switch
            {
                "on" or "true" => pl ? "włączone" : "on",
                "off" or "false" => pl ? "wyłączone" : "off",
                _ => step.Value,
            };
            return pl ? $"Czat chce ustawić „{name}” na: {word}." : $"Chat wants to set \"{name}\" to: {word}.";
        }
        var turnOn = step.Value == "on";
        // The current state is read live so the dialog states what would really change.
        var current = IsOn(step.Focus);
        var label = Label(step.Focus, pl);
        // End task has its own wording.
        if (step.Focus == "endtask")
            return pl ? $"Czat chce {(turnOn ? "dodać" : "zdjąć")} pozycję Zakończ zadanie na pasku zadań."
                      : $"Chat wants to turn End task on the taskbar {(turnOn ? "on" : "off")}.";
        return pl
            ? $"{label} jest teraz {(current ? "włączone" : "wyłączone")}. Czat chce to {(turnOn ? "włączyć" : "wyłączyć")}."
            : $"{label} is {(current ? "on" : "off")} now. Chat wants to turn it {(turnOn ? "on" : "off")}.";
    }

    public static string ConfirmYes(SupportGuideStep step)
    {
        var pl = Polish();
        if (IsTool(step.Focus))
            return step.Value == "shortcut" ? (pl ? "Dodaj skrót" : "Add shortcut") : (pl ? "Otwórz" : "Open");
        if (IsBrowser(step.Focus))
            return step.Focus == "browser:read" ? (pl ? "Udostępnij" : "Share") : step.Focus == "browser:open" ? (pl ? "Otwórz" : "Open") : (pl ? "Zrób" : "Do it");
        if (IsGeneric(step.Focus))
            return step.Value == "run" ? (pl ? "Uruchom" : "Run") : (pl ? "Zmień" : "Change");
        if (step.Focus == "endtask") return pl ? "Zmień" : "Change";
        return step.Value == "on" ? (pl ? "Włącz" : "Turn on") : (pl ? "Wyłącz" : "Turn off");
    }

    public static string ConfirmNo() => Polish() ? "Zostaw" : "Keep";

    // Names a person recognises for the tool ids; any other id is shown as it is.
    public static string ToolName(string id, bool pl) => id switch
    {
        "browser" => pl ? "Przeglądarka LanneRen" : "LanneRen browser",
        "uninstaller" => pl ? "Deinstalator" : "Uninstaller",
        "disk-analyzer" => pl ? "Analizator dysku" : "Disk analyzer",
        "process-killer" => pl ? "Zabójca procesów" : "Process killer",
        "task-manager" => pl ? "Menedżer zadań" : "Task manager",
        "ram-cleaner" => pl ? "Czyszczenie RAM" : "RAM cleaner",
        "shader-cache" => pl ? "Czyszczenie cache shaderów" : "Shader cache cleaner",
        "window-zones" => pl ? "Strefy okien" : "Window zones",
        "restore-point" => pl ? "Punkt przywracania" : "Restore point",
        "crash-log" => pl ? "Logi crash" : "Crash logs",
        "dns" => "DNS",
        _ => id,
    };

    /// <summary>Which navigation button owns the control.</summary>
    public static string NavFor(string focus) => focus switch
    {
        "autostart_basic" or "optimize_basic" => "Menu_OptimizeStatus",
        "optimize_pro" or "autostart_pro" => "Menu_OptimizePro",
        "overlay" => "Menu_Overlay",
        "autostart_app" or "autostart_mobile" or "mobile" => "Menu_Settings",
        "read" => "Menu_OptimizeGpu",
        "endtask" or "uninstall" or "crash" => "Menu_Tools",
        "info" or "uefi" or "pbo" or "ram" or "cpu" or "fan" => "Menu_OptimizeBios",
        "biostune" or "biostune_state" or "biostune_history" or "biostune_settings" => "Menu_OptimizeBios",
        _ => "",
    };

    private static string opOf(string op) => op == "set" ? "set" : "show";

    /// <summary>
    /// The Polish stem is matched as a substring to catch all inflections, such as podstawowa or
    /// podstawowej; "basic" must be a whole word.
    /// </summary>
    private static bool MentionsBasic(string text) =>
        text.Contains("podstawow", StringComparison.OrdinalIgnoreCase) || HasWord(text, "basic");

    private static bool HasWord(string text, string word) =>
        Regex.IsMatch(text ?? "", @"\b" + Regex.Escape(word) + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Read from the app, so the question names the real state.
    private static bool IsOn(string focus)
    {
        // Without the App instance every switch reads as off.
        if (Microsoft.UI.Xaml.Application.Current is not App app) return false;
        return focus switch
        {
            "autostart_app" => app.autostart,
            "autostart_pro" => app.autostartoptimizepro,
            "optimize_basic" => app.optimize,
            "optimize_pro" => app.optimizePro,
            "overlay" => app.OverlayHudEnabled,
            "mobile" => app._mobileServer?.CheckServerStatus() ?? false,
            "autostart_basic" => app.AutostartOptimize,
            "autostart_mobile" => app.AutostartMobileAppBool,
            _ => false,
        };
    }


    /// <summary>
    /// The chat's answer without the lines that offer to click or change something.
    /// </summary>
    public static string KnowledgeOnly(string shown)
    {
        if (string.IsNullOrWhiteSpace(shown)) return "";
        var kept = new List<string>();
        foreach (var line in shown.Replace("\r\n", "\n").Split('\n'))
            if (!IsClickOffer(line)) kept.Add(line);
        return Collapse(string.Join("\n", kept));
    }

    private static bool IsClickOffer(string line) => Regex.IsMatch(line ?? "",
        @"klikni[eę]c|one click|pode[sś]l|i'?ll send|i will send|chcesz włączyć|chcesz wyłączyć|want me to (turn|enable|switch)|should I (turn|enable)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// One reply everywhere the chat is shown: without the machine-state dump
    /// and the repeated result header.
    /// </summary>
    public static string Present(string shown)
    {
        shown = StripDump(shown);
        shown = Regex.Replace(shown, @"\bOPTYMALIZACJE\s+PRO\b",
            Polish() ? "Optymalizacje Pro" : "Pro optimizations",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // (?im) anchors ^ at each line; a leading "Done." line and the blank lines after it are
        // removed.
        shown = Regex.Replace(shown, @"(?im)^zrobione\.[^\n]*\n*", "");
        shown = Regex.Replace(shown, @"(?im)^done\.[^\n]*\n*", "");
        // Without Pro access a claim of turning something on is replaced by
        // the app's own answer.
        if (!HasPro() && ClaimsTurnOn(shown))
        {
            shown = StripClaim(shown);
            // The license answer always goes first; it stands alone if every line was a claim.
            shown = LicenseReply() + (shown.Length > 0 ? "\n\n" + shown : "");
        }

        return Collapse(shown);
    }

    public static bool HasPro()
    {
        // Without the App instance Pro is treated as absent, so turn-on claims get replaced.
        if (Microsoft.UI.Xaml.Application.Current is App app) return app.HasProCatalogAccess();
        return false;
    }

    /// <summary>The ids a plain install never turns on.</summary>
    public static bool NeedsPro(string focus) =>
        focus == "optimize_pro" || focus == "autostart_pro" || focus == "overlay" || focus == "endtask";

    public static string LicenseReply() => Polish()
        ? "Nie masz licencji PRO, więc tego nie włączam."
        : "You don't have a PRO license, so this stays off.";

    private static bool ClaimsTurnOn(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Both a turn-on word and a feature word are needed, so "enabled" alone in an unrelated
        // sentence keeps the reply intact.
        var flips = Regex.IsMatch(text, @"włączon|włączy|zrobione|turned on|enabled|i turned|i enabled",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var feature = Regex.IsMatch(text, @"optymaliz|nakładk|\bpro\b|overlay|zakończ zadanie|end task",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return flips && feature;
    }

    private static string StripClaim(string text)
    {
        var kept = new List<string>();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Per-line test: a line is dropped only when it has both parts itself.
            if (ClaimsTurnOn(line)) continue;
            kept.Add(line);
        }
        return string.Join("\n", kept).Trim();
    }

    private static string StripDump(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var kept = new List<string>();
        var skipping = false;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            // The header introduces the list; the lines after it are the dump.
            if (Regex.IsMatch(trimmed, @"^(aktualny stan|current state)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // The header line itself is also dropped.
                skipping = true;
                continue;
            }

            if (skipping)
            {
                // A blank line ends the dump; state lines and bullets belong to it.
                if (trimmed.Length == 0)
                {
                    skipping = false;
                    continue;
                }
                if (IsStateLine(trimmed) || trimmed.StartsWith("-", StringComparison.Ordinal) || trimmed.StartsWith("•", StringComparison.Ordinal)) continue;
                // The first line that is neither blank, a state line nor a bullet ends the dump
                // and is kept below, unless it is a state line.
                skipping = false;
            }

            // State lines are dropped even outside a dump block.
            if (!IsStateLine(trimmed)) kept.Add(line);
        }

        return string.Join("\n", kept);
    }

    // The machine report uses these names.
    private static bool IsStateLine(string trimmed) =>
        Regex.IsMatch(trimmed,
            @"^[-•*]?\s*(pro|optimize_basic|optimize_basic_autostart|optimize_pro|optimize_pro_autostart|overlay|mobile_server|mobile_autostart|app_autostart|gpu|gpu_tab|gpu_status|gpu_chat|zones|tool_open|browser|bios_tune|bios_tune_step|bios_tune_last|bios_tune_declared|bios_tune_measure|monitors|monitor_\d+|monitor_set)\s*:",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string Collapse(string text)
    {
        // Three or more newlines collapse to one blank line, e.g. "a\n\n\n\nb" becomes "a\n\nb".
        text = Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
        return text;
    }

    /// <summary>Names a person recognises, used in the chat and in the buttons.</summary>
    public static string Label(string focus, bool pl) => focus switch
    {
        "autostart_app" => pl ? "Autostart aplikacji" : "App autostart",
        "optimize_basic" => pl ? "Optymalizacja podstawowa" : "Basic optimization",
        "optimize_pro" => pl ? "Optymalizacja Pro" : "Pro optimization",
        "overlay" => pl ? "Nakładka" : "Overlay",
        "endtask" => pl ? "Zakończ zadanie na pasku" : "End task on the taskbar",
        "mobile" => pl ? "Serwer telefonu" : "Phone server",
        "autostart_basic" => pl ? "Autostart optymalizacji podstawowej" : "Basic autostart",
        "autostart_pro" => pl ? "Autostart optymalizacji Pro" : "Pro autostart",
        "autostart_mobile" => pl ? "Autostart serwera telefonu" : "Phone server autostart",
        _ => focus,
    };
}

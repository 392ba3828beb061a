/*
 * Builds a plain-text key/value snapshot of app state (feature toggles, mobile server, GPU tab,
 * BIOS tuning session, monitor and status tool lines, overlay agent line). When the MCP server is
 * enabled, it appends that snapshot to a support chat message inside a trailing sw-state fenced
 * block, and Strip removes such a block again. PackAsync calls SnapshotAsync, which gathers
 * everything from the App instance behind Application.Current plus the BIOS tuning store and tool
 * helpers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Views;
using lanneren.Services.BiosTune;
using lanneren.Services.Mcp;

namespace lanneren.Services;

/// <summary>Support chat: appends a compact app snapshot as a trailing sw-state block to the user message, and strips such a block from text.</summary>
public static class SupportAppBridge
{
    /// <summary>
    /// Lazily matches from the sw-state opener to the first closing fence; the $ anchor means only
    /// a block at the very end of the text is removed.
    /// </summary>
    private static readonly Regex Fence = new(@"```sw-state\s*[\s\S]*?```\s*$", RegexOptions.CultureInvariant);

    /// <summary>True while the MCP server is enabled in the app.</summary>
    public static bool McpEnabled => (Application.Current as App)?.McpServerEnabled ?? false;

    public static async Task<string> PackAsync(string userText)
    {
        if (!McpEnabled) return userText;
        var state = await SnapshotAsync().ConfigureAwait(true);
        if (state.Length == 0) return userText;
        // Trims the user's trailing whitespace and adds a blank line before the fence, in the
        // exact shape Fence matches, so Strip can undo it.
        return userText.TrimEnd() + "\n\n```sw-state\n" + state + "\n```";
    }

    public static string Strip(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // The final Trim removes the blank line that PackAsync left before the block.
        return Fence.Replace(text, "").Trim();
    }

    public static async Task<string> SnapshotAsync()
    {
        var m = Application.Current as App;
        var sb = new StringBuilder();
        // Without an App instance, the snapshot is a single line.
        if (m == null)
        {
            sb.AppendLine("app: brak");
            return sb.ToString().Trim();
        }
        sb.AppendLine("pro: " + Yn(m.HasProCatalogAccess()));
        sb.AppendLine("optimize_basic: " + Yn(m.optimize));
        sb.AppendLine("optimize_basic_autostart: " + Yn(m.AutostartOptimize));
        sb.AppendLine("optimize_pro: " + Yn(m.optimizePro));
        sb.AppendLine("optimize_pro_autostart: " + Yn(m.autostartoptimizepro));
        sb.AppendLine("overlay: " + Yn(m.OverlayHudEnabled));
        // A null mobile server is reported as off.
        var mobileUp = m._mobileServer?.CheckServerStatus() ?? false;
        sb.AppendLine("mobile_server: " + Yn(mobileUp));
        sb.AppendLine("mobile_autostart: " + Yn(m.AutostartMobileAppBool));
        sb.AppendLine("app_autostart: " + Yn(m.autostart));
        sb.AppendLine(PolishGpuLine());
        AppendBiosTune(sb);
        sb.AppendLine("monitor_set: on");
        sb.AppendLine("tool_open: on");
        // ChatLines runs on the thread pool; ConfigureAwait(true) resumes on the captured context
        // before App state is read again.
        sb.AppendLine(await Task.Run(McpMonitorTools.ChatLines).ConfigureAwait(true));
        sb.AppendLine(await Task.Run(McpStatusTools.ChatLines).ConfigureAwait(true));
        // If the overlay line fails, only that line is skipped.
        try { sb.AppendLine(OverlayWebCard.AgentStateLine()); } catch { /* ignore */ }
        return sb.ToString().Trim();
    }

    private static void AppendBiosTune(StringBuilder sb)
    {
        // An exception ends the BIOS section early, but lines already appended stay in the
        // snapshot.
        try
        {
            // Takes the first non-demo session in the order LoadSessions returns.
            var s = BiosTuneStore.LoadSessions().FirstOrDefault(x => !x.Demo);
            if (s == null) { sb.AppendLine("bios_tune: none"); return; }
            sb.AppendLine("bios_tune: " + s.Status + " (" + s.StartedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")");
            if (s.Status is "active" or "paused")
            {
                // Uses the latest log entry for the current stage, never stage 0; an empty title
                // adds no suffix.
                var curTitle = s.Log.LastOrDefault(l => l.Number == s.Step && l.Number > 0)?.Title ?? "";
                // Sub is shown one-based, so Sub 0 prints "step 1".
                sb.AppendLine("bios_tune_step: stage " + s.Step + "/" + 11 + (curTitle.Length > 0 ? " " + curTitle : "")
                    + " · step " + (s.Sub + 1) + " · screen " + s.Screen + " · attempt " + s.Attempt + "/2 · baseline_test " + (s.BaselineDone ? "passed" : "not yet"));
            }
            var last = s.Log.LastOrDefault(l => l.Result is "pass" or "fail" or "better" or "no_boot" or "skip");
            if (last != null)
            {
                var ch = last.Changes is { Count: > 0 } ? " [" + string.Join(", ", last.Changes.Select(c => c.Short + " " + c.From + "->" + c.To)) + "]" : "";
                var det = (last.Detail ?? "").Replace(Environment.NewLine, " ").Replace("\n", " ");
                // Detail is capped at 140 characters, so a 200-character detail becomes its first
                // 140 plus "…".
                if (det.Length > 140) det = det[..140] + "…";
                sb.AppendLine("bios_tune_last: " + last.Number + "." + last.Sub + " " + (last.MicroTitle.Length > 0 ? last.MicroTitle : last.Title) + " = " + last.Result + ch + (det.Length > 0 ? " · " + det : ""));
                // The measurement comes from the latest measured entry, which can be older than
                // last.
                var measured = s.Log.LastOrDefault(l => l.Measure != null);
                if (measured != null) sb.AppendLine("bios_tune_measure: " + BiosTuneMeter.Summary(measured.Measure));
            }
            var dec = BiosTuneStore.LoadDeclared();
            if (dec.Count > 0)
                sb.AppendLine("bios_tune_declared: " + string.Join(", ", dec.Where(kv => kv.Key != "kit").Select(kv => kv.Key + "=" + kv.Value.Value)));
        }
        catch { /* ignore */ }
    }

    private static string PolishGpuLine()
    {
        // Chooses Polish text when the localized About_3 string starts with "Aktualna", and
        // English otherwise.
        return LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal)
            ? "gpu_tab: jest. Opcje (zmienia tylko użytkownik): odczyt na żywo, limit mocy %, offset rdzenia i pamięci, limit zegara (Undervolt BETA), wentylator % albo AUTO, profile po teście, strojenie AMD / Intel Arc BETA."
            : "gpu_tab: present. Options (user only): live read, power limit %, core and memory offset, clock limit (Undervolt BETA), fan % or AUTO, profiles after a test, AMD / Intel Arc tuning BETA.";
    }

    private static string Yn(bool on) => on ? "on" : "off";
}

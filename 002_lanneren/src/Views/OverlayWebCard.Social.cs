using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanneren.Views;

// The chat's browser read (McpStatusTools' browser "read" and browser_read).
public sealed partial class OverlayWebCard : UserControl
{
    /// <summary>
    /// The visible text of a tab (1-based as AgentTabs lists it; 0 = the active tab) in a window
    /// (empty = the first open card), at most AgentReadChars characters. A page ChatPageGuard keeps
    /// private is not read.
    /// </summary>
    internal static async Task<JObject> AgentReadAsync(string window, int tab)
    {
        var c = AgentCard(window);
        if (c == null) return AgentError("No browser window open.");
        int index = tab > 0 ? tab - 1 : c._active;
        if (index < 0 || index >= c._tabs.Count) return AgentError($"No tab {tab}. Call browser_tabs.");
        var t = c._tabs[index];
        if (!AgentMayRead(t.Url)) return AgentError("This page is not shared with the chat (sign-in, payment or private page).");
        if (t.Web == null) return AgentError("The tab is not loaded. Activate it first.");
        string raw;
        try { raw = await t.Web.ExecuteScriptAsync("document.body ? document.body.innerText : ''"); }
        catch (Exception ex) { return AgentError("Could not read the page: " + ex.Message); }
        string text;
        try { text = JsonConvert.DeserializeObject<string>(raw) ?? ""; }
        catch (JsonException) { text = ""; }
        text = Regex.Replace(text, @"\s+", " ").Trim();
        bool cut = text.Length > AgentReadChars;
        return new JObject
        {
            ["ok"] = true, ["window"] = c._id, ["tab"] = index + 1, ["url"] = t.Url,
            ["title"] = t.Label?.Text ?? "", ["text"] = cut ? text[..AgentReadChars] : text, ["truncated"] = cut,
        };
    }
}

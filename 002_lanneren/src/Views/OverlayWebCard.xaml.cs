using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayWebCard : UserControl
{
    // ---- Agent tools. Every call acts on an open, non-Private card.
    static readonly Queue<DateTime> AgentOpens = new();
    const int AgentOpenMax = 5;            // bound tab creation by the (prompt-injectable) agent to this many per minute
    const int AgentReadChars = 1200;       // readable characters returned to the agent

    // Agent tab calls resolve onto AgentCards, which excludes Private cards.
    internal static bool AgentMayRead(string url) => ChatPageGuard.MayRead(url);
    // Open, non-Private cards — the agent's whole world.
    static IEnumerable<OverlayWebCard> AgentCards() => Open.Where(c => !c._gone && !c._private);
    // Resolve \"wv-1\" or \"chrome-1\" back to its card; an empty window means the first open card, desktop
    // windows before the overlay.
    static OverlayWebCard AgentCard(string window) =>
        string.IsNullOrWhiteSpace(window) ? AgentCards().OrderBy(c => c._overlay).FirstOrDefault() : AgentCards().FirstOrDefault(c => c._id == window);

    // The chat's `browser` tool: every open browser window with its tab rows, so the agent can act on tabs by
    // window id + tab position, and freeze/close an embedded tab that is eating power or memory.
    internal static JObject AgentTabs()
    {
        var windows = new JArray();
        // Desktop windows come first because false sorts before true, matching the order
        // AgentCard(null) picks from.
        foreach (var c in AgentCards().OrderBy(c => c._overlay))
        {
            windows.Add(new JObject
            {
                ["window"] = c._id,
                ["kind"] = c._overlay ? "alt+i overlay" : "desktop window",
                ["tabs"] = new JArray(c._tabs.Select((t, i) => new JObject
                {
                    ["n"] = i + 1,
                    ["title"] = t.Label.Text,
                    ["url"] = t.Url,
                    ["state"] = t.Web == null ? "not loaded" : t.Asleep ? "frozen" : t.Suspended ? "throttled" : "active",
                    ["pinned"] = t.Pinned,
                    ["active"] = i == c._active,
                }))
            });
        }
        // The note is null whenever any window is listed, so it only guides the agent when nothing
        // is open.
        return new JObject { ["ok"] = true, ["windows"] = windows, ["note"] = windows.Count == 0 ? "No browser window open; browser_open opens one." : null };
    }

    // ---- browser_state context line: one compact, token-cheap line the chat prepends to a browse/browser
    // turn so the model knows which tabs are open and what state each is in. AgentCard is the
    // card the agent acts on, so the line always describes a window it can address by id.
    internal static string AgentStateLine()
    {
        // A null window resolves to the first open card, desktop windows before the overlay, so
        // this line matches what AgentTab targets with no window id.
        var c = AgentCard(null);
        if (c == null || c._tabs.Count == 0) return "browser: closed";
        // Only the first eight tabs are named to keep the line short; a tab with a blank title
        // shows its URL instead.
        var names = c._tabs.Take(8).Select((t, i) => $"{i + 1} {(string.IsNullOrWhiteSpace(t.Label.Text) ? t.Url : t.Label.Text)} ({(t.Web == null ? "cold" : t.Asleep ? "frozen" : t.Suspended ? "throttled" : "live")})");
        // The trailing ellipsis marks that tabs past the eighth were left out.
        return $"browser: {(c._overlay ? "alt+i" : "window")}, tabs {string.Join(", ", names)}{(c._tabs.Count > 8 ? " …" : "")}";
    }

    // The chat's `browser` tool opens a tab the same way typing in the address bar does, with the same
    // search fallback — \"hi\" is a search, not a navigation.
    internal static JObject AgentOpen(string text, string window)
    {
        // A null text resolves like an empty one; only an empty resolved address is rejected, so
        // plain words go through the search fallback.
        var url = OverlayWebPrefs.Resolve(text ?? "");
        if (url.Length == 0) return AgentError("Empty address.");
        // Bound the tab-opening rate: this is the one browser action a hostile page can repeat blindly.
        var now = DateTime.UtcNow;
        while (AgentOpens.Count > 0 && now - AgentOpens.Peek() > TimeSpan.FromMinutes(1)) AgentOpens.Dequeue();
        // Five opens are allowed per rolling minute: the sixth call inside a minute of the first
        // is refused, and the refusal does not enqueue, so only accepted opens use up the budget.
        if (AgentOpens.Count >= AgentOpenMax)
            return AgentError("Too many tabs opened by the chat in a minute. Try again in a moment.");
        // The slot is taken before the card lookup, so an open that falls through to a new desktop
        // window still counts toward the limit.
        AgentOpens.Enqueue(now);
        var c = AgentCard(window);
        // With no open non-Private card, the URL goes to a fresh desktop window instead of
        // failing, so the agent can open a browser from nothing.
        if (c == null)
        {
            WebBrowserWindow.OpenUrl(url);
            return new JObject { ["ok"] = true, ["opened"] = url, ["window"] = "new desktop window" };
        }
        c.OpenTab(url, true, "live");
        return new JObject { ["ok"] = true, ["opened"] = url, ["window"] = c._id };
    }

    // The chat's `browser` tool: activate / close / pin / unpin / freeze / live a tab by its AgentTabs row.
    internal static JObject AgentTab(string window, int tab, string op)
    {
        var c = AgentCard(window);
        if (c == null) return AgentError("No browser window open.");
        // Tab numbers are 1-based as listed by AgentTabs, so tab 1 is index 0; zero, negatives and
        // numbers past the last tab are rejected.
        var index = tab - 1;
        if (index < 0 || index >= c._tabs.Count) return AgentError($"No tab {tab}. Call browser_tabs.");
        // The tab is read before the switch so pin, unpin, freeze and live act on the row the
        // agent named.
        var t = c._tabs[index];
        switch (op)
        {
            case "activate": c.Show(index); break;
            case "close": c.CloseTab(index); break;
            case "pin": c.SetTabPinned(t, true); break;
            case "unpin": c.SetTabPinned(t, false); break;
            case "freeze": c.SetMode(t, "freeze"); break;
            case "live": c.SetMode(t, "live"); break;
            // An unknown op returns before the success reply, so the agent is only told "done" for
            // a recognized op.
            default: return AgentError("Unknown op. Use activate, close, pin, unpin, freeze or live.");
        }
        return new JObject { ["ok"] = true, ["window"] = c._id, ["tab"] = tab, ["done"] = op };
    }

    static JObject AgentError(string message) => new() { ["ok"] = false, ["error"] = message };

    // The embedded chat, pinned to the card's right edge.
    Microsoft.UI.Xaml.Controls.Button _chatBtn;
    const double ChatWidth = 420;
    // The chat button for the header.
    Button ChatButton()
    {
        // The button is built once and reused on later calls; the automation id and Private check
        // are applied each time.
        _chatBtn ??= Icon("\uE8BD", "overlay_web_ai_chat", (_, _) => ToggleChat(), 34, 16);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_chatBtn, "WebAiChat");
        // Private cards offer no chat.
        if (_private) _chatBtn.Visibility = Visibility.Collapsed;
        return _chatBtn;
    }
    // A Grid (not Canvas) so the card keeps its unbounded-size Grid measure contract.
    UIElement ChatWrap(UIElement frame)
    {
        var all = new Grid();
        all.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        all.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        all.Children.Add(frame);
        Grid.SetColumn(_chatPanel, 1);
        all.Children.Add(_chatPanel);
        return all;
    }
    void ToggleChat()
    {
        // A Private card always closes the panel here, so even a direct toggle can never show chat
        // on it.
        if (_chatPanel.Visibility == Visibility.Visible || _private)
        {
            _chatPanel.Visibility = Visibility.Collapsed;
            // Clearing the child drops the chat view on close; each open builds a new header and
            // chat view.
            _chatPanel.Child = null;
            return;
        }
        // The header close button calls ToggleChat again, and since the panel is visible at that
        // point it takes the closing branch.
        var close = Icon("\uE711", "overlay_web_close_tab", (_, _) => ToggleChat(), 28, 11);
        var title = new TextBlock { Text = LangExtension.Get("overlay_web_ai_chat", null), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("SwFgBrush") };
        var head = new Grid { Padding = new Thickness(12, 6, 6, 6) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(title);
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(head);
        // The chat conversation alone, below the header.
        var support = new SupportV { ChatOnly = true, Margin = new Thickness(8, 0, 8, 8) };
        Grid.SetRow(support, 1);
        body.Children.Add(support);
        _chatPanel.Background = Brush("SwPanelBrush");
        _chatPanel.BorderBrush = Brush("SwCtlLineBrush");
        _chatPanel.BorderThickness = new Thickness(1);
        _chatPanel.Child = body;
        _chatPanel.Visibility = Visibility.Visible;
    }
    public event Action<bool> FullscreenChanged;
    public event Action<int> OpacityPreview;

    // Identity of this card's window: the embedded overlay or a desktop window.
    public string WindowId => _id;

    // Hand the tab row to the enclosing pane title bar: one strip of tabs, logo at the start and a
    // matching close at the end.
    internal UIElement TabBar => _tabsRow;
    internal UIElement TakeTabBar()
    {
        _chrome.Children.Remove(_tabsRow);
        // With the tab row removed, the first chrome row is set to zero height so no empty strip
        // is left.
        _chrome.RowDefinitions[0].Height = new GridLength(0);
        return _tabsRow;
    }
    // A desktop window keeps its own title bar and hands on only its close.
    internal Action CloseHost { set => _closeHost = value; }
    internal void AttachPaneChrome(Action close)
    {
        _closeHost = close;
        _tabsRow.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        _tabsRow.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY;
        // A new leading column holds the logo, so every existing child moves one column right to
        // keep its place.
        _tabsRow.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
        foreach (var e in _tabsRow.Children.OfType<FrameworkElement>()) Grid.SetColumn(e, Grid.GetColumn(e) + 1);
        _tabsRow.Children.Add(new Microsoft.UI.Xaml.Controls.Image { Source = EmbeddedAssets.GetBitmap("LanneRen-Logo-bubble.png", 0),
            Width = 14, Height = 14, Margin = new Thickness(8, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false });
        // A trailing auto column is added for the pane close button, which goes in the last
        // column.
        _tabsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var x = Icon("\uE8BB", "overlay_web_close_window", (_, _) => close(), 32, 12);
        AutomationProperties.SetAutomationId(x, "WebPaneClose");
        Grid.SetColumn(x, _tabsRow.ColumnDefinitions.Count - 1);
        _tabsRow.Children.Add(x);
    }
    internal string ActiveTitle => Active()?.Label.Text ?? "";
}

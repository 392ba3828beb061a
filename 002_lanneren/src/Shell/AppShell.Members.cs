using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Models;
using lanneren.Services;

namespace lanneren.Shell;

// The shell's helpers its other parts call: building a nav page, the support-guide answer, the
// server alert popup, the login-closed refresh, the trial prompt and the MCP element helpers.
public sealed partial class AppShell
{
    /// <summary>
    /// Arguments of the MCP tool call being run ("page", "name"), keyed by name. Nothing fills
    /// them yet, so lookups find nothing.
    /// </summary>
    private readonly Dictionary<string, string> _pendingToolArgs = new(StringComparer.Ordinal);

    private string? PendingToolArg(string name) => _pendingToolArgs.TryGetValue(name, out var v) ? v : null;

    private bool HasPendingToolArg(string name) => _pendingToolArgs.ContainsKey(name);

    /// <summary>
    /// Builds a nav page from its factory, adds it collapsed to the content host and caches it.
    /// A factory that throws is logged and gives false, so the shell stays on the page it shows.
    /// </summary>
    private bool TryCreatePanel(RadioButton radio, Func<UIElement> factory, out UIElement panel)
    {
        try
        {
            panel = factory();
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("AppShell.CreatePanel " + radio.Name, ex);
            panel = null!;
            return false;
        }
        panel.Visibility = Visibility.Collapsed;
        ContentHost.Children.Add(panel);
        _navPanels[radio] = panel;
        return true;
    }

    /// <summary>The support chat's answer: ok without a note, otherwise the note as the error text.</summary>
    private static JObject Guide(string? note) =>
        note is null ? new JObject { ["ok"] = true } : new JObject { ["ok"] = false, ["error"] = note };

    /// <summary>Shows one server alert in the alerts window.</summary>
    private void MenuShow(Alert alert) =>
        new Alerts(new List<Alert> { alert }, _hostWindow).Activate();

    /// <summary>
    /// The trial prompt: a dialog whose button opens the plans page. Nothing is started or
    /// extended here.
    /// </summary>
    private async void ShowTrialUpsellPrompt(TrialUpsellPromptKind kind, TimeSpan remaining = default)
    {
        if (XamlRoot is null || Application.Current is not App app) return;
        bool pl = IsPolishLanguage(app);
        string body = kind switch
        {
            TrialUpsellPromptKind.LessThan24h => pl
                ? "Okres próbny kończy się za " + TrialUpsellService.FormatRemaining(remaining) + "."
                : "Your trial ends in " + TrialUpsellService.FormatRemaining(remaining) + ".",
            _ => pl ? "Okres próbny się skończył." : "Your trial has ended.",
        };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "LanneRen PRO",
            Content = body,
            PrimaryButtonText = pl ? "Zobacz plany" : "See plans",
            CloseButtonText = pl ? "Później" : "Later",
        };
        try
        {
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                TrialUpsellService.OpenPurchase("trial_prompt_" + kind, kind != TrialUpsellPromptKind.Winback);
        }
        catch (Exception ex) { CrashProbe.Fail("TrialUpsellPrompt", ex); }
    }

    /// <summary>Brings the named element under root into view and gives it focus.</summary>
    private static void FocusElementByName(FrameworkElement root, string name)
    {
        if (FindElementByNameDeep(root, name) is not FrameworkElement target) return;
        CollapsibleSection.RevealAncestors(target);
        try { target.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.35 }); }
        catch { }
        if (target is Control c) c.Focus(FocusState.Programmatic);
    }

    /// <summary>The element with the given x:Name under root: its name scope first, then the visual tree.</summary>
    private static FrameworkElement? FindElementByNameDeep(FrameworkElement? root, string name)
    {
        if (root is null || string.IsNullOrEmpty(name)) return null;
        if (root.Name == name) return root;
        if (root.FindName(name) is FrameworkElement named) return named;
        return FindVisualChildren<FrameworkElement>(root).FirstOrDefault(f => f.Name == name);
    }

    /// <summary>Clicks an element the way the user would: a button is invoked, a switch or toggle flips.</summary>
    private static void McpClick(FrameworkElement target)
    {
        switch (target)
        {
            case ToggleSwitch ts:
                ts.IsOn = !ts.IsOn;
                break;
            case RadioButton rb:
                rb.IsChecked = true;
                break;
            case ToggleButton tb:
                tb.IsChecked = tb.IsChecked != true;
                break;
            case HyperlinkButton hb:
                new HyperlinkButtonAutomationPeer(hb).Invoke();
                break;
            case Button b:
                new ButtonAutomationPeer(b).Invoke();
                break;
            default:
                throw new InvalidOperationException("element is not clickable");
        }
    }

    /// <summary>"script.run": clicks the named script button on the Tools page.</summary>
    private static class McpToolsScript
    {
        public static async Task<JObject> RunAsync(string id, AppShell shell)
        {
            var (page, done) = await shell.McpPeekPageAsync("Menu_Tools");
            try
            {
                var target = FindElementByNameDeep(page, shell.PendingToolArg("name") ?? "")
                    ?? throw new InvalidOperationException("script not found");
                McpClick(target);
                return new JObject { ["ok"] = true, ["ran"] = target.Name, ["tool"] = id };
            }
            finally { done(); }
        }
    }

    /// <summary>"card.tap" clicks a named card on the page shown; "card.caption" reads its first text.</summary>
    private static class McpToolsCards
    {
        public static Task<JObject> RunAsync(string id, AppShell shell)
        {
            var page = shell.McpLoadedPage(shell.McpCurrentPage() ?? "")
                ?? throw new InvalidOperationException("page not loaded");
            var card = FindElementByNameDeep(page, shell.PendingToolArg("name") ?? "")
                ?? throw new InvalidOperationException("card not found");
            if (id == "card.tap")
            {
                McpClick(card);
                return Task.FromResult(new JObject { ["ok"] = true, ["tapped"] = card.Name });
            }
            var caption = FindVisualChildren<TextBlock>(card).Select(t => t.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "";
            return Task.FromResult(new JObject { ["ok"] = true, ["caption"] = caption.Trim() });
        }
    }

    /// <summary>
    /// The update banner's two settings, lines of the user data vault: PingMonitor (1 = check, the
    /// default) and the version the user last marked as seen.
    /// </summary>
    private sealed record UpdateBannerPrefs(int PingMonitor, string SeenupdateVersion)
    {
        public static UpdateBannerPrefs Load() => new(
            int.TryParse(lanneren.Engine.Management.UserDataVault.GetSettingValue("PingMonitor"), out var ping) ? ping : 1,
            lanneren.Engine.Management.UserDataVault.GetSettingValue("SeenupdateVersion") ?? "");
    }
}

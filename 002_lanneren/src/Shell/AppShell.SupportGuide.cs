/*
 * Carries out one chat-driven support-guide step. Do == "set" applies a change; any other value
 * only navigates and highlights. Routing depends on Focus: browser and tool targets, dotted option
 * ids, and plain page names. Page names switch the nav tab and call that page's Guide method.
 * Every path returns a JObject from Guide, and exceptions become a Guide result carrying their
 * message. WaitForAllDataLoadedAsync polls App.all_data_loaded before hiding the loading overlay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using lanneren.Services;
using lanneren.Services.Mcp;
using lanneren.Views;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        public async Task<JObject> SupportGuideAsync(SupportGuideStep step)
        {
            // The later checks compare Focus, Do, Value and Nav directly, so the step is
            // normalized first.
            step = SupportGuide.Normalize(step, "");
            var apply = step.Do == "set";
            // When ChatMayChange rejects the focus, a fixed refusal is returned, in Polish when
            // SupportGuide.Polish() is true.
            if (apply && !SupportGuide.ChatMayChange(step.Focus))
                return Guide(SupportGuide.Polish()
                    ? "Karty graficznej czat nie stroi. Zmień to sam w zakładce GPU."
                    : "The chat does not tune the graphics card. Change it yourself on the GPU tab.");

            try
            {
                if (apply && SupportGuide.IsBrowser(step.Focus))
                {
                    var web = step.Focus;
                    // Drops the first eight characters of Focus and passes the rest with Value to
                    // the browser step.
                    return await McpStatusTools.BrowserStepAsync(
                        web.Substring(8, web.Length - 8),
                        step.Value);
                }

                if (apply && SupportGuide.IsTool(step.Focus))
                {
                    var tool = step.Focus;
                    // Drops the first five characters of Focus. The shortcut flag is true only
                    // when Value is exactly "shortcut".
                    return await McpOpenToolsShortcutAsync(tool.Substring(5, tool.Length - 5),
                        step.Value == "shortcut");
                }

                // A dotted focus is an app option or action: "run" executes it, other set values
                // assign it, and a plain step only highlights it.
                if (step.Focus.Contains('.'))
                {
                    if (apply && step.Value == "run") return await McpAppTools.RunActionAsync(step.Focus, true);
                    if (apply) return await McpAppTools.SetOptionAsync(step.Focus, (JToken)step.Value, true);
                    return await McpAppTools.HighlightAsync(step.Focus);
                }

                var note = apply ? await CompleteSupportStepAsync(step) : null;
                // An applied step returns here without navigating when it produced a note or
                // ShowChanges is off. The exception is "endtask", which is handled below.
                if (apply && (note != null || !McpAppTools.ShowChanges) && step.Focus != "endtask")
                    return Guide(note);

                var nav = step.Nav;
                // Looks for the nav radio whose Tag string equals Nav. Without a match, only the
                // note is returned.
                var tab = EnumNavRadios().FirstOrDefault(r => (r.Tag as string) == nav);
                if (tab == null)
                    return Guide(note);

                // With ShowChanges off, the Tools page is guided through McpPeekPageAsync and its
                // select action instead of by checking the tab.
                if (step.Focus == "endtask" && apply && !McpAppTools.ShowChanges)
                {
                    var (instant, selectInstant) = await McpPeekPageAsync(nav);
                    if (instant is ToolsView tv0) tv0.GuideEndTask(step.Value);
                    selectInstant();
                    return Guide(instant is ToolsView ? null : "Tools page not ready");
                }

                tab.IsChecked = true;
                // Short pause after checking the tab, before the page is looked up in _navPanels
                // and guided.
                await Task.Delay(160);
                if (!_navPanels.TryGetValue(tab, out var page)) return Guide(note);
                switch (page)
                {
                    case OptimizeBiosV bios:
                        bios.Guide(step.Focus);
                        break;
                    case OptimizeGpuV gpu:
                        // An empty focus on the GPU page becomes "read".
                        gpu.Guide(string.IsNullOrWhiteSpace(step.Focus) ? "read" : step.Focus);
                        break;
                    case ToolsView tools:
                    {
                        // This is reached for an applied "endtask" only when ShowChanges is on.
                        if (apply && step.Focus == "endtask")
                            tools.GuideEndTask(step.Value);
                        // Maps the focus to the tile name that PulseSearchTarget highlights. Other
                        // focus values pulse nothing.
                        var target = step.Focus switch
                        {
                            "uninstall" => "ToolsTileUninstall",
                            "crash" => "ToolsTileCrash",
                            "endtask" => "ToolsTileEndTask",
                            _ => null
                        };
                        if (target != null)
                            PulseSearchTarget(nav, target);
                        break;
                    }
                }
                return Guide(note);
            }
            catch (Exception e) { return Guide(e.Message); }
        }

        private async Task WaitForAllDataLoadedAsync()
        {
            // 120000 ms in 50 ms steps allows up to 2400 polls, about two minutes.
            var remainingMs = 120000;
            // The loop also stops at once if Application.Current is not an App.
            while (Application.Current is App app && !app.all_data_loaded && remainingMs > 0)
            {
                await Task.Delay(50).ConfigureAwait(true);
                remainingMs -= 50;
            }
            // The overlay is hidden whether the data finished loading or the wait ran out.
            DispatcherQueue.TryEnqueue(HideLoadingOverlay);
        }
    }
}

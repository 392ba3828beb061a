using Microsoft.UI.Dispatching;
using Newtonsoft.Json.Linq;
using lanneren.Core;

namespace lanneren.Services.Mcp;

/// <summary>quit_app: closes the app like Exit in the tray menu, after the user allows it.</summary>
public static class McpAppLifecycle
{
    public static Task<JObject> QuitAsync()
    {
        DispatcherQueue? queue = App.ResolveMainWindow()?.DispatcherQueue;
        if (queue == null) return Task.FromResult(Error("The LanneRen window is not ready."));

        var done = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(async () =>
        {
            try
            {
                // Always asks, also in auto mode.
                if (!await McpConfirm.AskAsync(LangExtension.Get("mcp_confirm_quit", "An agent wants to close LanneRen."), always: true).ConfigureAwait(true))
                {
                    done.SetResult(Error("The user did not allow closing the app."));
                    return;
                }
                done.SetResult(new JObject { ["ok"] = true, ["closing"] = true });
                // The reply leaves before the app (and this server) goes away.
                await Task.Delay(1000).ConfigureAwait(true);
                App.ResolveMainWindow()?.RequestForceExit();
            }
            catch (Exception e) { done.TrySetResult(Error(e.Message)); }
        })) done.SetResult(Error("The LanneRen window is busy."));
        return done.Task;
    }

    private static JObject Error(string message) => new() { ["ok"] = false, ["error"] = message };
}

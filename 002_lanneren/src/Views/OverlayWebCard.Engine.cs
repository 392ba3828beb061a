/*
 * Manages the WebView2 engine behind overlay web cards: process priority during gaming, memory
 * trimming, per-tab view startup, and the choice of downloader. SyncEco and TrimMemory are static
 * and act on every card in Open, reading the shared _env task and, for SyncEco, the EcoPids set.
 * EnsureView builds a tab's view and only then passes it to Wire. OnDownloadStarting either lets
 * the engine download or cancels it and hands the file to RunFast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using Windows.Foundation;

namespace lanneren.Views;

public sealed partial class OverlayWebCard : UserControl
{
    /// <summary>
    /// 8L &lt;&lt; 20 is 8,388,608 bytes. It is the threshold both for probing a known size and for
    /// accepting the fast path.
    /// </summary>
    const long FastMin = 8L << 20;     // below this the engine downloads on its own

    /// <summary>Gaming on: renderers with no visible, audible, captured or locked frame (and the GPU process when no such frame exists) go to eco; off: all back.</summary>
    static async Task SyncEco(bool game)
    {
        if (!game)
        {
            // Turning gaming off restores every recorded process and empties the set, so the next
            // gaming pass starts from nothing.
            foreach (var pid in EcoPids) SetEco(pid, false);
            EcoPids.Clear();
            return;
        }
        // Until the environment task has succeeded, nothing changes and processes keep their
        // current state.
        if (_env is null || !_env.IsCompletedSuccessfully) return;
        var keep = new HashSet<ulong>();
        // Collects frame ids of tabs that must stay active: visible, playing audio, capturing or
        // locked.
        foreach (var card in Open)
            foreach (var t in card._tabs)
                if (t.View?.CoreWebView2 is { } core && (card.Visible(t) || core.IsDocumentPlayingAudio || t.Capture || t.Locked)) keep.Add(core.FrameId);
        var infos = await _env.Result.GetProcessExtendedInfosAsync();
        foreach (var p in infos)
        {
            var kind = p.ProcessInfo.Kind;
            // A renderer goes to eco only when none of its frames is kept. The GPU process goes
            // only when nothing is kept. Other process kinds never go to eco.
            bool eco = kind == CoreWebView2ProcessKind.Renderer
                ? !p.AssociatedFrameInfos.Any(f => keep.Contains(f.FrameId))
                : kind == CoreWebView2ProcessKind.Gpu && keep.Count == 0;
            var pid = p.ProcessInfo.ProcessId;
            // The Add/Remove results make SetEco run only when a process's state actually changes.
            if (eco && EcoPids.Add(pid)) SetEco(pid, true); else if (!eco && EcoPids.Remove(pid)) SetEco(pid, false);
        }
        // Drops ids of processes that no longer appear, so the set tracks only live processes.
        EcoPids.IntersectWith(infos.Select(i => i.ProcessInfo.ProcessId));
    }

    /// <summary>Over the memory limit: background tabs are put to sleep, least recently seen first, until the sum fits.</summary>
    static async Task TrimMemory()
    {
        int limit = OverlayWebPrefs.MemoryLimitMb;
        // A limit of zero or less disables trimming.
        if (limit <= 0 || _env is null || !_env.IsCompletedSuccessfully) return;
        var infos = await _env.Result.GetProcessExtendedInfosAsync();
        var bytes = await Task.Run(() => ProcessBytes(infos));
        // Megabytes to bytes by shifting: a 1024 MB limit gives 1,073,741,824.
        long total = bytes.Values.Sum(), max = (long)limit << 20;
        if (total <= max) return;
        var idle = new List<(OverlayWebCard Card, Tab Tab, CoreWebView2 Core)>();
        // Cards marked gone are skipped, and tabs for which KeepAwake holds are never candidates.
        foreach (var card in Open.Where(c => !c._gone))
            foreach (var t in card._tabs)
                if (t.View?.CoreWebView2 is { } core && !card.KeepAwake(t, core)) idle.Add((card, t, core));
        // This one set is passed to every TabBytes call in this loop.
        var counted = new HashSet<int>();
        // Oldest Seen first. The loop stops as soon as the total fits, so only as many tabs sleep
        // as needed.
        foreach (var (card, t, core) in idle.OrderBy(c => c.Tab.Seen))
        {
            if (total <= max) break;
            long freed = TabBytes(infos, bytes, core, counted);
            CrashProbe.Line($"OverlayWeb: limit pamieci {limit} MB - zamykam karte w tle ({freed >> 20} MB): {Origin(t.Url)}");
            card.DropView(t);
            t.Slept = true;
            card.PaintLabel(t);
            // The total is lowered by the estimate from TabBytes, not measured again.
            total -= freed;
        }
    }

    async Task EnsureView(Tab tab)
    {
        // An existing view or a closed card ends the call, so repeated calls never make a second
        // view.
        if (tab.View is not null || _gone) return;
        if (!OverlayWebRuntime.Ready()) { ShowInstall(); return; }
        var view = new WebView2 { Visibility = Visibility.Visible };
        tab.View = view;
        _host.Children.Insert(0, view);
        int initError = 0;
        // Keeps the init failure's HResult, because a null CoreWebView2 alone does not say why.
        view.CoreWebView2Initialized += (_, a) => { if (a.Exception is { } x) initError = x.HResult; };
        try
        {
            if (!view.IsLoaded)
            {
                var loaded = new TaskCompletionSource();
                view.Loaded += (_, _) => loaded.TrySetResult();
                await Limit(loaded.Task, "loaded");
            }
            CrashProbe.Line("OverlayWeb: env start");
            var env = await Limit(Env(), "env");
            CrashProbe.Line("OverlayWeb: env ok " + env.BrowserVersionString);
            // A private card's pages keep nothing in the shared profile (InPrivate controller).
            var controller = env.CreateCoreWebView2ControllerOptions();
            controller.IsInPrivateModeEnabled = (tab.Owner ?? this)._private;
            Task Init() => view.EnsureCoreWebView2Async(env, controller).AsTask();
            bool shell = false;
            // Only the first view, when no other core exists, starts through
            // ExplorerShell.BorrowAsync. Its result decides whether the shell note is shown.
            bool first = AnyCore() is null;
            if (first) shell = await ExplorerShell.BorrowAsync(Init);
            else await Init();
            if (shell) _shellNote.Visibility = Visibility.Visible;
            // ERROR_NOT_FOUND without a running shell
            if (view.CoreWebView2 is null && initError == unchecked((int)0x80070490) && !ShellRunning())
                throw new InvalidOperationException(LangExtension.Get("overlay_web_no_shell", "The browser needs Windows Explorer to start."));
            CrashProbe.Line($"OverlayWeb: core {(view.CoreWebView2 is not null ? "ok" : "null")} loaded={view.IsLoaded} size={(int)view.ActualWidth}x{(int)view.ActualHeight}");
            if (view.CoreWebView2 is null) throw new InvalidOperationException("WebView2: silnik nie powstał");
            // The engine's start finishes the extension removals the engine refused earlier.
            if (first) _ = FinishPendingExtensionsAsync(view.CoreWebView2);
        }
        catch (Exception x)
        {
            // With _env null, SyncEco and TrimMemory do nothing until it is set again.
            _env = null;
            (tab.Owner ?? this).DropView(tab);
            (tab.Owner ?? this).ShowError(x);
            return;
        }
        var owner = tab.Owner ?? this;
        // While awaiting, the card may have closed or the tab may have been given another view.
        // This view is then closed instead of wired.
        if (owner._gone || tab.View != view)
        {
            CrashProbe.Line("OverlayWeb: dropped gone=" + owner._gone);
            try { view.Close(); } catch { }
            return;
        }
        try { owner.Wire(tab, view); }
        catch (Exception x)
        {
            owner.DropView(tab);
            owner.ShowError(x);
        }
    }

    /// <summary>Large downloads go to several connections when the server confirms the size; everything else stays with the engine.</summary>
    async Task OnDownloadStarting(CoreWebView2 core, CoreWebView2DownloadStartingEventArgs e, Deferral deferral)
    {
        var op = e.DownloadOperation;
        OverlayWebFastDownload.Request? req = null;
        string path = "";
        long size = -1;
        bool fast = false;
        try
        {
            path = e.ResultFilePath;
            // A reported size of zero or less counts as unknown (-1).
            long engine = op.TotalBytesToReceive is var n && n > 0 ? n : -1;
            // With the fast download switch on, unknown sizes (-1) are probed too, since the server
            // may report a length the engine lacked; known sizes under 8 MB skip the probe.
            if (OverlayWebPrefs.FastDownload && !_fastSkip.Remove(op.Uri) && (engine < 0 || engine >= FastMin))
            {
                req = new OverlayWebFastDownload.Request(op.Uri, null, core.Settings.UserAgent, core.Source);
                size = await OverlayWebFastDownload.ProbeAsync(req, CancellationToken.None);
            }
            // Fast only if probed, the server size is at least 8 MB, the engine size is unknown or
            // equal, and a path exists. Engine -1 with server 20 MB goes fast; engine 12 MB with
            // server 11 MB stays with the engine.
            fast = req is not null && size >= FastMin && (engine < 0 || engine == size) && path.Length > 0;
            CrashProbe.Line($"OverlayWeb: przyspieszone pobieranie - serwer {size} B, silnik {engine} B -> {(fast ? "kilka polaczen" : "silnik")}");
        }
        catch (Exception x)
        {
            // Any probe failure falls back to the engine.
            fast = false;
            CrashProbe.Line("OverlayWeb: przyspieszone pobieranie - sprawdzenie: " + x);
        }
        finally
        {
            // The finally block completes the deferral on every path. A fast download cancels the
            // engine's copy; otherwise CountEngine records it.
            if (fast) e.Cancel = true; else CountEngine(op);
            deferral.Complete();
        }
        if (!fast) return;
        try
        {
            // Cookies are read after the deferral and joined as name=value pairs. If that fails,
            // the download goes ahead without them.
            var cookies = await core.CookieManager.GetCookiesAsync(req!.Url);
            if (cookies.Count > 0) req = req with { Cookie = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value)) };
        }
        catch (Exception x)
        {
            CrashProbe.Line("OverlayWeb: przyspieszone pobieranie - ciasteczka: " + x.Message);
        }
        RunFast(core, req!, path, size);
    }
}

/*
 * Opens extension pages in a flyout or a tab, clicks YouTube's skip-ad button, and shuts down the
 * browser process. ShowExtensionPopup shows the flyout at once, initializes its WebView2
 * afterwards, and falls back to OpenTab on failure. TrySkipAdAsync finds the button by script and
 * then clicks it with DevTools mouse events. ClosePidAsync puts every live tab to sleep, closes
 * views waiting in Retiring, clears _env and waits for the browser process to exit. The nested
 * structs and delegates mirror Win32 layouts and callback signatures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.UI.Core;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>Karta wewnątrz głównego okna (tryb 'w tle') dla stron, które źle działają w popupie (YouTube, gry): można do niej wrócić do popupu pinezką.</summary>
public sealed partial class OverlayWebCard
{
    /// <summary>
    /// Matches the Win32 EnumChildWindows callback; returning false stops enumeration.
    /// </summary>
    private delegate bool EnumChildProc(nint hwnd, nint data);

    private delegate bool EnumWindowsProc(nint hwnd, nint data);

    /// <summary>
    /// Matches the comctl32 SUBCLASSPROC signature; the last two arguments are the subclass id and
    /// its reference data.
    /// </summary>
    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nint data);

    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int obj, int child, uint thread, uint time);

    /// <summary>
    /// Mirrors PROCESS_MEMORY_COUNTERS_EX, so field order and sizes must match the native layout,
    /// and Cb must hold the struct size before a query.
    /// </summary>
    private struct MemoryCounters
    {
        public uint Cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
    }

    private struct PointInt
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors PROCESS_POWER_THROTTLING_STATE: ControlMask picks the policies being set, and
    /// StateMask turns each picked one on or off.
    /// </summary>
    private struct PowerThrottling
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    private struct RectInt
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }

    /// <summary>Pokazuje okienko rozszerzenia pod przyciskiem; gdy się nie da, strona rozszerzenia otwiera się w karcie.</summary>
    private async void ShowExtensionPopup(string id, FrameworkElement anchor)
    {
        // PageUrl(id, false) is the popup page. When it is null, the full page (true) opens in a
        // live tab instead, and if that is null too, nothing happens.
        var url = OverlayWebExtensions.PageUrl(id, false);
        if (url == null)
        {
            var page = OverlayWebExtensions.PageUrl(id, true);
            if (page != null) OpenTab(page, true, "live");
            return;
        }
        // The view has a fixed 400x520 size, and the presenter style below removes padding and
        // caps the flyout at 820x680.
        var view = new WebView2 { Width = 400, Height = 520 };
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 820d));
        style.Setters.Add(new Setter(FrameworkElement.MaxHeightProperty, 680d));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brush("SwPopupBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("SwLineBrush")));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        // An id missing from the saved extensions leaves the header title empty.
        var name = OverlayWebPrefs.Extensions().FirstOrDefault(e => e.Id == id)?.Name ?? "";
        var head = new Grid { ColumnSpacing = 6, Padding = new Thickness(10, 4, 4, 4) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("SwMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Declared before the button so its click handler can hide the flyout, which is only
        // assigned further down.
        Flyout owner = null;
        var inTab = Icon("\uE8A7", "overlay_web_ext_in_tab", (_, _) =>
        {
            owner?.Hide();
            OpenTab(url, true, "live");
        }, 28, 12);
        AutomationProperties.SetAutomationId(inTab, "WebExtPopupTab");
        Grid.SetColumn(inTab, 1);
        head.Children.Add(inTab);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(head);
        Grid.SetRow(view, 1);
        root.Children.Add(view);
        var flyout = new Flyout { Content = root, Placement = FlyoutPlacementMode.BottomEdgeAlignedRight, FlyoutPresenterStyle = style };
        owner = flyout;
        // Set when the flyout is dismissed, so a later initialization failure does not reopen the
        // page as a tab.
        var closed = false;
        flyout.Closed += (_, _) => closed = true;
        // Shown before the await, so the flyout appears while the WebView2 is still initializing.
        flyout.ShowAt(anchor);
        try
        {
            await view.EnsureCoreWebView2Async(await Env());
            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            // A page-requested close ends the flyout. New windows also end it, but they are marked
            // handled and opened as tabs rather than separate windows.
            core.WindowCloseRequested += (_, _) => flyout.Hide();
            core.NewWindowRequested += (_, a) =>
            {
                a.Handled = true;
                flyout.Hide();
                OpenTab(a.Uri, true, "live");
            };
            core.NavigationCompleted += (_, a) =>
            {
                if (!a.IsSuccess) CrashProbe.Line("OverlayWeb: okienko rozszerzenia - blad " + a.WebErrorStatus);
            };
            core.Navigate(url);
            CrashProbe.Line("OverlayWeb: okienko rozszerzenia " + id);
        }
        catch (Exception ex)
        {
            // A failure after dismissal is dropped silently. Otherwise it is logged and the popup
            // page moves into a tab.
            if (closed) return;
            CrashProbe.Line("OverlayWeb: okienko rozszerzenia w karcie (" + ex.Message + ")");
            flyout.Hide();
            OpenTab(url, true, "live");
        }
    }

    /// <summary>Pomija reklamę YouTube natywnym kliknięciem (izolowany świat): programowy .click() na przycisku "Pomiń" bywa ignorowany przez player YT, a realne kliknięcie przez DevTools Input.dispatchMouseEvent działa.</summary>
    private async Task TrySkipAdAsync(Tab t)
    {
        // Any exception from the script or the DevTools calls is logged and swallowed.
        try
        {
            var core = t.View?.CoreWebView2;
            if (core == null) return;
            // The script returns null unless three things hold: the host is youtube.com or a
            // subdomain, the player has ad-showing, and a skip button is rendered (offsetParent
            // set) and enabled. Otherwise it returns the button centre in viewport pixels; for
            // example, left 100, width 80, top 400 and height 40 give [140, 420].
            var raw = await core.ExecuteScriptAsync("(()=>{if(!/(^|\\.)youtube\\.com$/.test(location.hostname))return null;const p=document.querySelector('.html5-video-player.ad-showing');if(!p)return null;\nconst b=[...p.querySelectorAll('.ytp-skip-ad-button,.ytp-ad-skip-button,.ytp-ad-skip-button-modern,.ytp-ad-skip-button-container button')].find(x=>x.offsetParent!==null&&!x.disabled);\nif(!b)return null;const r=b.getBoundingClientRect();return [r.left+r.width/2,r.top+r.height/2];})()");
            var pt = System.Text.Json.JsonSerializer.Deserialize<double[]>(raw);
            if (pt == null || pt.Length != 2) return;
            // Input.dispatchMouseEvent ignorowany przez WebView2 bez najechania kursorem na obszar - synteza ruchu myszy najpierw.
            foreach (var typ in new[] { "mouseMoved", "mousePressed", "mouseReleased" })
            {
                // The move carries no button and clickCount 0, while press and release use the
                // left button with clickCount 1 at the same point.
                var press = typ != "mouseMoved";
                await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", System.Text.Json.JsonSerializer.Serialize(new
                {
                    type = typ,
                    x = pt[0],
                    y = pt[1],
                    button = press ? "left" : "none",
                    clickCount = press ? 1 : 0
                }));
            }
            CrashProbe.Line("OverlayWeb: reklama YouTube - klik Pomin");
        }
        catch (Exception ex) { CrashProbe.Line("OverlayWeb: pomijanie reklamy: " + ex.Message); }
    }

    /// <summary>
    /// Returns true when the browser process is unknown, already gone or exits within 15 seconds,
    /// and false only on timeout.
    /// </summary>
    private static async Task<bool> ClosePidAsync()
    {
        uint b = 0;
        try { b = AnyCore()?.BrowserProcessId ?? 0; } catch { }
        // ToList takes snapshots of the cards and tabs before iterating, and cards marked gone or
        // private are skipped.
        foreach (var c in Open.Where(c => !c._gone && !c._private).ToList())
            foreach (var t in c._tabs.Where(t => t.View != null).ToList())
            {
                c.DropView(t);  // wszystkie karty tej sesji idą w sen
                t.Slept = true;
                c.PaintLabel(t);
            }
        foreach (var v in Retiring.ToList()) // pozamykaj karty już uśpione wcześniej (ich Close nie było zrobione)
        {
            // Removed before Close, so a Close that throws still leaves the view out of Retiring.
            Retiring.Remove(v);
            try { v.Close(); } catch { }
        }
        _env = null;
        // No process id was read, so there is nothing to wait for.
        if (b == 0) return true;
        try
        {
            // GetProcessById throws ArgumentException when the process has already exited, which
            // counts as success, and a cancellation after 15 seconds returns false.
            using var p = Process.GetProcessById((int)b);
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            await p.WaitForExitAsync(cts.Token);
            CrashProbe.Line("OverlayWeb: silnik zamkniety do przeniesienia ustawien");
            return true;
        }
        catch (ArgumentException) { return true; }
        catch (OperationCanceledException) { return false; }
    }
}

using System.Diagnostics;
using lanneren.Core;
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

/// <summary>
/// What the streamer (OBS browser source) card and its one-module rows share: language pick,
/// copy with a short tick, open in the default browser, the server status line and the flat look
/// used inside the overlay panels.
/// </summary>
internal static class OverlayBrowserUi
{
    public static bool Pl => Application.Current is App ap && (ap.language ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase);

    public static async void Copy(string text, FontIcon? icon)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            if (icon is null) return;
            // A short tick in place of the copy glyph confirms the copy.
            var glyph = icon.Glyph;
            icon.Glyph = "\uE73E";
            await Task.Delay(1600).ConfigureAwait(true);
            icon.Glyph = glyph;
        }
        catch { }
    }

    public static void Open(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>One line on the local server: off, running on its port, or the last start error.</summary>
    public static string Status()
    {
        bool pl = Pl;
        if (!OverlayBrowserPrefs.Enabled)
            return "overlay_browser_status_off".Get(pl ? "Moduł wyłączony, serwer nie działa." : "Module off, the server is not running.");
        if (OverlayBrowserServer.IsRunning)
            return string.Format("overlay_browser_status_on".Get(pl ? "Serwer działa na porcie {0}." : "Server running on port {0}."), OverlayBrowserPrefs.Port);
        return "overlay_browser_status_error".Get(pl ? "Serwer nie wystartował: " : "The server did not start: ") + (OverlayBrowserServer.LastError ?? "");
    }

    /// <summary>The flat look inside an overlay panel: no card plate, boxes without fill, smaller text.</summary>
    public static void Flatten(Border? card, IEnumerable<Border> boxes, params TextBlock[] texts)
    {
        var clear = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        if (card != null) { card.Background = clear; card.BorderThickness = new Thickness(0); card.Padding = new Thickness(0); }
        foreach (var b in boxes) b.Background = clear;
        foreach (var t in texts) if (t != null) t.FontSize = 11.5;
    }
}

using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using lanneren.Core;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Engine.Windows;

/// <summary>
/// Punkt wejscia do zakladki "Prosby". Oznacza zakladke jako obejrzana, przywraca
/// glowne okno z zasobnika i przelacza je na strone prosb z zadanym filtrem/prosba.
/// Zawiera tez wspolne etykiety kategorii, statusow i czasu.
/// </summary>
public static class RequestsWindow
{
    public static string? SeenNewId;

    /// <summary>Otwiera strone prosb, opcjonalnie od razu filtrowana po
    /// kategorii: "game"/"app"/"feature"/"bug"/"other" albo null = wszystko.</summary>
    public static void Open(string? category = null) => Navigate(category, 0);

    /// <summary>Jak <see cref="Open"/>, ale od razu wskazuje dane zgloszenie po ID.</summary>
    public static void OpenRequest(int id) => Navigate(null, id);

    private static void Navigate(string? category, int id)
    {
        // The tab is marked as seen before anything else, so it counts as viewed even when there
        // is no main window or navigation throws.
        SeenNew.Mark("requests");
        try
        {
            var w = App.ResolveMainWindow();
            // Without a main window nothing opens, but the seen mark set above stays.
            if (w == null) return;
            // The window is brought back from the tray first, so the requests page is switched on
            // a visible window.
            App.ShowMainWindowFromTray(w);
            // An id of 0 means no particular request is targeted; Open always passes 0.
            w.AppShell?.NavigateToRequests(category, id);
        }
        catch { }
    }

    private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

    private static string Lf(string key, string fallback, params object[] args)
    {
        // A translated pattern with bad placeholders throws FormatException, so the built-in
        // pattern is then formatted with the invariant culture instead.
        try { return string.Format(CultureInfo.CurrentCulture, L(key, fallback), args); }
        catch { return string.Format(CultureInfo.InvariantCulture, fallback, args); }
    }

    /// <summary>Nazwa kategorii prosby (gra / aplikacja itd.).</summary>
    internal static string CatLabel(string cat) => cat switch
    {
        "game" => L("req_cat_game", "Gra"),
        "app" => L("req_cat_app", "Aplikacja"),
        "feature" => L("req_cat_feature", "Nowa funkcja"),
        "bug" => L("req_cat_bug", "Błąd"),
        _ => L("req_cat_other", "Inne")
    };

    /// <summary>Etykieta statusu (Nowe / Planowane / W trakcie / Zrobione / Odrzucone).</summary>
    internal static string StatusLabel(string status) => status switch
    {
        "planned" => L("req_status_planned", "Planowane"),
        "progress" => L("req_status_progress", "W trakcie"),
        "done" => L("req_status_done", "Zrobione"),
        "rejected" => L("req_status_rejected", "Odrzucone"),
        _ => L("req_status_new", "Nowe")
    };

    /// <summary>"przed chwila" / "X min temu" / "X godz. temu" / "X dni temu" albo data.</summary>
    internal static string Ago(long unix)
    {
        // Zero or a negative value gives an empty string, so a missing "created" field shows no
        // age.
        if (unix <= 0) return "";
        var t = DateTimeOffset.FromUnixTimeSeconds(unix);
        var span = DateTimeOffset.UtcNow - t;
        // A timestamp in the future gives a negative span and also lands here as "just now".
        if (span.TotalMinutes < 1) return L("req_ago_now", "przed chwilą");
        // Counts are truncated, not rounded: 90 minutes gives TotalHours 1.5, so the next line
        // shows "1 godz. temu".
        if (span.TotalHours < 1) return Lf("req_ago_min", "{0} min temu", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return Lf("req_ago_hours", "{0} godz. temu", (int)span.TotalHours);
        // Up to 30.99 days is shown as "30 dni temu"; from 31 days on, the local short date for
        // the current culture is shown.
        if (span.TotalDays < 31) return Lf("req_ago_days", "{0} dni temu", (int)span.TotalDays);
        return t.LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
    }
}

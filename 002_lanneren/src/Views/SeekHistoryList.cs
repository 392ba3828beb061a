using System.Diagnostics;
using System.Globalization;
using lanneren.Core;
using lanneren.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

/// <summary>
/// Builds the Previous-tests list under Seek FPS: one tappable row per run with
/// the game, the date and the averages; tap it to open the report. The list is rebuilt
/// only when the history fingerprint changes, so reopening the page shows it instantly.
/// </summary>
internal static class SeekHistoryList
{
    public static string Fill(Panel host, string? known)
    {
        // The fingerprint is the run count plus the first listed entry, so a change that keeps
        // both (an edit to an older run) does not trigger a rebuild.
        var fp   = SeekHistory.List();
        var tag  = $"{fp.Count}|{(fp.Count > 0 ? fp[0] : "")}";
        // A matching tag is trusted only while the panel still has children; a cleared host is
        // always refilled.
        if (tag == known && host.Children.Count > 0) return tag;

        host.Children.Clear();
        // The fingerprint comes from List() but the rows from Entries(), so the two calls must
        // describe the same runs for the tag to stay meaningful.
        var items = SeekHistory.Entries();
        // The returned tag is still the fingerprint of an empty history, so the empty hint is not
        // rebuilt on the next visit.
        if (items.Count == 0) { host.Children.Add(Empty()); return tag; }
        foreach (var e in items) host.Children.Add(Row(e));
        return tag;
    }

    // Empty state: an icon, a line and a hint.
    private static UIElement Empty()
    {
        var sp = new StackPanel { Spacing = 6, Padding = new Thickness(4, 18, 4, 18), HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new FontIcon { Glyph = "\uE81C", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 26, Foreground = Res("SwDimBrush") });
        sp.Children.Add(new TextBlock { Text = LangExtension.Get("seek_hist_empty", "No previous tests."),
            FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Res("SwFgBrush") });
        sp.Children.Add(new TextBlock { Text = LangExtension.Get("seek_hist_empty_hint", "Run a test and it will show up here."),
            FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Foreground = Res("SwMutedBrush") });
        return sp;
    }

    // One run: game + when on the left, the gain averages in the middle, a chevron at the end.
    // An unfinished run gets a "partial" mark and its date in the warning colour.
    private static UIElement Row(SeekEntry entry)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = entry.Game, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res("SwFgBrush") });
        // The "g" format gives the short date and time in the user's culture.
        var when = entry.When.ToString("g", CultureInfo.CurrentCulture);
        if (!entry.Done) when += "  ·  " + LangExtension.Get("seek_hist_partial", "partial");
        // Only an unfinished run gets the warning colour on its date line.
        left.Children.Add(new TextBlock { Text = when, FontSize = 11, Foreground = entry.Done ? Res("SwMutedBrush") : Res("SwWarnBrush") });
        grid.Children.Add(left);

        var gains = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        gains.Children.Add(Gain(LangExtension.Get("seek_mark_avg", "avg"), entry.AvgPct));
        gains.Children.Add(Gain(LangExtension.Get("seek_mark_low", "p1"), entry.LowPct));
        Grid.SetColumn(gains, 1);
        grid.Children.Add(gains);

        // Trailing chevron: this row opens the report for that run.
        var chev = new FontIcon { Glyph = "\uE8A7", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, Foreground = Res("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chev, 2);
        grid.Children.Add(chev);

        var open = new Button
        {
            Content             = grid,
            Tag                 = entry.Path,
            Padding             = new Thickness(14, 10, 14, 10),
            Background          = Res("SwRowBrush"),
            BorderThickness     = new Thickness(0),
            CornerRadius        = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ToolTipService.SetToolTip(open, LangExtension.Get("seek_hist_open", "Open the report"));
        open.Click += Open_Click;

        // Inline delete, kept out of the Button (a row opens on click, a list delete must not).
        var del = new Button
        {
            Tag                 = entry.Path,
            Width               = 36,
            Height              = 36,
            Padding             = new Thickness(0),
            VerticalAlignment   = VerticalAlignment.Center,
            Background          = Res("SwRowBrush"),
            BorderThickness     = new Thickness(0),
            CornerRadius        = new CornerRadius(10),
            Content             = new FontIcon { Glyph = "\uE74D", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14, Foreground = Res("SwMutedBrush") },
        };
        ToolTipService.SetToolTip(del, LangExtension.Get("seek_hist_delete", "Delete the report"));
        del.Click += Delete_Click;

        var wrap = new Grid { ColumnSpacing = 6 };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wrap.Children.Add(open);
        Grid.SetColumn(del, 1);
        wrap.Children.Add(del);
        return wrap;
    }

    // One gain: "avg +42.3%", green from zero up, red below zero, dim when unknown.
    private static TextBlock Gain(string mark, double? pct)
    {
        // Zero and above get an explicit plus sign; negatives already carry their minus, so 42.25
        // shows as "+42.3%" and -3.04 as "-3.0%" (rounding and separator follow the current
        // culture).
        var num = pct is { } v ? (v >= 0 ? "+" : "") + v.ToString("0.0", CultureInfo.CurrentCulture) + "%" : "-";
        return new TextBlock
        {
            Text       = $"{mark} {num}",
            FontSize   = 13,
            MinWidth   = 72,
            TextAlignment = TextAlignment.Right,
            Foreground = pct is { } g ? (g >= 0 ? Up : Down) : Res("SwDimBrush"),
        };
    }

    // Remove the report file and rebuild in place from the row's own panel.
    private static void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string path }) return;
        SeekHistory.Delete(path);
        // Walks up from the delete button to the first StackPanel ancestor and treats it as the
        // list host; a StackPanel nested inside a row would be found first.
        DependencyObject? p = (DependencyObject)sender;
        while (p is not null)
        {
            p = VisualTreeHelper.GetParent(p);
            // Passing null as the known tag forces a full rebuild after the file is gone.
            if (p is StackPanel host) { Fill(host, null); return; }
        }
    }

    // Open the report file with the system's default app.
    private static void Open_Click(object sender, RoutedEventArgs e)
    {
        // A file deleted outside the app makes the row do nothing rather than raise an error.
        if (sender is not Button { Tag: string path } || !System.IO.File.Exists(path)) return;
        // Any failure from the shell, such as no app registered for the file type, is swallowed so
        // a click cannot crash the page.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Throws if a key is missing from the application resources or holds a non-brush value.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private static readonly SolidColorBrush Up   = new(ColorHelper.FromArgb(0xFF, 0x7B, 0xE0, 0xA0));
    private static readonly SolidColorBrush Down = new(ColorHelper.FromArgb(0xFF, 0xFF, 0x8A, 0x8A));
}

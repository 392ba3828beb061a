/*
 * Builds a panel in code that shows a live row for the session that is running and a list of up to
 * three finished or interrupted past sessions. A one-second DispatcherTimer drives Refresh.
 * Refresh reads the session state from the current App, updates the live texts and switches the
 * dot's pulse on or off. It rebuilds the history list only when the list was marked dirty or the
 * session state flipped. History change events are passed through the DispatcherQueue before they
 * set the dirty flag, and the event subscription and the timer are active only between Loaded and
 * Unloaded.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Session;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace lanneren.Views.Optimize.Pro.Session;

/// <summary>
/// Pro's session section: the session that's running right now (pulsing dot at its start
/// timestamp, live length/pause/RAM summary, coming from <c>optimizePRO</c>) plus the recent games
/// from <c>ProSessionHistory</c>.
/// </summary>
public sealed partial class ProSessionPanel : UserControl
{
    // Fixed number of recent rows.
    const int Shown = 3;

    /// <summary>
    /// Created once in the constructor; Refresh and RebuildHistory only change their text, children
    /// and visibility afterwards.
    /// </summary>
    readonly Grid _liveRow;
    readonly Ellipse _dot;
    readonly TextBlock _liveInfo, _liveTime;
    readonly Grid _historyRow;
    readonly StackPanel _historyLines;
    readonly TextBlock _empty;
    readonly Button _clear;

    /// <summary>
    /// _pulsing tracks whether the dot blinks, and _lastSession holds the session state seen by the
    /// previous Refresh so that a change forces a history rebuild.
    /// </summary>
    bool _pulsing, _lastSession;

    // Seconds tick: the pulse and, while a session runs, its length.
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Starts true so the first Refresh fills the history; Loaded and the history change events set
    /// it again.
    /// </summary>
    bool _historyDirty = true;

    public ProSessionPanel()
    {
        _dot = new Ellipse { Width = 10, Height = 10, Fill = Brush("SwAccBrush"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var liveTitle = Title(LangExtension.Get("pro_session_live_title", "PRO session active"));
        liveTitle.Foreground = Brush("SwAccBrush");
        _liveInfo = Hint("");
        AutomationProperties.SetAutomationId(_liveInfo, "ProSessionLiveLine");
        _liveTime = new TextBlock {
            FontFamily = Res("SwFontBold") as FontFamily, FontSize = 15,
            Foreground = Brush("SwAccBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        AutomationProperties.SetAutomationId(_liveTime, "ProSessionLiveTime");
        // A small status dot in its own column next to the text.
        _liveRow = Row(new Grid { Width = 16, Children = { _dot } },
            Stack(liveTitle, _liveInfo), _liveTime);

        _historyLines = new StackPanel { Spacing = 1 };
        _empty = Hint(LangExtension.Get("pro_session_history_empty",
            "When PRO detects a game, the running session and recent games show up here."));
        _clear = new Button {
            Content = LangExtension.Get("pro_session_clear", "Clear"),
            Padding = new Thickness(12, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center,
        };
        // The ghost style is applied only if that resource exists; otherwise the default button
        // style stays.
        if (Res("SwGhostButton") is Style ghost) _clear.Style = ghost;
        AutomationProperties.SetAutomationId(_clear, "ProSessionHistoryClear");
        // Nothing is rebuilt here; the list only refreshes through OnHistoryChanged, Loaded or a
        // change in session state.
        _clear.Click += (_, _) => ProSessionHistory.Clear();
        var historyIcon = new FontIcon {
            Glyph = "\uE81C", FontSize = 16, Foreground = Brush("SwMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _historyRow = Row(historyIcon,
            Stack(Title(LangExtension.Get("pro_session_history_title", "Recently detected")), _historyLines, _empty),
            _clear);

        Content = new StackPanel {
            Spacing = 14,
            Children = { _liveRow, _historyRow },
        };

        // Each tick flips the dot between 1.0 and 0.35 opacity while pulsing, so one blink takes
        // two seconds, and then refreshes the live length.
        _tick.Tick += (_, _) => {
            if (_pulsing) _dot.Opacity = _dot.Opacity > 0.6 ? 0.35 : 1.0;
            Refresh();
        };
        // The history is marked dirty on Loaded because changes made while the panel was unloaded
        // had no subscriber.
        Loaded += (_, _) => {
            ProSessionHistory.Changed += OnHistoryChanged;
            _historyDirty = true;
            Refresh();
            _tick.Start();
        };
        Unloaded += (_, _) => {
            ProSessionHistory.Changed -= OnHistoryChanged;
            _tick.Stop();
            // Resets the dot to full opacity, so a panel that is loaded again does not start
            // half-faded.
            SetPulse(false);
        };
    }

    /// <summary>
    /// If the control has no dispatcher queue, the update is skipped; otherwise the refresh runs on
    /// the queue's thread, which owns the controls.
    /// </summary>
    void OnHistoryChanged() =>
        DispatcherQueue?.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(() => {
            _historyDirty = true;
            Refresh();
        }));

    void Refresh()
    {
        var app = Application.Current as App;
        var pro = app?.optimizeProApp;
        // A session counts only if the App exists, its optimizePro flag is set and optimizeProApp
        // reports SessionActive; a null optimizeProApp gives false.
        bool session = app != null && app.optimizePro && pro?.SessionActive == true;

        _liveRow.Visibility = session ? Visibility.Visible : Visibility.Collapsed;
        // When no session runs, the live texts are left as they were, since the row is collapsed
        // anyway.
        if (session && pro != null)
        {
            _liveInfo.Text = LiveInfo(pro);
            _liveTime.Text = LiveTime(pro);
        }
        // SetPulse returns early when the state is unchanged, so calling it on every tick does
        // nothing extra.
        SetPulse(session);

        // The history only changes with the events or the session state, not with the seconds tick.
        if (_historyDirty || session != _lastSession)
        {
            RebuildHistory(session);
            _historyDirty = false;
        }
        _lastSession = session;
    }

    void RebuildHistory(bool session)
    {
        // Rows are cleared and recreated, so the list follows the current order of Recent.
        _historyLines.Children.Clear();
        // The running entry is covered by the live row — only finished or interrupted ones are listed.
        var entries = ProSessionHistory.Recent
            .Where(e => e.EndUtc.HasValue || e.Interrupted)
            .Take(Shown).ToList();
        foreach (var entry in entries) _historyLines.Children.Add(HistoryLine(entry));

        bool any = entries.Count > 0;
        _historyLines.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        _clear.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // During a session with no finished entries, the whole history row collapses and the live
        // row stands alone; without a session the row stays visible to show the empty hint.
        _historyRow.Visibility = (any || !session) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Game, then date and the facts as a separate run.</summary>
    TextBlock HistoryLine(ProSessionEntry entry)
    {
        // Example result: the game name in semibold, then three spaces and a detail such as "today
        // 14:05 · 42 min · 2 paused · +512 MB RAM".
        string detail = HistoryDetail(entry);
        var text = Hint("");
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.TextWrapping = TextWrapping.NoWrap;
        text.Inlines.Add(new Run { Text = entry.Game,
            FontFamily = Res("SwFontSemiBold") as FontFamily, Foreground = Brush("SwFgBrush") });
        text.Inlines.Add(new Run { Text = "   " + detail });
        // The accessible name joins the game and the detail with a middle dot instead of the
        // visual spacing, so they are read as one phrase.
        AutomationProperties.SetName(text, entry.Game + " · " + detail);
        return text;
    }

    // --- layout ----------------------------------------------------------------------------

    /// <summary>Icon · text (fills the width) · trailing action — a Pro row.</summary>
    static Grid Row(FrameworkElement icon, FrameworkElement text, FrameworkElement action)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon margin is set here and overwrites any margin the caller gave.
        icon.Margin = new Thickness(16, 0, 16, 0);
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(action, 2);
        grid.Children.Add(action);
        return grid;
    }

    static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    static TextBlock Title(string text)
    {
        var tb = new TextBlock { Text = text };
        if (Res("SwSetRowTitle") is Style style) tb.Style = style;
        return tb;
    }

    static TextBlock Hint(string text)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (Res("SwSetRowHint") is Style style) tb.Style = style;
        return tb;
    }

    // --- dot --------------------------------------------------------------------------------

    void SetPulse(bool on)
    {
        if (on == _pulsing) return;
        _pulsing = on;
        // Turning the pulse off resets the opacity; turning it on leaves the blinking to the next
        // tick.
        if (!on) _dot.Opacity = 1;
    }

    /// <summary>
    /// Looks only in the application-wide resources and returns null for a missing key, so callers
    /// can fall back.
    /// </summary>
    static object? Res(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// A missing resource, or one that is not a Brush, falls back to gray.
    /// </summary>
    static Brush Brush(string key) => Res(key) as Brush ?? new SolidColorBrush(Colors.Gray);

    // --- formatting -------------------------------------------------------------------------

    static string LiveTime(optimizePRO pro)
    {
        // An unset (default) start time gives an empty label instead of a span counted from year
        // one.
        if (pro.SessionSinceUtc == default) return "";
        var span = DateTime.UtcNow - pro.SessionSinceUtc;
        // The span is clamped at zero, so a start time later than now shows "0:00".
        if (span < TimeSpan.Zero) span = TimeSpan.Zero; // clock skewed backwards
        // Example: 65 s gives "1:05", and 3725 s reaches the hour branch and gives "1:02:05".
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    static string LiveInfo(optimizePRO pro)
    {
        var parts = new List<string>();
        string game = pro.SessionGameName;
        // An empty game name is skipped, so the line does not begin with a separator.
        if (game.Length > 0) parts.Add(game);
        try
        {
            // If reading the metrics throws, the pause and RAM parts are left out and the game
            // name still shows.
            var metrics = pro.GetTestSessionMetrics();
            if (metrics.SuspendedCount > 0) parts.Add(Paused(metrics.SuspendedCount));
            if (metrics.HasRamSample && metrics.RamFreedBytes > 0) parts.Add(Ram(metrics.RamFreedBytes));
        }
        catch { }
        return string.Join(" · ", parts);
    }

    static string HistoryDetail(ProSessionEntry e)
    {
        var parts = new List<string> { When(e.StartUtc) };
        // An entry that is interrupted or has no end shows the interrupted label instead of a
        // length.
        parts.Add(e.Interrupted || e.EndUtc is null
            ? LangExtension.Get("pro_session_interrupted", "interrupted")
            : Length(e.EndUtc.Value - e.StartUtc));
        if (e.Paused > 0) parts.Add(Paused(e.Paused));
        if (e.RamFreedBytes > 0) parts.Add(Ram(e.RamFreedBytes));
        return string.Join(" · ", parts);
    }

    static string When(DateTime startUtc)
    {
        // Times are shown in local time and compared with DateTime.Today, which is also local;
        // older entries use the day.month pattern without a year.
        var l = startUtc.ToLocalTime();
        var time = l.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (l.Date == DateTime.Today) return string.Format(LangExtension.Get("pro_session_today", "today {0}"), time);
        if (l.Date == DateTime.Today.AddDays(-1)) return string.Format(LangExtension.Get("pro_session_yesterday", "yesterday {0}"), time);
        return l.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
    }

    static string Length(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Values are truncated, not rounded. Example: 59.9 s gives "59 s", 125 s gives "2 min",
        // and 65 min gives "1 h 05 min".
        if (t.TotalSeconds < 60) return ((int)t.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s";
        if (t.TotalHours < 1) return ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min";
        return string.Format(CultureInfo.InvariantCulture, "{0} h {1:00} min", (int)t.TotalHours, t.Minutes);
    }

    static string Paused(int count) =>
        string.Format(LangExtension.Get("overlay_mpro_suspended", "{0} paused"), count);

    static string Ram(long bytes)
    {
        // 1048576 is the number of bytes in a MiB. For example, 1,610,612,736 bytes is 1536 MB and
        // shows as "+1.5 GB RAM", while 300 MB stays "+300 MB RAM"; the decimal separator follows
        // the current culture.
        double mb = bytes / 1048576d;
        string value = mb >= 1024 ? (mb / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " GB"
                                  : mb.ToString("0", CultureInfo.CurrentCulture) + " MB";
        return "+" + value + " RAM";
    }
}

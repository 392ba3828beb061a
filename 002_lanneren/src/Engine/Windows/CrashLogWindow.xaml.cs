/*
 * Shows a window that reads recent crash records in the background, lists them with filter buttons
 * and a search box, and shows details for the selected record. LoadAsync fills _hits from
 * CrashLogReader. ApplyFilter rebuilds the bound _rows from _hits whenever the load, filter or
 * search changes. Selecting a row fills the detail pane at once, then InspectAsync adds extra
 * fields, and Details_Click swaps in a full dump report view. Background results are applied only
 * while their epoch counter still matches and the window is not closed, so late results from an
 * earlier selection are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows;

public sealed partial class CrashLogWindow : AppWindowBase
{
    /// <summary>
    /// Every record from the last load. _rows is always rebuilt from this list, so filtering never
    /// re-reads the log.
    /// </summary>
    private readonly List<CrashHit> _hits = new();
    /// <summary>
    /// Bound as CrashList.ItemsSource in the constructor, so clearing or adding here updates the
    /// list in place.
    /// </summary>
    private readonly ObservableCollection<CrashRow> _rows = new();
    /// <summary>
    /// Tag of the last filter button; InFilter treats any unknown value like "all".
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Set from the last batch; ApplyFilter then shows the read-failure text instead of an
    /// empty-list message.
    /// </summary>
    private bool _failed;
    private string _failReason = "";
    /// <summary>
    /// Guards against overlapping loads. It also keeps the empty state hidden while a scan is
    /// running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by the Closed handler. Every dispatcher callback and awaited continuation checks it
    /// before touching controls.
    /// </summary>
    private bool _closed;
    private bool _proDenied;
    /// <summary>
    /// Raised on each selection. An InspectAsync result is applied only if its epoch is still the
    /// current one.
    /// </summary>
    private int _inspectEpoch;
    /// <summary>
    /// Raised when a report is opened and when the user goes back, so a report that finishes late
    /// is not drawn over the list.
    /// </summary>
    private int _detailsEpoch;
    /// <summary>
    /// Record shown in the detail pane; ApplyFilter uses its Id to restore the selection after a
    /// rebuild.
    /// </summary>
    private CrashHit? _selected;
    private string? _folder;
    /// <summary>
    /// Bluescreen explanation built by InspectAsync; empty until then, and reset on each selection.
    /// </summary>
    private string _story = "";
    private DispatcherTimer? _logTimer;
    private string _logBase = "";
    private int _logDots;

    public CrashLogWindow()
    {
        InitializeComponent();
        UsePopupChromeBelowOthers(true);
        SetTitleBar(TitleBar);
        SetSize(1040, 720);
        SetMinSize(720, 480);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
        }

        // Stopping the timer here keeps LogTick from writing to controls after close.
        Closed += (_, _) =>
        {
            _closed = true;
            _logTimer?.Stop();
        };
        CrashList.ItemsSource = _rows;
        // Fills the range caption with CrashLogReader.Days through the localized format string.
        RangeText.Text = string.Format(L("CrashLog_Range"), CrashLogReader.Days);
        // Starts the first load at low priority so the window can draw first, and skips it if the
        // window closed in the meantime.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { if (!_closed) _ = LoadAsync(); });
    }

    private void Minimize_func(object sender, RoutedEventArgs e)
    {
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter) presenter.Minimize();
    }

    private void Exit_func(object sender, RoutedEventArgs e) => Close();
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync();
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // Only an element with a string Tag changes the filter, but the list is re-filtered either
        // way.
        if (sender is FrameworkElement el && el.Tag is string tag) _filter = tag;
        ApplyFilter();
    }
    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Shows the scanning HUD with an animated "loading" caption and resets the progress bar to
    /// zero.
    /// </summary>
    private void BeginLog()
    {
        _logDots = 0;
        _logBase = L("CrashLog_Loading");
        ScanBar.Value = 0;
        ScanHud.Visibility = Visibility.Visible;
        PaintLog();
        // The timer is created once and reused across refreshes.
        _logTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
        // Removing before adding keeps a single LogTick handler, however many times a load starts.
        _logTimer.Tick -= LogTick;
        _logTimer.Tick += LogTick;
        _logTimer.Start();
    }

    private void EndLog()
    {
        _logTimer?.Stop();
        ScanHud.Visibility = Visibility.Collapsed;
    }

    private void LogTick(object? sender, object e)
    {
        // Cycles 0,1,2,3,0, so the caption gains up to three dots and then starts over.
        _logDots = (_logDots + 1) % 4;
        PaintLog();
    }

    private void PaintLog() => ScanLog.Text = _logBase + new string('.', _logDots);

    /// <summary>
    /// Called by the reader on its worker thread, so the bar update is posted to the UI queue. A
    /// unit of 0.37 sets the bar to 37, and values outside 0..1 are clamped to 0 or 100.
    /// </summary>
    private void ReportProgress(double unit)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed) return;
            ScanBar.Value = Math.Clamp(unit * 100, 0, 100);
        });
    }

    /// <summary>
    /// Reads the crash log on a dedicated thread, then replaces _hits, updates the counters and
    /// note, and re-filters. It returns without doing anything while another load is running.
    /// </summary>
    private async Task LoadAsync()
    {
        if (DenyWithoutPro() || _busy)
            return;
        _busy = true;
        RefreshButton.IsEnabled = false;
        BeginLog();
        EmptyState.Visibility = Visibility.Collapsed;
        CrashList.Visibility = Visibility.Collapsed;
        try
        {
            CrashLogBatch batch;
            try
            {
                // LongRunning gives the blocking reader its own thread instead of a pool thread.
                batch = await Task.Factory.StartNew(
                    () => CrashLogReader.Read(ReportProgress),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // A thrown read is turned into a failed, empty batch with a described reason, so
                // the UI path below stays the same.
                batch = new CrashLogBatch(Array.Empty<CrashHit>(), true, CrashLogReader.Describe(ex));
            }

            // The window may have closed during the await, and the access check is repeated before
            // showing results.
            if (_closed || DenyWithoutPro())
                return;
            _hits.Clear();
            _hits.AddRange(batch.Hits);
            _failed = batch.Failed;
            _failReason = batch.Reason;
            // A batch that did not fail but still carries a reason is a partial read: the records
            // are shown and the reason goes into PartialNote.
            var partial = !batch.Failed && batch.Reason.Length > 0;
            PartialNote.Text = partial ? string.Format(L("CrashLog_PartFail"), batch.Reason) : "";
            PartialNote.Visibility = partial ? Visibility.Visible : Visibility.Collapsed;
            UpdateCounts();
            // Cleared before ApplyFilter, because ApplyFilter hides the empty state while _busy is
            // true; without this an empty result would leave a blank pane.
            _busy = false;
            ApplyFilter();
        }
        finally
        {
            // Also cleared here so that an early return or an exception cannot leave further loads
            // blocked.
            _busy = false;
            if (!_closed)
            {
                EndLog();
                RefreshButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// "apps" and "games" split program records by IsGame. The four group names match Group
    /// exactly, and any other filter keeps every record.
    /// </summary>
    private static bool InFilter(CrashHit hit, string filter) => filter switch
    {
        "apps" => hit.IsProgram && !hit.IsGame,
        "games" => hit.IsProgram && hit.IsGame,
        "bsod" or "crash" or "hang" or "system" => hit.Group == filter,
        _ => true,
    };

    private void UpdateCounts()
    {
        CountAll.Text = Count("all");
        CountApps.Text = Count("apps");
        CountGames.Text = Count("games");
        CountBsod.Text = Count("bsod");
        CountCrash.Text = Count("crash");
        CountHang.Text = Count("hang");
        CountSystem.Text = Count("system");
    }

    /// <summary>
    /// Counts records for a filter without the search text, so the badges show totals per category.
    /// </summary>
    private string Count(string filter) => _hits.Count(h => InFilter(h, filter)).ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Rebuilds the visible rows from _hits using both the filter and the trimmed search text,
    /// picks the empty-state message, and re-selects the previous record if it is still visible.
    /// </summary>
    private void ApplyFilter()
    {
        // A missing selection becomes 0, which matches a row only if a record has Id 0.
        var keep = _selected?.Id ?? 0L;
        var search = (SearchTextBox.Text ?? "").Trim();
        _rows.Clear();
        foreach (var hit in _hits)
        {
            if (!InFilter(hit, _filter)) continue;
            if (search.Length > 0 && !Matches(hit, search)) continue;
            _rows.Add(ToRow(hit));
        }

        // Order of priority: read failure (with reason on a new line), then no search match, then
        // empty overall or empty for this filter.
        if (_failed)
            EmptyTitle.Text = L("CrashLog_ReadFail") + (_failReason.Length > 0 ? "\n" + _failReason : "");
        else if (search.Length > 0)
            EmptyTitle.Text = L("CrashLog_EmptySearch");
        else EmptyTitle.Text = _filter == "all" ? L("CrashLog_Empty") : L("CrashLog_EmptyFilter");
        CrashList.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The empty state stays hidden while a load is running, even when there are no rows yet.
        EmptyState.Visibility = _rows.Count == 0 && !_busy ? Visibility.Visible : Visibility.Collapsed;

        // Setting SelectedItem raises SelectionChanged, which refills the details and starts a new
        // inspection for the record.
        var row = _rows.FirstOrDefault(r => r.Hit.Id == keep);
        if (row is not null)
            CrashList.SelectedItem = row;
        else ShowEmptyDetail();
    }

    /// <summary>
    /// Case-insensitive substring search over six text fields; one match is enough to keep a
    /// record.
    /// </summary>
    private static bool Matches(CrashHit hit, string q) =>
        hit.AppName.Contains(q, StringComparison.OrdinalIgnoreCase)
        || hit.ExePath.Contains(q, StringComparison.OrdinalIgnoreCase)
        || hit.Module.Contains(q, StringComparison.OrdinalIgnoreCase)
        || hit.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
        || hit.Source.Contains(q, StringComparison.OrdinalIgnoreCase)
        || hit.Message.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the list row. The first matching case wins: bluescreen, power, system, hang, then the
    /// short exception name from the code.
    /// </summary>
    private CrashRow ToRow(CrashHit hit)
    {
        var hang = hit.Kind == "hang";
        var bsod = hit.IsBluescreen;
        var power = hit.Kind == "power";
        var system = hit.Kind == "system";
        var kind = bsod
            ? L("CrashLog_Bsod")
            : power ? L("CrashLog_PowerChip")
            : system ? L("CrashLog_FilterSystem")
            : hang ? L("CrashLog_Hang")
            : ShortType(ExceptionLabel(hit.Code));
        // The sub-line follows the same case order. System entries with Repeat 3 show the
        // localized repeat text, a separator, then the first line of the message, or of Source if
        // the message is empty.
        var sub = bsod
            ? (hit.Code.Length > 0 ? hit.Code : hit.ExePath)
            : power ? "Kernel-Power 41"
            : system ? (hit.Repeat > 1 ? string.Format(L("CrashLog_RepeatShort"), hit.Repeat) + "  ·  " : "") + FirstLine(hit.Message.Length > 0 ? hit.Message : hit.Source)
            : (hit.Module.Length > 0 ? hit.Module : hit.ExePath);
        // Hangs and non-critical system entries get the card/muted brushes; all other rows get the
        // warning brushes.
        var warn = hang || (system && !hit.IsCritical);
        return new CrashRow
        {
            Hit = hit,
            Name = power ? L("CrashLog_PowerName") : hit.AppName,
            Sub = sub,
            Kind = kind,
            When = FormatWhen(hit.When),
            KindBrush = Brush(warn ? "SwCardHiBrush" : "SwWarnSoftBrush"),
            KindFg = Brush(warn ? "SwMutedBrush" : "SwWarnBrush"),
        };
    }

    /// <summary>
    /// Shows a known code with its label, e.g. code followed by two spaces and the label. An
    /// unknown code comes back from ExceptionLabel unchanged and is shown alone.
    /// </summary>
    private static string CodeText(string code)
    {
        var label = ExceptionLabel(code);
        return label.Equals(code, StringComparison.OrdinalIgnoreCase) ? code : code + "  " + label;
    }

    /// <summary>
    /// Cuts a dotted type name down to its last part, e.g. "System.NullReferenceException" becomes
    /// "NullReferenceException". Hex codes and text with spaces are kept as they are, as is a name
    /// with a leading or trailing dot.
    /// </summary>
    private static string ShortType(string label)
    {
        if (label.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || label.Contains(' '))
            return label;
        var dot = label.LastIndexOf('.');
        return dot > 0 && dot < label.Length - 1 ? label[(dot + 1)..] : label;
    }

    /// <summary>
    /// Trimming first means a newline can never be at index 0, so any cut found here is after some
    /// text.
    /// </summary>
    private static string FirstLine(string text)
    {
        var s = text.Trim();
        var cut = s.IndexOf('\n');
        return (cut > 0 ? s[..cut] : s).Trim();
    }

    /// <summary>
    /// Fills the detail pane at once from the record alone, then starts a background inspection
    /// that adds the folder, the bluescreen story and extra fields.
    /// </summary>
    private void CrashList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CrashList.SelectedItem is not CrashRow row)
        {
            ShowEmptyDetail();
            return;
        }

        _selected = row.Hit;
        // Folder and story belong to the previous record; clearing them keeps Copy and Open folder
        // from using stale values before the inspection ends.
        _folder = null;
        _story = "";
        var knownApp = row.Hit.IsProgram || row.Hit.IsBluescreen;
        DetailName.Text = row.Name;
        DetailNote.Visibility = Visibility.Visible;
        CopyButton.Visibility = Visibility.Visible;
        // Resets the label that Copy_Click changed for the previous record.
        CopyButton.Content = L("CrashLog_Copy");
        DetailsButton.Visibility = knownApp ? Visibility.Visible : Visibility.Collapsed;
        OpenFolderButton.Visibility = knownApp ? Visibility.Visible : Visibility.Collapsed;
        // Stays disabled until InspectAsync finds a folder.
        OpenFolderButton.IsEnabled = false;
        OpenFolderButton.Content = L("CrashLog_OpenFolder");
        // First pass without extra fields; InspectAsync calls FillFields again once the extra
        // fields are known.
        FillFields(row.Hit, Array.Empty<(string, string)>());
        FillChips(row.Hit);
        if (DenyWithoutPro()) return;

        // The new epoch makes any inspection still running for an earlier selection discard its
        // result.
        var epoch = ++_inspectEpoch;
        _ = InspectAsync(row.Hit, epoch);
    }

    /// <summary>
    /// Runs CrashLogReader.Inspect off the UI thread, then applies the folder, the bluescreen story
    /// and title, and the extra fields if this is still the current selection.
    /// </summary>
    private async Task InspectAsync(CrashHit hit, int epoch)
    {
        var inspect = await Task.Run(() => CrashLogReader.Inspect(hit));
        if (_closed || epoch != _inspectEpoch) return;
        _folder = inspect.Folder;
        OpenFolderButton.IsEnabled = !string.IsNullOrWhiteSpace(_folder);
        // When no folder is found, the disabled button's caption says so.
        if (string.IsNullOrWhiteSpace(_folder))
            OpenFolderButton.Content = L("CrashLog_NoFolder");
        if (hit.IsBluescreen)
        {
            _story = Story(hit, inspect.Facts);
            // A generic "Bluescreen" title is replaced with the stop name from the inspection when
            // one is known.
            if (inspect.Facts is not null && hit.AppName == "Bluescreen" && inspect.Facts.Stop.Length > 0)
                DetailName.Text = inspect.Facts.Stop;
            // For a record without its own code, the title becomes the stop name, or the code if
            // there is no stop name.
            if (inspect.Facts is not null && hit.Code.Length == 0 && inspect.Facts.Code.Length > 0)
                DetailName.Text = inspect.Facts.Stop.Length > 0 ? inspect.Facts.Stop : inspect.Facts.Code;
        }

        // Redraws all fields, so the story placeholder is replaced by _story and the extra fields
        // are added after the usual ones.
        FillFields(hit, inspect.Extra);
    }

    /// <summary>
    /// Bluescreen and power records get one chip. System records get a category chip and a severity
    /// chip. Program records get an app/game chip and a hang/fault chip.
    /// </summary>
    private void FillChips(CrashHit hit)
    {
        DetailChips.Children.Clear();
        if (hit.IsBluescreen)
        {
            DetailChips.Children.Add(Chip(L("CrashLog_Bsod"), "SwWarnSoftBrush", "SwWarnBrush"));
            return;
        }
        if (hit.Kind == "power")
        {
            DetailChips.Children.Add(Chip(L("CrashLog_PowerChip"), "SwWarnSoftBrush", "SwWarnBrush"));
            return;
        }
        if (hit.Kind == "system")
        {
            DetailChips.Children.Add(Chip(L("CrashLog_FilterSystem"), "SwCardHiBrush", "SwMutedBrush"));
            DetailChips.Children.Add(Chip(hit.IsCritical ? L("CrashLog_Critical") : L("CrashLog_LevelError"),
                hit.IsCritical ? "SwWarnSoftBrush" : "SwCardHiBrush",
                hit.IsCritical ? "SwWarnBrush" : "SwMutedBrush"));
            return;
        }
        DetailChips.Children.Add(Chip(hit.IsGame ? L("CrashLog_Game") : L("CrashLog_App"),
            hit.IsGame ? "SwAccSoftBrush" : "SwCardHiBrush",
            hit.IsGame ? "SwAccHiBrush" : "SwMutedBrush"));
        DetailChips.Children.Add(Chip(hit.Kind == "hang" ? L("CrashLog_Hang") : L("CrashLog_Fault"),
            hit.Kind == "hang" ? "SwCardHiBrush" : "SwWarnSoftBrush",
            hit.Kind == "hang" ? "SwMutedBrush" : "SwWarnBrush"));
    }

    /// <summary>
    /// System and power records use a short layout (message, time, source, event id, code, repeat
    /// count). Program and bluescreen records use the full layout, and the extra fields are added
    /// last.
    /// </summary>
    private void FillFields(CrashHit hit, IReadOnlyList<(string Label, string Value)> extra)
    {
        DetailFields.Children.Clear();
        if (hit.Kind is "system" or "power")
        {
            if (hit.Kind == "power")
                AddField(L("CrashLog_What"), L("CrashLog_PowerStory"));
            else if (hit.Message.Length > 0)
                AddField(L("CrashLog_Message"), hit.Message);
            // DateTime.MinValue marks a missing time and is shown as "-".
            AddField(L("CrashLog_When"), hit.When == DateTime.MinValue ? "-" : hit.When.ToString("g", CultureInfo.CurrentCulture));
            if (hit.Source.Length > 0)
                AddField(L("CrashLog_Source"), hit.Source);
            if (hit.EventId > 0)
                AddField(L("CrashLog_EventId"), hit.EventId.ToString(CultureInfo.InvariantCulture));
            if (hit.Code.Length > 0)
                AddField(L("CrashLog_Code"), hit.Code);
            if (hit.Repeat > 1)
                AddField(L("CrashLog_Repeat"), hit.Repeat.ToString(CultureInfo.CurrentCulture));
            return;
        }
        if (hit.IsBluescreen)
            AddField(L("CrashLog_What"), _story.Length > 0 ? _story : L("CrashLog_StoryReading"));
        AddField(L("CrashLog_When"), hit.When == DateTime.MinValue ? "-" : hit.When.ToString("g", CultureInfo.CurrentCulture));
        AddField(L("CrashLog_Path"), hit.ExePath.Length == 0 ? "-" : hit.ExePath);
        if (hit.Version.Length > 0)
            AddField(L("CrashLog_Version"), hit.Version);
        if (hit.IsBluescreen)
            AddField(L("CrashLog_Code"), hit.Code.Length == 0 ? L("CrashLog_Bsod") : hit.Code + (hit.AppName == "Bluescreen" || string.IsNullOrEmpty(hit.AppName) ? "" : "  " + hit.AppName));
        else if (hit.Kind != "hang")
            AddField(L("CrashLog_Code"), hit.Code.Length == 0 ? "-" : CodeText(hit.Code));
        if (hit.Parameters.Length > 0)
            AddField(L("CrashLog_Params"), hit.Parameters);
        if (hit.Module.Length > 0)
            AddField(L("CrashLog_Module"), hit.Module);
        if (hit.Offset.Length > 0)
            AddField(L("CrashLog_Offset"), hit.Offset);
        if (hit.Pid.Length > 0)
            AddField(L("CrashLog_Pid"), hit.Pid);
        if (hit.Message.Length > 0)
            AddField(L("CrashLog_Message"), hit.Message);
        foreach (var (label, value) in extra)
            AddField(label, value);
    }

    /// <summary>
    /// Adds a small dim caption above a selectable, wrapping value to the detail fields.
    /// </summary>
    private void AddField(string label, string value)
    {
        var panel = new StackPanel { Spacing = 1 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = Brush("SwDimBrush"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 13,
            Foreground = Brush("SwFgBrush"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        });
        DetailFields.Children.Add(panel);
    }

    /// <summary>
    /// Builds a rounded badge using the given background and text brush resource keys.
    /// </summary>
    private Border Chip(string text, string bg, string fg) => new()
    {
        Background = Brush(bg),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(8, 3, 8, 3),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontFamily = new FontFamily("Segoe UI"),
            Foreground = Brush(fg),
        },
    };

    /// <summary>
    /// Clears the selection state and the detail pane and hides the action buttons; used when no
    /// row is selected or the selected record was filtered out.
    /// </summary>
    private void ShowEmptyDetail()
    {
        _selected = null;
        _folder = null;
        _story = "";
        DetailName.Text = L("CrashLog_Select");
        DetailChips.Children.Clear();
        DetailFields.Children.Clear();
        DetailNote.Visibility = Visibility.Collapsed;
        CopyButton.Visibility = Visibility.Collapsed;
        DetailsButton.Visibility = Visibility.Collapsed;
        OpenFolderButton.Visibility = Visibility.Collapsed;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_folder)) return;
        try
        {
            // The folder is quoted so paths with spaces reach the file explorer as one argument;
            // launch errors are ignored and nothing is shown.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _folder + "\"") { UseShellExecute = true });
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Copies a newline-separated summary in a fixed order: story, name, time, source with event
    /// id, path, code with label, module, message, folder. Empty parts are skipped.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        var parts = new List<string>();
        if (_story.Length > 0)
            parts.Add(_story);
        parts.Add(_selected.Kind == "power" ? L("CrashLog_PowerName") : _selected.AppName);
        parts.Add(FormatWhen(_selected.When));
        if (_selected.Source.Length > 0)
            parts.Add(_selected.Source + (_selected.EventId > 0 ? " " + _selected.EventId.ToString(CultureInfo.InvariantCulture) : ""));
        if (_selected.ExePath.Length > 0) parts.Add(_selected.ExePath);
        if (_selected.Code.Length > 0) parts.Add(CodeText(_selected.Code));
        if (_selected.Module.Length > 0) parts.Add(_selected.Module);
        if (_selected.Message.Length > 0) parts.Add(_selected.Message);
        if (!string.IsNullOrWhiteSpace(_folder)) parts.Add(_folder!);
        var package = new DataPackage();
        package.SetText(string.Join(Environment.NewLine, parts));
        Clipboard.SetContent(package);
        // The caption stays "copied" until another row is selected.
        CopyButton.Content = L("CrashLog_Copied");
    }

    private void DetailsBack_Click(object sender, RoutedEventArgs e)
    {
        // Raising the epoch makes a report still loading be discarded when it arrives.
        _detailsEpoch++;
        DetailsPanel.Visibility = Visibility.Collapsed;
        BodyGrid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Swaps the list for the report view, shows a placeholder title and "reading" text, and reads
    /// the dump report in the background.
    /// </summary>
    private async void Details_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || DenyWithoutPro()) return;
        // Captured before the await, because the selection can change while the report is read.
        var hit = _selected;
        var epoch = ++_detailsEpoch;
        BodyGrid.Visibility = Visibility.Collapsed;
        DetailsPanel.Visibility = Visibility.Visible;
        DetailsTitle.Text = DetailName.Text;
        DetailsSub.Text = L("CrashLog_StoryReading");
        DetailsBody.Children.Clear();
        var report = await Task.Run(() => CrashDumpReportReader.Read(hit));
        if (_closed || epoch != _detailsEpoch) return;
        RenderReport(hit, report);
    }

    /// <summary>
    /// Builds the report view: a lead sentence, a grid of facts, then module, thread and
    /// unloaded-module sections and the optional comment. Values from the dump report take priority
    /// over those from the log record.
    /// </summary>
    private void RenderReport(CrashHit hit, CrashDumpReport report)
    {
        var title = hit.IsBluescreen && report.Stop.Length > 0 ? report.Stop : hit.AppName;
        // Falls back to the exe name when neither the stop name nor the app name is available.
        DetailsTitle.Text = title.Length > 0 ? title : hit.ExeName;
        DetailsSub.Text = HeaderSub(hit);

        DetailsBody.Children.Clear();

        // Bluescreens reuse Story through facts built from the report; other crashes get a
        // one-sentence summary from AppLead.
        var lead = hit.IsBluescreen ? Story(hit, FactsFrom(report)) : AppLead(hit, report);
        AddLead(lead);

        var facts = new List<(string Label, string Value, bool Wide)>();
        if (hit.When != DateTime.MinValue)
            Fact(L("CrashLog_When"), hit.When.ToString("g", CultureInfo.CurrentCulture));
        Fact(L("CrashLog_Path"), hit.ExePath, true);
        Fact(L("CrashLog_Version"), hit.Version);

        var code = report.Code.Length > 0 ? report.Code : hit.Code;
        if (code.Length > 0 && !hit.IsBluescreen)
        {
            var label = ExceptionLabel(code);
            Fact(L("CrashLog_Code"), label.Equals(code, StringComparison.OrdinalIgnoreCase) ? code : code + "   " + label);
        }
        else if (hit.IsBluescreen && (code.Length > 0 || report.Stop.Length > 0))
        {
            // Bluescreen code and stop name are joined; Trim removes the gap when either is empty.
            Fact(L("CrashLog_Code"), (code + "   " + report.Stop).Trim());
        }
        var module = report.AddressModule.Length > 0 ? report.AddressModule : hit.Module;
        Fact(L("CrashLog_Module"), module);
        Fact(L("CrashLog_Offset"), hit.Offset);
        Fact(L("CrashLog_Pid"), hit.Pid);
        if (report.Address.Length > 0)
            Fact(L("CrashLog_DumpAddress"), report.Address + (report.AddressModule.Length > 0 ? "   " + report.AddressModule : ""));
        Fact(L("CrashLog_Params"), report.Parameters.Length > 0 ? report.Parameters : hit.Parameters, true);
        Fact(L("CrashLog_DumpSystem"), report.System, true);
        if (report.HasFile)
        {
            var kind = report.Kernel ? L("CrashLog_DumpKindKernel") : L("CrashLog_DumpKindApp");
            var size = report.Bytes > 0 ? SizeText((ulong)report.Bytes) : "";
            // Empty parts are dropped before joining, so a missing size does not leave extra
            // spaces.
            Fact(L("CrashLog_DumpFile"), string.Join("   ", new[] { report.File, size, kind }.Where(s => s.Length > 0)), true);
            if (report.Truncated)
                Fact(L("CrashLog_DumpFile"), L("CrashLog_DumpTruncated"), true);
        }

        AddFacts(facts);

        AddModuleSection(L("CrashLog_DumpModules"), report.Modules);
        AddThreadSection(report.Threads);
        AddModuleSection(L("CrashLog_DumpUnloaded"), report.Unloaded);
        if (report.Comment.Length > 0)
            AddSection(L("CrashLog_DumpComment"), new[] { report.Comment });

        // Skips empty values. A value is made wide, spanning both columns, when asked to, when it
        // is longer than 42 characters, or when it contains a backslash (a path).
        void Fact(string label, string value, bool wide = false)
        {
            if (value.Length == 0) return;
            facts.Add((label, value, wide || value.Length > 42 || value.Contains('\\')));
        }
    }

    /// <summary>
    /// Example result: the short date and time, then the fault label, then the game label,
    /// separated by spaced dots. The time is left out when it is DateTime.MinValue.
    /// </summary>
    private static string HeaderSub(CrashHit hit)
    {
        var parts = new List<string>();
        if (hit.When != DateTime.MinValue)
            parts.Add(hit.When.ToString("g", CultureInfo.CurrentCulture));
        parts.Add(hit.IsBluescreen ? L("CrashLog_Bsod") : (hit.Kind == "hang" ? L("CrashLog_Hang") : L("CrashLog_Fault")));
        if (hit.IsGame) parts.Add(L("CrashLog_Game"));
        return string.Join("   ·   ", parts);
    }

    /// <summary>
    /// Turns a dump report into the BluescreenFacts form that Story reads, so the list view and
    /// report view share one explanation path.
    /// </summary>
    private static BluescreenFacts FactsFrom(CrashDumpReport report) => new()
    {
        HasFile = report.HasFile,
        Readable = report.Readable,
        Driver = report.AddressModule,
        DriverIsWindows = IsWindowsModule(report.AddressModule),
        Code = report.Code,
        Stop = report.Stop,
    };

    /// <summary>
    /// Only a fixed set of kernel and HAL file names, plus any name starting with "win32k", count
    /// as Windows modules; an empty name never does.
    /// </summary>
    private static bool IsWindowsModule(string name)
    {
        if (name.Length == 0) return false;
        return name.Equals("ntoskrnl.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("ntkrnlmp.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("hal.dll", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("win32k", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks one of four templates based on what is known. For a known code the kind is the label
    /// followed by the code in brackets; an unknown code is used alone. Hangs always use the hang
    /// template.
    /// </summary>
    private static string AppLead(CrashHit hit, CrashDumpReport report)
    {
        var name = hit.AppName.Length > 0 ? hit.AppName : hit.ExeName;
        if (name.Length == 0) name = L("CrashLog_App");
        if (hit.Kind == "hang")
            return string.Format(L("CrashLog_AppHang"), name);
        var code = report.Code.Length > 0 ? report.Code : hit.Code;
        var label = ExceptionLabel(code);
        var kind = code.Length > 0 && !label.Equals(code, StringComparison.OrdinalIgnoreCase) ? label + " (" + code + ")" : code;
        var module = report.AddressModule.Length > 0 ? report.AddressModule : hit.Module;
        if (kind.Length > 0 && module.Length > 0) return string.Format(L("CrashLog_AppKnownMod"), name, kind, module);
        if (kind.Length > 0) return string.Format(L("CrashLog_AppKnown"), name, kind);
        if (module.Length > 0) return string.Format(L("CrashLog_AppModOnly"), name, module);
        return string.Format(L("CrashLog_AppBare"), name);
    }

    private void AddModuleSection(string title, IReadOnlyList<DumpModuleLine> modules)
    {
        if (modules.Count == 0) return;
        // At most 400 modules are listed. With 450 modules, 400 lines are followed by one "more"
        // line for the other 50.
        var shown = Math.Min(modules.Count, 400);
        var lines = new List<string>(shown + 1);
        for (var i = 0; i < shown; i++)
        {
            var line = modules[i];
            // Each line is the name, a readable size and the base address in uppercase hex.
            lines.Add(line.Name + "   " + SizeText(line.Size) + "   0x" + line.Base.ToString("X"));
        }
        if (modules.Count > shown)
            lines.Add(string.Format(L("CrashLog_DumpMore"), modules.Count - shown));
        AddSection(title, lines);
    }

    private void AddThreadSection(IReadOnlyList<DumpThreadLine> threads)
    {
        if (threads.Count == 0) return;
        // Same scheme as the module list, capped at 80 threads.
        var shown = Math.Min(threads.Count, 80);
        var lines = new List<string>(shown + 1);
        for (var i = 0; i < shown; i++)
        {
            var line = threads[i];
            lines.Add(string.Format(L("CrashLog_ThreadLine"), line.Id, line.Priority, SizeText(line.StackBytes)));
        }
        if (threads.Count > shown)
            lines.Add(string.Format(L("CrashLog_DumpMore"), threads.Count - shown));
        AddSection(L("CrashLog_DumpThreads"), lines);
    }

    private void AddLead(string text)
    {
        DetailsBody.Children.Add(new Border
        {
            Background = Brush("SwCardHiBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 14,
                Foreground = Brush("SwFgBrush"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            },
        });
    }

    /// <summary>
    /// Places facts in a two-column grid. For example, narrow A, wide B, narrow C, narrow D give: A
    /// at row 0 column 0; B moves to row 1 and spans both columns; C and D share row 2.
    /// </summary>
    private void AddFacts(IReadOnlyList<(string Label, string Value, bool Wide)> facts)
    {
        if (facts.Count == 0) return;
        var grid = new Grid { ColumnSpacing = 22, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var row = 0;
        var column = 0;
        foreach (var (label, value, wide) in facts)
        {
            // A wide fact never shares a row, so a half-filled row is closed first.
            if (wide && column == 1)
            {
                column = 0;
                row++;
            }

            // Rows are added as needed, since the number of rows depends on the mix of wide and
            // narrow facts.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cell = FactCell(label, value);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, wide ? 0 : column);
            if (wide) Grid.SetColumnSpan(cell, 2);
            grid.Children.Add(cell);
            if (wide || column == 1)
            {
                column = 0;
                row++;
            }
            else column = 1;
        }
        DetailsBody.Children.Add(grid);
    }

    private StackPanel FactCell(string label, string value) => new()
    {
        Spacing = 2,
        Children =
        {
            new TextBlock { Text = label, FontSize = 11, Foreground = Brush("SwDimBrush") },
            new TextBlock { Text = value, FontSize = 13, Foreground = Brush("SwFgBrush"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
        },
    };

    private void AddSection(string title, IReadOnlyList<string> lines)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = Brush("SwFgBrush") });
        foreach (var line in lines)
            panel.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12,
                Foreground = Brush("SwMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
        DetailsBody.Children.Add(panel);
    }

    /// <summary>
    /// Uses 1024-based units: 3,145,728 bytes gives "3.0 MB", 1,600 bytes gives "2 KB", and 512
    /// gives "512 B". The decimal mark follows the current culture.
    /// </summary>
    private static string SizeText(ulong bytes)
    {
        if (bytes >= 1024 * 1024)
            return (bytes / (1024 * 1024.0)).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        if (bytes >= 1024)
            return Math.Round(bytes / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB";
        return bytes.ToString(CultureInfo.CurrentCulture) + " B";
    }

    /// <summary>
    /// Chooses the bluescreen explanation. The checks run in this order: no dump file, unreadable
    /// dump, a Windows module as driver (unless the family is hardware or process), then a text for
    /// the code's family that names the driver when it is not a Windows module.
    /// </summary>
    private static string Story(CrashHit hit, BluescreenFacts? facts)
    {
        // The record's own code is preferred over the code from the dump; with neither, the app
        // name is used as the label.
        var code = hit.Code.Length > 0 ? hit.Code : facts?.Code ?? "";
        var label = code;
        if (label.Length == 0) label = hit.AppName;
        if (facts is null || !facts.HasFile)
            return string.Format(L("CrashLog_StoryNoDump"), label);
        if (!facts.Readable)
            return string.Format(L("CrashLog_StoryUnread"), label);
        var driver = facts.Driver;
        var hasDriver = driver.Length > 0 && !facts.DriverIsWindows;
        var family = Family(label.Length > 0 ? label : facts.Code);
        if (facts.DriverIsWindows && family is not ("hardware" or "process"))
            return string.Format(L("CrashLog_StoryWindows"), driver);
        return family switch
        {
            "hardware" => L("CrashLog_StoryHardware"),
            "watchdog" => hasDriver ? string.Format(L("CrashLog_StoryWatchdog"), driver) : L("CrashLog_StoryWatchdogBare"),
            "memory" => hasDriver ? string.Format(L("CrashLog_StoryMemory"), driver) : L("CrashLog_StoryMemoryBare"),
            "driver" => hasDriver ? string.Format(L("CrashLog_StoryDriver"), driver) : L("CrashLog_StoryDriverBare"),
            "pool" => hasDriver ? string.Format(L("CrashLog_StoryPool"), driver) : L("CrashLog_StoryPoolBare"),
            "irql" => hasDriver ? string.Format(L("CrashLog_StoryIrql"), driver) : L("CrashLog_StoryIrqlBare"),
            "gpu" => hasDriver ? string.Format(L("CrashLog_StoryGpu"), driver) : L("CrashLog_StoryGpuBare"),
            "process" => L("CrashLog_StoryProcess"),
            "power" => hasDriver ? string.Format(L("CrashLog_StoryPower"), driver) : L("CrashLog_StoryPowerBare"),
            _ => hasDriver ? string.Format(L("CrashLog_StoryGenericDriver"), driver) : string.Format(L("CrashLog_StoryGeneric"), label),
        };
    }

    private static string Family(string code)
    {
        // uint.TryParse with HexNumber does not accept a "0x" prefix, so it is removed first.
        // "0x0A" parses to 0x0A and gives "irql"; text that is not hex gives "generic".
        var hex = code.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? code[2..] : code;
        if (!uint.TryParse(hex, NumberStyles.HexNumber, null, out var stop))
            return "generic";
        return stop switch
        {
            0x116 or 0x119 or 0x141 => "gpu",
            0x124 => "hardware",
            0xEF => "process",
            0x9F => "power",
            0x1A => "memory",
            0x133 => "watchdog",
            0xC2 or 0x139 or 0x13A => "pool",
            0x0A or 0x7F or 0xD1 or 0x1A1 => "irql",
            0x1E or 0x3B or 0x50 or 0x7E or 0x144 => "driver",
            _ => "generic",
        };
    }

    /// <summary>
    /// Upper-cases the code so the table matches any letter case. An unknown code is returned as it
    /// was given, and an empty code gives the generic fault label.
    /// </summary>
    private static string ExceptionLabel(string code)
    {
        var key = code.ToUpperInvariant();
        var id = key switch
        {
            "0XC0000005" => "CrashLog_ExAccess",
            "0XC0000409" => "CrashLog_ExStack",
            "0XC00000FD" => "CrashLog_ExOverflow",
            "0XC0000374" => "CrashLog_ExHeap",
            "0X80000003" => "CrashLog_ExBreak",
            "0XC000001D" => "CrashLog_ExIllegal",
            "0XC0000094" => "CrashLog_ExDiv",
            "0XC0000096" => "CrashLog_ExPriv",
            "0XE06D7363" => "CrashLog_ExCpp",
            "0XE0434352" => "CrashLog_ExClr",
            _ => "",
        };
        if (id.Length == 0)
            return code.Length == 0 ? L("CrashLog_Fault") : code;
        return L(id);
    }

    /// <summary>
    /// Records from today show only the time. Older ones also show day and month, e.g. "05.03
    /// 14:20".
    /// </summary>
    private static string FormatWhen(DateTime when)
    {
        if (when == DateTime.MinValue) return "-";
        return when.Date == DateTime.Today
            ? when.ToString("HH:mm", CultureInfo.CurrentCulture)
            : when.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Looks up a brush in the application resources and falls back to gray when the key is missing
    /// or not a brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Brush(string key)
    {
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Microsoft.UI.Xaml.Media.Brush brush)
            return brush;
        return new SolidColorBrush(Microsoft.UI.Colors.Gray);
    }

    private static string L(string key) => LangExtension.Get(key, null);

    private CrashLogBatch Read() => CrashLogReader.Read(ReportProgress);

    /// <summary>
    /// List item bound by the row template; it holds the source record plus display strings and
    /// brushes computed once by ToRow.
    /// </summary>
    private sealed class CrashRow
    {
        public CrashHit Hit { get; init; } = null!;
        public string Name { get; init; } = "";
        public string Sub { get; init; } = "";
        public string Kind { get; init; } = "";
        public string When { get; init; } = "";
        public Microsoft.UI.Xaml.Media.Brush KindBrush { get; init; } = null!;
        public Microsoft.UI.Xaml.Media.Brush KindFg { get; init; } = null!;
    }
}

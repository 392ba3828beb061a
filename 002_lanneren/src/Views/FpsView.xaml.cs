using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>
/// FPS page of the shell: the running session of FpsSessionService (status, average, 1% low and
/// the per-second curve), the busiest background process FpsBackgroundWatch saw, and the saved
/// sessions of FpsSessionVault with the report of the one picked.
/// </summary>
public sealed partial class FpsView : UserControl
{
    private DispatcherQueueTimer _timer;
    private IReadOnlyList<FpsSessionVault.FpsSessionRow> _rows = Array.Empty<FpsSessionVault.FpsSessionRow>();

    public FpsView()
    {
        InitializeComponent();
        TitleText.Text = LangExtension.Get("fps_measure_title", "Measure FPS");
        LiveTitle.Text = LangExtension.Get("fps_view_live", "Current session");
        HistoryTitle.Text = LangExtension.Get("fps_view_history", "Saved sessions");
    }

    private void FpsView_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshLive();
        LoadHistory();
        // The live figures are read once a second while the page is shown; the timer stops on unload.
        _timer ??= DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick -= Timer_Tick;
        _timer.Tick += Timer_Tick;
        _timer.Start();
    }

    private void FpsView_Unloaded(object sender, RoutedEventArgs e) => _timer?.Stop();

    private void Timer_Tick(DispatcherQueueTimer sender, object args) => RefreshLive();

    private void RefreshLive()
    {
        FpsLiveSnapshot live = FpsSessionService.Live;
        if (FpsSessionService.TryGetLiveSpark(out var samples, out var lows, out _, out var avg, out var low, out var name))
        {
            StatusText.Text = string.IsNullOrEmpty(name) ? LangExtension.Get("fps_status_rec", "Recording FPS") : name;
            ShowFigures(avg, low);
            ShowSpark(samples, FpsSparkPath.LowSeries(samples, lows), low);
        }
        else if (FpsSessionService.LastCompleted is { } last)
        {
            // No session runs: the last finished one is shown until the next starts.
            StatusText.Text = last.ProcessName + "  " + last.EndedUtc.ToLocalTime().ToString("HH:mm");
            ShowFigures(last.AvgFps, last.OnePercentLowFps);
            ShowSpark(last.SamplesFps1Hz, FpsSparkPath.LowSeries(last.SamplesFps1Hz, last.SamplesLow1Hz), last.OnePercentLowFps);
        }
        else
        {
            // FpsSessionService.Status holds the counter's internal state words; the page shows them
            // through lang keys. Waiting covers a recording with no frames yet and a game whose
            // PresentMon is being fetched ("pm-get").
            string status = FpsSessionService.Status;
            StatusText.Text = live.Recording || status.StartsWith("pm-get", StringComparison.Ordinal)
                ? LangExtension.Get("fps_status_wait", "Looking for game frames")
                : status switch
                {
                    "off" => LangExtension.Get("fps_status_off", "FPS measuring is switched off"),
                    "paused" => LangExtension.Get("fps_status_paused", "Measuring paused"),
                    "err" or "etw-fail" => LangExtension.Get("fps_status_fail", "Could not read the game's frames"),
                    _ => LangExtension.Get("fps_status_idle", "No game is being measured"),
                };
            ShowFigures(0, 0);
            ShowSpark(null, null, 0);
        }
        BackgroundText.Text = FpsBackgroundWatch.TryHot(out var hot, out var cpu)
            ? string.Format(LangExtension.Get("fps_view_bg_hot", "Busiest background process: {0} ({1:0}% CPU)"), hot, cpu)
            : "";
    }

    private void ShowFigures(double avg, double low)
    {
        // Values of 0.5 or below count as no reading.
        AvgText.Text = avg > 0.5 ? avg.ToString("0") + " FPS" : "-";
        LowText.Text = low > 0.5 ? LangExtension.Get("fps_1low", "1% low") + "  " + low.ToString("0") : "";
    }

    private void ShowSpark(IReadOnlyList<float> samples, IReadOnlyList<float> lows, double low)
    {
        if (samples == null || samples.Count < 2)
        {
            SparkLine.Data = null;
            SparkLowLine.Data = null;
            return;
        }
        FpsSparkPath.Range(samples, low, out var min, out var max);
        FpsSparkPath.Expand(ref min, ref max, lows);
        SparkLine.Data = ToGeometry(FpsSparkPath.Line(samples, min, max, FpsSparkPath.Width, FpsSparkPath.Height));
        SparkLowLine.Data = lows != null && lows.Count > 1
            ? ToGeometry(FpsSparkPath.Line(lows, min, max, FpsSparkPath.Width, FpsSparkPath.Height))
            : null;
    }

    private static Geometry ToGeometry(string data) =>
        string.IsNullOrEmpty(data) ? null : (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);

    private void LoadHistory()
    {
        _rows = FpsSessionVault.GetListed();
        HistoryList.Items.Clear();
        foreach (var row in _rows)
        {
            var item = ToItem(row);
            var panel = new StackPanel { Spacing = 2, Padding = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(new TextBlock { Text = item.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = item.Meta, Opacity = 0.7 });
            panel.Children.Add(new TextBlock { Text = item.AvgText + "   " + item.LowText + (item.KeepText.Length > 0 ? "   " + item.KeepText : "") });
            HistoryList.Items.Add(new ListViewItem { Content = panel, Tag = item.Id });
        }
        HistoryEmpty.Text = _rows.Count == 0 ? LangExtension.Get("fps_view_history_empty", "No saved sessions yet. Start a game; the counter records it.") : "";
        DetailCard.Visibility = Visibility.Collapsed;
    }

    private static FpsHistoryItem ToItem(FpsSessionVault.FpsSessionRow row) => new()
    {
        Id = row.Id,
        Title = string.IsNullOrWhiteSpace(row.Title) ? row.ProcessName : row.Title,
        Meta = row.StartedUtc.ToLocalTime().ToString("g") + "  ·  " + TimeSpan.FromSeconds(row.DurationSec).ToString(@"h\:mm\:ss"),
        AvgText = row.AvgFps.ToString("0") + " FPS",
        LowText = row.OnePercentLowFps > 0.5 ? LangExtension.Get("fps_1low", "1% low") + " " + row.OnePercentLowFps.ToString("0") : "",
        KeepText = row.Kept ? LangExtension.Get("fps_view_kept", "kept") : "",
    };

    private void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var id = (HistoryList.SelectedItem as ListViewItem)?.Tag as string;
        var row = id == null ? null : FpsSessionVault.Find(id);
        if (row == null)
        {
            DetailCard.Visibility = Visibility.Collapsed;
            return;
        }
        var report = FpsSessionReport.Build(row);
        DetailTitle.Text = ToItem(row).Title;
        DetailSummary.Text = report.Summary;
        DetailBackground.Text = report.Background ?? "";
        DetailAdvice.Text = report.Advice ?? "";
        DetailCard.Visibility = Visibility.Visible;
    }
}

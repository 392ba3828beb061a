using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services.Bench;

namespace lanneren.Views;

// The page's small helpers its parts call: numbers from a run's hardware record, unit formats,
// and the drawn icons.
public sealed partial class BenchmarkView
{
    /// <summary>The hardware/settings record a run was saved with (row.HwJson); null when there is none.</summary>
    static JsonObject? Hw(BenchHistoryRow row)
    {
        if (string.IsNullOrWhiteSpace(row.HwJson)) return null;
        try { return JsonNode.Parse(row.HwJson) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>A number from the record as plain text (integers without decimals, others with up to two).</summary>
    static string Num(JsonNode? n)
    {
        if (n is not JsonValue v) return n?.ToString() ?? "";
        if (v.TryGetValue<double>(out var d)) return d == System.Math.Floor(d) ? d.ToString("0", CultureInfo.InvariantCulture) : d.ToString("0.##", CultureInfo.InvariantCulture);
        return v.ToString();
    }

    /// <summary>A share as a whole percentage: 0.55 → "55%".</summary>
    static string Pct(double fraction) => (fraction * 100).ToString("0", Cul) + "%";

    static string? FmtV(string? v) => Unit(v, "0.000", " V");
    static string? FmtW(string? v) => Unit(v, "0", " W");
    static string? FmtA(string? v) => Unit(v, "0", " A");
    static string? FmtM(string? v) => Unit(v, "0", " MHz");

    /// <summary>A raw value with its unit; null stays null (shown as "–"), text that is not a number is shown as it is.</summary>
    static string? Unit(string? v, string format, string unit)
        => v is null ? null
            : double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d.ToString(format, Cul) + unit : v;

    /// <summary>A number from a ranking entry's raw block; null when the key is missing or not numeric. The caller formats it.</summary>
    static double? Flt(JsonElement? raw, string key, string format)
        => raw is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d) ? d : null;

    /// <summary>A drawn (24×24 path) icon.</summary>
    static FrameworkElement Icon(string data, double size, string brush = "SwAccBrush", double stroke = 1.7) => new Microsoft.UI.Xaml.Shapes.Path
    {
        Data = Geo(data), Stroke = Res<Brush>(brush), StrokeThickness = stroke,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A rounded tile of the given size with the icon in the middle.</summary>
    static Border IconTile(string data, double size, string background, string foreground) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28),
        Background = Res<Brush>(background), VerticalAlignment = VerticalAlignment.Center,
        Child = Icon(data, size * 0.5, foreground, 1.8),
    };

    /// <summary>A pager button: opens that page of the board; the current page is highlighted, a disabled arrow does nothing.</summary>
    Button PageButton(string text, string page, bool enabled, bool current, string? name)
    {
        var b = new Button
        {
            Content = text, IsEnabled = enabled, MinWidth = 34, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(2, 0, 2, 0),
            Style = Res<Style>(current ? "SwAccentButton" : "SwGhostButton"),
        };
        if (!string.IsNullOrEmpty(name)) Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, name);
        b.Click += (_, _) => { if (!current) GoRankPage(page); };
        return b;
    }
    /// <summary>Makes an installed version the one that runs, then redraws the versions card and the page.</summary>
    async System.Threading.Tasks.Task UseVersionAsync(string version)
    {
        bool ok = await System.Threading.Tasks.Task.Run(() => BenchInstaller.SetActive(version));
        if (!ok) ShowInstallError(T("install_failed"), danger: true);
        BuildVersionsCard();
        Refresh();
    }

    /// <summary>Removes one installed version (the last one means a full uninstall), then redraws.</summary>
    void RemoveVersion(BenchInstalled v)
    {
        BenchInstaller.RemoveVersion(v.Version);
        BuildVersionsCard();
        Refresh();
    }
    /// <summary>A number from the record in the given format ("0.000" for volts).</summary>
    static string Num(JsonNode? n, string format)
        => n is JsonValue v && v.TryGetValue<double>(out var d) ? d.ToString(format, CultureInfo.InvariantCulture) : Num(n);

    /// <summary>An opaque colour from its red, green and blue parts.</summary>
    static Windows.UI.Color Color(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(255, r, g, b);

    /// <summary>PRO access right now.</summary>
    static bool IsPro()
    {
        try { return (Application.Current as App)?.HasProCatalogAccess() == true; }
        catch { return false; }
    }

    /// <summary>The RAM profile a stress run used, as a caption suffix; empty when it had none.</summary>
    static string ProfileLabel(BenchHistoryRow r)
        => string.IsNullOrEmpty(r.Profile) ? "" : "  ·  " + lanneren.Core.LangExtension.Get("bench_prof_" + r.Profile, r.Profile);
    /// <summary>The result card's settings box: one labelled line per setting the run recorded; hidden when there are none.</summary>
    void FillSettings(BenchHistoryRow row)
    {
        var rows = SettingsRows(row);
        ResultSettings.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = rows[i].Item1, FontSize = 12, Foreground = Res<Brush>("SwDimBrush") };
            var value = new TextBlock { Text = rows[i].Item2, FontSize = 12, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(label, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        ResultSettings.Child = grid;
    }
}

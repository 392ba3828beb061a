using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Services;
using Lang = lanneren.Properties.Langs.lang;

namespace lanneren.Engine.Windows;

/// <summary>
/// The RAM clean started from the tray: a small card at the bottom right of the work area with
/// the status, the live RAM figures and, at the end, the amount freed. It takes no focus.
/// </summary>
public sealed class RamCleanTrayToast : AppWindowBase
{
    private const int WidthPx = 320, HeightPx = 120;
    private const long MinReportedFreedBytes = 1024 * 1024;

    private readonly TextBlock _title = new() { FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Text = Lang.RamClean_WindowTitle };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };
    private readonly TextBlock _ram = new() { FontSize = 12, Opacity = 0.75 };
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 100, IsIndeterminate = true, Height = 4 };

    public RamCleanTrayToast()
    {
        Content = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new StackPanel { Spacing = 6, Children = { _title, _bar, _status, _ram } },
        };
        UseToastChrome(true);
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
            op.IsAlwaysOnTop = true;
        }
    }

    /// <summary>Places the card at the bottom right of the primary work area and shows it without activating.</summary>
    public void ShowNearTray()
    {
        var area = DisplayArea.Primary.WorkArea;
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
            area.X + area.Width - WidthPx - 16, area.Y + area.Height - HeightPx - 16, WidthPx, HeightPx));
        AppWindow.Show(false);
    }

    /// <summary>percent 0 keeps the bar running (no measurable share); status is the current step.</summary>
    public void SetProgress(int percent, string status) => UiDispatcher.Invoke(() =>
    {
        _bar.IsIndeterminate = percent <= 0;
        if (percent > 0) _bar.Value = Math.Clamp(percent, 0, 100);
        _status.Text = status ?? "";
    });

    public void SetLiveRam(RamCleanProgress update) => UiDispatcher.Invoke(() =>
    {
        if (update.TotalBytes <= 0) return;
        _ram.Text = string.Format(Lang.RamClean_UsedOf, RamCleaner.FormatGb(update.UsedBytes), RamCleaner.FormatGb(update.TotalBytes))
            + (update.FreedBytes > MinReportedFreedBytes ? "  -" + RamCleaner.FormatBytes(update.FreedBytes) : "");
    });

    public void MarkFinished(long freedBytes) => UiDispatcher.Invoke(() =>
    {
        _title.Text = Lang.RamClean_DoneTitle;
        _bar.IsIndeterminate = false;
        _bar.Value = 100;
        _status.Text = freedBytes > MinReportedFreedBytes
            ? RamCleaner.FormatBytes(freedBytes) + " · " + Lang.RamClean_Cta
            : Lang.RamClean_FreedNone;
    });
}

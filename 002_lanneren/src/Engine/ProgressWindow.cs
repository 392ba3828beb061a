using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;

namespace lanneren.Engine;

/// <summary>
/// A small card for a Tools page job that reports no steps (restore point, temp clean, system
/// files): its title names the job, the bar runs until Complete, then it shows done.
/// </summary>
public sealed class ProgressWindow : AppWindowBase
{
    private readonly TextBlock _title = new() { FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
    private readonly TextBlock _status = new() { Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _bar = new() { IsIndeterminate = true, Minimum = 0, Maximum = 100, Height = 4 };

    public ProgressWindow()
    {
        Content = new StackPanel { Padding = new Thickness(18), Spacing = 10, Children = { _title, _bar, _status } };
        UsePopupDialogChrome(true);
        SetSize(380, 150);
        CenterOnScreen();
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
        }
    }

    /// <summary>kind: "RestorePoint", "TempClean", "SystemFiles" (any other name is shown as it is).</summary>
    public void Show(string kind)
    {
        bool pl = (Application.Current as App)?.language == "pl-PL";
        _title.Text = kind switch
        {
            "RestorePoint" => pl ? "Punkt przywracania" : "Restore point",
            "TempClean" => pl ? "Czyszczenie plików tymczasowych" : "Cleaning temporary files",
            "SystemFiles" => pl ? "Naprawa plików systemowych" : "System file repair",
            _ => kind ?? "",
        };
        _status.Text = pl ? "Trwa…" : "Working…";
        _bar.IsIndeterminate = true;
    }

    public void Complete() => UiDispatcher.Invoke(() =>
    {
        bool pl = (Application.Current as App)?.language == "pl-PL";
        _bar.IsIndeterminate = false;
        _bar.Value = 100;
        _status.Text = pl ? "Gotowe" : "Done";
    });
}

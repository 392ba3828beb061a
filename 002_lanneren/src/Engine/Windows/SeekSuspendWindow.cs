using System.Diagnostics;
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows;

// <summary>
// The suspend step after a seek run: the background programs the run saw, each with a box;
// the ticked ones go into the run's suspend list when the window closes (the menu then settles
// the step with ProSeekRunner.SettleSuspend).
// </summary>
internal sealed class SeekSuspendWindow : Window
{
    private static string L(string key, string fallback) => lanneren.Core.LangExtension.Get(key, fallback);

    private readonly List<CheckBox> _boxes = [];

    public SeekSuspendWindow()
    {
        Title = L("seek_suspend_title", "Suspend while playing");
        var view = ProSeekRunner.Read();
        // The programs the run saw; without any, the windowed programs running now are offered.
        var names = view.SuspendSeen.Count > 0 ? view.SuspendSeen : RunningWindowed();

        var list = new StackPanel { Spacing = 2 };
        foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var box = new CheckBox { Content = n, Tag = n, IsChecked = view.SuspendChosen.Contains(n, StringComparer.OrdinalIgnoreCase) };
            _boxes.Add(box);
            list.Children.Add(box);
        }

        var done = new Button { Content = L("seek_suspend_done", "Done"), HorizontalAlignment = HorizontalAlignment.Right };
        done.Click += (_, _) => Close();

        var root = new Grid { Padding = new Thickness(16), RowSpacing = 10 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new TextBlock { Text = L("seek_suspend_hint", "Tick the programs to suspend while the game runs."), TextWrapping = TextWrapping.Wrap });
        var scroll = new ScrollViewer { Content = list };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Grid.SetRow(done, 2);
        root.Children.Add(done);
        Content = root;
        try { AppWindow.Resize(new global::Windows.Graphics.SizeInt32(420, 520)); } catch { }

        Closed += (_, _) => ProSeekRunner.ChooseSuspend(_boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag));
    }

    private static List<string> RunningWindowed()
    {
        var own = Environment.ProcessId;
        var names = new List<string>();
        foreach (var p in Process.GetProcesses())
        {
            try { if (p.Id != own && p.MainWindowHandle != IntPtr.Zero) names.Add(p.ProcessName + ".exe"); }
            catch { }
            finally { p.Dispose(); }
        }
        return names;
    }
}

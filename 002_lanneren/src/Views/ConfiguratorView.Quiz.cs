using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Services.Config;

namespace lanneren.Views;

// The guided questions before a first run (AskAsync walks them): four steps shown in place of the start panel,
// each with its questions from Questions(), a step header, back / next, and a short slide between.
public sealed partial class ConfiguratorView
{
    /// <summary>Current question step, 0..3.</summary>
    private int AStep;
    /// <summary>Slide direction of the next step: 1 forward, -1 back.</summary>
    private int _aDir = 1;
    /// <summary>The user's answer to the step on screen: "next", "back" (or a test result).</summary>
    private TaskCompletionSource<string> _evt = new();
    private StackPanel? _quizBody;
    private Border? _quizCard;
    private TextBlock? _quizHead, _quizEstimate;
    private StackPanel? _quizNav;

    /// <summary>The step's question area (the part that slides).</summary>
    private FrameworkElement Panel => _quizBody ??= new StackPanel { Spacing = 14 };

    /// <summary>Which of Questions()' guided questions each step asks: games; stream and Discord; priority; the rest (power, background).</summary>
    private List<Q> StepQuestions(int step)
    {
        var quiz = Questions().Where(q => q.InQuiz).ToList();
        return step switch
        {
            0 => quiz.Take(1).ToList(),
            1 => quiz.Skip(1).Take(2).ToList(),
            2 => quiz.Skip(3).Take(1).ToList(),
            _ => quiz.Skip(4).ToList(),
        };
    }

    /// <summary>Shows the question frame in the start panel with the step's title and position.</summary>
    private void ProgressHdr(string label, int step)
    {
        if (_quizCard == null || !QuizPanel.Children.Contains(_quizCard))
        {
            if (TabMain.IsChecked != true) TabMain.IsChecked = true;
            QuizPanel.Children.Clear();
            _quizBody = null;
            _quizHead = new TextBlock { FontFamily = Res<FontFamily>("SwFontBold"), FontSize = 20, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap };
            _quizEstimate = new TextBlock { Style = (Style)Resources["CfgCap"], TextWrapping = TextWrapping.Wrap };
            _quizNav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            _quizCard = Card(true);
            _quizCard.Child = new StackPanel { Spacing = 14, Children = { _quizHead, _quizEstimate, Panel, _quizNav } };
            QuizPanel.Children.Add(_quizCard);
        }
        StartPanel.Visibility = Visibility.Collapsed;
        QuizPanel.Visibility = Visibility.Visible;
        _quizHead!.Text = label + "  ·  " + (step + 1).ToString(Cul) + "/4";
        BuildStep();
    }

    /// <summary>The time estimate line under the step title.</summary>
    private void BuildEstimate(ConfigDiagnosis d)
    {
        if (_quizEstimate != null) _quizEstimate.Text = d != null ? MetaText(d) : "";
    }

    /// <summary>Redraws the current question step; outside the questions it redraws the settings list.</summary>
    private void BuildStep()
    {
        if (_quizBody == null || _quizCard == null || !QuizPanel.Children.Contains(_quizCard))
        {
            if (SettingsScroll.Visibility == Visibility.Visible) BuildSettings();
            return;
        }
        _quizBody.Children.Clear();
        foreach (var q in StepQuestions(AStep))
        {
            var block = new StackPanel { Spacing = 4 };
            if (q.Title.Length > 0) block.Children.Add(new TextBlock { Text = q.Title, Style = (Style)Resources["CfgTitle"], FontSize = 14 });
            if (q.Hint.Length > 0) block.Children.Add(new TextBlock { Text = q.Hint, Style = (Style)Resources["CfgCap"], TextWrapping = TextWrapping.Wrap });
            block.Children.Add(Choices(q, true));
            _quizBody.Children.Add(block);
        }
    }

    /// <summary>Back / next; "Busy" while a step slides in.</summary>
    private void NavBar(string state)
    {
        if (_quizNav == null) return;
        _quizNav.Children.Clear();
        var back = new Button { Content = T("cfg_quiz_back"), Style = (Style)Resources["CfgSmallButton"], IsEnabled = state != "Busy" };
        back.Click += (_, _) => _evt.TrySetResult("back");
        var next = new Button { Content = T(AStep >= 3 ? "cfg_run_button" : "cfg_quiz_next"), Style = Res<Style>("SwAccentButton"), IsEnabled = state != "Busy" };
        AutomationProperties.SetAutomationId(next, "CfgQuizNext");
        next.Click += (_, _) => _evt.TrySetResult("next");
        _quizNav.Children.Add(back);
        _quizNav.Children.Add(next);
    }

    /// <summary>Horizontal offset of a slide: the direction of travel, longer when the run starts after the questions.</summary>
    private int Dir(bool thenStart, bool @out = false) => (@out ? -_aDir : _aDir) * (thenStart ? 40 : 24);

    /// <summary>Slides the step in from the side and waits for the next answer.</summary>
    private async Task AnimateIn(FrameworkElement el, int dx)
    {
        _evt = new TaskCompletionSource<string>();
        await Slide(el, dx, 0, 0, 1);
        NavBar("Ready");
    }

    /// <summary>Slides the answered step out; after the last step the questions close and the start panel comes back.</summary>
    private async Task AnimateOut(FrameworkElement el, int dx)
    {
        await Slide(el, 0, dx, 1, 0);
        if (AStep >= 3 && _evt.Task.IsCompleted && _evt.Task.Result == "next")
        {
            _answered = true;
            _quizCard = null;
            _quizHead = null;
            _quizBody = null;
            QuizPanel.Children.Clear();
            QuizPanel.Visibility = Visibility.Collapsed;
            StartPanel.Visibility = Visibility.Visible;
            BuildStart();
        }
    }

    private static Task Slide(FrameworkElement el, double fromX, double toX, double fromO, double toO)
    {
        var tcs = new TaskCompletionSource<bool>();
        var move = new TranslateTransform { X = fromX };
        el.RenderTransform = move;
        var sb = new Storyboard();
        var dx = new DoubleAnimation { From = fromX, To = toX, Duration = TimeSpan.FromMilliseconds(180) };
        Storyboard.SetTarget(dx, move); Storyboard.SetTargetProperty(dx, "X");
        var op = new DoubleAnimation { From = fromO, To = toO, Duration = TimeSpan.FromMilliseconds(180) };
        Storyboard.SetTarget(op, el); Storyboard.SetTargetProperty(op, "Opacity");
        sb.Children.Add(dx); sb.Children.Add(op);
        sb.Completed += (_, _) => tcs.TrySetResult(true);
        try { sb.Begin(); } catch { tcs.TrySetResult(false); }
        return tcs.Task;
    }
}

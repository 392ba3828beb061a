// Stays out of the build: the page's in-app mouse-test flow of another generation. Its types
// (MouseTracker, ReqOverlay, TestSteps, MouseTestResult, ...) exist nowhere and nothing built calls it.
// Members cut whole from ConfiguratorView.Questions.cs (StartTestAsync) and ConfiguratorView.GuidedMaker.cs (OnTest).
using System;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    // --- in-app mouse test ---------------------------------------------------

    private async Task StartTestAsync()
    {
        bool quiz = _answers.Priority == "fps"
            && _answers.Tests.Contains(TestSteps.Aim) && _answers.Tests.Contains(TestSteps.Track)
            && _answers.Tests.Contains(TestSteps.Jitter) && _answers.Tests.Contains(TestSteps.Short)
            && _answers.Tests.Contains(TestSteps.Long);

        ReqOverlay req;
        if (quiz)
        {
            int laps = _answers.Length >= 3 ? 3 : 2;
            req = new ReqOverlay(Models.GameConfig.ExeQuiz, Models.GameConfig.ExeQuiz, T("cfg_quiz_req"), "",
                async ct => await MouseTracker.RunQuizAsync(laps, ct));
        }
        else
        {
            bool bench = _answers.Tests.Any(MouseTracker.Benchmarks.ContainsKey);
            int aim = MouseTracker.FullAimSeconds(_answers.Priority);
            int priSecs = bench ? (_answers.Priority == "smooth" ? 60 : _answers.Priority == "balanced" ? 120 : aim) : 0;
            int total = 4 * aim + 20 + 12 + (2 * 30 + 10 + 50 * 2) + priSecs;
            req = new ReqOverlay(MouseTracker.ExeTest, MouseTracker.ExeTest, T("cfg_req_sub"),
                Tf("cfg_req_cta", total, MouseTracker.PdfUrl),
                ct => MouseTracker.RunAsync(MouseTracker.MeasurementFor(_answers.Tests, _answers.Priority) with { Seconds = aim }, ct));
        }
        var r = await app().ShowRequirementAsync(req);
        if (r.Completed && _answers.Tests.Contains(TestSteps.Short) && r.Data is MouseTestResult m)
        {
            Configurator.SaveMouseTest(m);
            _evt.TrySetResult("done");
        }
        else if (r.Completed && r.Message is { } msg)
        {
            TopInfoBarMessage = new() { Text = msg, Severity = Severity.Info, Button1Text = T("cfg_test_redo"), Button1Click = _ => _evt.TrySetResult("test:retry") };
            _evt.TrySetResult("other");
        }
        else _evt.TrySetResult("other");
    }

    /// <summary>
    /// Same async void pattern: test failures are caught here so they never reach the UI thread.
    /// </summary>
    private async void OnTest()
    {
        try
        {
            await StartTestAsync();
        }
        catch (Exception)
        {
        }
    }
}

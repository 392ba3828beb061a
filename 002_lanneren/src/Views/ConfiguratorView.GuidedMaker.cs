using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    #region ---------------------- THE GUIDED MAKER -------------------------------------

    /// <summary>One adjustment as the rig reports it, for the plain-English HUD.</summary>
    private sealed record Change(string Name, string Now, string To, bool Diff, string Warn = "");

    /// <summary>A quiz question: every option pairs a display label with a stable machine
    /// value (<c>Val</c>), read and written through <c>Get</c> and <c>Set</c>.</summary>
    private sealed record Q(string Icon, string Title, string Hint, (string Lbl, string Val)[] Options,
        Func<string> Get, Action<string> Set, bool InQuiz);

    /// <summary>One Windows step on the choice card: its row, kind, promise deltas and intent line.</summary>
    private sealed record StepInfo(SeekRow Row, StepKind Kind, double DAvg, double DLow, string Why);

    #endregion

    /// <summary>
    /// Async void because it is fired from UI handlers; any exception escaping it would be raised
    /// on the UI thread and end the app, hence the catch-all below.
    /// </summary>
    private async void AskAndRebuild()
    {
        try
        {
            // Settings are rebuilt only when the prompt returns true, so a declined prompt leaves
            // the current cards as they are.
            AStep = 0;
            if (await AskAsync(false))
                BuildSettings();
        }
        catch (Exception)
        {
        }
    }
}

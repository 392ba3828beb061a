using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services.BiosTune;

namespace lanneren.Views;

// The guide's own members its parts call: the decide screen's loosen / go-back choice, and the
// verify screen's handlers.
public sealed partial class BiosTuneGuideView
{
    /// <summary>
    /// The decide screen's choice. With a change and a new value: one step looser on the same
    /// micro-step (the attempt counts up, the step is shown again). Without: back to the last good
    /// values, the micro-step is logged as skipped and the guide moves on.
    /// </summary>
    private Task ProposeValidatedAsync(BiosTuneChange? change = null, string? to = null)
    {
        var s = _session;
        if (s == null) return Task.CompletedTask;
        if (change != null && !string.IsNullOrEmpty(to))
        {
            s.Attempt++;
            Log(s.Step, "retry", change.Short + " " + change.Target + " → " + to, CurrentChanges());
            change.Target = to;
            s.Screen = "step";
            Save();
            Render();
        }
        else
        {
            Log(s.Step, "skip", T("bt_g_back_title", "Wróć do ostatnich dobrych"), CurrentChanges());
            NextMicro(true);
        }
        return Task.CompletedTask;
    }

    /// <summary>The verify screen's state (what was read, what the step planned, the user's note)
    /// and its buttons, which use the same handlers as the rest of the guide.</summary>
    private sealed class VerifyContext
    {
        public BiosTuneGuideView owner = null!;
        public Dictionary<string, string> snap = new();
        public HashSet<string> planned = new(StringComparer.OrdinalIgnoreCase);
        public List<BiosTuneLogChange> offPlan = new();
        public TextBox note = null!;

        public bool IsOffPlan(BiosTuneLogChange c) => NotPlanned(planned)(c);
        public void OnNoteChanged(object sender, TextChangedEventArgs e) => owner.NoteChanged(note)(sender, e);
        public void OnGoTest(object sender, RoutedEventArgs e) => owner.ReadHandler("read", "test", offPlan, snap)(sender, e);
        public void OnVerifyAgain(object sender, RoutedEventArgs e) => owner.VerifyHandler()(sender, e);
        public void OnVerifyBack(object sender, RoutedEventArgs e) => owner.ReadHandler("read", "step", offPlan, snap)(sender, e);
        public void OnNoBoot(object sender, RoutedEventArgs e) => owner.ReadHandler("no_boot", "decide", offPlan, snap)(sender, e);
    }
}

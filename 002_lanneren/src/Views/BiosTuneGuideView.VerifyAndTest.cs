/*
 * Builds the BIOS tuning guide's verify and test screens as WinUI element trees assembled in code
 * and added to Root. RenderVerify compares each planned change's target with the value read from
 * the diagnosis. It also diffs a new snapshot against the last logged read to flag changes outside
 * the step, and picks its buttons by whether any value mismatched. Its event handlers and shared
 * state (snapshot, planned names, off-plan list, note box) live on a VerifyContext instance.
 * RenderTest shows a baseline or stage test header, then either a timer-driven demo simulation or
 * the real TestPanel. Smaller helpers draw progress dots, the stage list, a collapsed technical
 * expander and vendor-specific profile hints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services.Bench;
using lanneren.Services.BiosTune;

namespace lanneren.Views;

public sealed partial class BiosTuneGuideView : UserControl
{
    /// <summary>
    /// Draws one equal-width dot per micro step: dots before index use the accent brush, the dot at
    /// index the highlight brush, and later dots the line brush. For example, index 2 of count 4
    /// gives two filled, one highlighted and one dim dot. If index is at or past count, every dot
    /// is filled.
    /// </summary>
    private static FrameworkElement MicroDots(int index, int count)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        for (int i = 0; i < count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new Border
            {
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Background = i < index ? Res("SwAccBrush", Colors.Green)
                    : i == index ? Res("SwAccHiBrush", Colors.LightGreen)
                    : Res("SwLineBrush", Colors.DimGray)
            };
            Grid.SetColumn(dot, i);
            grid.Children.Add(dot);
        }
        return grid;
    }

    /// <summary>
    /// Lists every micro step from MicroList and marks it done, active or pending by comparing its
    /// Index with the current step's Index. The active row also switches to the semibold font and
    /// the foreground brush.
    /// </summary>
    private FrameworkElement StageList(BiosTuneStepPlan plan, BiosTuneMicroStep current)
    {
        Border card = Card(false);
        var list = new StackPanel { Spacing = 7 };
        list.Children.Add(Caps(T("bt_g_in_stage", "W TYM ETAPIE")));
        foreach (BiosTuneMicroStep step in MicroList())
        {
            bool done = step.Index < current.Index;
            bool active = step.Index == current.Index;
            // Only changes whose Same flag is false are listed, as "Short Target" pairs. When
            // every change is Same, the row shows just the group title, without the separator.
            string changes = string.Join(", ", step.Changes.Where(c => !c.Same).Select(c => c.Short + " " + c.Target));
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock
            {
                Text = done ? "✓" : active ? "●" : "○",
                FontSize = 12,
                Foreground = done ? Res("SwAccBrush", Colors.Green)
                    : active ? Res("SwAccHiBrush", Colors.LightGreen)
                    : Res("SwDimBrush", Colors.Gray)
            });
            var label = new TextBlock
            {
                Text = BiosTuneMicro.Title(step.Group) + (changes.Length > 0 ? "  ·  " + changes : ""),
                FontSize = 12,
                FontFamily = Font(active ? "SwFontSemiBold" : "SwFont"),
                Foreground = active ? Res("SwFgBrush", Colors.White) : Res("SwMutedBrush", Colors.Gray),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            list.Children.Add(row);
        }
        card.Child = list;
        return card;
    }

    /// <summary>
    /// Wraps the plan's reasoning, its change table (only when the plan has changes) and a
    /// test-length note in an expander that starts collapsed.
    /// </summary>
    private FrameworkElement AdvancedBox(BiosTuneStepPlan plan, BiosTuneMicroStep micro)
    {
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(Lead(plan.Why));
        if (plan.Changes.Count > 0) content.Children.Add(ChangeTable(plan.Changes, false, plan.Path));
        // The stage test length uses Math.Max, so it is never shown as shorter than the micro
        // test. For example, micro 5 and plan 3 reads "test 5 min ... (5 min)".
        content.Children.Add(Note(string.Format(CultureInfo.CurrentCulture,
            T("bt_g_adv_tests", "Ten mały krok: test {0} min. Na końcu etapu dłuższy test ({1} min). Zmieniamy po jednej rzeczy, więc przy błędzie wiadomo, co go wywołało."),
            micro.TestMinutes, Math.Max(micro.TestMinutes, plan.TestMinutes))));
        var expander = new Expander
        {
            Header = new TextBlock
            {
                Text = T("bt_g_adv", "Dla zaawansowanych: szczegóły techniczne"),
                FontSize = 12.5,
                FontFamily = Font("SwFontSemiBold"),
                Foreground = Res("SwMutedBrush", Colors.Gray)
            },
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsExpanded = false
        };
        AutomationProperties.SetAutomationId(expander, "BtStepAdvanced");
        return expander;
    }

    /// <summary>
    /// Picks the profile-save instruction by an exact, case-sensitive vendor match. Any other
    /// vendor string, null included, falls to the generic text.
    /// </summary>
    private string ProfileHint(BiosTuneDiagnosis d)
    {
        switch (d.Vendor)
        {
            case "ASUS":
                return T("bt_g_s_profile_asus", "Najpierw zapisz obecne ustawienia: Tool › ASUS User Profile, wolny slot.");
            case "MSI":
                return T("bt_g_s_profile_msi", "Najpierw zapisz obecne ustawienia: OC › OC Profile, wolny slot.");
            case "Gigabyte":
                return T("bt_g_s_profile_gb", "Najpierw zapisz obecne ustawienia: Save & Exit › Save Profiles.");
            case "ASRock":
                // ASRock's menu path depends on platform: AM4 with DDR4 uses OC Tweaker, every
                // other platform uses Tool.
                if (d.Platform != BiosTunePlatform.Am4Ddr4)
                    return T("bt_g_s_profile_asr", "Najpierw zapisz obecne ustawienia: Tool › UEFI Setup Profile.");
                return T("bt_g_s_profile_asr4", "Najpierw zapisz obecne ustawienia: OC Tweaker › Save User Default (albo Save User UEFI Setup Profile to Disk).");
            default:
                return T("bt_g_s_profile", "Najpierw zapisz obecne ustawienia w profilu BIOS-u (menu profili producenta).");
        }
    }

    private void RenderVerify()
    {
        // The context is created before the null check, so with no diagnosis the method returns
        // having added nothing to Root.
        var context = new VerifyContext();
        context.owner = this;
        BiosTuneDiagnosis diag = Diag;
        if (diag == null) return;
        BiosTuneStepPlan plan = Plan(_session.Step);
        // The current micro step's changes take priority, and the whole plan's changes are used
        // only when Micro() returns null.
        IReadOnlyList<BiosTuneChange> changes = Micro()?.Changes ?? plan.Changes;
        Border card = Card(true);
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Caps(string.Format(CultureInfo.CurrentCulture, T("bt_g_step_of2", "ETAP {0} Z {1}"), plan.Number, 11)));
        panel.Children.Add(H1(T("bt_g_verify_title", "Sprawdzam, co weszło do BIOS-u")));
        FrameworkElement phoneBanner = PhoneVerifyBanner();
        if (phoneBanner != null) panel.Children.Add(phoneBanner);

        int mismatched = 0;
        int unread = 0;
        foreach (BiosTuneChange change in changes)
        {
            // In demo mode each target counts as read and matching. A change with an empty Key is
            // never read and is counted as unread, not mismatched.
            string value = _session.Demo ? change.Target
                : string.IsNullOrEmpty(change.Key) ? null
                : BiosTuneRules.ReadValue(change.Key, diag);
            // Only mismatches block progress; unread fields are assumed to match the table. The
            // comparison ignores case, so "Auto" equals "auto".
            if (value == null) unread++;
            else if (!string.Equals(value, change.Target, StringComparison.OrdinalIgnoreCase)) mismatched++;
        }
        panel.Children.Add(ChangeTable(changes, true, plan.Path));

        // A demo session uses an empty snapshot, so any diff against it comes only from the last
        // logged read.
        context.snap = _session.Demo ? new Dictionary<string, string>() : BiosTuneRules.Snapshot(diag);
        context.planned = changes.Select(c => c.Short).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes the most recent log entry that actually holds a read. If there is none, null is
        // passed as the earlier side of the diff.
        Dictionary<string, string> lastRead = _session.Log.LastOrDefault(l => l.Read != null)?.Read;
        context.offPlan = BiosTuneRules.Diff(lastRead, context.snap).Where(context.IsOffPlan).ToList();
        if (context.offPlan.Count > 0)
            panel.Children.Add(Banner(T("bt_g_offplan", "Od poprzedniego odczytu zmieniło się też (poza tym krokiem): ")
                + string.Join(", ", context.offPlan.Select(c => c.Short + " " + c.From + " → " + c.To)), true, false, false));

        panel.Children.Add(Lead(T("bt_g_note_q", "Co zmieniłeś w BIOS-ie? Wpisz też to, czego aplikacja nie odczytuje (napięcia VDD / VDDQ, inne opcje). Zapisuję to w historii razem z odczytem.")));
        context.note = new TextBox
        {
            Text = _userNote,
            PlaceholderText = T("bt_g_note_ph", "np. „tylko to z tabeli” albo „DRAM VDD 1,37 V, Scalar 1x”"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56
        };
        // The note handler lives on the context, which keeps the TextBox reference for it.
        context.note.TextChanged += context.OnNoteChanged;
        AutomationProperties.SetAutomationId(context.note, "BtVerifyNote");
        panel.Children.Add(context.note);

        // With zero mismatches a single button leads to the test. Otherwise the user can re-check,
        // go back to the instructions, or report that the machine did not boot.
        if (mismatched == 0)
        {
            panel.Children.Add(Banner(unread > 0
                ? string.Format(CultureInfo.CurrentCulture, T("bt_g_verify_ok_part", "Odczytane wartości się zgadzają. {0} pól nie odczytuję: zakładam, że wpisałeś je zgodnie z tabelą."), unread)
                : T("bt_g_verify_ok", "Wszystko zgodne z planem. Teraz test stabilności."), false, true, false));
            Panel buttons = WrapButtons();
            Button next = Button(T("bt_g_go_test", "Przejdź do testu"), true, "BtVerifyNext", false);
            next.Click += context.OnGoTest;
            buttons.Children.Add(next);
            panel.Children.Add(buttons);
        }
        else
        {
            panel.Children.Add(Banner(T("bt_g_verify_bad", "Część wartości jest inna niż w planie. Wygląda na to, że BIOS nie zapisał zmian albo wczytał domyślne (po nieudanym treningu płyta sama wraca do bezpiecznych ustawień)."), true, false, false));
            Panel buttons = WrapButtons();
            Button again = Button(T("bt_g_verify_again", "Sprawdź ponownie"), true, "BtVerifyAgain", false);
            again.Click += context.OnVerifyAgain;
            Button back = Button(T("bt_g_verify_back", "Wróć do instrukcji"), false, "BtVerifyBack", false);
            back.Click += context.OnVerifyBack;
            Button noBoot = Button(T("bt_g_verify_noboot", "Komputer nie wystartował"), false, "BtVerifyNoBoot", false);
            noBoot.Click += context.OnNoBoot;
            buttons.Children.Add(again);
            buttons.Children.Add(back);
            buttons.Children.Add(noBoot);
            panel.Children.Add(buttons);
        }
        card.Child = panel;
        Root.Children.Add(card);
    }

    private void RenderTest()
    {
        BiosTuneDiagnosis diag = Diag;
        // The baseline screen is identified by the literal screen name "baseline", not by step
        // number.
        bool baseline = _session.Screen == "baseline";
        // Without a diagnosis, plan and micro stay null, and the null-conditional lookups below
        // fall through to defaults.
        BiosTuneStepPlan plan = diag == null ? null : Plan(_session.Step);
        BiosTuneMicroStep micro = diag == null ? null : Micro();
        // Test length priority: the baseline constant on the baseline screen, otherwise the micro
        // step's minutes, then the plan's, then 5.
        int minutes = baseline ? BiosTuneMicro.BaselineMinutes : micro?.TestMinutes ?? plan?.TestMinutes ?? 5;
        Border card = Card(true);
        var panel = new StackPanel { Spacing = 12 };
        if (baseline)
        {
            panel.Children.Add(Caps(T("bt_g_base_caps", "KROK 0 · ZANIM COKOLWIEK ZMIENIMY")));
            panel.Children.Add(new TextBlock
            {
                Text = T("bt_g_base_title", "Najpierw sprawdzamy to, co masz teraz"),
                FontSize = 21,
                FontFamily = Font("SwFontBold"),
                Foreground = Res("SwFgBrush", Colors.White),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = T("bt_g_base_lead", "Zanim zmienimy cokolwiek w BIOS-ie, sprawdzamy, czy obecne ustawienia są stabilne. Jeśli błędy są już teraz, każda kolejna zmiana byłaby zgadywaniem."),
                FontSize = 14,
                Foreground = Res("SwFgBrush", Colors.White),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21
            });
            panel.Children.Add(Chip(string.Format(CultureInfo.CurrentCulture, T("bt_g_test_min", "test {0} min"), minutes),
                Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray)));
        }
        else
        {
            // The milestone flag on the micro step picks the longer end-of-stage title. A null
            // micro falls back to the short-test title.
            panel.Children.Add(Caps(StageCaps(_session.Step, plan?.Title ?? "", micro)));
            panel.Children.Add(H1(string.Format(CultureInfo.CurrentCulture,
                micro?.Milestone == true
                    ? T("bt_g_test_title_ms", "Dłuższy test na koniec etapu ({0} min)")
                    : T("bt_g_test_title_short", "Krótki test ({0} min)"),
                minutes)));
        }

        if (_session.Demo)
        {
            panel.Children.Add(Lead(T("bt_g_test_demo", "DEMO: test jest symulowany i trwa kilka sekund zamiast minut.")));
            // _testProgress is scaled by 100 here, so it is treated as a 0 to 1 fraction.
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = _testProgress * 100,
                Height = 8,
                Foreground = Res("SwAccBrush", Colors.Green)
            };
            panel.Children.Add(progress);
            var metrics = new Grid { ColumnSpacing = 12 };
            for (int col = 0; col < 4; col++)
                metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Simulated errors appear only outside the baseline, on step 7, once progress reaches
            // 0.6. This lets the demo show a failing test at that step.
            bool showErrors = !baseline && _session.Step == 7 && _testProgress >= 0.6;
            AddMetric(metrics, 0, T("bt_g_m_errors", "Błędy"), showErrors ? "3" : "0", showErrors);
            AddMetric(metrics, 1, "WHEA", "0", false);
            // Demo temperatures climb linearly with progress: DIMM from 46.0 to 52.0 °C and CPU
            // from 62 to 72 °C.
            AddMetric(metrics, 2, T("bt_g_m_dimm", "Temperatura DIMM"), (46 + _testProgress * 6).ToString("0.0", CultureInfo.CurrentCulture) + " °C", false);
            AddMetric(metrics, 3, "CPU", (62 + _testProgress * 10).ToString("0", CultureInfo.CurrentCulture) + " °C", false);
            panel.Children.Add(metrics);
            // The demo timer starts only when it is missing or stopped, so each re-render during
            // the simulation does not restart it.
            if (_testTimer == null || !_testTimer.IsEnabled) StartDemoTest();
        }
        else panel.Children.Add(TestPanel(minutes));

        card.Child = panel;
        Root.Children.Add(card);
    }

    /// <summary>
    /// The X3D check comes first, so an X3D CPU yields "x3d" on any platform. A null diagnosis is
    /// neither X3D nor Intel and yields "standard".
    /// </summary>
    private string RamProfile()
    {
        BiosTuneDiagnosis diag = Diag;
        if ((diag?.Cpu ?? "").Contains("X3D", StringComparison.OrdinalIgnoreCase)) return "x3d";
        if (diag?.Platform != BiosTunePlatform.Intel) return "standard";
        return "intel";
    }

    /// <summary>
    /// True only while the bench runs in this guide's expected mode and the session has recorded a
    /// test start time. A bench run started elsewhere or in another mode therefore does not count.
    /// </summary>
    private bool OurTestRunning =>
        BenchController.Running
        && BenchController.Mode == ExpectedMode
        && _session != null
        && _session.TestStartedUtc.HasValue;
}

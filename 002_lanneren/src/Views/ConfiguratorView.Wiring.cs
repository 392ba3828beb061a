#nullable disable
namespace lanneren.Views;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using lanneren.Services;
using lanneren.Services.Config;

public sealed partial class ConfiguratorView : UserControl
{
    /// <summary>Applies a result. If the apply starts, it waits up to 15 s for the runner to
    /// report what was applied and shows that text.</summary>
    async void WaitApplyAsync(ConfigResult r, bool hasPro, Control apply, TextBlock status)
    {
        try
        {
            // Disabled before the call so a second click cannot start another apply; it is
            // re-enabled only when the apply does not start or an exception is thrown.
            apply.IsEnabled = false;
            // Without a licence the apply runs as "basic" instead of "profile".
            if (Configurator.Apply(r, hasPro ? "profile" : "basic"))
            {
                // The runner is polled every 250 ms up to 60 times, about 15 s; the status then
                // shows whatever it reports, empty if nothing came in time.
                for (int i = 0; i < 60 && ProSeekRunner.Read().Applied.Length == 0; i++)
                    await Task.Delay(250);
                status.Text = ProSeekRunner.Read().Applied;
            }
            else
            {
                status.Text = T("cfg_apply_busy");
                apply.IsEnabled = true;
            }
        }
        catch (Exception) { apply.IsEnabled = true; }
    }

    /// <summary>A thin bar whose width follows its parent's width, so a before/after pair reads
    /// as a comparison even at a glance.</summary>
    static Border Meter(double fraction, Color color)
    {
        var bar = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(color),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The fraction is clamped to 0..1, so a value outside that range draws an empty or a full
        // bar.
        double frac = Math.Clamp(fraction, 0, 1);
        // Until the first layout the bar assumes 120 px of room; it never gets narrower than 4 px
        // so a zero value still shows. For example, 0.5 gives 60 px.
        bar.Width = Math.Max(4, 120 * frac);
        // Each resize of the parent re-derives the width from its new size and the same fraction.
        void Fit(object _, SizeChangedEventArgs e) => bar.Width = Math.Max(4, e.NewSize.Width * frac);
        bar.Loaded += (_, __) =>
        {
            if (bar.Parent is FrameworkElement host)
            {
                host.SizeChanged -= Fit;
                host.SizeChanged += Fit;
                if (host.ActualWidth > 0) bar.Width = Math.Max(4, host.ActualWidth * frac);
            }
        };
        return bar;
    }

    /// <summary>The OFF and ON measurement rows of one service A/B.</summary>
    static (SeekRow off, SeekRow on) SeekRows(IEnumerable<SeekRow> rows, string id) =>
        (rows.FirstOrDefault(r => r.Id == "svc-" + id + "-off"), rows.FirstOrDefault(r => r.Id == "svc-" + id + "-on"));

    /// <summary>The pick that an OFF row measures.</summary>
    static SeekPick PickFor(IEnumerable<SeekPick> picks, SeekRow off) =>
        picks.FirstOrDefault(p => p.Id == off.Id);

    /// <summary>Whether a step for this pick is in state 2.</summary>
    static bool StepBusy(IEnumerable<StepInfo> steps, SeekPick pick) =>
        steps.Any(i => i.Row.Id == pick.Id && i.Row.State == 2);

    /// <summary>Ties a tweak's checkbox to the pick set.</summary>
    void BindPick(CheckBox cb, string name)
    {
        cb.Click += (_, __) => Safe(() =>
        {
            _pickOn[name] = cb.IsChecked == true;
            UpdatePauseButton();
        }, "Pick");
    }

    /// <summary>Opens the system page with a licence, otherwise the purchase page.</summary>
    static void BindOpenSystem(ButtonBase button, bool pro)
    {
        button.Click += (_, __) => Safe(() =>
        {
            if (pro)
            {
                App.ResolveMainWindow()?.AppShell.NavigateToOptimizeSystem();
                return;
            }
            TrialUpsellService.OpenPurchase("configurator-extras", false);
        }, "OpenSystem");
    }

    /// <summary>A tip link that opens the BIOS page or the system page.</summary>
    static void BindOptimizeLink(ButtonBase link, bool bios, string tag)
    {
        link.Click += (_, __) => Safe(() =>
        {
            var shell = App.ResolveMainWindow()?.AppShell;
            if (bios)
            {
                shell?.NavigateToOptimizeBios();
                return;
            }
            shell?.NavigateToOptimizeSystem();
        }, tag);
    }

    /// <summary>A "more" tile: runs its action with a licence, otherwise opens the purchase page.</summary>
    static void BindMoreTile(ButtonBase tile, bool pro, Action go)
    {
        tile.Click += (_, __) => Safe(() =>
        {
            if (pro)
            {
                go();
                return;
            }
            TrialUpsellService.OpenPurchase("configurator-more", false);
        }, "MoreTile");
    }

    static void BindOutsideTile(ButtonBase tile, Action go)
    {
        tile.Click += (_, __) => Safe(go, "OutsideTile");
    }

    /// <summary>"Later" hides the card it sits on.</summary>
    static void BindLater(ButtonBase later, Border card)
    {
        later.Click += (_, __) => Safe(() => card.Visibility = Visibility.Collapsed, "Later");
    }

    /// <summary>A history entry: open shows the stored result, remove deletes it.</summary>
    void BindHistoryEntry(ButtonBase open, ButtonBase remove, ConfigResult r)
    {
        open.Click += (_, __) => Safe(() =>
        {
            _shown = r;
            _showResult = true;
            BuildResult(r);
            TabMain.IsChecked = true;
            Refresh();
        }, "HistoryOpen");
        remove.Click += (_, __) => Safe(() =>
        {
            Configurator.RemoveHistory(r.Id);
            BuildHistory();
        }, "HistoryRemove");
    }

    /// <summary>Two columns side by side when wide (or not yet measured), stacked when narrow.</summary>
    static void WireTwoColumns(Grid g, FrameworkElement a, FrameworkElement b, double breakpoint, double gap)
    {
        void Apply(double w)
        {
            // A width of zero or less means not yet measured, which is laid out as wide. With a
            // breakpoint of 600, a width of 599 stacks and 600 sits side by side.
            bool wide = w <= 0 || w >= breakpoint;
            // When stacked, b drops to the second row and both columns span the full width, so the
            // gap is removed.
            Grid.SetRow(b, wide ? 0 : 1);
            Grid.SetColumn(b, wide ? 1 : 0);
            Grid.SetColumnSpan(a, wide ? 1 : 2);
            Grid.SetColumnSpan(b, wide ? 1 : 2);
            g.ColumnSpacing = wide ? gap : 0;
        }
        g.SizeChanged += (_, e) => Apply(e.NewSize.Width);
    }

    /// <summary>Start runs the heat test for one part; stop cancels it.</summary>
    void BindHeat(ButtonBase start, ButtonBase stop, ConfigDiagnosis d, HeatPart part)
    {
        stop.Click += (_, __) => Safe(() => _heatCts?.Cancel(), "HeatStop");
        start.Click += async (_, __) =>
        {
            try { await RunHeatAsync(d, part); }
            catch (Exception) { }
        };
    }

    /// <summary>Marks on a scale: each sits at its value's share of the canvas width,
    /// centred and kept inside the edges, and moves along when the canvas resizes.</summary>
    static void PlaceMarks(Canvas canvas, double min, double max, IEnumerable<(double value, FrameworkElement el, double top)> items)
    {
        var marks = new List<(double frac, FrameworkElement el, double top)>();
        // The value's share of the min..max range, clamped to 0..1. With min 0, max 200 and value
        // 50 this is 0.25. Equal min and max divide by zero.
        double Frac(double v) => Math.Clamp((v - min) / (max - min), 0, 1);
        void Add(double frac, FrameworkElement el, double top)
        {
            canvas.Children.Add(el);
            Canvas.SetTop(el, top);
            marks.Add((frac, el, top));
        }
        void Layout(double width)
        {
            foreach (var (frac, el, _) in marks)
            {
                // Each mark is measured with unlimited room so its natural width is known before
                // it is centred.
                el.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = el.DesiredSize.Width;
                // The mark is centred on its share but kept fully on the canvas: at width 400 a 40
                // px mark at 0.25 starts at 80, and one at 0.99 is held at 360.
                Canvas.SetLeft(el, Math.Clamp(frac * width - w / 2, 0, Math.Max(0, width - w)));
            }
        }
        foreach (var (value, el, top) in items) Add(Frac(value), el, top);
        // The marks are only positioned once the canvas reports a size, and again on every resize.
        canvas.SizeChanged += (_, e) => Layout(e.NewSize.Width);
    }

    /// <summary>The lines of one background group; "consider" entries show their memory use.</summary>
    static IEnumerable<string> GroupLines(IEnumerable<BgProcess> all, BgGroup grp) =>
        all.Where(p => p.Group == grp)
           .Select(p => p.Title + (grp == BgGroup.Consider && p.MemMb > 0 ? $" · {p.MemMb} MB" : ""));

    /// <summary>The three scope choices: recommended, full, or a hand-picked list.</summary>
    static Action[] ScopePicks(ConfigAnswers a) => new Action[]
    {
        () => a.Scope = "rec",
        () => a.Scope = "full",
        () =>
        {
            // A hand-picked scope starts from the tests currently wanted; if none are, it falls
            // back to every test so the list is never empty.
            var wanted = ConfigAnswers.AllTests.Where(a.Wants).ToList();
            a.Scope = "pick";
            a.Tests = wanted.Count > 0 ? wanted : new List<string>(ConfigAnswers.AllTests);
        },
    };

    /// <summary>Tapping a scope tile applies its choice.</summary>
    void BindScope(UIElement tile, Action pick)
    {
        tile.Tapped += (_, __) => Safe(() =>
        {
            pick();
            ScopeChanged();
        }, "Scope");
    }

    /// <summary>A group chip: removes the whole group when all of it is on, otherwise adds what is missing.</summary>
    void BindGroupChip(UIElement chip, ConfigAnswers a, string[] tests, int on)
    {
        chip.Tapped += (_, __) => Safe(() =>
        {
            // A group chip always switches the scope to a hand-picked list, starting from the
            // tests wanted right now.
            var picked = ConfigAnswers.AllTests.Where(a.Wants).ToList();
            a.Scope = "pick";
            // Only a fully selected group is removed; a partly selected one is completed, so a tap
            // never leaves it half on.
            if (on == tests.Length)
                picked.RemoveAll(t => tests.Contains(t));
            else
                foreach (string t in tests)
                    if (!picked.Contains(t)) picked.Add(t);
            a.Tests = picked;
            ScopeChanged();
        }, "GroupChip");
    }

    /// <summary>A single test chip; leaving the full test starts from every test.</summary>
    void BindScopeChip(UIElement chip, ConfigAnswers a, string test)
    {
        chip.Tapped += (_, __) => Safe(() =>
        {
            // Leaving the full test selects every test first, so the first chip tap turns that one
            // test off.
            if (a.FullTest)
            {
                a.FullTest = false;
                a.Tests = new List<string>(ConfigAnswers.AllTests);
            }
            // Remove returns false when the test was absent, so one tap toggles it.
            if (!a.Tests.Remove(test)) a.Tests.Add(test);
            ScopeChanged();
        }, "ScopeChip");
    }

    /// <summary>A run length button; the longer lengths are measured precisely.</summary>
    void BindLength(ButtonBase button, ConfigAnswers a, int idx)
    {
        button.Click += (_, __) => Safe(() =>
        {
            a.Length = idx;
            // Lengths 3 and up are marked precise; the restore path in AnswerFields applies the
            // same rule.
            a.Precise = idx >= 3;
            ScopeChanged();
        }, "Length");
    }

    /// <summary>Arena tiles: tapping one selects it and redraws all of them.</summary>
    static void WireArenaTiles(List<(string id, Border tile, TextBlock text)> arenaTiles, string pick)
    {
        void ShowSelected()
        {
            foreach (var (id, tile, text) in arenaTiles)
            {
                // The pick is captured by the closure, so a tap updates the value compared here
                // for every tile.
                bool selected = id == pick;
                tile.BorderBrush = Res<Brush>(selected ? "SwAccBrush" : "SwTileBorderBrush");
                tile.BorderThickness = new Thickness(selected ? 2 : 1);
                tile.Background = Res<Brush>(selected ? "SwAccSoftBrush" : "SwRowBrush");
                text.Foreground = Res<Brush>(selected ? "SwFgBrush" : "SwMutedBrush");
            }
        }
        foreach (var (id, tile, _) in arenaTiles)
        {
            tile.Tapped += (_, __) => Safe(() =>
            {
                pick = id;
                ShowSelected();
            }, "ArenaTile");
        }
        // Drawn once up front so the initial pick is shown before any tap.
        ShowSelected();
    }

    /// <summary>Splits the tests into those in this run (Pro-only ones need a licence) and the rest.</summary>
    static (List<(string, string, string, bool)> inTest, List<(string, string, string, bool)> rest) SplitTests(
        IEnumerable<(string, string, string, bool)> items, ConfigAnswers a, bool pro)
    {
        // A Pro-only test counts as in this run only with a licence; everything else falls into
        // the rest.
        var inTest = items.Where(x => a.Wants(x.Item3) && (pro || !x.Item4)).ToList();
        // The rest is whatever is not in the run, so both lists together hold every item exactly
        // once, duplicates aside.
        return (inTest, items.Where(x => !inTest.Contains(x)).ToList());
    }

    /// <summary>The advanced tests the answers already ask for.</summary>
    static List<(string, string, string, bool)> WantedAdvanced(ConfigAnswers a) =>
        AdvItems.Where(x => a.Wants(x.Item3)).ToList();

    /// <summary>The advanced-tests button opens the picker dialog.</summary>
    void BindAdvanced(ButtonBase button, ConfigAnswers a)
    {
        button.Click += async (_, __) =>
        {
            try { await AdvancedDialogAsync(a); }
            catch (Exception) { }
        };
    }

    /// <summary>Wires the advanced-tests dialog: a card per test (free ones first, then Pro),
    /// a running count, and a secondary button that selects all or none.</summary>
    HashSet<string> WireAdvancedPicker(ContentDialog dialog, ConfigAnswers a, TextBlock count,
        Func<(string, string, string, bool), (Border card, Border iconHost, TextBlock title, Border mark)> makeCard)
    {
        // The picker starts from the advanced tests the answers already want.
        var picked = new HashSet<string>(WantedAdvanced(a).Select(x => x.Item3));
        var cards = new List<(string test, Action refresh)>();
        void ShowCount() => count.Text = Tf("cfg_adv_count", picked.Count, AdvItems.Length);
        // Free tests are built first, then Pro ones, which fixes the card order.
        foreach (bool pro in new[] { false, true })
        {
            foreach (var item in AdvItems.Where(x => x.Item4 == pro))
            {
                string key = item.Item2, icon = item.Item1, test = item.Item3;
                var (card, iconHost, title, mark) = makeCard(item);
                void Refresh()
                {
                    bool on = picked.Contains(test);
                    card.Background = Res<Brush>(on ? "SwAccSoftBrush" : "SwRowBrush");
                    card.BorderBrush = Res<Brush>(on ? "SwAccBrush" : "SwTileBorderBrush");
                    iconHost.Background = Res<Brush>(on ? "SwAccBrush" : "SwCardBrush");
                    // The icon is rebuilt on each refresh because its brush depends on the on
                    // state.
                    iconHost.Child = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = Icon(icon, 15, on ? "SwAccInkBrush" : "SwDimBrush", 1.8),
                    };
                    title.Foreground = Res<Brush>(on ? "SwFgBrush" : "SwMutedBrush");
                    mark.Background = Res<Brush>(on ? "SwAccBrush" : "SwCardBrush");
                    mark.BorderBrush = Res<Brush>(on ? "SwAccBrush" : "SwTileBorderBrush");
                    mark.Child = on
                        ? new FontIcon { Glyph = "\uE73E", FontSize = 10, Foreground = Res<Brush>("SwAccInkBrush") }
                        : null;
                    // The accessible name adds the "on" text when selected, so screen readers hear
                    // the state.
                    AutomationProperties.SetName(card, T(key) + (on ? ", " + T("cfg_adv_on") : ""));
                }
                card.Tapped += (_, __) => Safe(() =>
                {
                    // Remove returns false when absent, so a tap toggles the test.
                    if (!picked.Remove(test)) picked.Add(test);
                    Refresh();
                    ShowCount();
                }, "AdvCard");
                cards.Add((test, Refresh));
                Refresh();
            }
        }
        dialog.SecondaryButtonClick += (_, args) =>
        {
            // Cancelling keeps the dialog open; the secondary button only changes the selection.
            args.Cancel = true;
            // Anything short of all selected selects all; a full selection clears to none.
            bool all = picked.Count < AdvItems.Length;
            picked.Clear();
            if (all)
                foreach (var item in AdvItems) picked.Add(item.Item3);
            foreach (var c in cards) c.refresh();
            ShowCount();
            // The label names what the next press will do.
            dialog.SecondaryButtonText = T(picked.Count < AdvItems.Length ? "cfg_adv_all" : "cfg_adv_none");
        };
        ShowCount();
        return picked;
    }

    /// <summary>Every answer read and written as text, so a session can be saved and restored.</summary>
    static (Func<string> get, Action<string> set)[] AnswerFields(ConfigAnswers a) => new (Func<string>, Action<string>)[]
    {
        (() => a.GameKind, v => a.GameKind = v),
        (() => a.Stream ? "1" : "0", v => a.Stream = v == "1"),
        (() => a.Discord ? "1" : "0", v => a.Discord = v == "1"),
        (() => a.Priority, v => a.Priority = v),
        (() => a.OnAc ? "1" : "0", v => a.OnAc = v == "1"),
        (() => a.SuggestBackground ? "1" : "0", v => a.SuggestBackground = v == "1"),
        (() => a.EsportArena == "arena2" ? "arena2" : "arena", v => a.EsportArena = v),
        (() => a.Length.ToString(CultureInfo.InvariantCulture), v =>
        {
            // Throws on text that is not an integer.
            a.Length = int.Parse(v, CultureInfo.InvariantCulture);
            // Keeps the precise flag in step with the length, as BindLength does.
            a.Precise = a.Length >= 3;
        }),
        (() => a.GfxLevel.ToString(CultureInfo.InvariantCulture), v => a.GfxLevel = int.Parse(v, CultureInfo.InvariantCulture)),
    };

    /// <summary>The background candidates for a diagnosis, computed on demand.</summary>
    static Func<List<BgPick>> CandidateSource(ConfigDiagnosis d) => () => ConfigPrecheck.Candidates(d, d.Pro);
}

/*
 * Builds the coverage dialog that the configurator shows before a run, and runs two background
 * jobs that feed the start and settings views. The dialog stacks four sections into one scrolling
 * column: arena picture tiles, chips for the tests this run includes, chips for tests it leaves
 * out, and rows for what is never measured. The dialog changes and saves the answers only when
 * confirmed. The diagnosis and BIOS loaders each raise a busy flag, work off the UI thread, store
 * their result in a field, and in a finally block clear the flag and rebuild the visible views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Pickers;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    /// <summary>Coverage intake: arena pick plus what the session measures; the pick is saved into the answers.</summary>
    private async Task<bool> EsportPickAsync(ConfigAnswers a)
    {
        // The ProNow result is read once here and decides the extra session chip, the chip flags
        // in the left-out section and that section's subtitle.
        bool pro = ProNow();
        // The available width is the root width less 140, or 760 when there is no XamlRoot. The
        // column is clamped to 300–660, so a 900 wide window gives 760 and a 660 column.
        double w = ((XamlRoot?.Size.Width) ?? 900) - 140;
        var col = new StackPanel { Spacing = 12, Width = Math.Clamp(w, 300, 660) };
        col.Children.Add(new TextBlock { Text = T("cfg_cov_hint"), Style = (Style)Resources["CfgBody"],
                                         TextWrapping = TextWrapping.Wrap });

        // Current pick seeds the tiles; a GPU-bound game selects the GPU card.
        string pick = a.GameKind == "aaa" ? "arena-gpu" : Configurator.EsportArena(a);

        // Visible selected/unselected contract: no additional text. Border
        // material, not opacity/checkbox copy, carries the state.
        var tiles = new List<(string Id, Border Card, TextBlock Label)>();
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        // With a 600 wide root, w is 460, so the three tiles stack in rows instead of sharing
        // three star-sized columns.
        bool narrow = w < 480;
        var defs = new[]
        {
            ("arena",     "config/arena-cpu.jpg",  "bench_arena_cpu",  "cfg_cov_arena_cpu_tag"),
            ("arena2",    "config/arena-cpu2.jpg", "bench_arena2",     "cfg_cov_arena_cpu2_tag"),
            ("arena-gpu", "config/arena-gpu.jpg",  "bench_arena_gpu",  "cfg_cov_arena_gpu_tag"),
        };
        // One row or column is added per tile definition, so the grid always matches the defs
        // count.
        for (int i = 0; i < defs.Length; i++)
            if (narrow) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            else grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < defs.Length; i++)
        {
            // setName is both the visible label key and the card's automation name. The id becomes
            // the value stored in pick.
            var (id, img, setName, tagKey) = defs[i];
            var card = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(6, 6, 6, 9),
            };
            var cc = new StackPanel { Spacing = 6 };
            // Art is taller when narrow because each tile then has the full column width.
            var art = new Border { CornerRadius = new CornerRadius(8),
                                   Height = narrow ? 120 : 96 };
            var ai = EmbeddedAssets.GetBitmap(img, 480);
            // When no embedded bitmap is returned, a plain card brush stands in so the tile keeps
            // its size.
            if (ai != null) art.Background = new ImageBrush { ImageSource = ai,
                                                              Stretch = Stretch.UniformToFill };
            else            art.Background = Res<Brush>("SwCardBrush");
            cc.Children.Add(art);
            var lbl = new TextBlock { Text = T(setName), FontSize = 12.5,
                                      FontFamily = Res<FontFamily>("SwFontSemiBold"),
                                      Margin = new Thickness(4,0,4,0), TextWrapping = TextWrapping.Wrap };
            cc.Children.Add(lbl);
            cc.Children.Add(new TextBlock { Text = T(tagKey), FontSize = 11,
                                      Foreground = Res<Brush>("SwDimBrush"),
                                      Margin = new Thickness(4,-4,4,0), TextWrapping = TextWrapping.Wrap });
            card.Child = cc;
            AutomationProperties.SetName(card, T(setName));
            AutomationProperties.SetAutomationId(card, "CfgArena_" + id);
            string id2 = id;
            // The handler writes the captured local pick, which is read after the dialog closes,
            // and restyles every tile from the shared list.
            card.Tapped += (_, _) => { pick = id2; RestyleArenaTiles(tiles, pick); };
            if (narrow) Grid.SetRow(card, i); else Grid.SetColumn(card, i);
            grid.Children.Add(card);
            tiles.Add((id2, card, lbl));
        }
        // This styles the seeded pick as selected before any tap happens.
        RestyleArenaTiles(tiles, pick);
        col.Children.Add(Header(T("cfg_cov_arena"), "SwAccBrush", T("cfg_cov_arena_sub")));
        col.Children.Add(grid);

        // In-test rows in BOTH tiers. No "free / Pro" labels — a token on
        // consent screens is the opposite of the posture.
        var (inTest, canTest) = SplitTests(AdvItems, a, pro);
        col.Children.Add(Header(T("cfg_cov_in"), "SwAccBrush",
                                        Tf("cfg_cov_in_sub", inTest.Count)));
        var inWrap = new lanneren.Core.Compat.WrapPanel();
        foreach (var (glyph, nameKey, _, _) in inTest) inWrap.Children.Add(PillChip(glyph, T(nameKey), true, false));
        // The star chip is added only for Pro users when at least one in-test entry has its fourth
        // flag set.
        if (pro && inTest.Any(x => x.Item4))
            inWrap.Children.Add(PillChip("M12,3.5 L14.6,9 L20.5,9.6 L16,13.6 L17.3,19.5 L12,16.4 L6.7,19.5 L8,13.6 L3.5,9.6 L9.4,9 Z",
                                        T("cfg_cov_pro_session"), true, false));
        col.Children.Add(inWrap);

        // The tests this run leaves out (not in the scope, switched off, or PRO-only without a
        // licence); the section is skipped when every test runs.
        if (canTest.Count > 0)
        {
            // The subtitle key depends on whether the user has Pro.
            col.Children.Add(Header(T("cfg_cov_can"), "SwMutedBrush",
                                            T(pro ? "cfg_cov_can_sub" : "cfg_cov_can_sub_free")));
            var canWrap = new lanneren.Core.Compat.WrapPanel();
            foreach (var (glyph, nameKey, _, ext) in canTest)
                canWrap.Children.Add(PillChip(glyph, T(nameKey), false, ext && !pro));
            col.Children.Add(canWrap);
        }

        // NOT MEASURED — real observability limitations, never a quality judgement.
        col.Children.Add(Header(T("cfg_cov_out"), "SwWarnBrush",
                                        T("cfg_cov_out_sub")));
        var outWrap = new StackPanel { Spacing = 6 };
        // Each not-measured entry uses its key for the title and the key plus "_why" for the
        // explanation line.
        foreach (var (glyph, setKey) in NotMeasured)
        {
            var row = new Grid
            {
                ColumnSpacing = 10, Padding = new Thickness(12, 8, 12, 9),
                Background = Res<Brush>("SwRowBrush"),
                CornerRadius = new CornerRadius(8),
            };
            // The icon gets an auto-sized column and the text takes the remaining star column, so
            // long text wraps beside the icon.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ic = Icon(glyph, 14, "SwDimBrush", 1.7);
            ic.VerticalAlignment = VerticalAlignment.Top;
            ic.Margin = new Thickness(0, 2, 0, 0);
            row.Children.Add(ic);
            var txt = new StackPanel { Spacing = 1 };
            txt.Children.Add(new TextBlock { Text = T(setKey), FontSize = 12.5,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
            txt.Children.Add(new TextBlock { Text = T(setKey + "_why"), FontSize = 11.5,
                Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(txt, 1); row.Children.Add(txt);
            outWrap.Children.Add(row);
        }
        col.Children.Add(outWrap);

        // The column sits in a ScrollViewer capped at 560 high. The right padding keeps the
        // scrollbar off the content.
        var dlg = new ContentDialog
        {
            Title = T("cfg_cov_title"),
            Content = new ScrollViewer { Content = col, MaxHeight = 560,
                                         VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                         Padding = new Thickness(0,0,12,0) },
            PrimaryButtonText = T("cfg_cov_start"),
            CloseButtonText = T("cfg_adv_cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // This raises the dialog's width cap so the column of up to 660 fits.
        dlg.Resources["ContentDialogMaxWidth"] = 760d;
        // Keys ending in PointerOver get the highlight accent and the rest get the plain accent.
        // For example, AccentButtonBackgroundPressed maps to SwAccBrush.
        foreach (var k in new[] { "AccentButtonBackground","AccentButtonBackgroundPointerOver",
                                  "AccentButtonBackgroundPressed","AccentButtonBorderBrush",
                                  "AccentButtonBorderBrushPointerOver","AccentButtonBorderBrushPressed" })
            dlg.Resources[k] = Res<Brush>(k.EndsWith("PointerOver", StringComparison.Ordinal) ? "SwAccHiBrush" : "SwAccBrush");
        foreach (var k in new[] { "AccentButtonForeground","AccentButtonForegroundPointerOver","AccentButtonForegroundPressed" })
            dlg.Resources[k] = Res<Brush>("SwAccInkBrush");
        // The themed brushes are set both as resource overrides and as direct properties on the
        // dialog.
        dlg.Resources["ContentDialogBackground"]  = Res<Brush>("SwPopupBrush");
        dlg.Resources["ContentDialogBorderBrush"] = Res<Brush>("SwTileBorderBrush");
        dlg.Background  = Res<Brush>("SwPopupBrush");
        dlg.BorderBrush = Res<Brush>("SwTileBorderBrush");
        // Automation id distinct from the settings-page dialog.
        AutomationProperties.SetAutomationId(dlg, "CfgCoverage");
        // Cancel or dismissal returns false and leaves the answers untouched, so taps made in the
        // dialog are discarded.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return false;

        // A GPU pick only sets GameKind and leaves the stored arena as it was. A CPU pick stores
        // the arena and turns "aaa" into "esport", so GameKind "aaa" with pick "arena2" becomes
        // "esport" with EsportArena "arena2".
        if (pick == "arena-gpu") a.GameKind = "aaa";
        else
        {
            // A CPU e-sport card.
            if (a.GameKind == "aaa") a.GameKind = "esport";
            a.EsportArena = pick;
        }
        // Answers are saved only on the confirmed path.
        Configurator.SaveAnswers(a);
        return true;
    }

    private async Task RunDiagnosisAsync()
    {
        // The flag is raised before the first BuildStart, which renders while the diagnosis is
        // still pending.
        _diagBusy = true;
        try
        {
            try
            {
                BuildStart();
                // The diagnosis runs on the thread pool so the UI thread stays free during the
                // await.
                _diag = await Task.Run(() => ConfigDiagnosis.Run());
                // Detected values seed the answers only while the user has not answered, so manual
                // answers are never overwritten.
                if (!_answered)
                {
                    _answers.OnAc = !_diag.OnBattery;
                    // Stream becomes true when any background process name starts with "obs" or
                    // contains "streamlabs", ignoring case.
                    _answers.Stream = _diag.Background.Any(p =>
                        p.Name.StartsWith("obs", StringComparison.OrdinalIgnoreCase)
                        || p.Name.Contains("streamlabs", StringComparison.OrdinalIgnoreCase));
                    // Discord can only be switched on here. It needs an exact "discord" process
                    // name, and an earlier true value is kept.
                    _answers.Discord = _diag.Background.Any(p =>
                        p.Name.Equals("discord", StringComparison.OrdinalIgnoreCase)) || _answers.Discord;
                }
                // The precheck receives the diagnosis after the answers have been seeded from it.
                await PrecheckAsync(_diag);
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // This runs even when the diagnosis threw and the exception was swallowed. The start
            // view is rebuilt, and settings are rebuilt only when showing.
            _diagBusy = false;
            BuildStart();
            if (SettingsScroll.Visibility == Visibility.Visible) BuildSettings();
        }
    }

    private async Task LoadBiosGuideAsync()
    {
        // The BIOS flag is cleared in the finally block, on every exit path.
        _biosBusy = true;
        try
        {
            try
            {
                // Inside the background task, an exception from Capture is turned into the unread
                // fallback report instead of a faulted task.
                var capture = Task.Run(() =>
                {
                    try
                    {
                        return BiosGuideSnapshot.Capture();
                    }
                    catch (Exception)
                    {
                        return BiosGuideSnapshot.UnreadFallback();
                    }
                });
                // Capture races a delay of BiosTimeoutMs. On timeout an empty report is stored
                // while the capture keeps running, and its later result is ignored.
                if (await Task.WhenAny(capture, Task.Delay(BiosTimeoutMs)) == capture)
                    _bios = await capture;
                else
                    _bios = new BiosGuideReport();
            }
            catch (Exception)
            {
                // Any other failure also leaves an empty report, so _bios is always set once
                // loading ends.
                _bios = new BiosGuideReport();
            }
        }
        finally
        {
            _biosBusy = false;
            // The start view is rebuilt only when both the start panel and the main scroll are
            // visible.
            if (StartPanel.Visibility == Visibility.Visible && MainScroll.Visibility == Visibility.Visible)
                BuildStart();
        }
    }
}

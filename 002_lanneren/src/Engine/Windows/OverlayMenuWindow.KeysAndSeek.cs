/*
 * Builds parts of the overlay menu window: the hotkey list, switching between docks, lazy card
 * panels, the backdrop choice and the Finder panel, which is painted from snapshots returned by
 * ProSeekRunner.Read. ShowDock decides which panel is visible. Opening the "seek" dock calls
 * ArmSeekTick, which fills the localized text and resets _seekVersion so the next paint redraws
 * everything. PaintSeek wraps PaintSeekCore so that an exception appears as text instead of
 * escaping. PaintSeekCore updates progress, labels and buttons on every call, but rebuilds rows
 * and the result only when the snapshot Version changes. Shared state across calls includes
 * _seekShown, _seekVersion, _seekBrought and the one-shot flags _seekSetupBrought,
 * _suspendPrompted and _seekFocusHanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
namespace lanneren.Engine.Windows;
public sealed partial class OverlayMenuWindow : AppWindowBase
{
    // ------------------------------------------------------------ //
    //  Hotkey overview: one row per key. Rows rebuild only when
    //  something changed.
    // ------------------------------------------------------------ //
    private void PaintKeys()
    {
        // Without the App instance nothing is painted, and KeysHost keeps whatever rows it already
        // had.
        var app = Application.Current as App; if (app == null) return;
        // Each row pairs a localized label with the displayed key text. The three base rows are
        // always present; the crosshair and media rows are added only when those features are on.
        var rows = new List<(string, string)>
        {
            (Core.LangExtension.Get("overlay_overview_k_menu", null), OverlayHotkeyCombo.Shown(app.OverlayHudHotkey, "Alt+I")),
            (Core.LangExtension.Get("overlay_overview_k_live", null), OverlayHotkeyCombo.Shown(app.FpsLiveHotkey, "Alt+G")),
            (Core.LangExtension.Get("overlay_overview_k_measure", null), OverlayHotkeyCombo.Shown(app.FpsMeasureHotkey, "Alt+F")),
        };
        // Crosshair has its own small key.
        if (app.OverlayCrosshair)
            rows.Add((Core.LangExtension.Get("overlay_overview_k_xh", null), OverlayHotkeyCombo.Shown(app.OverlayXhHotkey, "Alt+C")));
        // Media player has its own small key.
        if (OverlayMusicPrefs.Enabled)
            rows.Add((Core.LangExtension.Get("overlay_music_play", null), OverlayMusicPrefs.PlayPauseKey));
        // The stamp joins every label=key pair, e.g. "Menu=Alt+I|Live=Alt+G|Measure=Alt+F". An
        // unchanged stamp returns early, so repeated calls only build a string. Turning the
        // crosshair on adds a pair and forces a rebuild.
        var stamp = string.Join("|", rows.Select(r => r.Item1 + "=" + r.Item2));
        if (stamp == _keysStamp) return;
        _keysStamp = stamp;
        // The old rows are cleared before rebuilding; otherwise every change would append a second
        // copy of the list.
        KeysHost.Children.Clear();
        var th = Application.Current.Resources;
        foreach (var (label, key) in rows)
        {
            // Column 0 is a star column so the label takes the free width, and column 1 is Auto so
            // the key chip hugs the right edge.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = label, FontSize = 12.5,
                Foreground = (Brush)th["SwMutedBrush"], VerticalAlignment = VerticalAlignment.Center,
            });
            var chip = new Border
            {
                Background = (Brush)th["SwCardHiBrush"],
                BorderBrush = (Brush)th["SwCtlLineBrush"],
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 3),
                Child = new TextBlock
                {
                    Text = key, FontFamily = new FontFamily("Consolas"),
                    FontSize = 12, Foreground = (Brush)th["SwFgBrush"],
                },
            };
            // The chip goes in column 1; the label stays in the default column 0.
            Grid.SetColumn(chip, 1);
            row.Children.Add(chip);
            KeysHost.Children.Add(row);
        }
    }

    // ------------------------------------------------------------ //
    //  One dock at a time, with its own card.
    // ------------------------------------------------------------ //
    private void ShowDock(string id)
    {
        // The chosen dock id is kept in _dock.
        _dock = id;
        // Scrolls the shared panel back to the top with animation disabled, so a new dock never
        // opens at the previous dock's offset.
        PanelScroll.ChangeView(null, 0, null, true);
        bool isSeek = id == "seek";
        FpsPanel.Visibility = id == "fps" ? Visibility.Visible : Visibility.Collapsed;
        OcPanel.Visibility = id == "oc" ? Visibility.Visible : Visibility.Collapsed;
        SetPanel.Visibility = id == "set" ? Visibility.Visible : Visibility.Collapsed;
        XhPanel.Visibility = id == "xh" ? Visibility.Visible : Visibility.Collapsed;
        // LookPanel is always hidden here, whatever the id.
        LookPanel.Visibility = Visibility.Collapsed;
        // Web overlay ids count as cards too, and every card id has its own ScrollViewer. For
        // those ids and for "seek" the shared PanelScroll is collapsed, so only one scroller is
        // visible at a time.
        bool isWeb = OverlayWebPrefs.IsOverlay(id);
        bool isCard = id == "music" || id == "input"
            || id == "pad" || id == "thermal" || id == "pins"
            || id == "sens" || id == "mixer" || id == "mpro" || id == "stream" || isWeb;
        PanelScroll.Visibility = isSeek || isCard ? Visibility.Collapsed : Visibility.Visible;
        // Every card is passed through ShowCard on each switch, so the card for the previous dock
        // is hidden and only the matching one is shown or built.
        ShowCard(id == "music", "MusicPanel"); ShowCard(id == "input", "InputPanel");
        ShowCard(id == "pad", "PadPanel");
        ShowCard(id == "thermal", "ThermalPanel");
        ShowCard(id == "pins", "PinsPanel"); ShowCard(id == "sens", "SensPanel");
        ShowCard(id == "mixer", "MixerPanel"); ShowCard(id == "mpro", "ManualProPanel");
        ShowCard(id == "stream", "StreamPanel");
        ShowCard(isWeb, "WebPanel");
        SeekPanel.Visibility = isSeek ? Visibility.Visible : Visibility.Collapsed;
        // The settings dock reopens on the tab stored in _setTab.
        if (id == "set") ShowSetTab(_setTab);
        // Opening the Finder fills its copy and forces a full paint.
        if (id == "seek") ArmSeekTick();
        // The "oc" dock refreshes its card with true each time it opens.
        if (id == "oc") OcCard.Refresh(true);
    }

    // Own backdrop for this overlay: blurred chrome with a transparent root,
    // or solid chrome with the card brush as the root background.
    public void ApplyBackdrop()
    {
        // Blur uses the blurred chrome with a transparent root so the blur shows through.
        // Otherwise the solid chrome is used and the root takes SwCardHiBrush.
        if (OverlayWindowPrefs.Blur) { UseOverlayBlurChrome(); Root.Background = new SolidColorBrush(Colors.Transparent); }
        else { UseOverlaySolidChrome(); Root.Background = (Brush)Application.Current.Resources["SwCardHiBrush"]; }
    }

    /// <summary>
    /// Maps a panel name to its ScrollViewer; an unknown name yields null and the method changes
    /// nothing. A card's content is built on its first show and kept afterward, so hiding a card
    /// does not discard it.
    /// </summary>
    private void ShowCard(bool show, string name)
    {
        ScrollViewer? card = name switch
        {
            "MusicPanel" => MusicPanel, "InputPanel" => InputPanel, "PadPanel" => PadPanel,
            "ThermalPanel" => ThermalPanel, "PinsPanel" => PinsPanel, "SensPanel" => SensPanel,
            "MixerPanel" => MixerPanel, "ManualProPanel" => ManualProPanel, "StreamPanel" => StreamPanel,
            "WebPanel" => WebPanel,
            _ => null
        };
        if (card == null) return;
        // WebPanel is built directly with Pane and hooked. Because Content is then set, the
        // generic factory below is skipped for it.
        if (show && card.Content == null && card == WebPanel)
        {
            var wc = new Views.OverlayWebCard(Pane) { Margin = new Thickness(0, 4, 0, 12) };
            card.Content = wc;
            HookWeb(wc);
        }
        if (show && card.Content == null)
        {
            // Other cards come from OverlayModuleCards.Create. If it returns null the card stays
            // empty, and the next show tries again.
            var built = Views.OverlayModuleCards.Create(name,
                new Thickness(0, 4, 0, 12));
            if (built != null)
            {
                // The skin is applied on Loaded, once the card is in the visual tree; the handler
                // runs again if the card is loaded again.
                built.Loaded += (_, __) => ApplyCardSkin(built);
                card.Content = built;
                // A web card returned by the factory is hooked the same way as the directly built
                // one.
                if (built is Views.OverlayWebCard owc) HookWeb(owc);
            }
        }
        // Visibility is set even when nothing could be built, so an empty card is still hidden or
        // shown.
        card.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------ //
    //  Finder (PRO session)
    // ------------------------------------------------------------ //
    private void PaintSeekCopy()
    {
        // All copy comes from the active language file, with the English
        // text used only if the key is missing there.
        SeekWarn.Text = Core.LangExtension.Get("seek_warn", "Get into a map and do not touch anything during the test.");
        SeekStartBtn.Content = Core.LangExtension.Get("seek_start", "Search");
        SeekStopBtn.Content = Core.LangExtension.Get("seek_stop", "Stop");
        SeekResultTitle.Text = Core.LangExtension.Get("seek_result_title", "Result");
        SeekBeforeLabel.Text = Core.LangExtension.Get("seek_before", "Before");
        SeekAfterLabel.Text = Core.LangExtension.Get("seek_after", "After");
        SeekPicksTitle.Text = Core.LangExtension.Get("seek_picks_title", "Recommended changes");
        SeekApplyNewBtn.Content = Core.LangExtension.Get("seek_apply_new", "New PRO profile for this game");
        SeekApplyBasicBtn.Content = Core.LangExtension.Get("seek_apply_basic", "Only the Basic power plan");
        SeekDiscardBtn.Content = Core.LangExtension.Get("seek_apply_skip", "Do not save");
        SeekSuspendBtn.Content = Core.LangExtension.Get("seek_suspend_open", "Set the suspend list");
        SeekSecTitle.Text = Core.LangExtension.Get("seek_setup_sec", "Seconds per option");
        SeekSecHint.Text = Core.LangExtension.Get("seek_setup_sec_hint", "Longer is more accurate. Average and 1% low are counted from this window only.");
        SeekBasicTitle.Text = Core.LangExtension.Get("seek_setup_basic", "Basic optimization");
        SeekOptPlan.Content = Core.LangExtension.Get("seek_opt_plan", "Basic power plan");
        SeekOptSvc.Content = Core.LangExtension.Get("seek_opt_svc", "Basic services");
        SeekOptPro.Content = Core.LangExtension.Get("seek_opt_pro", "PRO session");
        SeekOptPrio.Content = Core.LangExtension.Get("seek_opt_prio", "Priority");
        SeekOptTimer.Content = Core.LangExtension.Get("seek_opt_timer", "Kernel timer");
        SeekOptFocus.Content = Core.LangExtension.Get("seek_opt_focus", "Focus Assist");
        SeekOptCores.Content = Core.LangExtension.Get("seek_opt_cores", "Cores");
        SeekOptShell.Content = Core.LangExtension.Get("seek_opt_shell", "Explorer");
        SeekOptSuspend.Content = Core.LangExtension.Get("seek_opt_suspend", "Suspend list");
        SeekSuspendHint.Text = Core.LangExtension.Get("seek_opt_suspend_hint", "A separate test after the result. You pick programs and measure that list on its own.");
        SeekBody.Text = Core.LangExtension.Get("seek_body2",
            "First a sample with no optimization. Then each chosen option is turned on for real and measured on its own. Options that beat the baseline stay on for the next steps. At the end you see before and after and choose what to save.");
        // The setup section is painted after the copy is in place.
        PaintSeekSetup();
        // Tooltip and automation name on the two main buttons, taken from
        // their current text.
        ToolTipService.SetToolTip(SeekStartBtn, SeekStartBtn.Content);
        // A Content that is not a string gives an empty automation name instead of null.
        AutomationProperties.SetName(SeekStartBtn, SeekStartBtn.Content as string ?? "");
        AutomationProperties.SetName(SeekStopBtn, SeekStopBtn.Content as string ?? "");
    }

    private void ArmSeekTick()
    {
        // Text is reloaded on every open, so a language change shows the next time the dock opens.
        PaintSeekCopy();
        _seekVersion = -1;   // first tick after opening paints everything
        PaintSeek();
    }

    /// <summary>
    /// The fill width is a fraction of the track width, so it must be recomputed whenever the track
    /// is resized.
    /// </summary>
    private void SeekTrack_SizeChanged(object sender, SizeChangedEventArgs e) => PaintSeekFill();

    private void PaintSeekFill()
    {
        double w = SeekTrack.ActualWidth;
        // Example: _seekShown 0.4 on a 300 px track gives 120 px. Values outside 0–1 are clamped,
        // and a width of 0 before layout gives 0.
        SeekFill.Width = w > 0 ? Math.Clamp(_seekShown, 0, 1) * w : 0;
    }

    private void PaintSeek()
    {
        // A failed paint must not kill the tick; show what broke instead.
        try { PaintSeekCore(); }
        catch (Exception e)
        {
            // If even showing the error throws, that exception is swallowed too, so PaintSeek
            // never throws to its caller.
            try
            {
                SeekResult.Text = string.Format(Core.LangExtension.Get("seek_error", "Finder stopped: {0}"), e.Message);
                SeekResult.Visibility = Visibility.Visible;
            }
            catch { }
        }
    }

    private void PaintSeekCore()
    {
        // All painting below reads this one snapshot, so the labels in a single paint agree with
        // each other.
        var v = Services.ProSeekRunner.Read();

        bool running = v.Running;
        bool done = v.Phase == "done";

        // Eased progress.
        if (!running) _seekShown = v.Progress;
        else
        {
            // While running, the bar moves 35% of the remaining gap per paint. Example: shown 0.2,
            // progress 0.6 gives 0.2 + 0.4 × 0.35 = 0.34.
            _seekShown += (v.Progress - _seekShown) * 0.35;
            // The bar snaps to the real value when within 0.002. It also snaps when progress is
            // more than 0.2 below the shown value, e.g. a restart back at 0, so it does not glide
            // backwards.
            if (Math.Abs(v.Progress - _seekShown) < 0.002 || v.Progress < _seekShown - 0.2) _seekShown = v.Progress;
        }
        PaintSeekFill();
        // The percentage uses the raw progress, not the eased value: 0.456 shows "46%".
        SeekPct.Text = (v.Progress * 100).ToString("0") + "%";

        // Seconds left on the running option.
        SeekLeft.Text = running && v.SecLeft > 0
            ? string.Format(v.Waiting ? Core.LangExtension.Get("seek_wait_left", "{0} s until the sample")
                                      : Core.LangExtension.Get("seek_left", "{0} s of this option"), v.SecLeft)
            : "";

        // Live numbers.
        SeekFps.Text = !v.Waiting && v.Fps >= 5 ? v.Fps.ToString("0") : "-";
        // 1% low is shown only outside the waiting phase and when at least 1; otherwise a dash
        // follows the label.
        SeekP1.Text = !v.Waiting && v.Low >= 1 ? $"{Core.LangExtension.Get("seek_low", "1% low")} {v.Low:0}" : $"{Core.LangExtension.Get("seek_low", "1% low")} -";

        // Current step.
        int nRows = v.Rows.Count;
        // An index outside the rows while running falls through to the PREPARING branch instead of
        // indexing out of range.
        if (running && v.Index >= 0 && v.Index < nRows)
        {
            // The step number is one-based: Index 2 with 5 rows shows "STEP 3 OF 5".
            SeekStepNo.Text = string.Format(Core.LangExtension.Get("seek_step_no", "STEP {0} OF {1}"), v.Index + 1, nRows);
            SeekStep.Text = v.Rows[v.Index].Title;
            SeekNote.Text = v.Waiting ? Core.LangExtension.Get("seek_wait", "Waiting until this option is in effect. The FPS sample has not started.") : Core.LangExtension.Get("seek_running", "Measuring this option only. Do not move.");
        }
        else if (running)
        {
            SeekStepNo.Text = Core.LangExtension.Get("seek_prep", "PREPARING");
            // The runner's note is shown when it has text, otherwise "Ready".
            SeekStep.Text = string.IsNullOrWhiteSpace(v.Note) ? Core.LangExtension.Get("seek_idle", "Ready") : v.Note;
            SeekNote.Text = v.Waiting ? Core.LangExtension.Get("seek_wait", "Waiting until this option is in effect. The FPS sample has not started.") : Core.LangExtension.Get("seek_running", "Measuring this option only. Do not move.");
        }
        else
        {
            SeekStepNo.Text = "";
            SeekStep.Text = v.Phase switch
            {
                "error" => Core.LangExtension.Get("seek_error_title", "Finder stopped"),
                "done" => Core.LangExtension.Get("seek_done", "Test finished"),
                "stop" => Core.LangExtension.Get("seek_stopped", "Stopped. Previous settings are back."),
                _ => Core.LangExtension.Get("seek_idle", "Ready")
            };
            // Outside a run, the note line carries text only for an error.
            SeekNote.Text = v.Phase == "error" ? v.Note : "";
        }

        // Result or hint.
        SeekResult.Text = v.Phase switch
        {
            "need" => Core.LangExtension.Get("seek_need", "Enter the game first. FPS measurement has to see frames."),
            "stop" => Core.LangExtension.Get("seek_stopped", "Stopped. Previous settings are back."),
            "error" => string.Format(Core.LangExtension.Get("seek_error", "Finder stopped: {0}"), string.IsNullOrWhiteSpace(v.Note) ? "-" : v.Note),
            "done" when v.SuspendGate == 1 && !v.SuspendReady =>
                Core.LangExtension.Get("seek_suspend_restoring", "Putting the previous settings back. The suspend list opens next."),
            "done" when v.SuspendGate == 1 => Core.LangExtension.Get("seek_suspend_before_summary", "Finish the suspend list. The summary shows after you confirm or skip."),
            "done" when !IsForeground() => Core.LangExtension.Get("seek_take_mouse", "Press Alt+I to get the mouse and pick an option."),
            "done" => "",
            "run" or "prep" => "",
            _ => Core.LangExtension.Get("seek_idle_hint", "Start only when you are already on a map."),
        };
        // An empty result, as in the running phases or a plain "done", collapses the hint box.
        SeekResult.Visibility = string.IsNullOrEmpty(SeekResult.Text) ? Visibility.Collapsed : Visibility.Visible;

        // While running the button reads "Search" but is disabled. After done, stop or error it
        // offers "Search again".
        SeekStartBtn.Content = running ? Core.LangExtension.Get("seek_start", "Search")
            : v.Phase is "done" or "stop" or "error" ? Core.LangExtension.Get("seek_again", "Search again")
            : Core.LangExtension.Get("seek_start", "Search");
        SeekStartBtn.IsEnabled = !running;
        SeekStopBtn.IsEnabled = running;
        SeekStopBtn.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        SeekWarnCard.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        SeekBody.Visibility = running || done ? Visibility.Collapsed : Visibility.Visible;
        SeekSetup.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        // The live card stays visible after an error or a stop, so the last numbers remain on
        // screen.
        SeekLiveCard.Visibility = running || v.Phase is "error" or "stop" ? Visibility.Visible : Visibility.Collapsed;
        // One jump after the run stops, and only then, so scrolling stays free
        // while measuring.
        if (!running && !_seekSetupBrought && v.Phase is "done" or "stop" or "error")
        {
            // The flag limits this to one jump to the setup section after a run ends.
            _seekSetupBrought = true;
            SeekSetup.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions { VerticalAlignmentRatio = 1.0, AnimationDesired = true });
        }
        // The row being measured is brought into view while the test runs.
        if (running && v.Index >= 0 && v.Index != _seekBrought && v.Index < SeekRows.Children.Count)
        {
            // Remembering the index means each new row is brought into view once, not on every
            // paint.
            _seekBrought = v.Index;
            SeekRows.Children[v.Index].StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions { VerticalAlignmentRatio = 0.3, AnimationDesired = true });
        }

        // Everything above runs on every paint; the work below runs only for a new Version.
        // ArmSeekTick sets -1 to force it.
        if (v.Version == _seekVersion) return;      // same snapshot, nothing changed
        _seekVersion = v.Version;

        // Rows are rebuilt before the result so both come from the same snapshot.
        PaintSeekRows(v);
        PaintSeekResult(v);

        // The suspend list opens once, and only after the runner has stopped. If no suspend window
        // exists after the attempt, including when OpenSuspendList threw, the gate is settled
        // directly through SettleSuspend.
        if (v.SuspendReady && v.SuspendGate == 1 && !_suspendPrompted && !ProSeekRunner.IsRunning)
        {
            _suspendPrompted = true;
            try { OpenSuspendList(); } catch (Exception) { }
            if (_suspendWindow == null) ProSeekRunner.SettleSuspend();
        }
        // Keep the mouse here while the suspend list is open; release it once
        // the summary is the thing on screen.
        bool waitingSuspend = _suspendWindow != null
            || (v.SuspendGate == 1 && v.SuspendReady);
        // The pointer is claimed once per finished run, and not while the suspend list is open or
        // still pending, so that window keeps the mouse.
        if (!running && !ProSeekRunner.IsRunning
            && v.Phase is "done" or "stop" or "error" && !waitingSuspend && !_seekFocusHanded)
        {
            _seekFocusHanded = true;
            ClaimSeekPointer();
        }

        // The row index is copied into cur and the scroll is queued on the dispatcher, so it runs
        // after this paint, when PaintSeekRows has already rebuilt the rows.
        if (running && v.Index >= 0 && v.Index < SeekRows.Children.Count)
        {
            _seekBrought = v.Index;
            int cur = v.Index;
            this.DispatcherQueue.TryEnqueue(() => BringSeekRowIntoView(cur));
        }
    }
}

/*
 * Shows a small always-on-top status card while the guided configurator runs a benchmark. It draws
 * everything from the static state of Configurator, ProSeekRunner and BenchController. Open builds
 * one instance; its constructor lays out the whole visual tree once. ShowTop then runs a first
 * Tick, shows the window without activating it, places it and starts a half-second timer. Each
 * Tick rewrites the live text blocks and rebuilds the results stack, the log and the core grid
 * only when their version or masks change. It also lifts the card back above the arena window and
 * moves it when the arena's monitor changes.
 */
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using lanneren.Services.Bench;
using lanneren.Services.Config;
using LanneRen.Bench.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Graphics;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

/// <summary>
/// Mostra o que o construtor guiado está a fazer enquanto corre: o passo atual, os números
/// (FPS, 1% low, delta), a razão do passo (<see cref="Why"/>) e os resultados já medidos.
/// Janela discreta, no topo do ecrã da arena e sempre por cima da janela do jogo, que
/// <see cref="KeepAboveArena"/> vigia enquanto corre.
/// </summary>
public sealed class ConfigRunWindow : AppWindowBase
{
    /// <summary>
    /// The card driven by these statics; Open always calls CloseIt first, so a new card replaces
    /// the previous one instead of adding a second.
    /// </summary>
    private static ConfigRunWindow? _open;
    /// <summary>
    /// Created on the window's own DispatcherQueue, so Tick touches the XAML elements on the UI
    /// thread; it is started in ShowTop and stopped in CloseIt.
    /// </summary>
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Monitor handle the card was last moved to; Place returns early while the target monitor
    /// equals it, and the log toggle resets it to Zero to force a resize.
    /// </summary>
    private IntPtr _placedOn;
    /// <summary>
    /// Flips on every tick, so the think dot alternates between full and 0.35 opacity, one full
    /// blink per second at the 500 ms interval.
    /// </summary>
    private bool _pulse;
    /// <summary>
    /// Native handle, cached after the card is shown so the static RaiseNow can raise it without
    /// going through the instance; Zero means there is no card to raise.
    /// </summary>
    private static IntPtr _hwnd;

    /// <summary>
    /// Width in device-independent pixels; Place multiplies it by the monitor's DPI scale, so 860
    /// at 150 % becomes 1290 physical pixels.
    /// </summary>
    private const int DipWidth = 860;
    /// <summary>
    /// Taller while the log is expanded, to make room for up to 30 lines; Place reads it on each
    /// call, so the height follows the toggle once _placedOn is reset.
    /// </summary>
    private int DipHeight => _logOpen ? 860 : 650;
    /// <summary>
    /// FillResults keeps only this many of the newest result rows and folds the older ones into a
    /// single "more" line.
    /// </summary>
    private const int MaxResults = 7;

    /// <summary>Escala (em %) das barras de FPS médio: um delta de ±BarRange enche meia barra;
    /// acima disso a barra satura.</summary>
    private const double BarRange = 8;

    /// <summary>Escala das barras de Low: os mínimos oscilam mais do que os médios, por isso a
    /// barra do Low tem alcance maior.</summary>
    private const double BarRangeLow = 20;

    public static void Open()
    {
        try
        {
            // Dismisses any card still open and stops its timer before the new one is built.
            CloseIt();
            _open = new ConfigRunWindow();
            _open.ShowTop();
            // Taken only after ShowTop succeeds; if anything above throws, CloseIt has already set
            // the handle to Zero, so RaiseNow does nothing.
            _hwnd = WindowNative.GetWindowHandle(_open);
        }
        catch (Exception)
        {
            // A failed build or show leaves no instance, so later CloseIt calls have nothing to
            // stop.
            _open = null;
        }
    }

    public static void CloseIt()
    {
        try
        {
            // The timer stops before the dismiss, so no Tick runs against a window that is being
            // torn down.
            _open?._timer.Stop();
            _open?.SafeDismiss();
        }
        catch { /* nada a fazer: a janela do construtor vai-se embora sozinha */ }
        // Reset outside the try, so both statics are cleared even when stopping or dismissing
        // throws.
        _open = null;
        _hwnd = IntPtr.Zero;
    }

    /// <summary>
    /// Volta a pôr a janela por cima de todas (topmost), sem a mover nem lhe dar foco.
    /// </summary>
    public static void RaiseNow()
    {
        // Read once into a local, so the Zero check and the SetWindowPos call use the same handle.
        IntPtr hwnd = _hwnd;
        if (hwnd != IntPtr.Zero)
            SetWindowPos(hwnd, -1, 0, 0, 0, 0, SWP_POS);
    }

    // ------------------------------------------------------------------ i18n

    private static string T(string key) => key.Get();

    /// <summary>
    /// Fills a localized pattern using the current culture. A pattern that names more placeholders
    /// than args are given throws FormatException, which Tick's catch absorbs.
    /// </summary>
    private static string Tf(string key, params object[] args) => string.Format(Cul, T(key), args);

    /// <summary>
    /// Looks up an app-wide resource and casts it to T; a resource of a different type throws
    /// InvalidCastException.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.Resources[key];

    private static CultureInfo Cul => CultureInfo.CurrentCulture;

    /// <summary>
    /// Signed percentage with one decimal in the current culture: 2.345 gives "+2.3%", 0 gives
    /// "+0.0%", and negative values carry the minus sign from ToString.
    /// </summary>
    private static string Pct(double d) =>
        (d >= 0 ? "+" : "") + d.ToString("0.0", Cul) + "%";

    // ------------------------------------------------------------------ janela

    // --- elementos vivos (atualizados a cada tick) ---
    private readonly TextBlock _title = new();
    /// <summary>
    /// Line under the title. While a row is active it shows "step n of m"; otherwise it shows the
    /// runner's note or the builder's note.
    /// </summary>
    private readonly TextBlock _phase = new();
    /// <summary>
    /// Large percentage in the header's right corner, rounded from the clamped progress.
    /// </summary>
    private readonly TextBlock _percent = new();
    /// <summary>
    /// Estimated end time or the "soon" text; empty when Configurator.EndUtc is null.
    /// </summary>
    private readonly TextBlock _end = new();
    private readonly ProgressBar _bar = new();
    /// <summary>
    /// Small uppercase label above the step name, holding either the step counter or the
    /// preparation label.
    /// </summary>
    private readonly TextBlock _kicker = new();
    private readonly TextBlock _step = new();
    /// <summary>
    /// Reason sentence from Why; its MaxLines drops from 3 to 2 while the core grid is visible.
    /// </summary>
    private readonly TextBlock _why = new();
    /// <summary>
    /// Marker beside the think text; Tick toggles its opacity through _pulse.
    /// </summary>
    private readonly Ellipse _dot = new();
    /// <summary>
    /// Text from Think describing what the optimizer is doing with the current step.
    /// </summary>
    private readonly TextBlock _think = new();
    private readonly TextBlock _fps = new();
    private readonly TextBlock _low = new();
    /// <summary>
    /// Live FPS delta against the reference row, in the accent colour from +0.4 % upward.
    /// </summary>
    private readonly TextBlock _delta = new();
    /// <summary>
    /// Caption under the delta saying whether it is measured against the baseline or the previous
    /// reference.
    /// </summary>
    private readonly TextBlock _deltaCap = new();
    /// <summary>
    /// Results header showing the baseline's average and low; only FillResults rewrites it.
    /// </summary>
    private readonly TextBlock _baseLine = new();
    private readonly StackPanel _results = new() { Spacing = 7 };
    /// <summary>
    /// Disabled after a successful stop request, so the card asks Configurator to stop only once.
    /// </summary>
    private readonly Button _stop = new();
    private readonly TextBlock _stopText = new();
    /// <summary>
    /// Runner version last drawn in the results stack; -1 is only a starting mark, and FillResults
    /// runs whenever Read reports a different Version.
    /// </summary>
    private int _shownVersion = -1;
    // --- o registo da corrida, por baixo dos cartões ---
    private readonly StackPanel _logLines = new() { Spacing = 1 };
    /// <summary>
    /// Toggles the log between its short and long tail and relabels itself to match.
    /// </summary>
    private readonly Button _logMore = new();
    /// <summary>
    /// Log tail version last drawn; the toggle sets it to -1 so the next ShowLog redraws with the
    /// new line count.
    /// </summary>
    private int _logShown = -1;
    private bool _logOpen;
    /// <summary>
    /// Capped at 260 only while the log is expanded; when collapsed it grows to fit its three
    /// lines.
    /// </summary>
    private readonly ScrollViewer _logScroll = new();
    /// <summary>
    /// Warning box, visible only while the runner's Alert text is non-empty.
    /// </summary>
    private readonly Border _alertBox = new();
    private readonly TextBlock _alertText = new();
    private readonly Border _agChip = new();
    private readonly TextBlock _agText = new();
    /// <summary>
    /// Result of the last check on the current step; ShowCheck hides it when the step has no check.
    /// </summary>
    private readonly TextBlock _checkLine = new();
    /// <summary>
    /// Holds the grid built by CoreMap; visible only on cores-group steps whose game mask is
    /// non-zero.
    /// </summary>
    private readonly Border _coreBox = new();
    /// <summary>
    /// Game and background masks last drawn. It starts as (0, 0), and the grid appears only with a
    /// non-zero game mask, so the first cores step always builds it.
    /// </summary>
    private (long, long) _coreShown;

    private ConfigRunWindow()
    {
        // The whole tree is built once here; afterwards Tick only changes text, colours,
        // visibility and the few stacks that are rebuilt.
        Content = Build();
        UseToastChrome(false);
        // On an overlapped presenter, resize, maximize and minimize are turned off; Place sets the
        // size instead.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

        // Created but not started; ShowTop starts it after the first manual Tick and placement.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(500);
        // Every tick runs the same full refresh; the sender and args are not used.
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Cartão do topo: o mesmo desenho do resto da app (tokens Sw*), duas colunas.</summary>
    private UIElement Build()
    {
        Border outer = new()
        {
            Background = Res<Brush>("SwCardBrush"),
            BorderBrush = Res<Brush>("SwTileBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = Res<CornerRadius>("SwRadius"),
            Padding = new Thickness(22, 18, 22, 16),
        };

        // Five rows: header, progress bar, the two-column body, the log and the footer.
        Grid root = new() { RowSpacing = 14 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // cabeçalho
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // barra
        // The body is the only star row, so it absorbs whatever height the auto-sized rows leave.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // log
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // rodapé

        root.Children.Add(Header());

        // Barra de progresso global; a percentagem fica no cabeçalho.
        _bar.Minimum = 0;
        // The bar works directly in the 0–1 range, matching the clamped Configurator.Progress that
        // Tick assigns.
        _bar.Maximum = 1;
        _bar.Height = 8;
        _bar.CornerRadius = new CornerRadius(4);
        _bar.Foreground = Res<Brush>("SwAccBrush");
        _bar.Background = Res<Brush>("SwCardHiBrush");
        Grid.SetRow(_bar, 1);
        root.Children.Add(_bar);

        Grid body = new() { ColumnSpacing = 14 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Coluna dos resultados um pouco mais larga.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        // NowPanel sits in column 0 by default; the results panel is moved to column 1 below.
        body.Children.Add(NowPanel());
        Border results = ResultsPanel();
        Grid.SetColumn(results, 1);
        body.Children.Add(results);
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        Border logp = LogPanel();
        Grid.SetRow(logp, 3);
        root.Children.Add(logp);

        Grid footer = Footer();
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);

        outer.Child = root;
        return outer;
    }

    /// <summary>Cabeçalho: ícone + título, percentagem grande no canto e uma linha de fase a seguir.</summary>
    private Grid Header()
    {
        // Three columns: a fixed icon tile, a title stack that takes the remaining width and
        // trims, and the right-aligned percentage.
        Grid g = new() { ColumnSpacing = 14 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        g.Children.Add(new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Background = Res<Brush>("SwAccSoftBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = IconPath("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", 22, "SwAccBrush"),
        });

        StackPanel titles = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        _title.FontFamily = Res<FontFamily>("SwFontSemiBold");
        _title.FontSize = 16;
        _title.Foreground = Res<Brush>("SwFgBrush");
        // Trimmed with an ellipsis because Tick appends the arena name and the second-pass tag to
        // the title.
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _phase.FontSize = 12.5;
        _phase.Foreground = Res<Brush>("SwMutedBrush");
        _phase.TextTrimming = TextTrimming.CharacterEllipsis;
        StackPanel titleRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(_title);
        // Chip «AG PRO»: escondido até ShowAg decidir (só aparece nas corridas Pro).
        _agChip.CornerRadius = new CornerRadius(8);
        _agChip.Padding = new Thickness(8, 1, 8, 2);
        _agChip.VerticalAlignment = VerticalAlignment.Center;
        // Starts collapsed; ShowAg makes it visible only during Pro runs.
        _agChip.Visibility = Visibility.Collapsed;
        _agChip.Child = _agText;
        _agText.FontSize = 11;
        _agText.FontFamily = Res<FontFamily>("SwFontBold");
        titleRow.Children.Add(_agChip);
        titles.Children.Add(titleRow);
        titles.Children.Add(_phase);
        Grid.SetColumn(titles, 1);
        g.Children.Add(titles);

        // Percentage over the end-time line, both right-aligned in the header's last column.
        StackPanel pct = new() { Spacing = 0, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        _percent.FontFamily = Res<FontFamily>("SwFontBold");
        _percent.FontSize = 30;
        _percent.Foreground = Res<Brush>("SwFgBrush");
        _percent.HorizontalAlignment = HorizontalAlignment.Right;
        _end.FontSize = 12;
        _end.FontFamily = Res<FontFamily>("SwFontSemiBold");
        _end.Foreground = Res<Brush>("SwAccBrush");
        _end.HorizontalAlignment = HorizontalAlignment.Right;
        pct.Children.Add(_percent);
        pct.Children.Add(_end);
        Grid.SetColumn(pct, 2);
        g.Children.Add(pct);
        return g;
    }

    /// <summary>Coluna da esquerda: O QUE TESTA AGORA, o porquê (Why), e os números deste passo.</summary>
    private Border NowPanel()
    {
        Border p = Panel();
        Grid g = new() { RowSpacing = 6 };
        // Six rows. Only row 4 is star-sized and nothing is placed in it, so it pushes the stats
        // in row 5 to the bottom of the panel.
        for (int i = 0; i < 6; i++)
            g.RowDefinitions.Add(new RowDefinition
            { Height = i == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        _kicker.FontSize = 11;
        _kicker.CharacterSpacing = 60;
        _kicker.FontFamily = Res<FontFamily>("SwFontSemiBold");
        _kicker.Foreground = Res<Brush>("SwAccBrush");
        // The kicker stays in row 0, the default.
        g.Children.Add(_kicker);

        _step.FontFamily = Res<FontFamily>("SwFontSemiBold");
        _step.FontSize = 18;
        _step.Foreground = Res<Brush>("SwFgBrush");
        _step.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetRow(_step, 1);
        g.Children.Add(_step);

        // O PORQUÊ: uma frase curta por baixo do nome do passo.
        _why.FontSize = 12.5;
        _why.Foreground = Res<Brush>("SwMutedBrush");
        _why.TextWrapping = TextWrapping.Wrap;
        // Three lines by default; ShowCheck lowers this to two while the core grid shares the
        // space.
        _why.MaxLines = 3;
        _why.TextTrimming = TextTrimming.CharacterEllipsis;

        // Zona que muda: porquê, resultado do check, grelha de cores e aviso.
        StackPanel dynamic = new() { Spacing = 6 };
        dynamic.Children.Add(_why);
        // Collapsed until ShowCheck finds a step with a check result.
        _checkLine.FontSize = 11.5;
        _checkLine.TextWrapping = TextWrapping.WrapWholeWords;
        _checkLine.Visibility = Visibility.Collapsed;
        dynamic.Children.Add(_checkLine);
        // Collapsed until ShowCheck sees a cores step; CoreMap supplies its content.
        _coreBox.Visibility = Visibility.Collapsed;
        dynamic.Children.Add(_coreBox);
        _alertBox.Background = Res<Brush>("SwWarnSoftBrush");
        _alertBox.CornerRadius = new CornerRadius(8);
        _alertBox.Padding = new Thickness(10, 6, 10, 7);
        _alertBox.Visibility = Visibility.Collapsed;
        _alertText.FontSize = 11.5;
        _alertText.TextWrapping = TextWrapping.WrapWholeWords;
        _alertText.Foreground = Res<Brush>("SwWarnBrush");
        _alertBox.Child = _alertText;
        dynamic.Children.Add(_alertBox);
        Grid.SetRow(dynamic, 2);
        g.Children.Add(dynamic);

        // ─ O BINÓCULOS: o que o optimizer acha deste passo, em linguagem de gente. ─
        Border think = new()
        {
            Background = Res<Brush>("SwCardBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 4, 0, 4),
        };
        // The dot column is sized to the dot, and the text column takes the rest.
        Grid tg = new() { ColumnSpacing = 10 };
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _dot.Width = 8;
        _dot.Height = 8;
        _dot.Fill = Res<Brush>("SwAccBrush");
        _dot.VerticalAlignment = VerticalAlignment.Top;
        _dot.Margin = new Thickness(0, 6, 0, 0);
        tg.Children.Add(_dot);
        StackPanel tl = new() { Spacing = 1 };
        tl.Children.Add(new TextBlock
        {
            Text = T("cfg_hud2_think"),
            FontSize = 11,
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwDimBrush"),
        });
        _think.FontSize = 13;
        _think.Foreground = Res<Brush>("SwFgBrush");
        _think.TextWrapping = TextWrapping.WrapWholeWords;
        tl.Children.Add(_think);
        Grid.SetColumn(tl, 1);
        tg.Children.Add(tl);
        think.Child = tg;
        Grid.SetRow(think, 3);
        g.Children.Add(think);

        // Medições deste passo: médio, low e delta.
        Grid stats = new() { ColumnSpacing = 8 };
        // Three equal columns for the average, the low and the delta.
        for (int i = 0; i < 3; i++)
            stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The delta column reuses _deltaCap as its caption, so Tick can change that caption on
        // each refresh.
        stats.Children.Add(Stat(_fps, new TextBlock { Text = T("cfg_hud2_avg") }));
        StackPanel low = Stat(_low, new TextBlock { Text = T("cfg_hud2_low") });
        Grid.SetColumn(low, 1);
        stats.Children.Add(low);
        StackPanel delta = Stat(_delta, _deltaCap);
        Grid.SetColumn(delta, 2);
        stats.Children.Add(delta);
        Grid.SetRow(stats, 5);
        g.Children.Add(stats);

        p.Child = g;
        return p;
    }

    /// <summary>Valor grande + legenda por baixo.</summary>
    private static StackPanel Stat(TextBlock value, TextBlock caption)
    {
        // Styles both blocks in place and stacks them; the caption is trimmed so a long
        // translation stays on one line.
        value.FontFamily = Res<FontFamily>("SwFontBold");
        value.FontSize = 24;
        value.Foreground = Res<Brush>("SwFgBrush");
        caption.FontSize = 11;
        caption.Foreground = Res<Brush>("SwDimBrush");
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        return new StackPanel { Spacing = 0, Children = { value, caption } };
    }

    /// <summary>Coluna da direita: o que JÁ FOI TESTADO e medido, por ordem.</summary>
    private Border ResultsPanel()
    {
        Border p = Panel();
        StackPanel g = new() { Spacing = 10 };

        Grid head = new();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The header text is uppercased with the current culture's rules.
        head.Children.Add(new TextBlock
        {
            Text = T("cfg_hud2_results").ToUpper(Cul),
            FontSize = 11,
            CharacterSpacing = 60,
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwDimBrush"),
        });
        // Baseline summary, right-aligned in the header; FillResults writes it.
        _baseLine.FontSize = 11.5;
        _baseLine.Foreground = Res<Brush>("SwMutedBrush");
        Grid.SetColumn(_baseLine, 1);
        head.Children.Add(_baseLine);
        g.Children.Add(head);

        g.Children.Add(_results);
        p.Child = g;
        return p;
    }

    /// <summary>Rodapé: garantia de segurança, mostrar a app e parar a corrida.</summary>
    private Grid Footer()
    {
        // Reassurance text takes the flexible column; the two buttons size to their content.
        Grid g = new() { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel safe = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        safe.Children.Add(IconPath("M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9,12 L11,14 L15,10",
                                   14, "SwAccBrush"));
        safe.Children.Add(new TextBlock
        {
            Text = T("cfg_hud2_safe"),
            FontSize = 12,
            Foreground = Res<Brush>("SwMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        g.Children.Add(safe);

        Button show = new()
        {
            Content = T("cfg_hud_show"),
            Style = Res<Style>("SwBtn2"),
            MinHeight = 34,
            Padding = new Thickness(14, 0, 14, 0),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Safe swallows any exception from showing the main window, so it cannot escape the click
        // handler.
        show.Click += (_, _) => Safe(BenchController.ShowMainWindow);
        Grid.SetColumn(show, 1);
        g.Children.Add(show);

        _stopText.Text = T("cfg_hud_stop");
        _stopText.FontFamily = Res<FontFamily>("SwFontSemiBold");
        _stopText.FontSize = 12.5;
        _stopText.Foreground = Res<Brush>("SwBannerDangerBrush");
        _stop.Content = _stopText;
        _stop.Style = Res<Style>("SwBtn2");
        _stop.MinHeight = 34;
        _stop.Padding = new Thickness(14, 0, 14, 0);
        _stop.BorderBrush = Res<Brush>("SwBannerDangerBrush");
        _stop.BorderThickness = new Thickness(1);
        _stop.VerticalAlignment = VerticalAlignment.Center;
        _stop.Click += (_, _) => Safe(() =>
        {
            // The stop is requested first. If Stop throws, Safe skips the two lines below and the
            // button stays enabled with its original label.
            Configurator.Stop();
            _stop.IsEnabled = false;
            _stopText.Text = T("cfg_hud_stopping");
        });
        Grid.SetColumn(_stop, 2);
        g.Children.Add(_stop);
        return g;
    }

    /// <summary>
    /// Shared frame for the two body columns; each call returns a new Border because a XAML element
    /// can have only one parent.
    /// </summary>
    private static Border Panel() => new()
    {
        Background = Res<Brush>("SwRowBrush"),
        BorderBrush = Res<Brush>("SwTileBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 14, 16, 14),
    };

    /// <summary>
    /// Parses the path-data string into a Geometry at runtime and strokes it with rounded caps;
    /// Stretch.Uniform scales it to fit the given square.
    /// </summary>
    private static Microsoft.UI.Xaml.Shapes.Path IconPath(string data, double size, string brush) => new()
    {
        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data),
        Stroke = Res<Brush>(brush),
        StrokeThickness = 1.8,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    // ------------------------------------------------------------------ vida

    private void ShowTop()
    {
        // Fills every text block before the window appears, so the first frame is not empty.
        Tick();
        // mostra sem roubar o foco ao jogo
        WindowDwmHelper.ShowNoActivate(this);
        Place();
        // Started last, so the first timed Tick comes half a second after a card that is already
        // placed and filled.
        _timer.Start();
    }

    private void Tick()
    {
        try
        {
            // Tick compares the phase with "run" for measuring steps, and with "prep" and "arena"
            // during preparation.
            string phase = Configurator.Phase;
            string arena = Configurator.ArenaName(Configurator.Arena);

            // The arena name and the second-pass tag are appended only when present; an empty
            // arena name adds no separator.
            _title.Text = T("cfg_title") + (arena.Length > 0 ? "  ·  " + arena : "") +
                          (Configurator.InSecond ? "  ·  " + T("cfg_hud_second") : "");

            // One snapshot per tick; every decision below reads this same view.
            SeekView v = ProSeekRunner.Read();
            // A run only counts when the runner has rows, so an empty list falls back to the
            // preparation texts and the builder's note.
            bool run = phase == "run" && v.Rows.Count > 0;
            // A current row exists only during a run with an index in range; otherwise the
            // preparation branch below fills the panel.
            SeekRow? cur = run && v.Index >= 0 && v.Index < v.Rows.Count ? v.Rows[v.Index] : null;
            // The baseline is the first row with id "base" that is finished (State 2) or already
            // has an average.
            SeekRow? baseRow = v.Rows.FirstOrDefault(r => r.Id == "base" && (r.State == 2 || r.Avg > 0));

            // Se o baseline volta a correr depois de o `final` já estar medido, o número mostrado
            // fica no passo `final`, não no índice ativo, para o HUD nunca escrever 9/8.
            int finalIndex = v.Rows.FindIndex(r => r.Id == "final");
            // Suppose final was measured at index 6 and the current row is a base rerun. Then
            // shownStep becomes 7, the final step's position, instead of the active index plus
            // one.
            bool doneBeforeFinal = cur != null && cur.Id == "base" && finalIndex >= 0 &&
                                   (v.Rows[finalIndex].State == 2 || v.Rows[finalIndex].Avg > 0);
            int shownStep = doneBeforeFinal ? finalIndex + 1 : v.Index + 1;
            string curName = cur == null ? "" : doneBeforeFinal ? T("") : cur.Title;
            // With no current row during a run, a non-empty runner note takes the line; otherwise
            // the builder's note is shown.
            _phase.Text = cur != null
                ? Tf("cfg_hud_step", shownStep, v.Rows.Count, curName)
                : (run && v.Note.Length > 0 ? v.Note : Configurator.Note);

            // Clamped, so progress outside 0–1 cannot push the bar or the percentage past its
            // ends. For example, 0.456 shows "46 %".
            double p = Math.Clamp(Configurator.Progress, 0, 1);
            // Sem progresso ainda durante a preparação: barra indeterminada, não um arranque parado.
            _bar.IsIndeterminate = (phase == "prep" || phase == "arena") && p <= 0.001;
            _bar.Value = p;
            // Math.Round rounds halves to even, so a progress of 0.125 shows "12 %".
            _percent.Text = ((int)Math.Round(p * 100)).ToString(Cul) + " %";

            if (Configurator.EndUtc is { } end)
            {
                // The remaining minutes can be negative once the end has passed. Anything under
                // one minute, that case included, shows the "soon" text. Otherwise the value is
                // rounded up, so 12.3 minutes shows 13 next to the local clock time.
                double min = (end - DateTime.UtcNow).TotalMinutes;
                _end.Text = min < 1 ? T("cfg_hud_end_soon") :
                                      Tf("cfg_hud_end", end.ToLocalTime().ToString("t", Cul), Math.Ceiling(min));
            }
            else
                _end.Text = "";

            if (cur != null)
            {
                // The counter uses the same shownStep as the phase line, so both agree after a
                // base rerun.
                _kicker.Text = Tf("cfg_hud2_now", shownStep, v.Rows.Count).ToUpper(Cul);
                _step.Text = curName;
                _why.Text = doneBeforeFinal ? T("") : Why(cur);
                // Refreshes the check line and the core grid for this row.
                ShowCheck(cur);
            }
            else
            {
                _kicker.Text = T("cfg_hud2_prep").ToUpper(Cul);
                // During preparation the big line shows the arena name; in any other phase without
                // a row it shows the plain title.
                _step.Text = (phase == "prep" || phase == "arena") ? arena : T("cfg_title");
                _why.Text = T(Configurator.InSecond ? "cfg_hud2_why_prep2" : "cfg_hud2_why_prep");
                ShowCheck(null);
            }

            // Think decides its sentence from the same snapshot, current row and baseline used
            // above.
            _think.Text = Think(phase, v, cur, baseRow);
            // These three run on every tick. ShowLog returns early when the tail version is
            // unchanged, and KeepAboveArena calls SetWindowPos only when the arena is above the
            // card.
            ShowAg();
            KeepAboveArena();
            ShowLog();

            // Visibility and text follow the same Alert check, so an empty alert leaves neither
            // box nor stale text behind.
            _alertBox.Visibility = v.Alert.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _alertText.Text = v.Alert.Length > 0 ? "⚠ " + v.Alert : "";

            // Toggled every 500 ms, so the dot is bright on one tick and dim on the next.
            _pulse = !_pulse;
            _dot.Opacity = _pulse ? 1.0 : 0.35;

            // Medições: SÓ do passo atual.
            bool ok = run && v.Fps > 0;
            _fps.Text = ok ? v.Fps.ToString("0", Cul) : "–";
            // The low shows a dash while it is still zero, even when the average is valid.
            _low.Text = ok && v.Low > 0 ? v.Low.ToString("0", Cul) : "–";
            // The runner chooses the reference for the current row. With no current row, the
            // reference is the baseline itself.
            SeekRow? refRow = cur != null ? ProSeekRunner.RefRow(cur, baseRow) : baseRow;
            // A delta needs a positive reference average and a current row that is not the
            // baseline, so the baseline never compares against itself. With no current row,
            // cur?.Id is null and the live FPS is compared with the baseline.
            if (ok && refRow is { Avg: > 0 } && cur?.Id != "base")
            {
                // Example: live 150 FPS against a reference average of 140 gives (150 − 140) / 140
                // × 100 ≈ 7.1, shown as "+7.1%" in the accent colour because it is at least 0.4.
                double d = (v.Fps - refRow.Avg) / refRow.Avg * 100;
                _delta.Text = Pct(d);
                _delta.Foreground = Res<Brush>(d >= 0.4 ? "SwAccBrush" : "SwFgBrush");
                // The caption says "vs base" when the reference is the baseline, or when the
                // current row has no RefAvg of its own; otherwise it says "vs previous".
                _deltaCap.Text = T(refRow.Id == "base" || cur is { RefAvg: <= 0 } ? "cfg_hud2_vs_base" : "cfg_hud2_vs_prev");
            }
            else
            {
                _delta.Text = "–";
                _delta.Foreground = Res<Brush>("SwFgBrush");
                _deltaCap.Text = T("");
            }

            // A pilha re-cria-se SÓ quando a versão muda; redesenhar igual pisca a cada 0,5 s.
            if (v.Version != _shownVersion)
            {
                _shownVersion = v.Version;
                FillResults(v, baseRow);
            }

            Place();   // no monitor da arena, mesmo que o jogo tenha mudado de ecrã
        }
        catch (Exception)
        {
            // a janela é enfeite: nunca pode rebentar o timer
        }
    }

    /// <summary>
    /// Volta a pôr o HUD por cima quando a janela da arena lhe passa à frente na Z-order —
    /// sem isto o jogo cobre-o.
    /// </summary>
    private void KeepAboveArena()
    {
        try
        {
            // The arena handle is the worker process's main window, which is Zero when that
            // process has no main window; in that case the method returns below.
            IntPtr arena = IntPtr.Zero;
            BenchWorker? w = BenchController.Worker;
            if (w != null && w.ProcessId > 0)
            {
                using Process p = Process.GetProcessById(w.ProcessId);
                arena = p.MainWindowHandle;
            }
            if (arena == IntPtr.Zero) return;               // arena fora de cena: nada a vigiar
            // Handle of this card, the starting point for the walk up the Z-order.
            IntPtr me = WindowNative.GetWindowHandle(this);
            // Só eleva depois de provar que a arena está por cima desta janela.
            for (IntPtr h = GetWindow(me, GW_HWNDPREV); h != IntPtr.Zero; h = GetWindow(h, GW_HWNDPREV))
            {
                // GW_HWNDPREV steps toward the top of the Z-order, so meeting the arena here means
                // it lies above the card. Only then is the card made topmost again, so
                // SetWindowPos is not called on every tick.
                if (h != arena) continue;
                SetWindowPos(me, -1, 0, 0, 0, 0, SWP_POS);
                return;
            }
        }
        catch { /* processo a morrer entre o GetProcessById e a API: sem consequência */ }
    }

    /// <summary>Log vivo do benchmark: as últimas linhas à medida que são gravadas.</summary>
    private Border LogPanel()
    {
        // Raised background setting the log apart from the two cards above it.
        Border box = new()
        {
            Background = Res<Brush>("SwCardHiBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 10),
        };
        StackPanel logWrap = new() { Spacing = 4 };
        Grid logHead = new();
        logHead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        logHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel logTitle = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        logTitle.Children.Add(new TextBlock
        {
            Text = T("cfg_log_title"),
            FontSize = 11,
            CharacterSpacing = 40,
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwDimBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        logHead.Children.Add(logTitle);
        _logMore.Content = T("cfg_log_more");
        _logMore.FontSize = 11;
        _logMore.Padding = new Thickness(8, 1, 8, 2);
        _logMore.MinHeight = 0;
        _logMore.Background = Res<Brush>("SwRowBrush");
        _logMore.BorderThickness = new Thickness(0);
        _logMore.Click += (_, _) =>
        {
            // Flipping the flag changes both the tail length ShowLog asks for and DipHeight, which
            // Place reads.
            _logOpen = !_logOpen;
            _logMore.Content = T(_logOpen ? "cfg_log_less" : "cfg_log_more");
            // When expanded, the 260 cap makes 30 lines scroll instead of stretching the card;
            // when collapsed, the cap is lifted for the three-line tail.
            _logScroll.MaxHeight = _logOpen ? 260 : double.PositiveInfinity;
            _logShown = -1;   // força redesenho com mais linhas
            _placedOn = IntPtr.Zero; // a janela muda de altura: reposiciona
            // Runs immediately, so the card resizes on the click rather than on the next tick.
            Place();
        };
        Grid.SetColumn(_logMore, 1);
        logHead.Children.Add(_logMore);
        logWrap.Children.Add(logHead);
        _logScroll.Content = _logLines;
        // The scrollbar appears only when the lines exceed the height cap.
        _logScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        logWrap.Children.Add(_logScroll);
        box.Child = logWrap;
        return box;
    }

    /// <summary>Redesenha o registo só quando há linhas novas: 3 linhas fechado, 30 aberto, a última
    /// em destaque.</summary>
    private void ShowLog()
    {
        (int version, string[] lines) = ProSeekRunner.LiveTail(_logOpen ? 30 : 3);
        // The same version means the tail has not changed, so the identical lines are not rebuilt.
        if (version == _logShown) return;
        _logShown = version;
        // Rebuilt from scratch, so switching between 3 and 30 lines needs no other cleanup.
        _logLines.Children.Clear();
        for (int i = 0; i < lines.Length; i++)
        {
            // Monospaced, wrapped lines; only the last line of the tail gets the foreground
            // colour, and the rest are muted.
            TextBlock line = new()
            {
                Text = lines[i],
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.WrapWholeWords,
                Foreground = Res<Brush>(i == lines.Length - 1 ? "SwFgBrush" : "SwMutedBrush"),
            };
            ToolTipService.SetToolTip(line, lines[i]);
            _logLines.Children.Add(line);
        }
        // The expanded view jumps to the bottom without animation (the final true), so the last
        // lines stay in view after each redraw.
        if (_logOpen) _logScroll.ChangeView(null, double.MaxValue, null, true);
    }

    /// <summary>Chip «AG PRO»: só nas corridas Pro. Mostra se o modo agressivo está ligado e se
    /// está a ser aplicado ao processo da arena. Nas corridas normais o chip esconde-se.</summary>
    private void ShowAg()
    {
        // Outside Pro runs, the chip is only hidden and its colours and tooltip are left alone.
        if (!Configurator.ProRun)
        {
            _agChip.Visibility = Visibility.Collapsed;
            return;
        }
        // If the current application is not an App, the aggressive flag counts as off.
        App? app = Application.Current as App;
        bool on = app?.optimizeagressivepro ?? false;
        int pid = BenchController.Worker?.ProcessId ?? 0;
        // Counts as applied only when the flag is on, an arena pid exists and optimizeProApp
        // reports a session for that pid.
        bool applied = on && pid > 0 && app?.optimizeProApp is { } o && o.SessionOn(pid);
        _agChip.Visibility = Visibility.Visible;
        _agText.Text = "AG PRO";
        // Three states: off uses neutral row and dim colours; on and applied uses accent colours;
        // on but not applied to this pid uses warning colours. The tooltip follows the same
        // choice.
        _agChip.Background = Res<Brush>(!on ? "SwRowBrush" : (applied ? "SwAccSoftBrush" : "SwWarnSoftBrush"));
        _agText.Foreground = Res<Brush>(!on ? "SwDimBrush" : (applied ? "SwAccBrush" : "SwWarnBrush"));
        ToolTipService.SetToolTip(_agChip, !on ? T("cfg_ag_off") : applied ? Tf("cfg_ag_on", pid) : T("cfg_ag_other"));
    }

    /// <summary>Registo do último CHECK: ✓ passou · ✗ falhou. Escondido quando o passo não tem
    /// check. Nos passos de cores mostra também a grelha.</summary>
    private void ShowCheck(SeekRow? cur)
    {
        // A Check of 0 hides the line; 1 is a pass, and any other value is shown as a fail.
        if (cur == null || cur.Check == 0)
            _checkLine.Visibility = Visibility.Collapsed;
        else
        {
            _checkLine.Text = (cur.Check == 1 ? "✓ " : "✗ ") + cur.CheckWhy;
            _checkLine.Foreground = Res<Brush>(cur.Check == 1 ? "SwAccBrush" : "SwWarnBrush");
            _checkLine.Visibility = Visibility.Visible;
        }

        // The core grid appears only for cores-group rows whose game mask is non-zero.
        bool cores = cur is { Group: "cores", CoreGame: not 0 };
        _why.MaxLines = cores ? 2 : 3;   // a grelha aperta a frase
        _coreBox.Visibility = cores ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilt only when either mask differs from the cached pair, with 16-pixel cells;
        // otherwise the existing grid is kept.
        if (cores && (cur!.CoreGame != _coreShown.Item1 || cur.CoreBg != _coreShown.Item2))
        {
            _coreShown = (cur.CoreGame, cur.CoreBg);
            _coreBox.Child = CoreMap(cur.CoreGame, cur.CoreBg, 16);
        }
    }

    /// <summary>A grelha de cores: um quadradinho numerado por thread lógica (até 64, 16 por
    /// linha), com a cor do jogo, do fundo ou de ambos.</summary>
    internal static FrameworkElement CoreMap(long game, long bg, double cell)
    {
        // One cell per logical processor, clamped to 1–64 so the 64 bits of each mask cover every
        // cell.
        int n = Math.Clamp(Environment.ProcessorCount, 1, 64);
        int cols = Math.Min(n, 16);
        Grid g = new() { ColumnSpacing = 3, RowSpacing = 3, HorizontalAlignment = HorizontalAlignment.Left };
        for (int c = 0; c < cols; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cell) });
        // Ceiling division. Example: 24 threads give 16 columns and (24 + 15) / 16 = 2 rows, and
        // thread 17 lands in column 1 of row 1.
        int rows = (n + cols - 1) / cols;
        for (int r = 0; r < rows; r++) g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cell) });

        for (int c = 0; c < n; c++)
        {
            // The unsigned shift reads bit c of each mask, so bit 63 is read correctly even when
            // the long is negative.
            bool inG = (game >>> c & 1L) != 0, inB = (bg >>> c & 1L) != 0;
            // Game-only cells take the accent, background-only cells the warning colour, and
            // "both" and "neither" share the light card fill. Example: game 0b0011 with bg 0b0110
            // makes thread 0 game-only, 1 both, 2 background-only and 3 neither.
            string fill = inG && !inB ? "SwAccBrush" : inB && !inG ? "SwWarnBrush" : "SwCardHiBrush",
                   glyph = inG != inB ? "SwAccInkBrush" : "SwFgBrush";
            Border b = new()
            {
                Width = cell, Height = cell, CornerRadius = new CornerRadius(3),
                Background = Res<Brush>(fill),
                BorderBrush = Res<Brush>(inG && inB ? "SwMutedBrush" : fill),   // «ambas» leva anel
                BorderThickness = new Thickness(inG && inB ? 1 : 0),
                Child = new TextBlock
                {
                    Text = c.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = Math.Max(8, cell * 0.52),
                    Foreground = Res<Brush>(glyph),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Filled row by row: the index modulo the column count gives the column, and the
            // integer quotient gives the row.
            Grid.SetColumn(b, c % cols);
            Grid.SetRow(b, c / cols);
            g.Children.Add(b);
        }

        // Legenda das três cores.
        StackPanel key = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        // One legend entry per fill colour, in the order game, background, both.
        foreach ((string br, string lbl) in new[] { ("SwAccBrush", "cfg_cores_game"), ("SwWarnBrush", "cfg_cores_bg"), ("SwCardHiBrush", "cfg_cores_both") })
        {
            StackPanel it = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
            it.Children.Add(new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(2),
                Background = Res<Brush>(br),
                BorderBrush = Res<Brush>("SwMutedBrush"),
                BorderThickness = new Thickness(br == "SwCardHiBrush" ? 1 : 0), // «ambas» nasce cinzenta clara: precisa de contorno
                VerticalAlignment = VerticalAlignment.Center,
            });
            it.Children.Add(new TextBlock
            {
                Text = T(lbl),
                FontSize = 10.5,
                Foreground = Res<Brush>("SwDimBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            key.Children.Add(it);
        }
        // The grid sits above its legend; ShowCheck places the pair in _coreBox, and the method is
        // internal, so other windows can build the same grid.
        return new StackPanel { Spacing = 4, Children = { g, key } };
    }

    // ------------------------------------------------------------------ conteúdo

    /// <summary>
    /// A frase do porquê: uma chave de texto conforme o id ou o grupo do passo; sem chave, o
    /// detalhe do próprio passo.
    /// </summary>
    private static string Why(SeekRow r)
    {
        // Example: a "svc" row whose id ends in "-on" takes the svc_on text, and group "basic"
        // maps to the "plan" key. The other listed groups use their own name, and any other group
        // leaves the key empty.
        string key = r.Id switch
        {
            "base" => "cfg_hud2_why_base",
            "final" => Configurator.InSecond ? "cfg_hud2_why_check" : "cfg_hud2_why_final",
            "pro" => "cfg_hud2_why_pro",
            _ when r.Group == "svc" => r.Id.EndsWith("-on", StringComparison.Ordinal) ? "cfg_hud2_why_svc_on" : "cfg_hud2_why_svc_off",
            _ => r.Group is "sys" or "basic" or "timer" or "focus" or "cores" or "standby" or "prio" or "cpumin" or "shell"
                ? "cfg_hud2_why_" + (r.Group == "basic" ? "plan" : r.Group) : ""
        };
        // With no key, the row's own Detail is shown unchanged.
        return key.Length > 0 ? T(key) : r.Detail;
    }

    /// <summary>
    /// O binóculos: o que o optimizer está a pensar DESTE passo — a aplicar, à espera que
    /// estabilize (conta os segundos), a medir, ou a comparar com a referência.
    /// </summary>
    private static string Think(string phase, SeekView v, SeekRow? cur, SeekRow? baseRow)
    {
        // Checked in priority order: outside a run, the builder's note; between steps, the
        // runner's note; then a runner note that differs from the step title; then applying,
        // settling, looping, baseline and finally the comparison.
        if (phase != "run" || v.Rows.Count == 0)
        {
            // Fora da corrida mostra a nota do construtor, se houver.
            string first = Configurator.Note;
            return first.Length > 0 ? first : T("cfg_hud2_think_prep");
        }
        if (cur == null)
        {
            string second = v.Note;   // a nota entre passos
            return second.Length > 0 ? second : T("cfg_hud2_think_between");
        }
        // A note equal to the step title is ignored, since it would only repeat the step name
        // shown above.
        if (v.Note.Length > 0 && !v.Note.Equals(cur.Title, StringComparison.Ordinal))
            return v.Note;
        // Any state other than 1 is treated as still applying the step.
        if (cur.State != 1)
            return T("cfg_hud2_think_apply");

        // Step-progress suffix, clamped and rounded: a StepFrac of 0.374 gives 37.
        string stepPart = "  " + Tf("cfg_hud2_step_pct", (int)Math.Round(Math.Clamp(v.StepFrac, 0, 1) * 100));
        if (v.Waiting)
            return v.SecLeft > 0 ? Tf("cfg_hud2_think_settle", v.SecLeft) : T("cfg_hud2_think_apply");
        // No FPS yet for this step, so only the loop text and the progress are shown.
        if (v.Fps <= 0)
            return T("cfg_hud2_think_loop") + stepPart;

        SeekRow? refRow = ProSeekRunner.RefRow(cur, baseRow);
        // The baseline, or a step without a usable reference, has nothing to compare against.
        if (cur.Id == "base" || refRow is not { Avg: > 0 })
            return T("cfg_hud2_think_base") + stepPart;

        // Uses the same ±0.4 band as Tick's delta colour. Example: 150 against 149.5 gives about
        // +0.33, inside the band, so the "same" text is shown.
        double d = (v.Fps - refRow.Avg) / refRow.Avg * 100;
        const double band = 0.4;
        return (d >= band ? Tf("cfg_hud2_think_up", Pct(d))
             : d <= -band ? Tf("cfg_hud2_think_down", Pct(d))
             : Tf("cfg_hud2_think_same", Pct(d))) + stepPart;
    }

    /// <summary>Pilha dos passos já medidos ou saltados (os últimos <see cref="MaxResults"/>), com
    /// a linha do baseline no cabeçalho.</summary>
    private void FillResults(SeekView v, SeekRow? baseRow)
    {
        // Rebuilt from scratch; Tick calls this only when the runner reports a new Version.
        _results.Children.Clear();

        // The baseline header is left empty until a baseline row exists.
        _baseLine.Text = baseRow != null
            ? Tf("cfg_hud2_base2", baseRow.Avg.ToString("0", Cul), baseRow.Low.ToString("0", Cul))
            : "";

        // Keeps the non-base rows that are finished (2) or skipped (3), in runner order.
        List<SeekRow> results = v.Rows.Where(r => r.Id != "base" && r.State is 2 or 3).ToList();
        // With no results yet, one placeholder says either that nothing has been measured or that
        // only the baseline has.
        if (results.Count == 0)
        {
            _results.Children.Add(new TextBlock
            {
                Text = T(baseRow == null ? "cfg_hud2_results_none" : "cfg_hud2_results_base"),
                FontSize = 12.5,
                Foreground = Res<Brush>("SwMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        // Example: 10 results hide 3, add one "3 more" line, then draw the last 7.
        int hidden = Math.Max(0, results.Count - MaxResults);
        if (hidden > 0)
            _results.Children.Add(new TextBlock
            {
                Text = Tf("cfg_hud2_results_more", hidden),
                FontSize = 11.5,
                Foreground = Res<Brush>("SwDimBrush"),
            });

        foreach (SeekRow r in results.Skip(hidden))
            _results.Children.Add(ResultRow(r, baseRow));
    }

    private static Grid ResultRow(SeekRow r, SeekRow? baseRow)
    {
        // Altura mínima de uma linha; cresce com o texto.
        Grid g = new() { ColumnSpacing = 10, MinHeight = 34 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Skipped rows are dimmed and show a label instead of bars.
        bool skipped = r.State == 3;
        // hw marks hardware-reference rows and service rows ending in "-on"; their bars are faded
        // and never green.
        bool hw = r.IsRef || (r.Group == "svc" && r.Id.EndsWith("-on", StringComparison.Ordinal));
        // The reference is chosen by the runner, the same way Tick and Think choose it for the
        // current row.
        SeekRow? refRow = ProSeekRunner.RefRow(r, baseRow);

        StackPanel name = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock nameText = new()
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Foreground = Res<Brush>(skipped ? "SwDimBrush" : "SwFgBrush"),
        };
        // The mark prefix appears only for a positive Check; the reason line below is added only
        // for Check 2 with text.
        if (r.Check > 0)
            nameText.Inlines.Add(new Run
            {
                Text = r.Check == 1 ? "✓ " : "✗ ",
                Foreground = Res<Brush>(r.Check == 1 ? "SwAccBrush" : "SwWarnBrush"),
            });
        nameText.Inlines.Add(new Run { Text = r.Title });
        name.Children.Add(nameText);
        if (r.Check == 2 && r.CheckWhy.Length > 0)
            name.Children.Add(new TextBlock
            {
                Text = r.CheckWhy,
                FontSize = 10.5,
                Foreground = Res<Brush>("SwWarnBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        // A short warning label, with the full warning text in its tooltip.
        if (r.Warn.Length > 0)
        {
            TextBlock warn = new() { Text = "⚠ " + T("cfg_warn_short"), FontSize = 10.5, Foreground = Res<Brush>("SwWarnBrush") };
            ToolTipService.SetToolTip(warn, r.Warn);
            name.Children.Add(warn);
        }
        g.Children.Add(name);

        StackPanel bars = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        // Skipped rows show the skipped label; rows without a reference get an empty block so the
        // column keeps its place.
        if (skipped || refRow == null)
        {
            bars.Children.Add(new TextBlock
            {
                Text = skipped ? T("cfg_skipped") : "",
                FontSize = 12,
                Foreground = Res<Brush>("SwDimBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        else
        {
            // The deltas fall back to 0 when the reference, or for Low either value, is zero, so
            // no division by zero occurs.
            double dAvg = refRow.Avg > 0 ? (r.Avg - refRow.Avg) / refRow.Avg * 100 : 0;
            double dLow = refRow.Low > 0 && r.Low > 0 ? (r.Low - refRow.Low) / refRow.Low * 100 : 0;
            // Gate and low tolerance default to 0.4 % and 3 % when the row does not set them,
            // converted from fractions to percent.
            double gate = (r.Gate > 0 ? r.Gate : 0.004) * 100;
            double lowTol = (r.LowTol > 0 ? r.LowTol : 0.03) * 100;
            // Beats decides whether the row won; hardware references skip it and stay neutral.
            bool better = !hw && ProSeekRunner.Beats(r, refRow);   // ref de hardware = comparação, nunca venceu
            // The average turns green only when the row beats its reference and the gain reaches
            // the gate, and red at −gate or worse. Example: 142 against 140 is +1.43 %, above the
            // default gate.
            bars.Children.Add(BarLine(T("cfg_bar_avg"), dAvg, better && dAvg >= gate, dAvg <= -gate, hw, BarRange));
            // The low needs at least max(3, 2 × gate) to turn green (3 % with the default gate)
            // and turns red at −lowTol; its bar uses the wider 20 % range.
            bars.Children.Add(BarLine(T("cfg_bar_low"), dLow, better && dLow >= Math.Max(3, gate * 2), dLow <= -lowTol, hw, BarRangeLow));
        }
        Grid.SetColumn(bars, 1);
        g.Children.Add(bars);

        // The whole row carries the step's Detail as a tooltip, when there is one.
        if (r.Detail.Length > 0) ToolTipService.SetToolTip(g, r.Detail);
        return g;
    }

    /// <summary>Barra de delta: nome · barra ancorada ao centro (0%) · percentagem.</summary>
    private static Grid BarLine(string label, double d, bool up, bool down, bool reference, double range)
    {
        // Fixed columns: 34 for the label, 84 for the track, 52 for the percentage; the track's
        // centre at 42 marks 0 %.
        Grid g = new() { ColumnSpacing = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });

        g.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10.5,
            Foreground = Res<Brush>("SwDimBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        Grid track = new() { Height = 8, VerticalAlignment = VerticalAlignment.Center };
        track.Children.Add(new Border { Background = Res<Brush>("SwCardBrush"), CornerRadius = new CornerRadius(4) });
        // The bar grows with |d| up to the range, then saturates at 42. Example: d = +4 with range
        // 8 gives 21 pixels starting at the centre, d = −4 gives 21 pixels ending at it, and d =
        // 20 fills all 42.
        double half = 42 * Math.Min(1, Math.Abs(d) / range);
        // The width never drops below 2, so a zero delta still shows a sliver at the centre.
        track.Children.Add(new Rectangle
        {
            Width = Math.Max(2, half),
            Height = 8,
            RadiusX = 3,
            RadiusY = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(d >= 0 ? 42 : 42 - half, 0, 0, 0),
            Fill = Res<Brush>(up ? "SwAccBrush" : down ? "SwWarnBrush" : "SwDimBrush"),
            Opacity = reference ? 0.5 : 1.0,   // referência de hardware: ganho ≠ ganho
        });
        // The centre tick is added last, so it draws over the fill and stays visible.
        track.Children.Add(new Rectangle
        {
            Width = 2,
            Height = 12,
            Fill = Res<Brush>("SwMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(track, 1);
        g.Children.Add(track);

        // The number uses the same colour rules as the bar; only winning values get the semibold
        // font.
        TextBlock num = new()
        {
            Text = Pct(d),
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = Res<FontFamily>(up ? "SwFontSemiBold" : "SwFont"),
            Foreground = Res<Brush>(up ? "SwAccBrush" : down ? "SwWarnBrush" : "SwDimBrush"),
        };
        Grid.SetColumn(num, 2);
        g.Children.Add(num);
        return g;
    }


    /// <summary>Posiciona a janela no ecrã da ARENA (não o primário, não o launcher), topo
    /// central. DipWidth×DipHeight virtuais, convertidos ao DPI desse monitor; não rouba foco.</summary>
    private void Place()
    {
        try
        {
            // Placement must follow the arena window itself: after WindowedFullscreen migration
            // App.Window can point at the launcher while the active benchmark owns another monitor.
            IntPtr hwnd = IntPtr.Zero;
            BenchWorker? worker = BenchController.Worker;
            // A missing worker or a non-positive pid leaves hwnd at Zero, and the monitor is then
            // taken from the app.
            if (worker != null && worker.ProcessId > 0)
            {
                try
                {
                    using Process p = Process.GetProcessById(worker.ProcessId);
                    hwnd = p.MainWindowHandle;
                }
                catch { /* a arena pode já ter morrido: cai no monitor da app */ }
            }
            // Sem janela da arena ainda, usa o monitor da app; em último caso, o primário.
            IntPtr monitor = hwnd != IntPtr.Zero
                ? MonitorFromWindow(hwnd, 2) // MONITOR_DEFAULTTONEAREST
                : ConfigMonitor.AppMonitor();
            if (monitor == IntPtr.Zero) monitor = MonitorFromPoint(default, 1); // MONITOR_DEFAULTTOPRIMARY
            // Nothing to do when the monitor is the same as last time, which keeps the per-tick
            // call cheap; a Zero _placedOn always passes this check.
            if (monitor == _placedOn && _placedOn != IntPtr.Zero) return;

            // cbSize must be set before the call, so the API knows which structure layout to fill.
            MONITORINFO info = new() { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
            // On failure _placedOn stays as it was, so the next call tries again.
            if (!GetMonitorInfoW(monitor, ref info)) return;

            // Scale is the effective DPI over 96, so 144 dpi gives 1.5; a failed call or a zero
            // dpi keeps 1.0.
            double scale = GetDpiForMonitor(monitor, 0, out uint dpiX, out _) == 0 && dpiX > 0
                ? dpiX / 96.0 : 1.0;
            int w = (int)Math.Round(DipWidth * scale);
            int h = (int)Math.Round(DipHeight * scale);
            RECT wa = info.rcWork;
            int margin = (int)Math.Round(12 * scale);   // respiro mínimo até à área útil
            int topGap = (int)Math.Round(24 * scale);   // distância ao topo do ecrã
            // The width is capped to the work area minus both margins but never set below 320.
            w = Math.Min(w, Math.Max(320, wa.Right - wa.Left - 2 * margin));
            // Janela mais alta que a área útil (log aberto): encurta a distância ao topo;
            // se mesmo assim não couber, encolhe.
            if (h > wa.Bottom - wa.Top - topGap - margin) topGap = margin;
            // Example at 150 % on a 1920×1080 monitor with a 1040-high work area: margin 18,
            // topGap 36, space 986. A closed log gives h 975, which fits. An open log gives 1290,
            // so topGap drops to 18 and h is cut to 1004.
            h = Math.Min(h, Math.Max(300, wa.Bottom - wa.Top - topGap - margin));
            RECT r = info.rcMonitor;
            // x centres on the whole monitor; for a 1290-wide card on 1920 that is 315. y starts
            // at the lower of the monitor and work-area tops, so a taskbar at the top pushes the
            // card down.
            int x = r.Left + (r.Right - r.Left - w) / 2;   // monitor inteiro: centro horizontal
            int y = Math.Max(wa.Top, r.Top) + topGap;
            AppWindow.MoveAndResize(new RectInt32(x, y, w, h));
            // Recorded only after the move succeeds, so a failure above leaves the next call free
            // to retry.
            _placedOn = monitor;
        }
        catch { /* reposicionar é cosmético: se falhar, a janela fica onde está */ }
    }

    /// <summary>
    /// Runs a click action and swallows any exception it throws.
    /// </summary>
    private static void Safe(Action a) { try { a(); } catch (Exception) { } }

    // ------------------------------------------------------------------ Win32

    private const uint SWP_POS = 0x13;      // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
    private const uint GW_HWNDPREV = 3;

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr h, uint cmd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Same field order as the Win32 MONITORINFO; GetMonitorInfoW fills in the full monitor and
    /// work-area rectangles.
    /// </summary>
    private struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Its default value (0, 0) is the point Place passes when falling back to the primary monitor.
    /// </summary>
    private struct POINT { public int X; public int Y; }

    /// <summary>
    /// Screen rectangle in physical pixels; Place takes widths and heights as Right − Left and
    /// Bottom − Top.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

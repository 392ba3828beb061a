/*
 * Builds the GPU page's visual tree in code, with no XAML. InitializeComponent defines two card
 * and text styles, then stacks the Pro body (error banner, skeleton, results host), the
 * basic-license paywall, a hidden loader and a header with the device name and icon. The metric
 * helpers build boards of labelled cells, and a fan well shows an animated rotor. Each value
 * TextBlock is registered in _live under an id so later live updates can rewrite its text. The fan
 * rotor and its current period are kept in _fanRotor and _fanSpinMs, which FanWell and
 * UpdateFanSpin share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Views.Controls;

namespace lanneren.Views;

public sealed partial class OptimizeGpuV : UserControl
{
    /// <summary>Les 9 métriques affichées (id, clé i18n du libellé, indicateur).</summary>
    private static readonly GpuSpec[] Specs =
    {
        new("core",  "bios_gpu_core",  true),
        new("mem",   "bios_gpu_mem",   true),
        new("load",  "bios_gpu_load",  true),
        new("temp",  "bios_gpu_temp",  true),
        new("hot",   "bios_gpu_hot",   false),
        new("power", "bios_gpu_power", true),
        new("fan",   "bios_gpu_fan",   true),
        new("volt",  "bios_gpu_volt",  true),
        new("vram",  "bios_gpu_vram",  false)
    };

    /// <summary>
    /// Id matches cell ids such as "temp" and "fan" used by MetricCell and FanWell; Key is the
    /// localisation key of the label.
    /// </summary>
    private readonly record struct GpuSpec(string Id, string Key, bool Miss);

    /// <summary>
    /// Flags are volatile, so a write to Stop, Done or Planned is seen by the other thread without
    /// caching; Bar, Stress and Left are plain references.
    /// </summary>
    private sealed class ProbeGate
    {
        public volatile bool Stop;
        public volatile bool Done;
        public volatile bool Planned;
        public ProgressBar? Bar;
        public GpuStressPanel? Stress;
        public TextBlock? Left;
        /// <summary>
        /// Defaults to the probe's maximum duration converted to milliseconds, e.g. MaxSeconds 30
        /// gives 30000.
        /// </summary>
        public volatile int TotalMs = GpuLoadProbe.MaxSeconds * 1000;
    }

    /// <summary>
    /// These are all assigned in InitializeComponent and are null until it runs.
    /// </summary>
    private TranslateTransform ContentShift;
    private StackPanel GpuContentRoot, GpuSkeleton, GpuReadyHost, GpuProBody, NotInLicenseBasic, PaywallHeroActions;
    private Border GpuErrorBanner;
    private Grid LicensePro, PaywallHeroGrid;
    private SwPageLoader GpuLoadingPanel;
    private TextBlock GpuErrorText, GpuDeviceName;
    private Button GpuRereadBtn, TestPro;

    // Mise en page de la page GPU : corps Pro (bandeau d'erreur avec son texte et la relecture,
    // squelette, résultats), chargeur, nom du GPU, puis l'accroche payante et ses actions.
    public void InitializeComponent()
    {
        Resources["SystemCard"] = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, BrushOf("SwCardHiBrush")),
                new Setter(Border.BorderBrushProperty, BrushOf("SwLineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Border.PaddingProperty, new Thickness(20)),
            }
        };
        // IdentityCard's meta line reads this key from the page's own dictionary too (OptimizeBiosV's style).
        Resources["SystemRowDesc"] = new Style(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, BrushOf("SwMutedBrush")),
                new Setter(TextBlock.FontFamilyProperty, FontFrom("SwFont")),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        };

        ContentShift = new TranslateTransform();
        GpuContentRoot = new StackPanel { Spacing = 16, RenderTransform = ContentShift };
        GpuContentRoot.Loaded += Gpu_Loaded;

        GpuErrorBanner = new Border { Visibility = Visibility.Collapsed };
        GpuSkeleton = new StackPanel();
        GpuReadyHost = new StackPanel();
        GpuProBody = new StackPanel { Spacing = 16 };
        GpuProBody.Children.Add(GpuErrorBanner);
        GpuProBody.Children.Add(GpuSkeleton);
        GpuProBody.Children.Add(GpuReadyHost);
        LicensePro = new Grid();
        LicensePro.Children.Add(GpuProBody);
        GpuContentRoot.Children.Add(LicensePro);
        NotInLicenseBasic = new StackPanel();
        GpuContentRoot.Children.Add(NotInLicenseBasic);

        // Hidden until a read shows it (ReadAsync, PRO only), so the paywall has no spinning loader.
        GpuLoadingPanel = new SwPageLoader { Visibility = Visibility.Collapsed };
        GpuContentRoot.Children.Add(GpuLoadingPanel);

        GpuErrorText = new TextBlock { Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        GpuRereadBtn = new Button { Content = lanneren.Properties.Langs.lang.TryAgain };
        GpuRereadBtn.Click += GpuReread_Click;
        var errorRow = new StackPanel { Spacing = 8 };
        errorRow.Children.Add(GpuErrorText);
        errorRow.Children.Add(GpuRereadBtn);
        GpuErrorBanner.Child = errorRow;

        GpuDeviceName = new TextBlock { Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(GpuDeviceName);
        header.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Width = 18, Height = 18, Stretch = Stretch.Uniform, Stroke = BrushOf("SwAccBrush"), StrokeThickness = 1.6,
            VerticalAlignment = VerticalAlignment.Center,
            Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), NavIconData.Gpu)
        });
        GpuContentRoot.Children.Add(header);

        PaywallHeroGrid = new Grid();
        PaywallHeroGrid.SizeChanged += PaywallHero_SizeChanged;
        PaywallHeroActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Captioned as the other pages' paywall buttons are (Uplic, TrialTestBtn).
        var upgrade = new Button { Content = lanneren.Properties.Langs.lang.Uplic };
        upgrade.Click += Upgrade_Click;
        TestPro = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    new Microsoft.UI.Xaml.Shapes.Path
                    {
                        Width = 16, Height = 16, Stretch = Stretch.Uniform, Stroke = BrushOf("SwAccHiBrush"), StrokeThickness = 1.6,
                        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), NavIconData.Gpu)
                    },
                    new TextBlock { Text = lanneren.Properties.Langs.lang.TrialTestBtn },
                }
            }
        };
        TestPro.Click += TestPro_Click;
        PaywallHeroActions.Children.Add(upgrade);
        PaywallHeroActions.Children.Add(TestPro);
        PaywallHeroGrid.Children.Add(PaywallHeroActions);
        NotInLicenseBasic.Children.Add(PaywallHeroGrid);

        Content = GpuContentRoot;
    }

    /// <summary>
    /// Forwards only the new width, so the tuning layout depends on width alone.
    /// </summary>
    private void Grid_SizeChanged(object _, SizeChangedEventArgs e) => ReflowTune(e.NewSize.Width);

    /// <summary>
    /// Expresses w watts as a rounded percentage of the default power limit; for example 180 W
    /// against a 200 W default gives 90. Math.Round rounds halves to even, so 0.5 becomes 0.
    /// </summary>
    private static int PctSteps(int w, NvmlGpu.Tune tune) => (int)Math.Round(w * 100.0 / tune.PowerDefaultW);

    private static double MetricValue(string key, IEnumerable<(string Key, string Value)>? metrics)
    {
        // A null list and a list with no usable number for the key both give NaN, so callers must
        // test with double.IsNaN.
        if (metrics == null) return double.NaN;
        // Nombre exigé EN DÉBUT de valeur (ancré ^), lu en culture invariante.
        foreach (var (k, v) in metrics)
        {
            if (k != key || string.IsNullOrWhiteSpace(v)) continue;
            // Only a leading number counts: "65.5 °C" gives 65.5, "1,200 MHz" gives 1, and "N/A"
            // fails, so the loop moves on to any later entry with the same key.
            var m = System.Text.RegularExpressions.Regex.Match(v, @"^-?\d+(\.\d+)?");
            if (m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return n;
        }
        return double.NaN;
    }

    // La pire fiabilité gagne : `admin` prime sur tout, tout autre code que `ok` remplace `ok`.
    private static void SeverityCheck(string code, ref string worst)
    {
        // For example, starting from "ok", the codes "warn" then "err" leave "warn", because only
        // "ok" is replaced. An "admin" code wins at any point and is never replaced afterwards.
        if (code == "admin")
            worst = "admin";
        else if (worst == "ok" && code != "ok")
            worst = code;
    }

    // Fan well : rotor animé à la vitesse du ventilateur dans un hub percé, avec %, badge de mode et tr/min.
    private FrameworkElement? FanWell(NvmlGpu.Tune tune, IReadOnlyList<(string Row, string Name, string Value)> cells)
    {
        // A negative value means no fan setting. The fallback reads the "fan" cell, where "45 %"
        // becomes 45; with several fan cells, the last parsable one wins.
        var pct = tune.Fan ? tune.FanPercent : -1;
        if (pct < 0)
            foreach (var (id, _, v) in cells)
                if (id == "fan" && !string.IsNullOrWhiteSpace(v)
                    && int.TryParse(v.Trim().TrimEnd('%').Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var p)) pct = p;
        // Returning null lets the caller leave the fan card out entirely.
        if (pct < 0) return null;       // ni réglé ni lu par capteur : pas de disque
        var rotor = FanSpin.CreateRotor(BrushOf("SwAccBrush"));
        // UpdateFanSpin reads this field, so it must be set before the call below.
        _fanRotor = rotor;
        var hub = new Grid { Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Center };
        hub.Children.Add(new Border { Width = 96, Height = 96, CornerRadius = new CornerRadius(48),
            Background = BrushOf("SwCardHiBrush"), BorderBrush = BrushOf("SwLineBrush"), BorderThickness = new Thickness(1) });
        hub.Children.Add(rotor);
        hub.Children.Add(new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = BrushOf("SwBgBrush"),
            BorderBrush = BrushOf("SwAccHiBrush"), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var pctText = new TextBlock { Text = pct.ToString(CultureInfo.InvariantCulture) + "%", Foreground = BrushOf("SwFgBrush"),
            FontFamily = FontFrom("SwFontBold"), FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        // Registered under fixed ids, so live updates can rewrite the percentage and the rpm line;
        // the rpm line starts empty.
        _live["fanwell"] = pctText;
        var mode = FanBadge();
        mode.HorizontalAlignment = HorizontalAlignment.Center;
        mode.Margin = new Thickness(0, 4, 0, 0);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = LangExtension.Get("bios_gpu_fan"), Foreground = BrushOf("SwMutedBrush"),
            FontFamily = FontFrom("SwFontSemiBold"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(hub);
        stack.Children.Add(pctText);
        stack.Children.Add(mode);
        var rpm = new TextBlock { Text = "", Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
        _live["fanrpm"] = rpm;
        stack.Children.Add(rpm);
        // Starts the rotor at the same percentage shown in the text.
        UpdateFanSpin(pct);
        return new Border { Style = Resources["SystemCard"] as Style, Child = stack, VerticalAlignment = VerticalAlignment.Stretch };
    }

    // Allure de rotation : relancée uniquement quand la période change d'au moins 120 ms,
    // arrêtée quand la période est nulle.
    private void UpdateFanSpin(int percent)
    {
        if (_fanRotor == null) return;
        try
        {
            var p = FanSpin.PeriodFromPercent(percent);
            // A zero or negative period stops the animation only if one is running, then records 0
            // as the current period.
            if (p <= 0) { if (_fanSpinMs != 0) FanSpin.Stop(_fanRotor); _fanSpinMs = 0; return; }
            // Small changes are ignored: from 800 ms, a new period of 850 keeps the animation and
            // 950 restarts it.
            if (Math.Abs(p - _fanSpinMs) < 120) return;
            _fanSpinMs = p;
            FanSpin.Start(_fanRotor, p);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    private FrameworkElement MetricBoard(IReadOnlyList<(string Row, string Name, string Value)> cells, int columns, string title = "", string sub = "")
    {
        var stack = new StackPanel();
        if (!string.IsNullOrWhiteSpace(title))
            stack.Children.Add(new TextBlock { Text = title, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 22 });
        if (!string.IsNullOrWhiteSpace(sub))
            stack.Children.Add(new TextBlock { Text = sub, Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12, Margin = new Thickness(0, 2, 0, 8) });
        if (cells.Count > 0)
        {
            // Cells are created once; later width changes only reposition these same elements.
            var made = new List<FrameworkElement>(cells.Count);
            for (var i = 0; i < cells.Count; i++)
                made.Add(MetricCell(cells[i].Row, cells[i].Name, cells[i].Value));
            var grid = new Grid();
            var placed = 0;                                    // cellules déjà attachées à la grille
            grid.SizeChanged += (_, _) => apply(grid.ActualWidth);
            // Lays the grid out at an assumed 900 px width before the real width is known.
            apply(900);
            stack.Children.Add(grid);
            void apply(double w)
            {
                // _lastSysW is a field, not a local, so the comparison is with the last width seen
                // by any board.
                if (w <= 0 || (w == _lastSysW && grid.RowDefinitions.Count > 0)) return;
                _lastSysW = w;
                grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
                // Narrow boards double the column count: with columns 3, a width of 100 gives 6
                // columns.
                var cols = w >= 140 ? columns : columns * 2;
                if (cols <= 0) return;
                for (var c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // For 9 cells this gives 3 rows with 3 columns, or 2 rows with 6.
                var rows = (int)Math.Ceiling(made.Count / (double)cols);
                for (var r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // After the first call, placed equals made.Count, so later calls rebuild only the
                // row and column definitions and the cells keep their first positions.
                for (var i = placed; i < made.Count; i++)      // uniquement les nouvelles depuis
                {                                              // le dernier apply (toutes au 1er)
                    var cell = made[i];
                    Grid.SetColumn(cell, i % cols);
                    Grid.SetRow(cell, i / cols);
                    grid.Children.Add(cell);
                }
                placed = made.Count;
            }
        }
        return new Border { Style = Resources["SystemCard"] as Style, Child = stack };
    }

    // Libellé + valeur ; la valeur est enregistrée dans _live sous l'id pour la mise à jour live.
    private FrameworkElement MetricCell(string id, string label, string value)
    {
        var left = new StackPanel { Margin = new Thickness(0, 8, 16, 8) };
        var headRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (id == "temp")
            headRow.Children.Add(new Image { Width = 14, Height = 14, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Source = EmbeddedAssets.GetBitmap("overlay/gputemp.png", 28) });
        headRow.Children.Add(new TextBlock { Text = label, Foreground = BrushOf("SwDimBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(headRow);
        var tb = new TextBlock { Text = value, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 20, Margin = new Thickness(0, 2, 0, 0) };
        // A repeated id replaces the earlier entry, so only the last cell with that id gets live
        // updates.
        _live[id] = tb;
        left.Children.Add(tb);
        return left;
    }

    // Fonts tirées des ressources XAML de l'app.
    private static FontFamily FontFrom(string key)
    {
        // A lookup that throws, or a resource that is not a FontFamily, yields null.
        try { return Microsoft.UI.Xaml.Application.Current.Resources[key] as FontFamily; } catch { return null!; }
    }

    private static Brush BrushOf(string key)
    {
        // If the lookup or the cast fails, an opaque grey brush (160, 160, 160) is used.
        try { return (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key]; }
        catch { return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 160, 160, 160)); }
    }

    private static void AddStickyAtTemplateRow(FrameworkElement element, Grid root, ref int rowIndex)
    {
        // Appends one Auto row per element and advances the caller's index: an index of 2 places
        // the element in row 2 and leaves the index at 3.
        Grid.SetRow(element, rowIndex);
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(element);
        rowIndex++;
    }
}

/*
 * Builds the per-monitor cards of the monitors view from one MonitorInfo snapshot: a header card
 * with the monitor's name, facts and refresh-rate status, then settings rows for refresh rate,
 * EDID editing, overclock, resolution, scale, orientation and HDR. Each builder reads the snapshot
 * once when the element is created. Each change handler compares the picked value against that
 * same snapshot before acting, so choosing what is already active does nothing. Changes go out
 * through ApplyHzAsync or RunAsync, which are other members of this partial class, and from there
 * to RefreshRateFlow or MonitorOcFlow. Automation ids join a fixed prefix with DeviceId(m), so the
 * same control on two monitors gets two different ids.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using MonitorInfo = lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo;

namespace lanneren.Views;

public sealed partial class MonitorsView : UserControl
{
    /// <summary>
    /// Header card for one monitor in four columns: an icon tile, the name with chips and a fact
    /// line, the refresh-rate chip, and a button that sets the maximum rate, which is added only
    /// when the monitor runs below its maximum.
    /// </summary>
    private FrameworkElement Hero(MonitorInfo m)
    {
        var layout = new Grid { ColumnSpacing = 18 };
        // Columns 0, 2 and 3 size to their content and column 1 takes the rest, so long fact text
        // wraps in the middle instead of pushing the chip and button out.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        layout.Children.Add(new Border
        {
            Width = 50, Height = 50, CornerRadius = new CornerRadius(14),
            Background = SwUi.Brush("SwAccSoftBrush"), VerticalAlignment = VerticalAlignment.Center,
            Child = new Viewbox
            {
                Width = 26, Height = 26,
                Child = SwUi.Icon("M2,3 H22 V17 H2 Z M4,5 H20 V15 H4 Z M10.5,17 H13.5 V19.5 H10.5 Z M7,19.5 H17 V21 H7 Z M6,11.4 L9,8 L12,11.6 L15,8 L18,11.4 L18,13.2 L15,9.8 L12,13.4 L9,9.8 L6,13.2 Z",
                                  "SwAccHiBrush")
            }
        });

        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(new TextBlock
        {
            Text = m.Name, FontFamily = SwUi.Font("SwFontBold"), FontSize = 16,
            Foreground = SwUi.Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center
        });
        // Chips follow the name: Primary when set, then either the monitor this one duplicates or
        // the list it is duplicated on. Because of the else, a clone never also lists its own
        // targets.
        if (m.Primary) title.Children.Add(SwUi.Chip(LangExtension.Get("disp_mon_primary", "Primary")));
        if (m.IsClone)
            title.Children.Add(SwUi.Chip(string.Format(LangExtension.Get("mon_clone_chip", "Duplicates {0}"), m.CloneOf)));
        else if (m.ClonedTo.Count > 0)
            title.Children.Add(SwUi.Chip(string.Format(LangExtension.Get("mon_cloned_chip", "Duplicated on {0}"),
                                                       string.Join(", ", m.ClonedTo))));
        body.Children.Add(title);

        var facts = new List<string>();
        // Facts are joined with a spaced middle dot. The diagonal appears only when positive and
        // is rounded to one decimal (23.84 shows as 23.8). Connector and GPU appear only when
        // non-empty, so the resolution is the only fact that is always shown.
        if (m.DiagonalInch > 0) facts.Add(string.Format(LangExtension.Get("mon_inches", "{0}\""), Math.Round(m.DiagonalInch, 1)));
        facts.Add(m.Width + " × " + m.Height);
        if (m.Connector.Length > 0) facts.Add(ConnectorText(m.Connector));
        if (m.Gpu.Length > 0) facts.Add(m.Gpu);
        body.Children.Add(new TextBlock
        {
            Text = string.Join("  ·  ", facts), FontFamily = SwUi.Font("SwFont"), FontSize = 12,
            Foreground = SwUi.Brush("SwMutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
        });
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        // below switches the chip to its warning look: the text becomes current / max, and the
        // dot, text and chip background use warning brushes. When not below, a clone shows its
        // rate with a literal " Hz" suffix instead of the localized format.
        bool below = m.BelowMax;
        var rate = new TextBlock
        {
            Text = below
                ? string.Format(LangExtension.Get("mon_hero_below", "{0} / {1} Hz"), m.CurrentHzText, m.MaxHzText)
                : (m.IsClone ? m.CurrentHzText + " Hz" : string.Format(LangExtension.Get("mon_hero_ok", "{0} Hz"), m.CurrentHzText)),
            Style = Application.Current.Resources["SwStatusChipText"] as Style
        };
        if (below) rate.Foreground = SwUi.Brush("SwWarnBrush");
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        chip.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 8, Height = 8, Fill = SwUi.Brush(below ? "SwWarnBrush" : "SwAccBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        chip.Children.Add(rate);
        var rateBox = new Border { Style = Application.Current.Resources["SwStatusChip"] as Style, Child = chip };
        if (below) rateBox.Background = SwUi.Brush("SwWarnSoftBrush");
        Grid.SetColumn(rateBox, 2);
        layout.Children.Add(rateBox);

        if (below)
        {
            // IsApplying is read once while the card is built, so the button's enabled state is
            // not updated if an apply starts or ends later.
            var fix = new Button
            {
                Content = string.Format(LangExtension.Get("disp_refresh_set", "{0} Hz"), m.MaxHzText),
                Style = Application.Current.Resources["SwAccentButton"] as Style,
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = !Services.RefreshRateFlow.IsApplying
            };
            AutomationProperties.SetAutomationId(fix, "MonSetHz_" + DeviceId(m));
            // The rate applied is m.MaxHz from the snapshot captured by this closure, not a value
            // read again at click time.
            fix.Click += async (s, e) => await ApplyHzAsync(m, m.MaxHz);
            Grid.SetColumn(fix, 3);
            layout.Children.Add(fix);
        }

        // The whole grid sits in a rounded card whose corner radius comes from the shared SwRadius
        // resource, with a bottom margin that separates it from the rows below.
        return new Border
        {
            Background = SwUi.Brush("SwCardBrush"), BorderBrush = SwUi.Brush("SwTileBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = (CornerRadius)Application.Current.Resources["SwRadius"],
            Padding = new Thickness(22, 20, 22, 20), Margin = new Thickness(0, 0, 0, 10), Child = layout
        };
    }

    /// <summary>
    /// Refresh-rate row: the hint shows current against maximum when below the maximum, plus
    /// whatever SharedNote adds, and a combo lists a Highest entry followed by the concrete rates.
    /// </summary>
    private FrameworkElement RefreshRow(MonitorInfo m)
    {
        string title = LangExtension.Get("mon_tile_refresh", "Refresh rate");
        string hint = m.BelowMax
            ? string.Format(LangExtension.Get("mon_refresh_hint_below", "{0} / {1}"), m.CurrentHzText, m.MaxHzText)
            : string.Format(LangExtension.Get("mon_refresh_hint_ok", "{0}"), m.CurrentHzText);
        hint += SharedNote(m);

        var combo = Combo("MonHz_" + DeviceId(m));
        // Item 0 is always Highest, tagged -1. The options follow, or only the current rate when
        // none are listed. The current rate uses CurrentHzText so its label matches the header
        // chip.
        combo.Items.Add(Item(string.Format(LangExtension.Get("mon_hz_highest", "Highest ({0} Hz)"), m.MaxHzText), -1));
        var options = m.HzOptions.Count > 0 ? (IReadOnlyList<int>)m.HzOptions : new[] { m.CurrentHz };
        foreach (var hz in options)
            combo.Items.Add(Item((hz == m.CurrentHz ? m.CurrentHzText : hz.ToString()) + " Hz", hz));
        // The index is shifted by one past Highest. With options 60 and 144 and a current rate of
        // 144, the index is 1 + 1 = 2. If the current rate is missing, IndexOf gives -1, 1 + -1 =
        // 0, and Math.Max lifts it to 1, which selects the first listed rate rather than Highest.
        combo.SelectedIndex = Math.Max(1, 1 + options.ToList().IndexOf(m.CurrentHz));
        // The handler is attached after the initial selection is set, so that assignment does not
        // trigger it. The IsLoaded check also ignores any change made before the combo is loaded.
        combo.SelectionChanged += async (s, e) =>
        {
            if (!combo.IsLoaded || combo.SelectedItem is not ComboBoxItem it) return;
            // Only the "Highest" entry carries -1 as its tag; it, and any tag that is not an int,
            // stands for the maximum rate.
            int hz = it.Tag is int value && value != -1 ? value : m.MaxHz;
            // Choosing the current rate does nothing; this includes Highest when the maximum
            // equals the current rate.
            if (hz == m.CurrentHz) return;
            await ApplyHzAsync(m, hz, combo);
        };
        return SwUi.Row("M2,3 H22 V17 H2 Z M4,5 H20 V15 H4 Z M10.5,17 H13.5 V19.5 H10.5 Z M7,19.5 H17 V21 H7 Z M6,11.4 L9,8 L12,11.6 L15,8 L18,11.4 L18,13.2 L15,9.8 L12,13.4 L9,9.8 L6,13.2 Z", title, hint, combo, m.BelowMax);
    }

    /// <summary>
    /// EDID row with a NEW badge, a fixed PRO badge and one button. The NEW badge is collapsed once
    /// SeenNew has the mon-edid key.
    /// </summary>
    private FrameworkElement EdidRow(MonitorInfo m)
    {
        // PRO status is read once for the button label, so a later change shows only when the row
        // is built again.
        bool pro = MonitorOcFlow.HasPro();
        var open = new Button
        {
            Content = pro ? LangExtension.Get("edid_open", "Open") : LangExtension.Get("mon_oc_buy", "Unlock in PRO"),
            Style = SwUi.StyleOf("SwBtn2")
        };
        AutomationProperties.SetAutomationId(open, "MonEdid_" + DeviceId(m));
        var badge = new Border
        {
            Style = SwUi.StyleOf("SwNavNewMini"), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Core.SeenNew.Has("mon-edid") ? Visibility.Collapsed : Visibility.Visible,
            Child = new TextBlock { Text = LangExtension.Get("nav_badge_new", "NEW"), Style = SwUi.StyleOf("SwNavNewText") }
        };
        // Without PRO the click opens the purchase page; with it, the editor for this row's monitor.
        open.Click += new EdidAction { newBadge = badge, m = m, view = this }.OnClick;

        // Actions sit left to right as NEW badge, PRO badge, then the button.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(badge);
        actions.Children.Add(new Border
        {
            Style = SwUi.StyleOf("SwBadgePro"), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "PRO", Style = SwUi.StyleOf("SwBadgeProText") }
        });
        actions.Children.Add(open);

        return SwUi.Row("M3,3 H10 V5 H5 V10 H3 Z M14,3 H21 V10 H19 V5 H14 Z M3,14 H5 V19 H10 V21 H3 Z M19,14 H21 V21 H14 V19 H19 Z",
                        LangExtension.Get("edid_row_title", "EDID editor (advanced)"),
                        LangExtension.Get("edid_row_hint", "Resolutions, refresh rates and range limits from the monitor's EDID, like CRU. Import and export .bin."),
                        actions);
    }

    /// <summary>
    /// Overclock row, always marked with a PRO badge and a warning-coloured badge. It either
    /// explains why overclocking cannot apply to this monitor or offers an options menu.
    /// </summary>
    private FrameworkElement OcRow(MonitorInfo m)
    {
        string title = LangExtension.Get("mon_oc_title", "Monitor overclock");
        var badge = new Border
        {
            Background = SwUi.Brush("SwWarnSoftBrush"), CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = LangExtension.Get("mon_oc_badge", "Not recommended"), FontSize = 10,
                FontFamily = SwUi.Font("SwFontSemiBold"), Foreground = SwUi.Brush("SwWarnBrush")
            }
        };
        var proBadge = new Border
        {
            Style = SwUi.StyleOf("SwBadgePro"), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "PRO", Style = SwUi.StyleOf("SwBadgeProText") }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(proBadge);
        actions.Children.Add(badge);

        // A non-null Blocker text becomes the hint, and the row returns with its badges only: no
        // menu and no button.
        string wontWork = MonitorOcFlow.Blocker(m);
        if (wontWork != null)
            return SwUi.Row("M13,2 L4,14 H11 L10,22 L20,9 H13 Z", title,
                            wontWork, actions);

        bool pro = MonitorOcFlow.HasPro();
        var menu = new MenuFlyout();

        // Each menu entry passes the row title and its task to RunAsync when clicked.
        void AddAction(string key, string fallback, Func<Task<Services.RefreshRateFlow.Result>> run)
        {
            var action = new MenuFlyoutItem { Text = LangExtension.Get(key, fallback) };
            action.Click += async (_, _) => await RunAsync(title, run);
            menu.Items.Add(action);
        }

        // With PRO the menu offers automatic search and manual entry; without it, a single
        // purchase entry tagged monitor_oc. Remove custom modes follows the separator in both
        // cases.
        if (pro)
        {
            AddAction("mon_oc_auto", "Search automatically", () => MonitorOcFlow.AutoAsync(m, XamlRoot, DispatcherQueue));
            AddAction("mon_oc_manual", "Enter Hz and test", () => MonitorOcFlow.ManualAsync(m, XamlRoot, DispatcherQueue));
        }
        else
        {
            var buy = new MenuFlyoutItem { Text = LangExtension.Get("mon_oc_buy", "Unlock in PRO") };
            buy.Click += (_, _) => TrialUpsellService.OpenPurchase("monitor_oc");
            menu.Items.Add(buy);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        AddAction("mon_oc_remove", "Remove custom modes", () => MonitorOcFlow.RemoveAsync(m));

        // Disabled when a refresh change or an overclock run is in progress at build time; neither
        // state is tracked afterwards.
        var open = new Button
        {
            Content = LangExtension.Get("mon_oc_menu", "Options"),
            Style = SwUi.StyleOf("SwBtn2"), Flyout = menu,
            IsEnabled = !Services.RefreshRateFlow.IsApplying && !MonitorOcFlow.IsRunning
        };
        AutomationProperties.SetAutomationId(open, "MonOc_" + DeviceId(m));
        actions.Children.Add(open);

        // Only the text key differs between PRO and free; both are formatted with the maximum
        // rate.
        string hint = string.Format(LangExtension.Get(pro ? "mon_oc_hint" : "mon_oc_hint_free", "{0} Hz"),
                                    m.MaxHzText);
        return SwUi.Row("M13,2 L4,14 H11 L10,22 L20,9 H13 Z", title, hint, actions);
    }

    /// <summary>
    /// Resolution row: a combo of the available sizes, with the native size labelled in its entry.
    /// </summary>
    private FrameworkElement ResolutionRow(MonitorInfo m)
    {
        string title = LangExtension.Get("mon_tile_res", "Resolution");
        // Three hints: the native size when the current one is below it, Native when the native
        // width is known, otherwise Unknown native.
        string hint = m.BelowNative ? string.Format(LangExtension.Get("mon_res_hint_below", "{0} × {1}"), m.NativeWidth, m.NativeHeight)
                    : (m.NativeWidth > 0 ? LangExtension.Get("mon_res_hint_ok", "Native") : LangExtension.Get("mon_res_hint_unknown", "Unknown native"));
        hint += SharedNote(m);

        var combo = Combo("MonRes_" + DeviceId(m));
        // With no listed sizes, the current size becomes the only option, so the combo is never
        // empty.
        var options = m.ResOptions.Count > 0 ? (IReadOnlyList<(int, int)>)m.ResOptions : new[] { (m.Width, m.Height) };
        int selected = 0;
        for (int i = 0; i < options.Count; i++)
        {
            var (w, h) = options[i];
            bool native = w == m.NativeWidth && h == m.NativeHeight;
            // Each item is tagged with its index into options, not with the size. The handler
            // looks the size up in the same captured list. selected stays 0 when the current size
            // is not listed.
            combo.Items.Add(Item(w + " × " + h + (native ? " " + LangExtension.Get("mon_res_native_tag", "(native)") : ""), i));
            if (w == m.Width && h == m.Height) selected = i;
        }
        combo.SelectedIndex = selected;
        combo.SelectionChanged += async (s, e) =>
        {
            if (!combo.IsLoaded || combo.SelectedItem is not ComboBoxItem it || it.Tag is not int idx) return;
            var (w, h) = options[idx];
            // Choosing the size already in use does nothing.
            if (w == m.Width && h == m.Height) return;
            await RunAsync(title, () => Services.RefreshRateFlow.ApplyResolutionAsync(m, w, h, XamlRoot, ResolveFlyout()));
        };
        return SwUi.Row("M3,3 H10 V5 H5 V10 H3 Z M14,3 H21 V10 H19 V5 H14 Z M3,14 H5 V19 H10 V21 H3 Z M19,14 H21 V21 H14 V19 H19 Z", title, hint, combo, m.BelowNative);
    }

    /// <summary>
    /// Scale row: a combo of scale percentages, or, when the monitor reports none, a button to the
    /// system display settings.
    /// </summary>
    private FrameworkElement ScaleRow(MonitorInfo m)
    {
        string title = LangExtension.Get("mon_tile_scale", "Scale");
        if (m.ScaleOptions.Count == 0)
        {
            // The button carries the ms-settings:display URI in its Tag and is wired to
            // Primary_Click.
            var open = new Button
            {
                Content = LangExtension.Get("mon_scale_open", "Display settings"),
                Style = Application.Current.Resources["SwBtn2"] as Style,
                Tag = "ms-settings:display"
            };
            open.Click += Primary_Click;
            // A non-positive ScalePercent shows as "-" in the hint.
            string fallback = m.ScalePercent > 0 ? m.ScalePercent + "%" : "-";
            return SwUi.Row("M3,20 L9,4 H11 L17,20 H14.8 L13.3,16 H6.7 L5.2,20 Z M7.5,14 H12.5 L10,7.2 Z M17,9 H22 V11 H17 Z M18.5,7.5 H20.5 V12.5 H18.5 Z",
                            title, string.Format(LangExtension.Get("mon_scale_hint_fallback", "{0}"), fallback), open);
        }

        var combo = Combo("MonScale_" + DeviceId(m));
        // A current scale missing from the options is added first as a custom entry. With options
        // 100, 125 and 150 and a current 137, the list starts with "137% (custom)".
        if (m.ScalePercent > 0 && !m.ScaleOptions.Contains(m.ScalePercent))
            combo.Items.Add(Item(m.ScalePercent + "% " + LangExtension.Get("mon_scale_custom", "(custom)"), m.ScalePercent));
        foreach (int pct in m.ScaleOptions)
        {
            string label = pct + "%" + (pct == m.ScaleRecommended ? " " + LangExtension.Get("mon_scale_recommended", "(recommended)") : "");
            combo.Items.Add(Item(label, pct));
        }
        // Selects the item whose tag equals the current percentage; if none matches, such as when
        // ScalePercent is 0, the first item is selected.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Tag is int v && v == m.ScalePercent)
                             ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        combo.SelectionChanged += async (s, e) =>
        {
            if (!combo.IsLoaded || combo.SelectedItem is not ComboBoxItem it || it.Tag is not int pct) return;
            if (pct == m.ScalePercent) return;
            await RunAsync(title, () => Services.RefreshRateFlow.ApplyScaleAsync(m, pct, XamlRoot, ResolveFlyout()));
        };
        return SwUi.Row("M3,20 L9,4 H11 L17,20 H14.8 L13.3,16 H6.7 L5.2,20 Z M7.5,14 H12.5 L10,7.2 Z M17,9 H22 V11 H17 Z M18.5,7.5 H20.5 V12.5 H18.5 Z",
                        title, LangExtension.Get("mon_scale_sub", "Size of text and apps"), combo);
    }

    /// <summary>
    /// Orientation row with four fixed entries tagged 0 to 3. When a key has no translation, the
    /// entry's label falls back to its index digit.
    /// </summary>
    private FrameworkElement OrientationRow(MonitorInfo m)
    {
        string title = LangExtension.Get("mon_orient", "Orientation");
        var combo = Combo("MonOrient_" + DeviceId(m));
        var names = new[] { "mon_orient_0", "mon_orient_1", "mon_orient_2", "mon_orient_3" };
        for (int i = 0; i < names.Length; i++)
            combo.Items.Add(Item(LangExtension.Get(names[i], i.ToString()), i));
        // Out-of-range values are clamped for display only, so 5 selects entry 3. The handler
        // still compares against the raw m.Orientation.
        combo.SelectedIndex = Math.Clamp(m.Orientation, 0, 3);
        combo.SelectionChanged += async (s, e) =>
        {
            if (!combo.IsLoaded || combo.SelectedItem is not ComboBoxItem it || it.Tag is not int idx) return;
            if (idx == m.Orientation) return;
            await RunAsync(title, () => Services.RefreshRateFlow.ApplyOrientationAsync(m, idx, XamlRoot, ResolveFlyout()));
        };
        return SwUi.Row("M4,9 H14 V21 H4 Z M6,11 V19 H12 V11 Z M15,3 A6,6 0 0 1 21,9 H23 L20,12.5 L17,9 H19 A4,4 0 0 0 15,5 Z",
                        title, LangExtension.Get("mon_orient_hint", ""), combo);
    }

    /// <summary>
    /// HDR row. Bit depth is appended to the text only when it is positive, in both the unsupported
    /// and the supported form.
    /// </summary>
    private FrameworkElement HdrRow(MonitorInfo m)
    {
        string bits = m.BitsPerColor > 0 ? string.Format(LangExtension.Get("mon_bits", "{0} bit"), m.BitsPerColor) : "";
        // Unsupported HDR gives a row with only the hint and no control.
        if (!m.HdrSupported)
        {
            string hint = LangExtension.Get("mon_hdr_unsupported_hint", "Not supported") + (bits.Length > 0 ? " " + bits + "." : "");
            return SwUi.Row("M12,7 A5,5 0 1 1 11.99,7 Z M11,1 H13 V4.5 H11 Z M11,19.5 H13 V23 H11 Z M1,11 H4.5 V13 H1 Z M19.5,11 H23 V13 H19.5 Z", "HDR", hint, null);
        }
        var toggle = new ToggleSwitch
        {
            IsOn = m.HdrOn, OnContent = "", OffContent = "", MinWidth = 0,
            Style = Application.Current.Resources["ToggleSwitchStyle"] as Style,
            IsEnabled = !Services.RefreshRateFlow.IsApplying
        };
        AutomationProperties.SetAutomationId(toggle, "MonHdr_" + DeviceId(m));
        // The toggle is passed to the apply call along with the new state; RunAsync shows its result and re-reads the page.
        toggle.Toggled += async (s, e) => await RunAsync("HDR", () => Services.RefreshRateFlow.ApplyHdrAsync(m, toggle.IsOn, XamlRoot, toggle));
        // The state text comes from the snapshot and ends with a full stop, followed by the bit
        // depth when it is known, for example "On. 10 bit.".
        string state = LangExtension.Get(m.HdrOn ? "mon_hdr_on" : "mon_hdr_off", m.HdrOn ? "On" : "Off");
        return SwUi.Row("M12,7 A5,5 0 1 1 11.99,7 Z M11,1 H13 V4.5 H11 Z M11,19.5 H13 V23 H11 Z M1,11 H4.5 V13 H1 Z M19.5,11 H23 V13 H19.5 Z",
                        "HDR", state + (bits.Length > 0 ? ". " + bits + "." : "."), toggle);
    }
}

/*
 * Builds the individual rows, cards and small widgets that make up the GPU tuning page, plus the
 * dialog, status text, loading pulse and error banner around them. FanRow, VendorKnobRow and
 * VendorResetTile each create their controls and hand them to RowShell, which stacks a title, an
 * optional hint, readout, slider and warning above a bottom row of one or two buttons. Fan badges
 * made by FanBadge are collected in _fanBadges so SetFanBadges can repaint all of them at once.
 * The fan row's warning text is registered in _live under "fanrowrpm" for later lookup. LiveSplit
 * lays out the live metrics beside the fan well on wide windows and under it on narrow ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;

#pragma warning disable IDE0011

namespace lanneren.Views
{
    public sealed partial class OptimizeGpuV : UserControl
    {

        /// <summary>
        /// Builds the fan speed row from a percent reading and optional vendor limits; a negative
        /// percent is shown as 40%.
        /// </summary>
        private FrameworkElement FanRow(int percent, GpuVendorTune.State? vendor = null)
        {
            // 限定量程：有供应商数据时从供应商读上下限。
            int cur = Math.Clamp(percent < 0 ? 40 : percent, 0, 100);
            // Without vendor data the range is 30–100. With data, e.g. FanMin 35 and FanMax 90,
            // the slider spans 35–90.
            int min = vendor != null ? Math.Clamp(vendor.FanMin, 0, 100) : 30;
            // Max is clamped to at least min + 1, so a vendor range with FanMax at or below FanMin
            // still yields a slider at least one step wide.
            int max = vendor != null ? Math.Clamp(vendor.FanMax, min + 1, 100) : 100;
            // FontSize 16 here is replaced with 22 once RowShell places the readout.
            var read = new TextBlock
            {
                Text = cur.ToString(CultureInfo.InvariantCulture) + "%",
                Foreground = BrushOf("SwFgBrush"),
                FontFamily = FontFrom("SwFontBold"),
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // 滑块：用户只需拖到想要的转速。
            var slider = new Slider { Minimum = min, Maximum = max, StepFrequency = 1, Value = Math.Clamp(cur, min, max), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            // Keeps the readout in step with dragging; the value is rounded, so 57.6 shows as
            // "58%".
            slider.ValueChanged += (_, e) => read.Text = ((int)Math.Round(e.NewValue)).ToString(CultureInfo.InvariantCulture) + "%";
            var apply = new Button { Content = LangExtension.Get("gpu_apply"), Style = TryStyle("SwAccentButton"), MinHeight = 36, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            // Only the slider and vendor state are passed, so ApplyFan reads the chosen speed from
            // the slider when clicked.
            apply.Click += (_, _) => ApplyFan(slider, vendor);
            var auto = new Button { Content = LangExtension.Get("gpu_auto"), Style = TryStyle("SwGhostButton"), MinHeight = 36, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            // 退出手动转速，把散热交回驱动。
            auto.Click += (_, _) =>
            {
                // Marks the fan as driver-controlled before and after AutoFan runs, and keeps
                // Apply disabled while it runs.
                _tune.FanMode = 0;
                apply.IsEnabled = false;
                AutoFan(vendor);
                apply.IsEnabled = true;
                _tune.FanMode = 0;
                // Switches every registered badge to auto mode, then blanks the warning line
                // stored under "fanrowrpm".
                SetFanBadges(0);
                if (_live.TryGetValue("fanrowrpm", out var fr)) fr.Text = "";
            };
            var warn = new TextBlock { Text = "", Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
            // Registers the warning line so other code can find it. A later FanRow call replaces
            // this entry.
            _live["fanrowrpm"] = warn;
            return RowShell(LangExtension.Get("bios_gpu_fan"), LangExtension.Get("gpu_fan_hint"), read, slider, apply, auto, warn, FanBadge());
        }

        /// <summary>
        /// Applies one mode to every badge FanBadge has created, so fan rows stay consistent.
        /// </summary>
        private void SetFanBadges(int mode)
        { foreach (var b in _fanBadges) GpuFanBadge.Set(b, mode); }

        /// <summary>一颗专属调节行。</summary>
        private FrameworkElement VendorKnobRow(GpuVendorTune.State state, GpuKnob knob)
        {
            // Every formatted value gets the knob's unit as a suffix, e.g. 50 with unit "%" gives
            // "50%".
            string unit = knob.Unit;
            string Fmt(int v) => v.ToString(CultureInfo.InvariantCulture) + unit;

            // The hint defaults to an empty string when no text exists for the knob's hint key.
            string h = LangExtension.Get(knob.HintKey, "");
            // 说清缺省在哪一档。
            if (knob.Default >= knob.Min && knob.Default <= knob.Max)
                h += " " + string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_x_default", "Default {0}."), Fmt(knob.Default));

            // The second-to-last argument is true, and the last lambda sends each chosen value to
            // SetKnobAsync for this knob and vendor state. The "unsupported" lambda, int.MaxValue
            // and the no-op callback fill slots this row does not use.
            return TuneRow(
                LangExtension.Get(knob.LabelKey, knob.Id), h,
                knob.Min, knob.Max, knob.Value, knob.Step, unit,
                _ => "unsupported",
                int.MaxValue, null, _ => { },
                Fmt,
                null, true,
                pct => SetKnobAsync(state, knob, pct));
        }

        /// <summary>
        /// Builds a tile with only a title, hint and one reset button; it has no readout, slider,
        /// second button or warning.
        /// </summary>
        private FrameworkElement VendorResetTile(GpuVendorTune.State state, StackPanel host, FrameworkElement note, string card)
        {
            var btn = new Button { Content = LangExtension.Get("gpu_reset"), Style = TryStyle("SwGhostButton"), HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 36, MinWidth = 0 };
            // The reset task is started without being awaited, so the click handler returns at
            // once.
            btn.Click += (_, _) => ResetVendorAsync(state, host, note, card);
            return RowShell(LangExtension.Get("gpu_reset"), LangExtension.Get("gpu_x_reset_hint", ""), null, null, btn, null, null);
        }

        /// <summary>
        /// New badges show the current fan mode, or -1 when tuning is unavailable, and are
        /// remembered for SetFanBadges.
        /// </summary>
        private Border FanBadge()
        {
            var b = GpuFanBadge.Create();
            GpuFanBadge.Set(b, _tune.Available ? _tune.FanMode : -1);
            _fanBadges.Add(b);
            return b;
        }

        // 操作行外壳：说明在上，按钮并排在下。
        // beside 往读数右侧塞一颗装饰。
        private FrameworkElement RowShell(string label, string hint, TextBlock? read, Slider? slider, Button apply, Button? extra, TextBlock? warn, FrameworkElement? beside = null, bool beta = false)
        {
            // Rows are added top to bottom through the local Row helper, which takes the next
            // index from row and appends an Auto row each time.
            var root = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
            int row = 0;
            var title = new TextBlock { Text = label, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            // When beta is set the title is paired with a "BETA" chip in a horizontal panel
            // instead of standing alone.
            if (!beta) Row(title); else Row(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { title, new Border { Style = TryStyle("SwPageBetaChip"), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "BETA", Style = TryStyle("SwNavBetaText") } } } });
            if (!string.IsNullOrWhiteSpace(hint)) Row(new TextBlock { Text = hint, Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            // RowShell changes the caller's readout directly: it gets a top margin and a font size
            // of 22 whatever the caller set.
            if (read != null)
            {
                read.Margin = new Thickness(0, 8, 0, 0);
                read.FontSize = 22;
                // With a decoration beside it, the readout's top margin moves to the enclosing
                // horizontal panel and the readout itself gets none.
                if (beside is null) Row(read);
                else
                {
                    var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = read.Margin };
                    read.Margin = new Thickness(0);
                    read.VerticalAlignment = VerticalAlignment.Center;
                    pair.Children.Add(read);
                    pair.Children.Add(beside);
                    Row(pair);
                }
            }
            if (slider != null)
            {
                slider.Margin = new Thickness(0, 6, 0, 0);
                slider.HorizontalAlignment = HorizontalAlignment.Stretch;
                Row(slider);
            }
            if (warn != null) Row(warn);
            // A star-height spacer with a minimum of 10 takes up the extra height, which keeps the
            // buttons at the bottom when rows are stretched to equal heights. row++ skips its
            // index. Example: title, hint, readout, slider and warning take rows 0–4, the spacer
            // is row 5 and the buttons go in row 6.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 10 });
            row++;
            // Buttons share equal star columns: one column for Apply alone, two equal halves when
            // extra is given.
            var actions = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 8, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            apply.Margin = new Thickness(0);
            apply.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(apply, 0);
            actions.Children.Add(apply);
            if (extra != null)
            {
                actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                extra.Margin = new Thickness(0);
                extra.HorizontalAlignment = HorizontalAlignment.Stretch;
                Grid.SetColumn(extra, 1);
                actions.Children.Add(extra);
            }
            Grid.SetRow(actions, row);
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(actions);
            return root;

            void Row(FrameworkElement el) { Grid.SetRow(el, row++); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.Children.Add(el); }
        }

        /// <summary>
        /// Muted, wrapping paragraph with 10 px below, used for general hint text.
        /// </summary>
        private TextBlock Hint(string text) => new TextBlock { Text = text, Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };

        /// <summary>
        /// Shows a warning with three bullet points and returns true only when the primary button
        /// is pressed.
        /// </summary>
        private async Task<bool> ConfirmTuneAsync()
        {
            var body = new StackPanel { Spacing = 10 };
            body.Children.Add(new TextBlock { Text = LangExtension.Get("bios_gpu_warn"), Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFont"), TextWrapping = TextWrapping.Wrap });
            foreach (var i in new[] { "bios_gpu_x1", "bios_gpu_x2", "bios_gpu_x3" })
                body.Children.Add(new TextBlock { Text = "•  " + LangExtension.Get(i), Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), TextWrapping = TextWrapping.Wrap });
            // Close is the default button, so pressing Enter cancels. The style falls back to
            // ContentDialogStyle when the app has no "SwContentDialog" style.
            var dlg = new ContentDialog
            {
                Title = LangExtension.Get("bios_gpu_title"), Content = new ScrollViewer { Content = body, MaxHeight = 420 },
                PrimaryButtonText = LangExtension.Get("seg_and"), CloseButtonText = LangExtension.Get("audiosw_cancel"), DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot, Style = TryStyle("SwContentDialog") ?? ContentDialogStyle()
            };
            // 上一个对话框还没关时再开会抛异常，当作没确认。
            try { return await dlg.ShowAsync() == ContentDialogResult.Primary; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Turns an apply result code into status text; unknown codes fall to the generic failure
        /// message. Nothing happens when the status block is absent.
        /// </summary>
        private void ShowTuneResult(string code)
        {
            if (_tuneStatus == null) return;
            string key = code switch
            {
                "ok" => "gpu_apply_ok",
                "admin" => "gpu_apply_admin",
                "unsupported" => "gpu_apply_unsupported",
                _ => "gpu_apply_fail"
            };
            _tuneStatus.Text = LangExtension.Get(key);
            _tuneStatus.Foreground = BrushOf(code == "ok" ? "SwMutedBrush" : "SwWarnBrush");
            // Only success uses the muted brush and triggers a live refresh. Every other code is
            // shown in the warning brush.
            if (code == "ok") RefreshLive();
        }

        /// <summary>
        /// Returns null when the application lookup throws or finds something that is not a Style,
        /// so callers can assign the result directly.
        /// </summary>
        private Style? TryStyle(string key) { try { return Microsoft.UI.Xaml.Application.Current.Resources[key] as Style; } catch { return null; } }

        /// <summary>
        /// 骨架微光：不透明度 0.45 → 1.0，900ms 往返。
        /// </summary>
        private void StartSkeleton()
        {
            if (GpuSkeleton == null) return;

            // Stops any earlier pulse first, so two storyboards never animate the skeleton's
            // opacity together.
            StopSkeleton();
            _skeletonPulse = BuildSkeletonPulse();
            _skeletonPulse.Begin();
        }

        private void StopSkeleton()
        {
            // Stop errors are ignored. The skeleton is then left fully opaque so no faded frame
            // remains.
            try { _skeletonPulse?.Stop(); } catch { }
            _skeletonPulse = null;
            if (GpuSkeleton != null) GpuSkeleton.Opacity = 1;
        }

        private Storyboard BuildSkeletonPulse()
        {
            var board = new Storyboard();
            // Each cycle fades up in 900 ms and back in another 900 ms, 1.8 s per round trip, and
            // repeats until StopSkeleton.
            var anim = new DoubleAnimation
            {
                From = 0.45,
                To = 1.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(900)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            Storyboard.SetTarget(anim, GpuSkeleton);
            Storyboard.SetTargetProperty(anim, "Opacity");
            board.Children.Add(anim);
            return board;
        }

        /// <summary>
        /// Toggles the list and relabels the button with the count in place of {0}. Opening gives
        /// the hide text, closing gives the show text.
        /// </summary>
        private void ShowMiss(StackPanel list, Button button, int count)
        {
            bool open = list.Visibility == Visibility.Visible;
            list.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            button.Content = LangExtension.Get(open ? "bios_miss_show" : "bios_miss_hide").Replace("{0}", count.ToString(CultureInfo.InvariantCulture));
        }

        private FrameworkElement MissBlock(List<lanneren.Scripts.SystemOpt.BiosGuideRow> missed)
        {
            var root = new StackPanel { Margin = new Thickness(2, 8, 2, 0) };
            // The list starts collapsed, matching the initial "show" label, so the first click
            // opens it.
            var list = new StackPanel { Spacing = 4, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var m in missed)
                list.Children.Add(new TextBlock { Text = m.Name + ". " + m.Current, Foreground = BrushOf("SwDimBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            var button = new Button
            {
                Content = LangExtension.Get("bios_miss_show").Replace("{0}", missed.Count.ToString(CultureInfo.InvariantCulture)),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Foreground = BrushOf("SwDimBrush"),
                FontFamily = FontFrom("SwFont"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0, 6, 0, 6)
            };
            // Captures the original count, so the label stays the same even if the list is changed
            // later.
            button.Click += (_, _) => ShowMiss(list, button, missed.Count);
            root.Children.Add(button);
            root.Children.Add(list);
            return root;
        }

        /// <summary>
        /// The kicker line is always shown; title and meta are skipped when blank. Styles come from
        /// this control's own resources.
        /// </summary>
        private FrameworkElement IdentityCard(string kicker, string title, string meta)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = kicker, Foreground = BrushOf("SwAccHiBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 12 });
            if (!string.IsNullOrWhiteSpace(title)) stack.Children.Add(new TextBlock { Text = title, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (!string.IsNullOrWhiteSpace(meta)) stack.Children.Add(new TextBlock { Text = meta, Style = Resources["SystemRowDesc"] as Style, Margin = new Thickness(0, 6, 0, 0) });
            return new Border { Style = Resources["SystemCard"] as Style, Child = stack };
        }

        /// <summary>
        /// The warn flag switches to warning colours and a 1 px warning border; otherwise the card
        /// has no border.
        /// </summary>
        private FrameworkElement NoteBlock(string title, string body, bool warn)
        {
            var stack = new StackPanel();
            if (!string.IsNullOrWhiteSpace(title)) stack.Children.Add(new TextBlock { Text = title, Foreground = BrushOf(warn ? "SwWarnBrush" : "SwMutedBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = body, Foreground = BrushOf(warn ? "SwFgBrush" : "SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            return new Border
            {
                Background = BrushOf(warn ? "SwWarnSoftBrush" : "SwCardBrush"),
                BorderBrush = BrushOf(warn ? "SwWarnBrush" : "SwLineBrush"),
                BorderThickness = new Thickness(warn ? 1 : 0),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = stack
            };
        }

        /// <summary>
        /// 整页错误横幅：文案截到 180 字。
        /// 没这块条就直接返回，别为一行字再抛异常。
        /// </summary>
        private void ShowPageError(Exception ex)
        {
            try
            {
                // Returns quietly when the banner elements are missing, and the outer catch
                // swallows any other failure so reporting an error never throws.
                if (GpuErrorBanner == null || GpuErrorText == null) return;

                string tip = ex.Message ?? "";
                // Long messages are cut to their first 180 characters before the localized prefix
                // is added.
                if (tip.Length > 180) tip = tip.Substring(0, 180);

                GpuErrorText.Text = LangExtension.Get("gpu_page_error") + " " + tip;
                GpuErrorBanner.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void ClearPageError()
        {
            try
            {
                // Resets _liveFaultShown and hides the banner, both inside a catch that ignores
                // errors.
                _liveFaultShown = false;
                if (GpuErrorBanner != null) GpuErrorBanner.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Two-column fact line: a fixed 108 px accent label and a wrapping muted body, both looked
        /// up by key.
        /// </summary>
        private FrameworkElement FactLine(string labelKey, string bodyKey)
        {
            var root = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(new TextBlock { Text = LangExtension.Get(labelKey), Foreground = BrushOf("SwAccHiBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 8, 0) });
            var body = new TextBlock { Text = LangExtension.Get(bodyKey), Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(body, 1);
            root.Children.Add(body);
            return root;
        }

        private FrameworkElement LiveSplit(IReadOnlyList<(string Key, string Lbl, string Val)> cells, NvmlGpu.Tune tune)
        {
            // Metrics take the flexible first column and the fan well a fixed 240 px second
            // column. The second row is used only in the narrow layout.
            var split = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var board = MetricBoard(cells, 3, "", "");
            split.Children.Add(board);
            // FanWell may return null; then only the metric board is shown and no resize handling
            // is attached.
            var fan = FanWell(tune, cells);
            if (fan != null)
            {
                Grid.SetColumn(fan, 1);
                split.Children.Add(fan);
                // 宽窗口并列；窗口窄就落到指标下面。
                split.SizeChanged += (s, _) => { if (s is not Grid g) return; bool side = g.ActualWidth >= 560; Grid.SetColumn(fan, side ? 1 : 0); Grid.SetRow(fan, side ? 0 : 1); };
            }
            return split;
        }
    }
}

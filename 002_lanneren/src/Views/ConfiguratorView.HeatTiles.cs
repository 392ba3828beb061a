/*
 * Builds the CPU and GPU heat-test tiles of the configurator: each tile shows either the live
 * readout of a running sweep or the stored result, plus the controls to start or stop a test.
 * TestTile picks between these states from the shared fields _heatCts, _heatPart, _heatNow,
 * _heatPeakNow, _cpuHeat, _gpuHeat and _gpuErr, so the tile has to be rebuilt for a change in them
 * to show. LiveView and ResultView fill the tile's body, and both hand their numbers to Metrics
 * for the label row and to TempBar for the zone bar. TempBar collects its markers first and only
 * places them once the bar knows its width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using H.NotifyIcon;
using lanneren.Services.Config;
using Windows.Foundation;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace lanneren.Views
{
    // Heat test + its bar. A sweep at a fresh test load optimises nothing; it tells you the limit, how
    // much headroom you keep and how fast you get there. The final bar keeps the start, peak, margin
    // and every threshold on one scale, so nobody has to infer them from two numbers.
    public sealed partial class ConfiguratorView : UserControl
    {
        /// <summary>
        /// Returns a new element on every call, built from the current shared state, and never
        /// updates an existing tile.
        /// </summary>
        private FrameworkElement TestTile(ConfigDiagnosis d, HeatPart part)
        {
            bool gpu = part == HeatPart.Gpu;
            // The CPU and GPU sweeps have separate durations and limits, so everything after this
            // point uses these two locals and not the part itself.
            int seconds = gpu ? ConfigHeatTest.GpuSeconds : ConfigHeatTest.Seconds;
            int limit = gpu ? ConfigHeatTest.GpuLimit(d.Gpu) : ConfigHeatTest.Limit(d.Cpu).Item1;
            // The last finished result for this part, or null if it has not been tested yet. It
            // decides between result and description text, and between run and retest.
            var saved = gpu ? _gpuHeat : _cpuHeat;
            var tile = new Border
            {
                Background = Res<Brush>("SwRowBrush"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14),
            };
            var stack = new StackPanel { Spacing = 12 };
            // The icon takes an Auto column and the titles take the remaining star column, so a
            // long device name is trimmed with an ellipsis and does not push the icon out.
            var head = new Grid { ColumnSpacing = 10 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.Children.Add(Icon(gpu ? "M12,4 L21,9 L12,14 L3,9 Z M3,13.5 L12,18.5 L21,13.5"
                    : "M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20",
                18, "SwAccBrush", 1.7));
            var titles = new StackPanel { Spacing = 0 };
            titles.Children.Add(new TextBlock
            {
                Text = T(gpu ? "cfg_hw_gpu_title" : "cfg_hw_cpu_title"),
                FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 14, Foreground = Res<Brush>("SwFgBrush"),
            });
            titles.Children.Add(new TextBlock
            {
                Text = gpu ? d.Gpu : d.Cpu, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(titles, 1);
            head.Children.Add(titles);
            stack.Children.Add(head);

            // While the sweep runs the live view takes the place of the result and actions.
            if (_heatCts != null && _heatPart == part)
            {
                // The live view goes into a Border held in _heatHost, not straight into the stack.
                _heatHost = new Border { Child = LiveView(limit, seconds) };
                stack.Children.Add(_heatHost);
                var stop = new Button
                {
                    Content = T("cfg_hw_stop"),
                    Style = (Style)Resources["CfgSmallButton"],
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                AutomationProperties.SetAutomationId(stop, gpu ? "CfgGpuHeatStop" : "CfgHeatStop");
                // The null-conditional guards against the token source having been cleared by the
                // time the button is clicked.
                stop.Click += (_, _) => _heatCts?.Cancel();
                stack.Children.Add(stop);
                // Returning early here leaves out the result, the GPU error and the run button
                // while the sweep runs.
                tile.Child = stack;
                return tile;
            }

            // Come back to an existing result instead of wiping it silently when you switch tabs.
            if (saved != null)
                stack.Children.Add(ResultView(saved));
            else
                stack.Children.Add(new TextBlock
                {
                    Text = Tf(gpu ? "cfg_hw_gpu_desc" : "cfg_hw_cpu_desc", seconds), FontSize = 12,
                    Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap,
                });
            // An empty _gpuErr means no GPU error is shown. Any non-empty text appears in the
            // warning brush below the result or description.
            if (gpu && _gpuErr.Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = Tf("cfg_hw_gpu_err", _gpuErr),
                    FontSize = 12, Foreground = Res<Brush>("SwWarnBrush"), TextWrapping = TextWrapping.Wrap,
                });

            // Empty means enabled. The order sets which reason wins: a sweep of either part blocks
            // both tiles first, then a missing bench, then a bench already running. The last two
            // apply to the GPU tile only.
            string disabled = _heatCts != null ? T("cfg_hw_wait")
                : (gpu && !d.BenchInstalled ? T("cfg_hw_gpu_no_bench")
                : (gpu && lanneren.Services.Bench.BenchController.Running ? T("cfg_hw_gpu_busy") : ""));
            var run = new Button
            {
                Content = saved == null ? Tf("cfg_hw_run", seconds) : T("cfg_hw_retest"),
                Style = saved == null ? Res<Style>("SwAccentButton") : (Style)Resources["CfgSmallButton"],
                HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 34,
                Padding = new Thickness(14, 0, 14, 0),
                IsEnabled = disabled.Length == 0,
            };
            AutomationProperties.SetAutomationId(run, gpu ? "CfgGpuHeatRun" : "CfgHeatRun");
            // The handler captures this call's d and part, so a run uses the diagnosis the tile
            // was built from.
            run.Click += async (_, _) => await RunHeatAsync(d, part);
            stack.Children.Add(run);
            if (disabled.Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = disabled, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap,
                });
            tile.Child = stack;
            return tile;
        }

        // What the loop is doing right now.
        private FrameworkElement LiveView(int limit, int seconds)
        {
            // A single read of the current sample, so temperature, power, clock and second all
            // come from the same snapshot.
            var s = _heatNow;
            var panel = new StackPanel { Spacing = 10 };
            // The dot turns to warning within 2 °C of the limit. With a limit of 95, a reading of
            // 93 is a warning and 92.9 is not.
            string dot = s.Temp >= limit - 2 ? "SwWarnBrush" : "SwAccBrush";
            // A start of -1 hides the start marker in TempBar, which only draws it for values
            // above zero.
            panel.Children.Add(TempBar(-1, s.Temp, _heatPeakNow, limit, dot));
            var items = new List<(string, string)>
            {
                (T("cfg_hw_now"), s.Temp > 0 ? s.Temp.ToString("0", Cul) + " °C" : "-"),
                (T("cfg_hw_peak"), _heatPeakNow > 0 ? _heatPeakNow.ToString("0", Cul) + " °C" : "-"),
                (T("cfg_hw_power"), s.Watts > 0 ? s.Watts.ToString("0", Cul) + " W" : "-"),
                (T("cfg_hw_clock"), Clock(s.Mhz)),
            };
            // Load is shown only for the GPU. Zero counts as a real value here, and only a
            // negative value shows a dash.
            if (_heatPart == HeatPart.Gpu) items.Add((T("cfg_hw_ult"), s.Load >= 0 ? s.Load.ToString("0", Cul) + "%" : "-"));
            panel.Children.Add(Metrics(items));
            panel.Children.Add(new ProgressBar
            {
                Minimum = 0, Maximum = seconds, Value = s.Second,
                Height = 3, CornerRadius = new CornerRadius(2), Foreground = Res<Brush>("SwAccBrush"),
            });
            // Second 0 counts as warming up. After that the remaining time is shown, clamped at
            // zero so an overrun never goes negative.
            panel.Children.Add(new TextBlock
            {
                Text = s.Second == 0 ? T("cfg_hw_warming") : Tf("cfg_hw_left", Math.Max(0, seconds - s.Second)),
                FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"),
            });
            return panel;
        }

        // What the finished sweep found, restored when you switch tabs and come back.
        private FrameworkElement ResultView(HeatResult r)
        {
            // Change and Consider share the warning brush, and any level other than these three
            // falls back to the dim brush.
            string dot = r.Level switch
            {
                TipLevel.Ok => "SwAccBrush", TipLevel.Change => "SwWarnBrush",
                TipLevel.Consider => "SwWarnBrush", _ => "SwDimBrush",
            };
            var panel = new StackPanel { Spacing = 10 };
            // The headline uses the result key with an _h suffix. The body formats the same key
            // with seven values in a fixed order: peak, limit, Rise5, headroom, average load,
            // hotspot and hot delta, so the format strings depend on that order.
            panel.Children.Add(new TextBlock
            {
                Text = T(r.Key + "_h"), FontFamily = Res<FontFamily>("SwFontSemiBold"),
                FontSize = 15, Foreground = Res<Brush>(dot),
            });
            panel.Children.Add(new TextBlock
            {
                Text = Tf(r.Key, r.Peak.ToString("0", Cul), r.Limit, r.Rise5.ToString("0", Cul),
                    r.Headroom.ToString("0", Cul), r.AvgLoad.ToString("0", Cul),
                    r.Hotspot.ToString("0", Cul), r.HotDelta.ToString("0", Cul)),
                FontSize = 12.5, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap,
            });
            // Without a peak reading the bar and metrics are left out and only the text remains.
            if (r.Peak > 0)
            {
                // Now and peak are both the peak, so TempBar draws no separate current tick for a
                // finished result.
                panel.Children.Add(TempBar(r.Idle, r.Peak, r.Peak, r.Limit, dot));
                var metrics = new List<(string, string)>
                {
                    (T("cfg_hw_peak"), r.Peak.ToString("0", Cul) + " °C"),
                    (T("cfg_hw_soft"), r.Headroom >= 0 ? r.Headroom.ToString("0", Cul) + " °C" : "0 °C"),
                    (T("cfg_hw_power"), r.PeakWatts > 0 ? r.PeakWatts.ToString("0", Cul) + " W" : "-"),
                    (T("cfg_hw_clock"), Clock(r.PeakMhz)),
                };
                // On the GPU the last slot shows the hotspot when one was read and the average
                // load otherwise. The CPU gets no fifth metric.
                if (r.Part == HeatPart.Gpu && r.Hotspot > 0)
                    metrics.Add((T("cfg_hw_hotspot"), r.Hotspot.ToString("0", Cul) + " °C"));
                else if (r.Part == HeatPart.Gpu)
                    metrics.Add((T("cfg_hw_ult"), r.AvgLoad >= 0 ? r.AvgLoad.ToString("0", Cul) + "%" : "-"));
                panel.Children.Add(Metrics(metrics));
            }
            if (r.Hot)
            {
                // The hotspot result key gets the paste advice. Other GPU results get the GPU
                // power advice, and CPU results get vendor-specific power advice depending on Amd.
                string key = r.Key == "cfg_hw_gpu_hotspot" ? "cfg_hw_gpu_paste"
                    : r.Part == HeatPart.Gpu ? "cfg_hw_gpu_power"
                    : r.Amd ? "cfg_hw_heat_power_amd" : "cfg_hw_heat_power_intel";
                var guide = new Border
                {
                    Background = Res<Brush>("SwWarnSoftBrush"),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
                    Child = new TextBlock
                    {
                        Text = Tf(key, r.PeakWatts > 0 ? r.PeakWatts.ToString("0", Cul) + " W" : "-"),
                        FontSize = 12, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap,
                    },
                };
                panel.Children.Add(guide);
            }
            if (r.Stopped)
                panel.Children.Add(new TextBlock
                {
                    Text = Tf(r.BenchTemp ? "cfg_hw_gpu_benchtemp" : "cfg_hw_stopped", r.Seconds),
                    FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = Res<Brush>(r.BenchTemp ? "SwWarnBrush" : "SwDimBrush"),
                });
            return panel;
        }

        /// <summary>
        /// Zero or less shows a dash. From 1000 the value is shown in GHz with two decimals, so
        /// 2450 becomes 2.45 GHz and 850 stays 850 MHz.
        /// </summary>
        private static string Clock(float mhz) =>
            mhz <= 0 ? "-" : (mhz >= 1000 ? (mhz / 1000).ToString("0.00", Cul) + " GHz" : mhz.ToString("0", Cul) + " MHz");

        /// <summary>
        /// One equal star column per item, with the value above its label. Long texts are trimmed
        /// and never wrap, so the row keeps its height.
        /// </summary>
        private static FrameworkElement Metrics(List<(string Label, string Value)> items)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            for (int i = 0; i < items.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var box = new StackPanel { Spacing = 0 };
                box.Children.Add(new TextBlock
                {
                    Text = items[i].Value, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 14,
                    Foreground = Res<Brush>("SwFgBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
                });
                box.Children.Add(new TextBlock
                {
                    Text = items[i].Label, FontSize = 10.5, Foreground = Res<Brush>("SwDimBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                Grid.SetColumn(box, i);
                grid.Children.Add(box);
            }
            return grid;
        }

        // The zone bar. Every line that can follow from the scale: where the reading was (start),
        // where it ended (peak, or now while still running) and what the limit is.
        private static FrameworkElement TempBar(float start, float now, float peak, int limit, string brush)
        {
            // The scale runs from a fixed 30 °C to 6 degrees above the limit. With a limit of 95
            // that is 30 to 101, a span of 71.
            double min = 30;
            double max = limit + 6;
            var outer = new Grid { Height = 50 };
            var track = new Grid
            {
                Height = 8, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 20, 0, 0),
                CornerRadius = new CornerRadius(4),
            };
            // The three star widths add up to exactly max - min, so each zone lines up with the X
            // mapping. With limit 95 they are 53, 10 and 8, so the zones end at 83 (limit - 12),
            // at 93 (limit - 2) and at 101.
            foreach (var (units, key, opacity) in new[]
            {
                (limit - 12 - min, "SwAccBrush", 0.35),
                (10d, "SwWarnBrush", 0.45),
                (max - limit + 2d, "SwWarnBrush", 0.9),
            })
            {
                // The clamp keeps each column at least one star wide, even for a limit low enough
                // to make the first width zero or negative.
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1, units), GridUnitType.Star) });
                var seg = new Border { Background = Res<Brush>(key), Opacity = opacity };
                Grid.SetColumn(seg, track.ColumnDefinitions.Count - 1);
                track.Children.Add(seg);
            }
            outer.Children.Add(track);
            var overlay = new Canvas();
            outer.Children.Add(overlay);
            var marks = new List<(double V, FrameworkElement El, double Top)>();
            // Markers are only recorded here. Their horizontal position needs the bar's width,
            // which is known only after layout.
            void Place(double v, FrameworkElement el, double top)
            {
                marks.Add((v, el, top));
            }
            // Maps a temperature to a 0..1 fraction of the scale, clamped so readings outside
            // 30..limit+6 stick to the edges. With limit 95, X(95) = 65/71 ≈ 0.92.
            double X(double v) => Math.Max(0, Math.Min(1, (v - min) / (max - min)));

            Place(limit, new Border { Width = 2, Height = 16, Background = Res<Brush>("SwFgBrush"), Opacity = 0.7 }, 16);
            Place(limit, new TextBlock
            {
                Text = Tf("cfg_hw_bar_limit", limit), FontSize = 10.5, Foreground = Res<Brush>("SwMutedBrush"),
            }, 34);
            // The start is drawn only when it is more than 18% of the width away from the limit,
            // so their labels in the same row at top 34 do not overlap. With limit 95, a start of
            // 45 sits at 0.21 against 0.92 and is drawn.
            if (start > 0 && Math.Abs(X(start) - X(limit)) > 0.18)
            {
                // Hollow marker: where the reading started.
                Place(start, new Ellipse
                {
                    Width = 8, Height = 8, Stroke = Res<Brush>("SwMutedBrush"), StrokeThickness = 1.5,
                    Fill = Res<Brush>("SwRowBrush"),
                }, 20);
                Place(start, new TextBlock
                {
                    Text = Tf("cfg_hw_bar_start", start.ToString("0", Cul)), FontSize = 10.5,
                    Foreground = Res<Brush>("SwDimBrush"),
                }, 34);
            }
            // The main marker and its label follow the peak and fall back to the current reading
            // only before any peak exists.
            var value = peak > 0 ? peak : now;
            if (value > 0)
            {
                Place(value, new Border { Width = 4, Height = 18, CornerRadius = new CornerRadius(2), Background = Res<Brush>(brush) }, 15);
                Place(value, new TextBlock
                {
                    Text = value.ToString("0", Cul) + " °C", FontSize = 11.5,
                    FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>(brush),
                }, 0);
            }
            // Measurably below the peak: show where it is now too.
            if (now > 0 && peak > 0 && peak - now >= 2f)
                Place(now, new Border { Width = 2, Height = 12, Background = Res<Brush>("SwFgBrush"), Opacity = 0.5 }, 18);

            // Runs on every resize. The overlay is cleared first because the same elements are
            // added again, and an element can have only one parent.
            outer.SizeChanged += (_, e) =>
            {
                overlay.Children.Clear();
                if (e.NewSize.Width <= 0) return;
                foreach (var (v, el, top) in marks)
                {
                    // Each marker is measured at infinite size to get its natural width. It is
                    // then centred on its value and clamped inside the bar, so labels at 30 °C or
                    // at the top of the scale stay fully visible.
                    el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double w = el.DesiredSize.Width;
                    double left = X(v) * e.NewSize.Width - w / 2;
                    left = Math.Max(0, Math.Min(e.NewSize.Width - w, left));
                    Canvas.SetLeft(el, left);
                    Canvas.SetTop(el, top);
                    overlay.Children.Add(el);
                }
            };
            return outer;
        }

    }
}

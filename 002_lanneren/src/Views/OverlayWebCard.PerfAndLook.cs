/*
 * Builds the overlay web card's performance and appearance settings panels and pushes each change
 * into live state. Each combo box maps its selected index into a parallel array of preference
 * values, stores the value in OverlayWebPrefs, and then reapplies it to every open tab or to the
 * WebView2 core returned by AnyCore. Theme changes repaint the start page's background image and
 * the corner radius of each tab chip. Tracking prevention and page colour scheme are written to a
 * core's profile, and any failure there is logged rather than thrown.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Graphics;
using Windows.System;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Point = Windows.Foundation.Point;

namespace lanneren.Views
{
    public sealed partial class OverlayWebCard : Microsoft.UI.Xaml.Controls.UserControl
    {
        private FrameworkElement PerfSection()
        {
            StackPanel panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(Hint("overlay_web_perf_hint"));

            // The item order must match this array, because the index the user picks is turned
            // back into a stored value. If the saved value is not in the list, IndexOf returns -1
            // and the box starts with nothing selected.
            string[] levels = { "off", "sleep", "close" };
            ComboBox saver = new ComboBox { Header = LangExtension.Get("overlay_web_perf_saver", "Unused tabs"), MinWidth = 320 };
            AutomationProperties.SetAutomationId(saver, "WebPerfSaver");
            foreach (string level in levels) saver.Items.Add(LangExtension.Get("overlay_web_perf_saver_" + level, null));
            saver.SelectedIndex = System.Array.IndexOf(levels, OverlayWebPrefs.Saver);
            saver.SelectionChanged += (_, _) =>
            {
                // Math.Max turns a -1 selection into the first entry, "off". The new mode is
                // pushed to every open tab right away.
                OverlayWebPrefs.Saver = levels[Math.Max(0, saver.SelectedIndex)];
                foreach (Tab t in _tabs) ApplyTabHandling(t);
            };
            panel.Children.Add(saver);

            // 0 means no limit. Labels from 1024 up are shown in GB with at most one decimal: 1536
            // gives "1.5 GB", 2048 gives "2 GB", and 800 stays "800 MB".
            int[] limits = { 0, 300, 500, 800, 1024, 1536, 2048 };
            ComboBox limit = new ComboBox { Header = LangExtension.Get("overlay_web_perf_limit", "Memory limit"), MinWidth = 320 };
            AutomationProperties.SetAutomationId(limit, "WebPerfLimit");
            foreach (int mb in limits) limit.Items.Add(mb == 0 ? LangExtension.Get("overlay_web_perf_limit_none", "No limit")
                : mb >= 1024 ? (mb / 1024.0).ToString("0.#") + " GB" : mb + " MB");
            // Unlike the saver box, an unknown saved limit falls back to index 0, which is "No
            // limit", so this box always starts with a selection.
            limit.SelectedIndex = Math.Max(0, System.Array.IndexOf(limits, OverlayWebPrefs.MemoryLimitMb));
            limit.SelectionChanged += (_, _) =>
            {
                OverlayWebPrefs.MemoryLimitMb = limits[Math.Max(0, limit.SelectedIndex)];
                foreach (Tab t in _tabs) ApplyLimit(t);
            };
            panel.Children.Add(limit);
            panel.Children.Add(Hint("overlay_web_perf_limit_hint"));

            panel.Children.Add(Switch("overlay_web_perf_idle", OverlayWebPrefs.EngineIdleOff,
                on => OverlayWebPrefs.EngineIdleOff = on));
            panel.Children.Add(Switch("overlay_web_perf_sharetabs", OverlayWebPrefs.SharedTabs,
                on => OverlayWebPrefs.SharedTabs = on));
            panel.Children.Add(Hint("overlay_web_perf_sharetabs_hint"));

            panel.Children.Add(Switch("overlay_web_perf_game", OverlayWebPrefs.GameYield,
                on => OverlayWebPrefs.GameYield = on));
            panel.Children.Add(Switch("overlay_web_perf_strict", OverlayWebPrefs.StrictTracking,
                on =>
                {
                    OverlayWebPrefs.StrictTracking = on;
                    // The setting is applied only through the one core that AnyCore returns. If it
                    // returns null, nothing changes until ApplyTracking is called again.
                    CoreWebView2 core = AnyCore();
                    if (core != null) ApplyTracking(core);
                }));
            panel.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_perf_memory", "Memory"),
                FontSize = 13,
                FontFamily = Res("SwFontSemiBold") as FontFamily,
                Foreground = Brush("SwFgBrush"),
                Margin = new Thickness(0, 6, 0, 0)
            });
            panel.Children.Add(Hint("overlay_web_perf_memory_hint"));
            StackPanel list = new StackPanel { Spacing = 2 };
            AutomationProperties.SetAutomationId(list, "WebPerfMemory");
            panel.Children.Add(list);
            _memoryList = list;
            Button refresh = new Button { Content = LangExtension.Get("overlay_web_perf_refresh", "Refresh"), Style = Res("SwGhostButton") as Style };
            refresh.Click += async (_, _) => await FillMemory(list);
            panel.Children.Add(refresh);
            _ = FillMemory(list);
            return panel;
        }

        /// <summary>
        /// Maps the on/off flag onto the profile's tracking prevention level, choosing Strict or
        /// Balanced with nothing in between. A failure is only logged, so a settings change never
        /// throws.
        /// </summary>
        private static void ApplyTracking(CoreWebView2 core)
        {
            try
            {
                core.Profile.PreferredTrackingPreventionLevel = OverlayWebPrefs.StrictTracking
                    ? CoreWebView2TrackingPreventionLevel.Strict : CoreWebView2TrackingPreventionLevel.Balanced;
            }
            catch (Exception ex) { CrashProbe.Line("OverlayWeb: ochrona przed sledzeniem: " + ex.Message); }
        }

        /// <summary>
        /// Below the WsChild threshold, the value is shifted right 20 bits, which divides by
        /// 1,048,576 and drops the remainder: 5,500,000 bytes gives "5 MB". At or above the
        /// threshold it shows gigabytes with one decimal: 1,610,612,736 bytes gives "1.5 GB".
        /// </summary>
        private static string Mb(long bytes) =>
            bytes < WsChild ? (bytes >> 20) + " MB" : (bytes / 1073741824.0).ToString("0.0") + " GB";

        private void ThemeChanged()
        {
            RequestedTheme = OverlayWebTheme.IsLight ? ElementTheme.Light : ElementTheme.Dark;
            PaintStartBackground();
            int r = OverlayWebTheme.Current.Radius;
            foreach (Tab t in _tabs)
                t.Chip.CornerRadius = new CornerRadius(r, r, Math.Min(4, r), Math.Min(4, r));
        }

        private void PaintStartBackground()
        {
            var theme = OverlayWebTheme.Current;
            // ImageDim is clamped to 0–90 before the percentage is inverted, so opacity stays
            // between 1.0 and 0.1. For example, a dim of 30 gives 0.7.
            double opacity = 1.0 - Math.Clamp(theme.ImageDim, 0, 90) / 100.0;
            try
            {
                string file = theme.Image;
                if (file == null || !System.IO.File.Exists(file))
                {
                    _start.Background = null;
                    _bgFile = null;
                    return;
                }
                // When the file is unchanged, only the opacity of the existing brush is updated,
                // so the image is not decoded again.
                if (file == _bgFile && _start.Background is ImageBrush old)
                {
                    old.Opacity = opacity;
                    return;
                }
                _bgFile = file;
                _start.Background = new ImageBrush
                {
                    ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(file)) { DecodePixelWidth = 1920 },
                    Stretch = Stretch.UniformToFill,
                    Opacity = opacity
                };
            }
            catch
            {
                // Any failure, such as an unreadable file or a bad URI, clears both the brush and
                // the cached file name. The next call therefore tries to load the image again
                // instead of taking the reuse path.
                _start.Background = null;
                _bgFile = null;
            }
        }

        private static void ApplyScheme(CoreWebView2 core)
        {
            try
            {
                CoreWebView2Profile profile = core.Profile;
                // Any stored value other than "dark" or "light" falls back to Auto.
                profile.PreferredColorScheme = OverlayWebPrefs.PageScheme switch
                {
                    "dark" => CoreWebView2PreferredColorScheme.Dark,
                    "light" => CoreWebView2PreferredColorScheme.Light,
                    _ => CoreWebView2PreferredColorScheme.Auto
                };
            }
            catch (Exception ex) { CrashProbe.Line("OverlayWeb: kolorystyka stron: " + ex.Message); }
        }

        private FrameworkElement LookSection()
        {
            StackPanel look = new StackPanel { Spacing = 10 };
            look.Children.Add(Hint("overlay_web_look_hint"));
            // The store link is left out in private mode.
            if (!_private) look.Children.Add(StoreButton("overlay_web_theme_store", "https://chromewebstore.google.com/category/themes", "WebThemeStore"));
            WrapPanel tiles = new WrapPanel();
            look.Children.Add(tiles);

            // The editor works on a copy of the current theme, so edits do not touch
            // OverlayWebTheme.Current directly. ThemeEditor holds this copy together with the
            // tiles and editor panels it fills.
            OverlayWebTheme.Data work = OverlayWebTheme.Copy(OverlayWebTheme.Current);
            StackPanel editor = new StackPanel { Spacing = 8 };
            Action later = null;
            var themeEditor = new ThemeEditor { work = work, owner = this, tiles = tiles, editor = editor };
            themeEditor.FillTiles();
            look.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_theme_edit", "Customize"),
                FontSize = 13,
                FontFamily = Res("SwFontSemiBold") as FontFamily,
                Foreground = Brush("SwFgBrush"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            // FillTiles runs before the heading and FillEditor after it, which places the theme
            // tiles above the "Customize" label and the editor controls below it.
            themeEditor.FillEditor();
            look.Children.Add(editor);

            string[] schemes = { "auto", "dark", "light" };
            ComboBox scheme = new ComboBox { Header = LangExtension.Get("overlay_web_scheme", "Page colors"), MinWidth = SettingsWindow.ControlMinWidth };
            AutomationProperties.SetAutomationId(scheme, "WebPageScheme");
            foreach (string s in schemes) scheme.Items.Add(LangExtension.Get("overlay_web_scheme_" + s, null));
            // As with the saver box, a saved scheme outside this array leaves the box with no
            // selection. The handler's Math.Max maps that case to "auto".
            scheme.SelectedIndex = System.Array.IndexOf(schemes, OverlayWebPrefs.PageScheme);
            scheme.SelectionChanged += (_, _) =>
            {
                OverlayWebPrefs.PageScheme = schemes[Math.Max(0, scheme.SelectedIndex)];
                CoreWebView2 core = AnyCore();
                if (core != null) ApplyScheme(core);
            };
            look.Children.Add(scheme);
            look.Children.Add(Hint("overlay_web_scheme_hint"));
            return look;
        }

    }
}

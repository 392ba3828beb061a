/*
 * Wires the event handlers and menus of a web overlay card. Media commands from the flyout and
 * from the player bar go through SendMedia for a tab that is captured when the handlers are built.
 * Memory-settings controls write straight into OverlayWebPrefs, and the memory list is refilled
 * through FillMemory. A static helper switches click-through on a browser's picture-in-picture
 * windows and records in PipLayered which windows it made layered, so undoing it can strip only
 * what it added. The nested ThemeEditor edits a working theme, previews each change at once and
 * commits it after a 600 ms timer that restarts on every change.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Views;
public sealed partial class OverlayWebCard : UserControl
{
    // Menu odtwarzacza budowane od nowa przy każdym otwarciu.
    private void FillMediaMenu(MenuFlyout menu)
    {
        // _mediaTab is read once into a local, so every handler below acts on the tab that was
        // current when the menu was built, even if _mediaTab changes before the click.
        menu.Items.Clear();
        var tab = _mediaTab;
        if (tab != null && tab.Media is { } media)
        {
            menu.Items.Add(Item("overlay_web_media_open", "\uE8A7", true, () => GoToTab(tab)));
            // The label and icon come from media.Playing at build time: a playing tab gets the
            // pause entry, a paused one the play entry, and both send the same "toggle" command.
            menu.Items.Add(Item(media.Playing ? "overlay_web_media_pause" : "overlay_web_media_play", media.Playing ? "\uE769" : "\uE768", true, () => SendMedia(tab, "toggle", 0d)));
            var core = tab.View?.CoreWebView2;
            var muted = core?.IsMuted ?? false;
            // The item is disabled when the tab has no CoreWebView2. The click sets the opposite
            // of the muted state read at build time, and PaintNav runs even if setting IsMuted
            // throws.
            menu.Items.Add(Item(muted ? "overlay_web_media_unmute" : "overlay_web_mute", muted ? "\uE767" : "\uE74F", core != null, () =>
            {
                try { core.IsMuted = !muted; }
                catch { }
                PaintNav();
            }));
            menu.Items.Add(Item("overlay_web_close_tab", "\uE711", true, () =>
            {
                // The index is looked up at click time because tabs can close or move after the
                // menu is built. If the tab is already gone, IndexOf gives -1 and nothing is
                // closed.
                var index = _tabs.IndexOf(tab);
                if (index >= 0) CloseTab(index);
            }));
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        var pinBar = new ToggleMenuFlyoutItem { Text = LangExtension.Get("overlay_web_media_bar", "Always show the player under the address bar"), IsChecked = OverlayWebPrefs.MediaBar };
        pinBar.Click += (_, _) =>
        {
            // The preference is global, so every card in Open, not just this one, gets its
            // _mediaKey emptied and its media area repainted.
            OverlayWebPrefs.MediaBar = pinBar.IsChecked;
            foreach (var card in Open)
            {
                card._mediaKey = "";
                card.PaintMedia();
            }
        };
        menu.Items.Add(pinBar);
        // IsEnabled follows MediaBar only as it was when the menu was built. Toggling pinBar does
        // not enable this item until the menu is rebuilt on its next opening.
        var onSource = new ToggleMenuFlyoutItem { Text = LangExtension.Get("overlay_web_media_bar_source", "Also on the tab that is playing"), IsChecked = OverlayWebPrefs.MediaBarOnSource, IsEnabled = OverlayWebPrefs.MediaBar };
        onSource.Click += (_, _) =>
        {
            OverlayWebPrefs.MediaBarOnSource = onSource.IsChecked;
            foreach (var card in Open)
            {
                card._mediaKey = "";
                card.PaintMedia();
            }
        };
        menu.Items.Add(onSource);
        menu.Items.Add(new MenuFlyoutSeparator());
        var autoSkip = new ToggleMenuFlyoutItem { Text = LangExtension.Get("overlay_web_media_autoskip", "Skip YouTube ads automatically when possible"), IsChecked = OverlayWebPrefs.AutoSkipAds };
        // This only stores the preference; unlike the two bar options, no card is repainted.
        autoSkip.Click += (_, _) => OverlayWebPrefs.AutoSkipAds = autoSkip.IsChecked;
        menu.Items.Add(autoSkip);
    }

    // Przyciski paska odtwarzacza dla zakładki, która gra.
    private void WireMediaBar(Tab tab, ButtonBase open, ButtonBase prev, ButtonBase toggle, ButtonBase next, RangeBase volume, ButtonBase skip, Button more)
    {
        // Every handler captures the tab passed in rather than reading _mediaTab, so a bar keeps
        // controlling its own tab.
        open.Click += (_, _) => GoToTab(tab);
        prev.Click += (_, _) => SendMedia(tab, "prev", 0d);
        toggle.Click += (_, _) => SendMedia(tab, "toggle", 0d);
        next.Click += (_, _) => SendMedia(tab, "next", 0d);
        volume.ValueChanged += (_, e) =>
        {
            // The raw slider value is kept on the tab and sent divided by 100: a value of 75 is
            // stored as 75 and sent as 0.75.
            tab.MediaVolume = e.NewValue;
            SendMedia(tab, "vol", e.NewValue / 100d);
        };
        skip.Click += (_, _) => SkipAdAsync(tab);
        more.Click += (_, _) => _mediaFlyout.ShowAt(more);
    }

    // Okno PiP przeglądarki (zawsze na wierzchu, nie potomne) przepuszcza kliknięcia albo przestaje.
    private static bool PipClickThrough(nint h, HashSet<uint> browsers, bool through)
    {
        // Windows owned by processes outside browsers, and hidden windows, are left untouched.
        GetWindowThreadProcessId(h, out uint pid);
        if (!browsers.Contains(pid) || !IsWindowVisible(h)) return true;
        long style = GetWindowLongPtr(h, GwlExStyle);
        // A window is skipped unless its extended style has bit 0x8 set and its style lacks
        // WsChild.
        if ((style & 0x8L) == 0L || (GetWindowLongPtr(h, GwlStyle) & WsChild) != 0L) return true;
        // Click-through is added only when the window is not already transparent. If it is not
        // layered either, it is recorded in PipLayered and made layered with alpha 255 before the
        // transparent bit is set.
        if (through && (style & WsExTransparent) == 0L)
        {
            if ((style & WsExLayered) == 0L)
            {
                PipLayered.Add(h);
                SetWindowLongPtr(h, GwlExStyle, (nint)(style | WsExLayered));
                SetLayeredWindowAttributes(h, 0u, 255, 2u);
            }
            SetWindowLongPtr(h, GwlExStyle, (nint)(style | WsExLayered | WsExTransparent));
            CrashProbe.Line("OverlayWeb: PiP przepuszcza kliknięcia");
        }
        else if (!through && (style & WsExTransparent) != 0L)
        {
            // Only the transparent bit is always removed. The layered bit is removed only when
            // PipLayered shows it was added here, so a window that was layered on its own stays
            // layered. Every path returns true.
            long restored = style & ~WsExTransparent;
            if (PipLayered.Remove(h)) restored &= ~WsExLayered;
            SetWindowLongPtr(h, GwlExStyle, (nint)restored);
        }
        return true;
    }

    // Zakładka nie zasypia, gdy jest widoczna, zablokowana, nagrywa albo gra dźwięk.
    private bool KeepsAwake(Tab t)
    {
        // For example, a tab that is hidden, unlocked and not capturing is kept awake only while
        // its document plays audio. A tab with no view or core counts as silent.
        if (!Visible(t) && !t.Locked && !t.Capture)
            return t.View?.CoreWebView2?.IsDocumentPlayingAudio ?? false;
        return true;
    }

    /// <summary>
    /// Memory runs on the thread pool, so the caller's thread is not held while the processes are
    /// measured.
    /// </summary>
    private static Task<Dictionary<int, long>> MeasureAsync(IReadOnlyList<CoreWebView2ProcessExtendedInfo> infos)
        => Task.Run(() => Memory(infos));

    /// <summary>
    /// Only renderer processes can match, and only when one of their frames has a top frame id
    /// equal to the page's FrameId.
    /// </summary>
    private static bool IsPageRenderer(CoreWebView2ProcessExtendedInfo info, CoreWebView2 core)
    {
        if (info.ProcessInfo.Kind == CoreWebView2ProcessKind.Renderer)
            return info.AssociatedFrameInfos.Any(f => TopFrameId(f) == core.FrameId);
        return false;
    }

    /// <summary>
    /// True when the frame's top frame id is one of the ids in keep.
    /// </summary>
    private static bool KeepsFrame(CoreWebView2FrameInfo f, HashSet<ulong> keep) => keep.Contains(TopFrameId(f));

    private void WireMemorySettings(ComboBox saver, string[] levels, ComboBox limit, int[] limits, ButtonBase refresh, StackPanel list)
    {
        saver.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared. The guard stops the lookup in
            // levels, which is read by the combo box's index and must stay in the same order as
            // its items.
            if (saver.SelectedIndex >= 0) OverlayWebPrefs.Saver = levels[saver.SelectedIndex];
        };
        limit.SelectionChanged += (_, _) =>
        {
            if (limit.SelectedIndex >= 0) OverlayWebPrefs.MemoryLimitMb = limits[limit.SelectedIndex];
        };
        refresh.Click += (_, _) => FillMemory(list);
    }

    private static void WireKeepSite(string site, CheckBox keep)
    {
        // IsChecked is nullable, so only an explicit true marks the site. Null is saved as false.
        keep.Click += (_, _) => OverlayWebPrefs.SetNoSleepSite(site, keep.IsChecked == true);
    }

    // Uśpienie zakładki z listy pamięci, po chwili lista liczy się od nowa.
    private void WireSleepTab(OverlayWebCard card, Tab t, CoreWebView2 core, ButtonBase sleep, StackPanel list)
    {
        sleep.Click += async (_, _) =>
        {
            // The tab is marked slept, hidden and relabelled before the freeze is awaited, so the
            // interface changes at once. The memory list is refilled only after the freeze
            // finishes and a 1.5 s delay has passed.
            t.Slept = true;
            if (t.View != null) t.View.Visibility = Visibility.Collapsed;
            card.PaintLabel(t);
            await Freeze(core);
            await Task.Delay(1500);
            FillMemory(list);
        };
    }

    private sealed partial class ThemeEditor
    {
        /// <summary>
        /// work is the theme being edited. later is created on first use by Changed and then
        /// reused.
        /// </summary>
        internal OverlayWebTheme.Data work;
        internal DispatcherQueueTimer later;
        internal OverlayWebCard owner;
        internal WrapPanel tiles;
        internal StackPanel editor;
        internal ComboBox scheme;
        internal string[] schemes;

        /// <summary>
        /// Select applies the theme from a second Copy, not from work itself. FillTiles runs after
        /// Apply because it highlights the tile whose Id matches OverlayWebTheme.Current.
        /// </summary>
        internal void Select(OverlayWebTheme.Data theme)
        {
            work = OverlayWebTheme.Copy(theme);
            OverlayWebTheme.Apply(OverlayWebTheme.Copy(work));
            FillTiles();
            FillEditor();
        }

        internal void Commit()
        {
            // Edits to "default" or to a preset are moved to Id "custom", so a preset is never
            // overwritten. The theme is saved only if a saved theme already has that Id, so a
            // "custom" work is applied but not stored.
            if (work.Id == "default" || OverlayWebTheme.Presets().Any(p => p.Id == work.Id))
            {
                work.Id = "custom";
                work.Name = LangExtension.Get("overlay_web_theme_custom", "Custom (not saved)");
            }
            OverlayWebTheme.Apply(OverlayWebTheme.Copy(work));
            if (OverlayWebPrefs.Themes().Any(t => t.Id == work.Id)) OverlayWebPrefs.SaveTheme(work);
            OverlayWebTheme.CleanImages();
        }

        // Podgląd od razu, zapis dopiero po 600 ms bez zmian.
        internal void Changed()
        {
            // The same rename as in Commit, so the preview already carries the custom Id.
            if (work.Id == "default" || OverlayWebTheme.Presets().Any(p => p.Id == work.Id))
            {
                work.Id = "custom";
                work.Name = LangExtension.Get("overlay_web_theme_custom", "Custom (not saved)");
            }
            OverlayWebTheme.Preview(work);
            later ??= owner.DispatcherQueue.CreateTimer();
            later.Interval = TimeSpan.FromMilliseconds(600);
            later.IsRepeating = false;
            // Removing the handler before adding it keeps exactly one subscription however often
            // Changed runs. Stop followed by Start restarts the countdown: edits at 0, 300 and 500
            // ms lead to one Commit at about 1100 ms.
            later.Tick -= OnLater;
            later.Tick += OnLater;
            later.Stop();
            later.Start();
        }

        /// <summary>
        /// Themes are matched by Id only, so a renamed or edited theme still counts as the one
        /// being worked on.
        /// </summary>
        internal bool IsWork(OverlayWebTheme.Data p) => p.Id == work.Id;

        private void OnLater(DispatcherQueueTimer t, object o) => Commit();

        internal FrameworkElement Tile(OverlayWebTheme.Data theme, bool own)
        {
            // The tile is a 92×52 miniature. A 16 px top row uses the Panel colour and the rest
            // uses the Page colour. A tab shape in the Card colour with an Accent underline sits
            // at the bottom left of the top row, and an Accent dot sits at the bottom right of the
            // page area.
            var preview = new Grid { Width = 92, Height = 52, CornerRadius = new CornerRadius(8) };
            preview.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
            preview.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            preview.Children.Add(new Border { Background = new SolidColorBrush(OverlayWebTheme.Parse(theme.Panel)) });
            var page = new Border { Background = new SolidColorBrush(OverlayWebTheme.Parse(theme.Page)) };
            Grid.SetRow(page, 1);
            preview.Children.Add(page);
            var tab = new Border
            {
                Width = 34, Height = 10, Margin = new Thickness(6, 5, 0, 0), CornerRadius = new CornerRadius(3, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(OverlayWebTheme.Parse(theme.Card)),
                BorderBrush = new SolidColorBrush(OverlayWebTheme.Parse(theme.Accent)), BorderThickness = new Thickness(0, 0, 0, 2)
            };
            preview.Children.Add(tab);
            var dot = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 8, 8),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(OverlayWebTheme.Parse(theme.Accent))
            };
            Grid.SetRow(dot, 1);
            preview.Children.Add(dot);
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(preview);
            stack.Children.Add(new TextBlock { Text = theme.Name, FontSize = 12, MaxWidth = 92, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush") });
            // The highlight compares against OverlayWebTheme.Current, not work, so it marks the
            // applied theme.
            bool current = theme.Id == OverlayWebTheme.Current.Id;
            var button = new Button
            {
                Content = stack, Padding = new Thickness(6), Margin = new Thickness(0, 0, 8, 8),
                Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(2),
                BorderBrush = current ? Brush("SwAccBrush") : new SolidColorBrush(Colors.Transparent),
                CornerRadius = new CornerRadius(10)
            };
            AutomationProperties.SetName(button, theme.Name);
            AutomationProperties.SetAutomationId(button, "WebTheme_" + theme.Id);
            button.Click += (_, _) => Pick(theme);
            // Only saved themes (own) get a context menu with a delete entry. Presets and the
            // custom tile get none.
            if (own)
            {
                var menu = new MenuFlyout();
                menu.Items.Add(Item("overlay_web_theme_delete", "\uE74D", true, () => Delete(theme)));
                button.ContextFlyout = menu;
            }
            return button;
        }

        internal void FillTiles()
        {
            tiles.Children.Clear();
            foreach (var preset in OverlayWebTheme.Presets()) tiles.Children.Add(Tile(preset, false));
            foreach (var saved in OverlayWebPrefs.Themes()) tiles.Children.Add(Tile(saved, true));
            // Presets come first, then saved themes. An unsaved "custom" theme gets a tile only
            // while it is current, and that tile cannot be deleted.
            if (OverlayWebTheme.Current.Id == "custom") tiles.Children.Add(Tile(OverlayWebTheme.Current, false));
        }
    }
}

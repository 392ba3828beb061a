/*
 * Builds a vertical list of hotkey rows under section headings, each row backed by a Slot that
 * pairs a getter and setter for one stored combination. Clicking a row's button makes that slot
 * the listening one, pauses the overlay and FPS hotkey services, and turns the next accepted key
 * press into a combination string through OverlayHotkeyCombo. Escape, focus loss, the clear button
 * or unloading ends listening. Ending or clearing re-registers the hotkeys, and Paint then
 * refreshes every row's label and clear button from the stored values.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Services;
using Windows.System;

namespace lanneren.Views
{
    /// <summary>
    /// Settings card for the overlay hotkeys: each row shows the current combination, starts
    /// listening for a new one on click and can clear it.
    /// </summary>
    public sealed class OverlayKeysCard : UserControl
    {
        /// <summary>
        /// One editable binding: Get and Set read and write the stored combination, Fallback goes
        /// to OverlayHotkeyCombo.Shown when the row is painted, and Bind and Clear are filled in by
        /// Row once the buttons exist.
        /// </summary>
        private sealed class Slot
        {
            public required string Id;
            public required string TitleKey;
            public required string TitleFallback;
            public required Func<string> Get;
            public required string Fallback;
            public required Action<string> Set;
            /// <summary>
            /// When true, Rebind also calls FpsSessionService.RebindHotkey; only the two FPS rows
            /// set it.
            /// </summary>
            public bool Fps;
            public Button Bind;
            public Button Clear;
        }

        /// <summary>
        /// The slot waiting for a key press, or null; since this single field holds it, at most one
        /// row listens at a time, and Paint and OnKey compare against it by reference.
        /// </summary>
        private Slot _listen;
        /// <summary>
        /// Rows in the order they were built; Paint walks this list to refresh every row.
        /// </summary>
        private readonly List<Slot> _slots = new();

        public OverlayKeysCard()
        {
            var root = new StackPanel { Spacing = 6 };
            root.Children.Add(DeckNote());

            Section(root, "overlay_keys_sec_overlay", "Overlay");
            // Slots whose Set calls SaveApp persist through OverlayPrefs on the App instance,
            // while the others assign static preference properties directly.
            Row(root, new Slot
            {
                Id = "hud",
                TitleKey = "overlay_keys_menu",
                TitleFallback = "Overlay menu",
                Get = () => AppKey(a => a.OverlayHudHotkey),
                Fallback = "Alt+I",
                Set = v => SaveApp("OverlayHudHotkey", v),
            });

            Section(root, "overlay_keys_sec_xh", "Crosshair");
            Row(root, new Slot
            {
                Id = "xh",
                TitleKey = "overlay_keys_xh_toggle",
                TitleFallback = "Crosshair: toggle",
                Get = () => AppKey(a => a.OverlayXhHotkey),
                Fallback = "Alt+C",
                Set = v => SaveApp("OverlayXhHotkey", v),
            });
            // The crosshair on and off slots use "-" as their fallback, the same value the clear
            // button stores.
            Row(root, new Slot
            {
                Id = "xhon",
                TitleKey = "overlay_keys_xh_on",
                TitleFallback = "Crosshair: on",
                Get = () => OverlayKeyPrefs.XhOn,
                Fallback = "-",
                Set = v => OverlayKeyPrefs.XhOn = v,
            });
            Row(root, new Slot
            {
                Id = "xhoff",
                TitleKey = "overlay_keys_xh_off",
                TitleFallback = "Crosshair: off",
                Get = () => OverlayKeyPrefs.XhOff,
                Fallback = "-",
                Set = v => OverlayKeyPrefs.XhOff = v,
            });

            Section(root, "overlay_keys_sec_fps", "FPS");
            Row(root, new Slot
            {
                Id = "fpslive",
                TitleKey = "overlay_keys_fps_live",
                TitleFallback = "FPS counter",
                Get = () => AppKey(a => a.FpsLiveHotkey),
                Fallback = "Alt+G",
                Set = v => SaveApp("FpsLiveHotkey", v),
                Fps = true,
            });
            Row(root, new Slot
            {
                Id = "fps",
                TitleKey = "overlay_keys_fps_measure",
                TitleFallback = "FPS counter with measurement",
                Get = () => AppKey(a => a.FpsMeasureHotkey),
                Fallback = "Alt+F",
                Set = v => SaveApp("FpsMeasureHotkey", v),
                Fps = true,
            });

            Section(root, "overlay_keys_sec_modules", "Modules");
            Row(root, new Slot
            {
                Id = "play",
                TitleKey = "overlay_keys_music_play",
                TitleFallback = "Music: play / pause",
                Get = () => OverlayMusicPrefs.PlayPauseKey,
                Fallback = "Alt+P",
                Set = v => OverlayMusicPrefs.PlayPauseKey = v,
            });
            Row(root, new Slot
            {
                Id = "next",
                TitleKey = "overlay_keys_music_next",
                TitleFallback = "Music: next",
                Get = () => OverlayMusicPrefs.NextKey,
                Fallback = "Alt+N",
                Set = v => OverlayMusicPrefs.NextKey = v,
            });
            Row(root, new Slot
            {
                Id = "prev",
                TitleKey = "overlay_keys_music_prev",
                TitleFallback = "Music: previous",
                Get = () => OverlayMusicPrefs.PreviousKey,
                Fallback = "Alt+B",
                Set = v => OverlayMusicPrefs.PreviousKey = v,
            });
            Row(root, new Slot
            {
                Id = "pins",
                TitleKey = "overlay_keys_pins",
                TitleFallback = "Images: show / hide",
                Get = () => OverlayPinPrefs.ToggleKey,
                Fallback = "Alt+O",
                Set = v => OverlayPinPrefs.ToggleKey = v,
            });
            Row(root, new Slot
            {
                Id = "pinset",
                TitleKey = "overlay_keys_pins_preset",
                TitleFallback = "Images: next preset",
                Get = () => OverlayPinPrefs.PresetKey,
                Fallback = "Alt+Shift+O",
                Set = v => OverlayPinPrefs.PresetKey = v,
            });
            Row(root, new Slot
            {
                Id = "mpro",
                TitleKey = "overlay_keys_mpro",
                TitleFallback = "Manual PRO",
                Get = () => OverlayManualProPrefs.Hotkey,
                Fallback = "Ctrl+Shift+P",
                Set = v => OverlayManualProPrefs.Hotkey = v,
            });

            Content = root;
            // Painting on Loaded, not in the constructor, reads the stored values each time the
            // card is shown.
            Loaded += (_, _) => Paint();
            // Leaving the view mid-listen would otherwise leave the global hotkeys paused;
            // EndListen resumes and rebinds them.
            Unloaded += (_, _) =>
            {
                if (_listen != null) EndListen();
            };
        }

        /// <summary>
        /// Returns "" when the running Application is not App or the picked value is null, so these
        /// getters never yield null.
        /// </summary>
        private static string AppKey(Func<App, string> pick)
        {
            if (Application.Current is not App app) return "";
            return pick(app) ?? "";
        }

        /// <summary>
        /// Does nothing when the running Application is not App; the key string names the setting
        /// handed to OverlayPrefs.SaveString.
        /// </summary>
        private static void SaveApp(string key, string value)
        {
            if (Application.Current is App app) OverlayPrefs.SaveString(app, key, value);
        }

        /// <summary>
        /// Banner at the top of the card: the icon column sizes to its glyph and the text column
        /// takes the remaining width.
        /// </summary>
        private static FrameworkElement DeckNote()
        {
            var res = Application.Current.Resources;
            var wrap = new Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)res["SwBgBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)res["SwTileBorderBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)res["SwRadiusS"],
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 4)
            };
            var g = new Grid { ColumnSpacing = 12 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icon = new FontIcon
            {
                Glyph = "\uE765",
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)res["SwAccBrush"],
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0)
            };
            g.Children.Add(icon);

            var text = new StackPanel { Spacing = 3 };
            text.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_streamdeck_title", "Stream Deck and macros"),
                Style = (Style)res["SwSetRowTitle"]
            });
            // With the empty fallback, the hint line shows no text when the language key is
            // missing.
            text.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_streamdeck_hint", ""),
                FontSize = 11,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)res["SwDimBrush"],
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            wrap.Child = g;
            return wrap;
        }

        /// <summary>
        /// Adds a small muted heading, localised by key with the given fallback, directly to the
        /// panel.
        /// </summary>
        private static void Section(Panel root, string key, string fallback)
        {
            root.Children.Add(new TextBlock
            {
                Text = LangExtension.Get(key, fallback),
                FontSize = 11,
                FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["SwFontSemiBold"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwMutedBrush"],
                Margin = new Thickness(2, 8, 0, 0)
            });
        }

        /// <summary>
        /// Lays out one row as title (stretching), bind button and clear button, then records the
        /// buttons on the slot and adds the slot to _slots.
        /// </summary>
        private void Row(Panel root, Slot slot)
        {
            var res = Application.Current.Resources;
            var g = new Grid { ColumnSpacing = 6, Padding = new Thickness(2, 2, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            g.Children.Add(new TextBlock
            {
                Text = LangExtension.Get(slot.TitleKey, slot.TitleFallback),
                Style = (Style)res["SwSetRowTitle"],
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            var bind = new Button
            {
                MinWidth = 108,
                Style = (Style)res["SwGhostButton"],
                VerticalAlignment = VerticalAlignment.Center
            };
            bind.Click += (_, _) => StartListen(slot);
            // Keys reach OnKey only while this button has focus, which is why StartListen focuses
            // it.
            bind.KeyDown += (_, e) => OnKey(slot, e);
            // Moving focus away cancels listening for this slot without storing anything.
            bind.LostFocus += (_, _) =>
            {
                if (_listen == slot) EndListen();
            };
            Grid.SetColumn(bind, 1);
            g.Children.Add(bind);

            var clear = new Button
            {
                Width = 32,
                Height = 32,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                Style = (Style)res["SwGhostButton"],
                VerticalAlignment = VerticalAlignment.Center,
                Content = new FontIcon
                {
                    Glyph = "\uE74D",
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 13,
                    IsHitTestVisible = false
                }
            };
            ToolTipService.SetToolTip(clear, OverlayHotkeyCombo.ClearTip());
            // Clear stores "-"; when this slot was listening, EndListen already rebinds and
            // repaints, so only the other branch does both itself.
            clear.Click += (_, _) =>
            {
                slot.Set("-");
                if (_listen == slot) EndListen();
                else
                {
                    Rebind(slot);
                    Paint();
                }
            };
            Grid.SetColumn(clear, 2);
            g.Children.Add(clear);

            // Kept on the slot so Paint can later change the button text and the clear button's
            // visibility.
            slot.Bind = bind;
            slot.Clear = clear;
            _slots.Add(slot);
            root.Children.Add(g);
        }

        /// <summary>
        /// For the listening slot the bind button shows the press prompt and the clear button
        /// collapses; every other slot shows Shown(combo, fallback) and hides clear when
        /// IsOff(combo). For example, right after clicking the "hud" row, that row reads "Press a
        /// key…" with no clear button while the other rows keep their combinations.
        /// </summary>
        private void Paint()
        {
            var press = LangExtension.Get("hotkey_press", "Press a key…");
            foreach (var s in _slots)
            {
                var combo = s.Get();
                var listening = ReferenceEquals(_listen, s);
                if (s.Bind != null) s.Bind.Content = listening ? press : OverlayHotkeyCombo.Shown(combo, s.Fallback);
                if (s.Clear != null) s.Clear.Visibility = listening || OverlayHotkeyCombo.IsOff(combo) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// _listen is set before Paint so the prompt appears, the services are paused so pressing
        /// an already registered combination is recorded here instead of triggering it, and the
        /// button is focused last so its KeyDown fires.
        /// </summary>
        private void StartListen(Slot slot)
        {
            _listen = slot;
            OverlayHudService.PauseHotkeys(true);
            FpsSessionService.PauseHotkey(true);
            Paint();
            slot.Bind?.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// _listen is cleared before Paint so the row shows its stored combination again; called
        /// with nothing listening it only resumes the services and repaints.
        /// </summary>
        private void EndListen()
        {
            var slot = _listen;
            _listen = null;
            OverlayHudService.PauseHotkeys(false);
            FpsSessionService.PauseHotkey(false);
            if (slot != null) Rebind(slot);
            Paint();
        }

        /// <summary>
        /// Overlay hotkeys are re-registered on every change, the FPS session hotkey only for slots
        /// marked Fps.
        /// </summary>
        private static void Rebind(Slot slot)
        {
            OverlayHudService.RebindHotkeys();
            if (slot.Fps) FpsSessionService.RebindHotkey();
        }

        /// <summary>
        /// Key presses are ignored unless this slot is listening. Escape cancels without storing. A
        /// press that TryFromRouted rejects returns early, leaving listening on and the event
        /// unhandled. An accepted press is formatted and stored through Set before EndListen, so
        /// the Rebind inside EndListen registers the new value.
        /// </summary>
        private void OnKey(Slot slot, KeyRoutedEventArgs e)
        {
            if (!ReferenceEquals(_listen, slot)) return;
            if (e.Key == VirtualKey.Escape)
            {
                EndListen();
                e.Handled = true;
                return;
            }
            if (!OverlayHotkeyCombo.TryFromRouted(e, out var mods, out var vk)) return;
            slot.Set(OverlayHotkeyCombo.Format(mods, vk));
            e.Handled = true;
            EndListen();
        }
    }
}

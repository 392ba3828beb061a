/*
 * Builds the list of saved crosshair presets inside a StackPanel, as either full rows with a wrap
 * of labelled buttons or compact rows whose secondary actions sit in a flyout menu. Apply, delete
 * and overwrite go to caller callbacks keyed by preset id, while copying the code and binding
 * shortcuts are handled here. Shortcut capture is a small state machine shared by all rows through
 * one static field: a click starts listening, a key press finishes it, and Escape or losing focus
 * cancels it. Global overlay and FPS hotkeys are paused while listening and resumed on finish or
 * cancel.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Windows.System;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    internal static class XhPresetUi
    {
        /// <summary>
        /// Id of the preset whose key button is capturing a shortcut, or null when none is. Being
        /// static, it holds one id at a time, and CancelBind and FinishBind return early for any
        /// row whose id does not match it.
        /// </summary>
        private static string _listenId;

        /// <summary>
        /// Clears host and rebuilds every row from the store, so calling it again refreshes the
        /// list. Rows follow the order returned by All(). Each callback receives the preset id, not
        /// the preset itself.
        /// </summary>
        public static void Fill(StackPanel host, Action<string> apply, Action<string> delete, Action<string> overwrite, bool compact = false)
        {
            host.Children.Clear();
            foreach (var preset in OverlayXhPresetStore.All())
            {
                // Captured by the button lambdas below so each one acts on this row's preset.
                var id = preset.Id;
                if (compact) host.Children.Add(CompactRow(preset, apply, delete, overwrite));
                else
                {
                // Column 0 is a fixed 32-pixel thumbnail slot, and column 1 takes the remaining
                // width for the name, offsets and buttons.
                var grid = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var thumb = new XhThumb();
                thumb.Draw(preset);
                var thumbHost = new Viewbox { Width = 32, Height = 32, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Child = thumb };
                var name = new TextBlock { Text = preset.Name, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
                // Offsets use XhMeasure.Text, the same format as the compact row.
                var info = new TextBlock
                {
                    Text = "X " + XhMeasure.Text(preset.OffX) + "   Y " + XhMeasure.Text(preset.OffY),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Application.Current.Resources["SwMutedBrush"] as Brush,
                    TextWrapping = TextWrapping.NoWrap,
                };
                // Text that is restored when a capture is cancelled or rejected. It is computed
                // once when the row is built and never updated, so after a successful bind a later
                // cancelled capture shows the shortcut the row was built with.
                var bindLabel = BindLabel(preset);
                var (keyBtn, bindText) = IconButton("key", bindLabel);
                ToolTipService.SetToolTip(keyBtn, LangExtension.Get("overlay_xh_preset_bind", "Shortcut"));
                // Click starts capture, and BeginBind focuses this button so the following KeyDown
                // reaches it. KeyDown then completes the capture, and LostFocus abandons it.
                keyBtn.Click += (_, _) => BeginBind(bindText, id, bindLabel);
                keyBtn.KeyDown += (_, e) => FinishBind(bindText, id, bindLabel, e);
                keyBtn.LostFocus += (_, _) => CancelBind(bindText, id, bindLabel);
                Button clearBtn = null;
                // The remove button is added only when the stored hotkey parses. The parsed values
                // are discarded.
                if (OverlayHotkeyCombo.TryParse(preset.Hotkey, out _, out _))
                {
                    var (unbindBtn, _) = IconButton("unbind", LangExtension.Get("overlay_xh_bind_clear", "Remove shortcut"));
                    clearBtn = unbindBtn;
                    // Clearing re-registers the global hotkeys so the removed combination stops
                    // firing. The row is updated in place, resetting the label and hiding the
                    // button, without rebuilding the list.
                    clearBtn.Click += (_, _) =>
                    {
                        OverlayXhPresetStore.ClearHotkey(id);
                        OverlayHudService.RebindHotkeys();
                        bindText.Text = LangExtension.Get("overlay_xh_preset_bind", "Shortcut");
                        clearBtn.Visibility = Visibility.Collapsed;
                    };
                }
                // The button's own label doubles as the restore text, so it returns to this
                // wording after the "Copied" message.
                var copyLabel = LangExtension.Get("overlay_xh_preset_copy", "Copy code");
                var (copyBtn, copyText) = IconButton("copy", copyLabel);
                copyBtn.Click += (_, _) => CopyCode(copyText, preset, copyLabel);
                var (useBtn, _) = IconButton("use", LangExtension.Get("overlay_xh_preset_use", "Use"));
                var (overwriteBtn, _) = IconButton("overwrite", LangExtension.Get("overlay_xh_preset_overwrite", "Overwrite"));
                ToolTipService.SetToolTip(overwriteBtn, LangExtension.Get("overlay_xh_preset_overwrite_tip", "Replace this crosshair with the current settings"));
                var (delBtn, _) = IconButton("trash", LangExtension.Get("overlay_xh_preset_delete", "Delete"));
                useBtn.Click += (_, _) => apply(id);
                overwriteBtn.Click += (_, _) => overwrite(id);
                delBtn.Click += (_, _) => delete(id);
                // Buttons are added in a fixed order: use, overwrite, copy, delete, key, then
                // remove shortcut when present.
                var actions = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch };
                actions.Children.Add(useBtn);
                actions.Children.Add(overwriteBtn);
                actions.Children.Add(copyBtn);
                actions.Children.Add(delBtn);
                actions.Children.Add(keyBtn);
                if (clearBtn != null) actions.Children.Add(clearBtn);
                var textCol = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
                var namePane = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
                namePane.Children.Add(name);
                textCol.Children.Add(namePane);
                textCol.Children.Add(info);
                textCol.Children.Add(actions);
                // textCol goes to column 1, and thumbHost stays in the default column 0.
                Grid.SetColumn(textCol, 1);
                grid.Children.Add(thumbHost);
                grid.Children.Add(textCol);
                host.Children.Add(grid);
                }
            }
        }

        /// <summary>
        /// Lays out three columns: a 32-wide thumbnail slot with a 28-pixel Viewbox, a stretching
        /// name-and-offset stack, and an auto-width action strip. Only the shortcut, use and "more"
        /// buttons are visible. Overwrite, copy, remove shortcut and delete go into a flyout that
        /// is built anew on every click of "more".
        /// </summary>
        private static Grid CompactRow(OverlayXhPreset preset, Action<string> apply, Action<string> delete, Action<string> overwrite)
        {
            var id = preset.Id;
            var grid = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(4, 4, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var thumb = new XhThumb();
            thumb.Draw(preset);
            grid.Children.Add(new Viewbox { Width = 28, Height = 28, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Child = thumb });
            var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(new TextBlock
            {
                Text = preset.Name,
                FontSize = 13,
                FontFamily = Application.Current.Resources["SwFontSemiBold"] as FontFamily,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var offsetText = "X " + XhMeasure.Text(preset.OffX) + "   Y " + XhMeasure.Text(preset.OffY);
            var offset = new TextBlock { Text = offsetText, FontSize = 11, Foreground = Application.Current.Resources["SwMutedBrush"] as Brush, TextWrapping = TextWrapping.NoWrap };
            label.Children.Add(offset);
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            var bindLabel = BindLabel(preset);
            var (keyBtn, bindText) = IconButton("key", bindLabel);
            // Clears the right and bottom margin that IconButton adds for the wrap layout, because
            // the action StackPanel's Spacing handles the gaps here.
            keyBtn.Margin = new Thickness(0);
            ToolTipService.SetToolTip(keyBtn, LangExtension.Get("overlay_xh_preset_bind", "Shortcut"));
            keyBtn.Click += (_, _) => BeginBind(bindText, id, bindLabel);
            keyBtn.KeyDown += (_, e) => FinishBind(bindText, id, bindLabel, e);
            keyBtn.LostFocus += (_, _) => CancelBind(bindText, id, bindLabel);
            var (useBtn, _) = IconButton("use", LangExtension.Get("overlay_xh_preset_use", "Use"));
            useBtn.Margin = new Thickness(0);
            useBtn.Click += (_, _) => apply(id);
            var more = new Button
            {
                Content = new FontIcon { Glyph = "\uE712", FontSize = 12 },
                Width = 30,
                Height = 26,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                Style = (Style)Application.Current.Resources["SwGhostButton"],
            };
            ToolTipService.SetToolTip(more, LangExtension.Get("fps_hist_more", "More actions"));
            AutomationProperties.SetName(more, LangExtension.Get("fps_hist_more", "More actions"));
            more.Click += (_, _) =>
            {
                // Built on each click, so the remove-shortcut item is decided by preset.Hotkey at
                // the moment the menu opens.
                var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
                // The custom presenter style is applied only if the resource exists and is a
                // Style; otherwise the default look is kept.
                if (Application.Current.Resources.TryGetValue("SwFlyoutPresenter", out var submitMenuPresenter)
                    && submitMenuPresenter is Style submitMenuStyle)
                    menu.MenuFlyoutPresenterStyle = submitMenuStyle;
                menu.Items.Add(MenuItem(LangExtension.Get("overlay_xh_preset_overwrite", "Overwrite"), "\uE72C", () => overwrite(id),
                    LangExtension.Get("overlay_xh_preset_overwrite_tip", "Replace this crosshair with the current settings")));
                // This layout has no copy button label, so the "Copied" feedback appears in the
                // offset line and reverts to offsetText.
                menu.Items.Add(MenuItem(LangExtension.Get("overlay_xh_preset_copy", "Copy code"), "\uE8C8", () => CopyCode(offset, preset, offsetText), null));
                if (OverlayHotkeyCombo.TryParse(preset.Hotkey, out _, out _))
                    menu.Items.Add(MenuItem(LangExtension.Get("overlay_xh_bind_clear", "Remove shortcut"), "\uE711", () =>
                    {
                        OverlayXhPresetStore.ClearHotkey(id);
                        OverlayHudService.RebindHotkeys();
                        bindText.Text = LangExtension.Get("overlay_xh_preset_bind", "Shortcut");
                    }, null));
                var divider = new MenuFlyoutSeparator();
                if (Application.Current.Resources.TryGetValue("SwFlyoutSeparator", out var submitDivider)
                    && submitDivider is Style submitDividerStyle)
                    divider.Style = submitDividerStyle;
                menu.Items.Add(divider);
                menu.Items.Add(MenuItem(LangExtension.Get("overlay_xh_preset_delete", "Delete"), "\uE74D", () => delete(id), null));
                menu.ShowAt(more);
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(keyBtn);
            actions.Children.Add(useBtn);
            actions.Children.Add(more);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);
            return grid;
        }

        /// <summary>
        /// Builds a flyout item with a font-glyph icon, an optional resource style, and a tooltip
        /// only when tip is not null. The click calls the supplied action.
        /// </summary>
        private static MenuFlyoutItem MenuItem(string text, string glyph, Action click, string tip)
        {
            var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
            if (Application.Current.Resources.TryGetValue("SwFlyoutItem", out var submitItem)
                && submitItem is Style submitStyle)
                item.Style = submitStyle;
            if (tip != null) ToolTipService.SetToolTip(item, tip);
            item.Click += (_, _) => click();
            return item;
        }

        /// <summary>
        /// Returns the generic "Shortcut" text when the stored hotkey is empty or does not parse.
        /// Otherwise it passes the raw hotkey to Display as both arguments.
        /// </summary>
        private static string BindLabel(OverlayXhPreset preset)
        {
            if (!OverlayHotkeyCombo.TryParse(preset.Hotkey, out _, out _))
                return LangExtension.Get("overlay_xh_preset_bind", "Shortcut");
            return OverlayHotkeyCombo.Display(preset.Hotkey, preset.Hotkey);
        }

        /// <summary>
        /// Returns the label along with the button so callers can change the text later, for
        /// example to a capture prompt or "Copied". The icon is loaded from
        /// "overlay/&lt;icon&gt;.png" at size 24, drawn at 12x12, and excluded from hit testing so
        /// clicks land on the button.
        /// </summary>
        private static (Button Button, TextBlock Text) IconButton(string icon, string text)
        {
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, FontSize = 11, TextWrapping = TextWrapping.NoWrap };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new Microsoft.UI.Xaml.Controls.Image
            {
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
                Source = EmbeddedAssets.GetBitmap("overlay/" + icon + ".png", 24),
            });
            content.Children.Add(label);
            var button = new Button
            {
                Content = content,
                Height = 26,
                MinHeight = 0,
                MinWidth = 0,
                Padding = new Thickness(7, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 4),
                Style = (Style)Application.Current.Resources["SwGhostButton"],
            };
            return (button, label);
        }

        /// <summary>
        /// restore is unused here and exists only to match CancelBind and FinishBind. The id is
        /// recorded first so the KeyDown and LostFocus handlers accept events from this row. Both
        /// hotkey services are paused so the combination being pressed is not handled as an
        /// existing shortcut during capture.
        /// </summary>
        private static void BeginBind(TextBlock label, string id, string restore)
        {
            _listenId = id;
            label.Text = LangExtension.Get("hotkey_press", "Press a key…");
            OverlayHudService.PauseHotkeys(true);
            FpsSessionService.PauseHotkey(true);
            DependencyObject parent = label;
            // Walks up from the label to the nearest Button ancestor, or to the root if there is
            // none, so the enclosing button can be focused.
            while (parent != null && parent is not Button)
                parent = VisualTreeHelper.GetParent(parent);
            if (parent is Button button) button.Focus(FocusState.Programmatic);
        }

        private static void CancelBind(TextBlock label, string id, string restore)
        {
            // Ignores any row that is not listening. For example, the LostFocus that follows a
            // successful FinishBind finds _listenId already null, so the new label stays.
            if (_listenId != id) return;
            _listenId = null;
            label.Text = restore;
            OverlayHudService.PauseHotkeys(false);
            FpsSessionService.PauseHotkey(false);
        }

        private static void FinishBind(TextBlock label, string id, string restore, KeyRoutedEventArgs e)
        {
            if (_listenId != id) return;
            // Escape cancels the capture and cannot itself be bound.
            if (e.Key == VirtualKey.Escape)
            {
                CancelBind(label, id, restore);
                e.Handled = true;
                return;
            }
            // If no combination can be read from the event, or the application is not App, the
            // method returns with _listenId still set and hotkeys still paused, so the next key
            // press tries again.
            if (!OverlayHotkeyCombo.TryFromRouted(e, out uint mods, out uint vk)
                || Application.Current is not App app)
                return;
            var hotkey = OverlayHotkeyCombo.Format(mods, vk);
            // Listening ends before the store call, so any later LostFocus on this button no
            // longer cancels.
            _listenId = null;
            // A rejected combination shows "Already used" for 1200 ms and then reverts to restore.
            // A one-shot effect comes from the timer stopping itself on its first tick.
            if (!OverlayXhPresetStore.TrySetHotkey(app, id, hotkey))
            {
                label.Text = LangExtension.Get("overlay_xh_bind_taken", "Already used");
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    label.Text = restore;
                };
                timer.Start();
            }
            else
            {
                // Shows the raw Format output, not the Display form that BindLabel uses when rows
                // are rebuilt.
                label.Text = hotkey;
                OverlayHudService.RebindHotkeys();
            }
            // Both services are resumed whether the bind succeeded or was rejected.
            OverlayHudService.PauseHotkeys(false);
            FpsSessionService.PauseHotkey(false);
            e.Handled = true;
        }

        /// <summary>
        /// Returns silently and leaves the label unchanged if either the export or the clipboard
        /// copy fails. On success it shows "Copied" for 1200 ms before restoring the given text.
        /// </summary>
        private static void CopyCode(TextBlock label, OverlayXhPreset preset, string restore)
        {
            if (!OverlayXhCode.TryExport(preset, out var code)
                || !OptimizeMessageWindow.TryCopyToClipboard(code))
                return;
            label.Text = LangExtension.Get("overlay_xh_code_copied", "Copied");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                label.Text = restore;
            };
            timer.Start();
        }
    }
}

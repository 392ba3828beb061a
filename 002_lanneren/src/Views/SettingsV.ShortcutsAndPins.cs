/*
 * Builds and maintains parts of the settings page: the clickable tiles for choosing the
 * tool-shortcut icon style, the page's startup and load wiring, and the panel that chooses which
 * cockpit actions are pinned to the tray. On load, the page copies the app's current values into
 * its controls while `_syncing` is set, so that those assignments are not treated as user edits.
 * Slower or less urgent work (the autostart check, rebuilding the tray-pin rows, jumping to a
 * requested section) is queued at low priority on the dispatcher. Subscriptions to the navigation
 * shell are attached in `BindNavShell` and removed on unload, so the page holds at most one shell
 * subscription at a time.
 */
#nullable enable
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using H.NotifyIcon;
using lanneren.Core;
using lanneren.Services;
using lanneren.Properties.Langs;

namespace lanneren.Views
{
    public sealed partial class SettingsV : UserControl
    {

        // ===== Shortcut icon style kafle (Ustawienia -> Wygląd) =====
        private readonly List<(string Style, Border Tile, FontIcon Pick)> _shortcutTiles = new();

        private void BuildShortcutIconTiles()
        {
            // Builds the tiles at most once; it returns early while the grid does not exist yet or
            // once any tile has been created.
            if (ShortcutIconTilesGrid == null || _shortcutTiles.Count > 0) return;
            string[] order = lanneren.Core.ToolShortcut.Styles;
            for (int i = 0; i < order.Length; i++)
            {
                string style = order[i];
                var grid = new StackPanel { Orientation = Orientation.Horizontal,
                    Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                // Each tile previews the same set of icons drawn in its own style; an icon whose
                // file is missing is skipped, so a swatch can show fewer icons or none.
                foreach (string id in ShortcutPreviewIds)
                {
                    string ico = lanneren.Core.ToolShortcut.IconPath(id, style);
                    if (!System.IO.File.Exists(ico)) continue;
                    grid.Children.Add(new Image { Width = 32, Height = 32,
                        Source = IcoFrame(ico, 64) });
                }
                var swatch = new Border { Height = 60, CornerRadius = new CornerRadius(6),
                    Child = grid,
                    Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0, 0),
                        EndPoint = new Windows.Foundation.Point(0, 1),
                        GradientStops =
                        {
                            new Microsoft.UI.Xaml.Media.GradientStop { Color = Microsoft.UI.ColorHelper.FromArgb(255, 24, 44, 78), Offset = 0 },
                            new Microsoft.UI.Xaml.Media.GradientStop { Color = Microsoft.UI.ColorHelper.FromArgb(255, 10, 14, 28), Offset = 1 },
                        },
                    } };
                var label = new TextBlock { Text = LangExtension.Get("settings_shortcut_style_" + style, style),
                    Style = Application.Current.Resources["SwSetRowTitle"] as Style,
                    FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center };
                var pick = new FontIcon { Glyph = "\uE73E", FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Application.Current.Resources["SwAccBrush"] as Microsoft.UI.Xaml.Media.Brush };
                var bar = new Grid { Margin = new Thickness(2, 7, 2, 1), ColumnSpacing = 4 };
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(pick, 1);
                bar.Children.Add(label);
                bar.Children.Add(pick);
                var inner = new StackPanel();
                inner.Children.Add(swatch);
                inner.Children.Add(bar);
                var tile = new Border { CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(5), BorderThickness = new Thickness(1),
                    Background = Application.Current.Resources["SwCardHiBrush"] as Microsoft.UI.Xaml.Media.Brush,
                    Child = inner };
                // The tile is wrapped in a `Button` so it can be clicked, and it gets an
                // accessible name and an automation id that are unique per style.
                var btn = new Button
                {
                    Style = Resources["SettingsThemeTile"] as Style,
                    Content = tile,
                };
                AutomationProperties.SetName(btn, label.Text);
                AutomationProperties.SetAutomationId(btn, "ShortcutIconStyle-" + style);
                // `style` is a fresh local on each loop pass, so each handler captures its own
                // style name.
                btn.Click += async (_, _) => await PickShortcutStyleAsync(style);
                _shortcutTiles.Add((style, tile, pick));
                ShortcutIconTilesGrid.Children.Add(btn);
            }
            // The first layout uses one column per style, which puts every tile in a single row;
            // `ShortcutIconTilesGrid_SizeChanged` later switches this to 4 or 2 columns.
            LayoutShortcutTiles(lanneren.Core.ToolShortcut.Styles.Length);
            PaintShortcutTiles();
        }

        // Klatka .ico najbliższa 'want' px (fallback: cały plik). Style są kolorowe — nie przemalowujemy.
        private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage IcoFrame(string path, int want)
        {
            var img = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            try
            {
                // Reads the standard ICO layout: the image count is a 16-bit value at offset 4,
                // and 16-byte directory entries start at offset 6. Each entry has the width in its
                // first byte, the data length at +8 and the data offset at +12.
                byte[] data = System.IO.File.ReadAllBytes(path);
                int count = BitConverter.ToUInt16(data, 4);
                int best = 0, bestSize = -1;
                for (int i = 0; i < count; i++)
                {
                    // A width byte of 0 means 256 px. The entry closest to `want` wins, and on a
                    // tie the earlier entry is kept. For example, with frames 16, 32, 48 and 256
                    // and `want` 64, the distances are 48, 32, 16 and 192, so the 48 px frame is
                    // chosen.
                    int s = data[6 + 16 * i] == 0 ? 256 : data[6 + 16 * i];
                    if (bestSize < 0 || Math.Abs(s - want) < Math.Abs(bestSize - want))
                    { best = i; bestSize = s; }
                }
                int len = BitConverter.ToInt32(data, 6 + 16 * best + 8);
                int off = BitConverter.ToInt32(data, 6 + 16 * best + 12);
                // The stream covers only the chosen frame's bytes, and those bytes are handed
                // straight to the bitmap decoder.
                using var png = new MemoryStream(data, off, len);
                img.SetSource(png.AsRandomAccessStream());
            }
            catch { img.UriSource = new Uri(path); }
            return img;
        }

        private async Task PickShortcutStyleAsync(string style)
        {
            // Clicking the style that is already active does nothing, so the shortcut is not
            // regenerated.
            if (lanneren.Core.ToolShortcut.Style == style) return;
            lanneren.Core.ToolShortcut.Style = style;
            // Tiles are repainted before the await, so the new selection shows at once while
            // `EnsureFreshAsync` regenerates the "openini" shortcut with `force: true`.
            PaintShortcutTiles();
            await lanneren.Core.ToolShortcut.EnsureFreshAsync("openini", force: true);
        }

        private void PaintShortcutTiles()
        {
            string cur = lanneren.Core.ToolShortcut.Style;
            var res = Application.Current.Resources;
            foreach (var (style, tile, pick) in _shortcutTiles)
            {
                bool on = style == cur;
                // The selected tile gets a 2 px accent border with 4 px padding; the other tiles
                // get 1 px and 5 px. Border plus padding is 6 px in both cases, so the content
                // does not shift when the selection moves.
                tile.BorderBrush = res[on ? "SwAccBrush" : "SwTileBorderBrush"] as Microsoft.UI.Xaml.Media.Brush;
                tile.BorderThickness = new Thickness(on ? 2 : 1);
                tile.Padding = new Thickness(on ? 4 : 5);
                pick.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ShortcutIconTilesGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A width of 0 is ignored. Grids at least 630 px wide get 4 columns and narrower ones
            // get 2.
            if (e.NewSize.Width > 0)
                LayoutShortcutTiles(e.NewSize.Width >= 630 ? 4 : 2);
        }

        private void LayoutShortcutTiles(int columns)
        {
            // Returns early when the column count is unchanged, so repeated size changes do not
            // rebuild the grid definitions.
            if (columns == _shortcutTileColumns) return;
            _shortcutTileColumns = columns;

            ShortcutIconTilesGrid.ColumnDefinitions.Clear();
            ShortcutIconTilesGrid.RowDefinitions.Clear();
            for (int c = 0; c < columns; c++)
                ShortcutIconTilesGrid.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Ceiling division by the column count. For example, 6 tiles in 4 columns gives (6 +
            // 3) / 4 = 2 rows.
            int rowCount = (_shortcutTiles.Count + columns - 1) / columns;
            for (int r = 0; r < rowCount; r++)
                ShortcutIconTilesGrid.RowDefinitions.Add(
                    new RowDefinition { Height = GridLength.Auto });

            // Children are placed in reading order. With 4 columns, child 5 goes to column 5 % 4 =
            // 1 and row 5 / 4 = 1.
            for (int i = 0; i < ShortcutIconTilesGrid.Children.Count; i++)
            {
                Grid.SetColumn((FrameworkElement)ShortcutIconTilesGrid.Children[i], i % columns);
                Grid.SetRow((FrameworkElement)ShortcutIconTilesGrid.Children[i], i / columns);
            }
        }

        private readonly List<ThemeTile> _themeTiles = new();
        /// <summary>
        /// Theme shown as selected until `SettingLoad` applies the app's theme, or "onyx" when
        /// appearance cannot be customized.
        /// </summary>
        private string _selectedTheme = "onyx";
        private string _profilesBusyId = "";
        private readonly LicenseUiStamp _licenseStamp = new();

        public SettingsV()
        {
            // `_syncing` stays set while XAML initializes and the language index is assigned, so
            // the selection-change handling sees these as the page syncing itself and not as the
            // user picking a language.
            _syncing = true;
            InitializeComponent();

            var app = (App)Application.Current;
            ChooseLanguage.SelectedIndex = AppLanguage.IsPolish(app.language) ? 1 : 0;
            _syncing = false;

            app.LicenseUiChanged += (_, _) => QueueLicenseUiRefresh();
            app.OptimizeStepUiChanged += OnOptimizeStepUi;
            // Windows autostart changed elsewhere (Home's cockpit, the support guide) or at the start: the page reads its values again.
            app.AutostartUiChanged += OnSettingsChanged;

            // Reacts to this control's own `Visibility` changes, so the page re-syncs each time it
            // is shown again without being reloaded.
            RegisterPropertyChangedCallback(UIElement.VisibilityProperty, OnSettingsVisibilityChanged);
            HookAppearance();

            Loaded += SettingsV_Loaded;
            Unloaded += SettingsV_Unloaded;
        }

        private static App? AppCurrent => Application.Current as App;
        private void SettingsV_Loaded(object sender, RoutedEventArgs e) => BindNavShell();
        private void SettingsV_Unloaded(object sender, RoutedEventArgs e)
        {
            // Only the shell subscription is released here; `BindNavShell` attaches it again on
            // the next load.
            if (_navShell == null) return;
            _navShell.NavCollapsedChanged -= OnShellNavCollapsed;
            _navShell = null;
        }

        private void BindNavShell()
        {
            var mw = App.ResolveMainWindow();
            if (mw == null) return;
            // Binding to the same shell again is a no-op, which avoids subscribing the handler
            // twice when both `Loaded` and `SettingLoad` call this method.
            if (ReferenceEquals(_navShell, mw.AppShell)) return;
            if (_navShell != null) _navShell.NavCollapsedChanged -= OnShellNavCollapsed;
            _navShell = mw.AppShell;
            _navShell.NavCollapsedChanged += OnShellNavCollapsed;
            // Applies the shell's current collapsed state right away, because the event only
            // reports later changes.
            OnShellNavCollapsed(_navShell.IsNavCollapsed);
        }

        private void OnShellNavCollapsed(bool collapsed)
        {
            // Skips the write when the switch already matches, and sets `_syncing` around it so
            // the switch's own handler does not push the value back to the shell.
            if (NavCollapsedSwitch == null || NavCollapsedSwitch.IsOn == collapsed) return;
            _syncing = true; NavCollapsedSwitch.IsOn = collapsed; _syncing = false;
        }

        private void PlayEnter()
        {
            // The entrance animation runs at most once per page instance; `_entered` stays true
            // afterwards.
            if (_entered || settings_content_root == null || ContentShift == null) return;
            _entered = true;
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new QuadraticEase { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut },
            };
            Storyboard.SetTarget(fade, settings_content_root);
            Storyboard.SetTargetProperty(fade, "Opacity");
            // Runs together with the fade: the content slides from 18 px down to its place over
            // 460 ms, while the fade takes 420 ms.
            var up = new DoubleAnimation
            {
                From = 18,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(460)),
                EasingFunction = new QuadraticEase { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut },
            };
            Storyboard.SetTarget(up, ContentShift);
            Storyboard.SetTargetProperty(up, "Y");
            _enterStoryboard = new Storyboard();
            _enterStoryboard.Children.Add(fade);
            _enterStoryboard.Children.Add(up);
            _enterStoryboard.Begin();
        }

        private void SettingLoad(object sender, RoutedEventArgs e)
        {
            PlayEnter();
            BindNavShell();
            App? app = AppCurrent;
            if (app == null) return;

            _licenseStamp.Changed(app, "");

            // Every control is set from the app's stored values under `_syncing`; the `finally`
            // block clears the flag even if an assignment throws.
            _syncing = true;
            try
            {
                Autostart.IsOn = app.autostart;
                StartMinimized.IsOn = app.startMinimized;
                SystemGuardianSwitch.IsOn = app.SystemGuardian;
                SyncGuardianNew();
                SyncGuardianQuarantine();
                SystemTray.IsOn = app.systemTray;
                TrayOptimizeProgressPopup.IsOn = app.TrayOptimizeProgressPopup;
                HardwareMonitorPreload.IsOn = app.PreloadHardwareMonitorAtStartup;
                if (HideHwNoticesSwitch != null)
                    HideHwNoticesSwitch.IsOn = app.HideHwMismatchNotices;
                if (NavCollapsedSwitch != null)
                    NavCollapsedSwitch.IsOn = app.NavCollapsed;
                if (ThemeTilesGrid != null)
                {
                    // When appearance cannot be customized, the "onyx" tile is shown whatever
                    // theme is stored, and the glass switch below reads off.
                    string theme = AppearanceAccess.CanCustomize(app) ? RedesignThemeService.Normalize(app.UiTheme) : "onyx";
                    SelectThemeTile(theme);
                    SyncThemeCustom();
                }
                SyncAppBg();
                if (WindowGlassSwitch != null)
                    WindowGlassSwitch.IsOn = AppearanceAccess.CanCustomize(app) && app.UiWindowGlass;
                ChooseLanguage.SelectedIndex = AppLanguage.IsPolish(app.language) ? 1 : 0;
            }
            finally { _syncing = false; }

            // Queued at low priority so the page can render first. The autostart check, the
            // tray-pin rebuild and the pending-section jump run after that.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                _ = RefreshAutostartAsync();
                RefreshCockpitTrayDisplayMode();
                RefreshCockpitTrayPins();
                FocusPendingSection();
            });
        }

        private async Task RefreshAutostartAsync()
        {
            try
            {
                // `CheckAutoStart` runs on the thread pool, and the result is applied back on the
                // UI thread under `_syncing`.
                bool on = await Task.Run(() => AppCurrent?.CheckAutoStart() == true);
                DispatcherQueue.TryEnqueue(() =>
                {
                    _syncing = true;
                    Autostart.IsOn = on;
                    _syncing = false;
                });
            }
            catch { }
        }

        private void OnSettingsVisibilityChanged(DependencyObject sender, DependencyProperty dp)
        {
            // Only the transition to visible matters; hiding the page does nothing.
            if (Visibility != Visibility.Visible)
                return;

            App? app;
            app = AppCurrent;
            if (app != null && NavCollapsedSwitch is { } navSw)
            {
                _syncing = true;
                navSw.IsOn = app.NavCollapsed;
                _syncing = false;
            }

            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, FocusPendingSection);
        }

        /// <summary>Konsumuje żądanie z <see cref="lanneren.Core.SettingsNavigationRequest"/> i podświetla panel.</summary>
        public void FocusPendingSection()
        {
            // The pending request is consumed by this call, so it is acted on once. Any section
            // other than "cockpit_tray_pins" is consumed and dropped.
            if (!SettingsNavigationRequest.TryConsumePendingFocusSection(out string? section))
                return;
            if (section != "cockpit_tray_pins")
                return;
            _ = FocusTrayPinsSectionAsync();
        }

        private async Task FocusCockpitTrayPinsAsync()
        {
            // The short delay gives layout time to settle before the section's position is
            // measured.
            await Task.Delay(120);
            try
            {
                // When the page sits inside a `ScrollViewer` two levels up, the section's top is
                // measured within the scroll content, and the view scrolls so the section starts
                // 40 px below the top edge, clamped at 0. For example, a section at Y = 30 scrolls
                // to max(0, -10) = 0.
                if (this.Parent is FrameworkElement fe && fe.Parent is ScrollViewer sv)
                {
                    var transform = CockpitTrayPinsSection.TransformToVisual(sv.Content as UIElement);
                    var pt = transform.TransformPoint(new Point(0, 0));
                    sv.ChangeView(null, Math.Max(0, pt.Y - 40), null);
                }
                else
                {
                    // Without that scroll viewer, the section asks to be brought into view, placed
                    // 15% down the visible area.
                    CockpitTrayPinsSection.StartBringIntoView(new BringIntoViewOptions
                    {
                        VerticalAlignmentRatio = 0.15
                    });
                }
            }
            catch { }

            // The highlight runs even if scrolling threw.
            HighlightCockpitTrayPinsSection();
        }

        private void HighlightCockpitTrayPinsSection()
        {
            if (CockpitTrayPinsSection == null) return;
            // Uses the accent brush when it is a `SolidColorBrush`, and a fixed fallback color
            // otherwise.
            var accent = Application.Current.Resources["SwAccBrush"] as Microsoft.UI.Xaml.Media.SolidColorBrush
                         ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 87, 201, 58));
            CockpitTrayPinsSection.BorderBrush = accent;
            CockpitTrayPinsSection.BorderThickness = new Thickness(2);
            // The timer stops itself on its first tick, so the 2 px highlight lasts about 2.2 s
            // and then returns to a transparent 1 px border.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                CockpitTrayPinsSection.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                CockpitTrayPinsSection.BorderThickness = new Thickness(1);
            };
            timer.Start();
        }

        private void RefreshCockpitTrayDisplayMode()
        {
            if (RbCockpitDisplayList == null || RbCockpitDisplaySubmenu == null) return;
            // `_updatingCockpitDisplay` marks the radio-button assignments as programmatic.
            // `_cockpitDisplayReady` becomes true after the first refresh, even if loading throws.
            _updatingCockpitDisplay = true;
            try
            {
                // Loads the pin settings before `DisplayMode` is read.
                CockpitTrayPinManager.EnsureLoaded();
                RbCockpitDisplayList.IsChecked = CockpitTrayPinManager.DisplayMode == CockpitTrayDisplayMode.List;
                RbCockpitDisplaySubmenu.IsChecked = CockpitTrayPinManager.DisplayMode == CockpitTrayDisplayMode.SubMenu;
            }
            finally
            {
                _updatingCockpitDisplay = false;
                _cockpitDisplayReady = true;
            }
        }

        private void RefreshCockpitTrayPins()
        {
            if (CockpitTrayPinsPanel == null) return;
            _updatingCockpitPins = true;
            try
            {
                // Rows are rebuilt from scratch on each refresh: one checkbox per action in
                // `CockpitTrayPinManager.AllActions`.
                CockpitTrayPinsPanel.Children.Clear();
                CockpitTrayPinManager.EnsureLoaded();
                bool isPro = AppCurrent?.HasProCatalogAccess() ?? false;

                foreach (var action in CockpitTrayPinManager.AllActions)
                    CockpitTrayPinsPanel.Children.Add(BuildCockpitPinRow(action, isPro));
            }
            finally
            {
                // The guard flags are cleared in a queued callback, after the current UI-thread
                // work finishes, and only then is the preset display refreshed.
                DispatcherQueue.TryEnqueue(() =>
                {
                    _applyingCockpitPreset = false;
                    _updatingCockpitPins = false;
                    CockpitPresetRefresh();
                });
            }
        }

        private UIElement BuildCockpitPinRow(CockpitTrayAction action, bool isPro)
        {
            // The checkbox's `Tag` carries the action id that `CockpitTrayPin_Changed` reads back.
            var cb = new CheckBox
            {
                Style = Application.Current.Resources["SwChk"] as Style,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 4),
                IsChecked = CockpitTrayPinManager.IsPinned(action.Id),
                Tag = action.Id,
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
            if (!string.IsNullOrWhiteSpace(action.IconPath))
            {
                // An icon that fails to load is left out, and the row still shows its title.
                try
                {
                    row.Children.Add(new Image
                    {
                        Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(action.IconPath)),
                        Width = 15,
                        Height = 15,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
                catch { }
            }

            row.Children.Add(new TextBlock
            {
                Text = action.GetTitle(),
                Foreground = Application.Current.Resources["SwFgBrush"] as Microsoft.UI.Xaml.Media.Brush,
                FontSize = 12,
                FontFamily = Application.Current.Resources["SwFont"] as Microsoft.UI.Xaml.Media.FontFamily,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });

            if (action.RequiresPro)
            {
                var pro = new Border { Style = Application.Current.Resources["SwPbadge"] as Style };
                pro.Child = new TextBlock { Text = "PRO", Style = Application.Current.Resources["SwPbadgeText"] as Style };
                row.Children.Add(pro);
            }

            cb.Content = row;

            // A Pro-only action stays visible but is disabled without Pro catalog access, with a
            // tooltip that shows after a 350 ms hover delay.
            if (action.RequiresPro && !isPro)
            {
                cb.IsEnabled = false;
                ToolTipService.SetToolTip(cb, lanneren.Properties.Langs.lang.CockpitTrayPin_ProOnly);
                HintToolTip.ApplyHoverDelay(cb, 350, false);
            }

            // Handlers are attached after `IsChecked` gets its initial value, so building a row
            // does not call `SetPinned`.
            cb.Checked += CockpitTrayPin_Changed;
            cb.Unchecked += CockpitTrayPin_Changed;

            return cb;
        }

        private void CockpitTrayPin_Changed(object sender, RoutedEventArgs e)
        {
            // Changes made while `RefreshCockpitTrayPins` is rebuilding are ignored. Otherwise
            // each check or uncheck writes that action's pinned state at once.
            if (_updatingCockpitPins) return;
            if (sender is CheckBox cb && cb.Tag is string actionId)
                CockpitTrayPinManager.SetPinned(actionId, cb.IsChecked == true);
        }
    }
}

/*
 * A WinUI control for editing a list of names excluded from overlay detection: a user-edited list
 * shown as removable chips, a read-only built-in catalog that can be expanded, recently seen names
 * that can be excluded with one click, and two switches for manual pin and bypass. On load it
 * subscribes to change events from OverlayIgnoreList and OverlayDetectPrefs, and on unload it
 * removes them. Each event is moved onto the UI thread, where Rebuild recreates every chip and row
 * and SyncSwitches copies the prefs onto the switches. Commit and the chip remove buttons never
 * call Rebuild themselves, so the screen refreshes only when Changed or RecentChanged fires.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using System;
using System.Collections.Generic;

namespace lanneren.Views
{
    public sealed partial class OverlayIgnoreListView : UserControl
    {
        /// <summary>
        /// Whether the catalog chips are expanded; CatalogToggle_Click flips it and Rebuild reads
        /// it.
        /// </summary>
        private bool _catalogOpen;
        /// <summary>
        /// True while SyncSwitches sets IsOn, so the Toggled handlers skip those programmatic
        /// changes instead of writing them back to the prefs.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Last pin and bypass values shown on the switches; the Toggled handlers compare against
        /// them and drop toggles that don't change state.
        /// </summary>
        private bool _pinShown;
        private bool _bypassShown;

        public OverlayIgnoreListView() => InitializeComponent();

        /// <summary>
        /// Read only in View_Loaded, so it has to be set before the control loads.
        /// </summary>
        public bool Compact { get; set; }

        /// <summary>
        /// Moves PickBtn out of PickRow into a new third column of InputRow, then collapses
        /// PickRow. Once moved, PickBtn's parent is InputRow, so the guard makes a later load
        /// return early rather than adding another column.
        /// </summary>
        private void ApplyCompact()
        {
            if (PickBtn.Parent != PickRow) return;
            PickRow.Children.Remove(PickBtn);
            InputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(PickBtn, 2);
            PickBtn.MinHeight = 37;
            PickBtn.VerticalAlignment = VerticalAlignment.Center;
            InputRow.Children.Add(PickBtn);
            PickRow.Visibility = Visibility.Collapsed;
            HintText.TextWrapping = TextWrapping.Wrap;
            HintText.MaxLines = 2;
            HintText.TextTrimming = TextTrimming.CharacterEllipsis;
            // Compact mode cuts the hint to two lines with an ellipsis, so the tooltip keeps the
            // full text reachable.
            ToolTipService.SetToolTip(HintText, HintText.Text);
        }

        private void View_Loaded(object sender, RoutedEventArgs e)
        {
            // Layout is changed before the first Rebuild fills the chips.
            if (Compact) ApplyCompact();
            // Both list events share one handler, because Rebuild redraws the chips, the catalog
            // and the recent rows together.
            OverlayIgnoreList.Changed += OnChanged;
            OverlayIgnoreList.RecentChanged += OnChanged;
            OverlayDetectPrefs.Changed += OnPrefsChanged;
            // A failure here is ignored so loading still finishes; the catalog shows whatever
            // OverlayCatalogExcludes.Names returns at that point.
            try { OverlayCatalogExcludes.RefreshSoon(); } catch { }
            SyncSwitches();
            Rebuild();
        }

        private void View_Unloaded(object sender, RoutedEventArgs e)
        {
            OverlayIgnoreList.Changed -= OnChanged;
            OverlayIgnoreList.RecentChanged -= OnChanged;
            OverlayDetectPrefs.Changed -= OnPrefsChanged;
        }

        private void OnPrefsChanged()
        {
            // Pref events may arrive on another thread; the work runs inline on the UI thread and
            // is queued to the dispatcher otherwise.
            if (DispatcherQueue.HasThreadAccess) { SyncSwitches(); return; }
            DispatcherQueue.TryEnqueue(SyncSwitches);
        }

        private void SyncSwitches()
        {
            _syncing = true;
            _pinShown = OverlayDetectPrefs.ManualPin;
            _bypassShown = OverlayDetectPrefs.ManualBypass;
            PinSwitch.IsOn = _pinShown;
            BypassSwitch.IsOn = _bypassShown;
            // Bypass can only be changed while pin is on.
            BypassSwitch.IsEnabled = _pinShown;
            _syncing = false;
            // The hotkey text comes from OverlayHotkeyCombo.Shown, given the app's
            // OverlayHudHotkey (null if the current Application is not App) and "Alt+I", and fills
            // {0} in both hints.
            string combo = OverlayHotkeyCombo.Shown((Application.Current as App)?.OverlayHudHotkey, "Alt+I");
            PinHint.Text = string.Format(LangExtension.Get("overlay_mpin_hint", "{0}"), combo);
            BypassHint.Text = string.Format(LangExtension.Get("overlay_mpin_bypass_hint", "{0}"), combo);
        }

        private void Pin_Toggled(object sender, RoutedEventArgs e)
        {
            // Returns early during SyncSwitches, and when the switch already matches the shown
            // value, so each real change writes ManualPin once.
            if (_syncing || PinSwitch.IsOn == _pinShown) return;
            _pinShown = PinSwitch.IsOn;
            OverlayDetectPrefs.ManualPin = _pinShown;
        }

        private void Bypass_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || BypassSwitch.IsOn == _bypassShown) return;
            _bypassShown = BypassSwitch.IsOn;
            OverlayDetectPrefs.ManualBypass = _bypassShown;
        }

        private void CatalogToggle_Click(object sender, RoutedEventArgs e)
        {
            _catalogOpen = !_catalogOpen;
            Rebuild();
        }

        /// <summary>
        /// Same thread handling as OnPrefsChanged, but it triggers a full Rebuild.
        /// </summary>
        private void OnChanged()
        {
            if (DispatcherQueue.HasThreadAccess) { Rebuild(); return; }
            DispatcherQueue.TryEnqueue(Rebuild);
        }

        private void Add_Click(object sender, RoutedEventArgs e) => Commit(NameBox.Text);

        private void NameBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter commits just like the Add button; marking it handled stops the key from
            // routing further.
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            Commit(NameBox.Text);
        }

        /// <summary>
        /// On success, clears the box and hides any old error. On failure, err becomes the suffix
        /// of a lookup key, for example "overlay_ignore_err_" + err. The empty fallback means an
        /// error with no translated text hides the note rather than showing a blank one.
        /// </summary>
        private void Commit(string raw)
        {
            if (OverlayIgnoreList.TryAdd(raw, out string err))
            {
                NameBox.Text = "";
                NoteText.Visibility = Visibility.Collapsed;
                return;
            }
            NoteText.Text = LangExtension.Get("overlay_ignore_err_" + err, "");
            NoteText.Visibility = NoteText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds a flyout listing the open windows from FpsDetectList.WindowChoices; if that call
        /// throws, the list is treated as empty.
        /// </summary>
        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            List<FpsDetectChoice> all;
            try { all = FpsDetectList.WindowChoices(); }
            catch { all = new List<FpsDetectChoice>(); }

            var list = new ListView { MaxHeight = 280, SelectionMode = ListViewSelectionMode.Single };
            var muted = (Brush)Application.Current.Resources["SwMutedBrush"];
            var fg = (Brush)Application.Current.Resources["SwFgBrush"];
            var bold = (FontFamily)Application.Current.Resources["SwFontSemiBold"];
            foreach (FpsDetectChoice c in all)
            {
                // Names that are already excluded are left out, so the picker offers only names
                // that can still be added.
                if (OverlayIgnoreList.IsExcluded(c.Name)) continue;
                // A window with a blank title is shown under its name instead.
                string title = string.IsNullOrWhiteSpace(c.Title) ? c.Name : c.Title;
                var row = new StackPanel { Spacing = 1, Padding = new Thickness(2, 4, 2, 4) };
                row.Children.Add(new TextBlock { Text = title, FontFamily = bold, FontSize = 13, Foreground = fg, TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(new TextBlock { Text = c.Name, FontSize = 11, Foreground = muted });
                list.Items.Add(new ListViewItem { Tag = c.Name, Content = row });
            }
            // With nothing left to offer, a note replaces the flyout.
            if (list.Items.Count == 0)
            {
                NoteText.Text = LangExtension.Get("overlay_ignore_no_windows", null);
                NoteText.Visibility = Visibility.Visible;
                return;
            }

            var fly = new Flyout { Placement = FlyoutPlacementMode.Bottom };
            fly.Content = new Border { Width = 300, Child = list };
            // Because selection is single, the first click selects an item; the flyout closes and
            // the item's Tag name goes through the same Commit path as typed text.
            list.SelectionChanged += (_, __) =>
            {
                if (list.SelectedItem is ListViewItem it && it.Tag is string name)
                {
                    fly.Hide();
                    Commit(name);
                }
            };
            fly.ShowAt(PickBtn);
        }

        /// <summary>
        /// Clears and refills three areas every time; nothing is updated in place.
        /// </summary>
        private void Rebuild()
        {
            Chips.Children.Clear();
            var names = OverlayIgnoreList.Names();
            EmptyText.Visibility = names.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (string name in names) Chips.Children.Add(Chip(name));

            var built = OverlayCatalogExcludes.Names();
            // The catalog title always shows the count, even when the catalog is collapsed and its
            // chips are not built.
            CatalogTitle.Text = string.Format(LangExtension.Get("overlay_ignore_catalog", "{0}"), built.Count);
            // The hint key depends on whether the catalog came from the API or from local data.
            CatalogHint.Text = LangExtension.Get(OverlayCatalogExcludes.FromApi
                ? "overlay_ignore_catalog_hint" : "overlay_ignore_catalog_hint_local", null);
            CatalogToggle.Content = LangExtension.Get(_catalogOpen
                ? "overlay_ignore_catalog_hide" : "overlay_ignore_catalog_show", null);
            CatalogChips.Visibility = _catalogOpen ? Visibility.Visible : Visibility.Collapsed;
            CatalogChips.Children.Clear();
            if (_catalogOpen)
                foreach (string name in built) CatalogChips.Children.Add(CatalogChip(name));

            RecentHost.Children.Clear();
            var recent = OverlayIgnoreList.Recent();
            RecentBox.Visibility = recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            foreach (string name in recent) RecentHost.Children.Add(RecentRow(name));
        }

        /// <summary>
        /// Builds a three-column row: an icon, the name (star width, trimmed), and an Exclude
        /// button that commits the name. The row stays until the next Rebuild.
        /// </summary>
        private UIElement RecentRow(string name)
        {
            var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 6, 6, 6) };
            // Uses SwRadiusS only if it is a CornerRadius, otherwise 10.
            row.CornerRadius = Application.Current.Resources["SwRadiusS"] is CornerRadius cr ? cr : new CornerRadius(10);
            row.Background = (Brush)Application.Current.Resources["SwCardHiBrush"];
            row.BorderBrush = (Brush)Application.Current.Resources["SwLineBrush"];
            row.BorderThickness = new Thickness(1);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new FontIcon
            {
                Glyph = "\uE7FC", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14, Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            });
            var label = new TextBlock
            {
                Text = name, FontSize = 13, Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            var btn = new Button
            {
                Content = LangExtension.Get("overlay_ignore_exclude", null),
                Style = (Style)Application.Current.Resources["SwGhostButton"],
                MinHeight = 30, Padding = new Thickness(12, 4, 12, 4),
            };
            btn.Click += (_, __) => Commit(name);
            Grid.SetColumn(btn, 2);
            row.Children.Add(btn);
            return row;
        }

        /// <summary>
        /// A read-only catalog chip: the name plus an "SW" tag and a tooltip, with no remove
        /// button.
        /// </summary>
        private static Border CatalogChip(string name)
        {
            var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Height = 28 };
            body.Children.Add(new TextBlock
            {
                Text = name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
            });
            body.Children.Add(new TextBlock
            {
                Text = "SW", FontSize = 10, FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["SwAccBrush"],
            });
            var chip = new Border
            {
                Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = Application.Current.Resources["SwRadiusS"] is CornerRadius cr ? cr : new CornerRadius(10),
                BorderBrush = (Brush)Application.Current.Resources["SwLineBrush"], BorderThickness = new Thickness(1),
                Child = body,
            };
            ToolTipService.SetToolTip(chip, LangExtension.Get("overlay_ignore_catalog_tip", null));
            return chip;
        }

        /// <summary>
        /// A user list chip with a × button that calls OverlayIgnoreList.Remove. The chip
        /// disappears only when the resulting change event triggers Rebuild.
        /// </summary>
        private Border Chip(string name)
        {
            var label = new TextBlock
            {
                Text = name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
            };
            var remove = new Button
            {
                Content = "×", MinWidth = 28, MinHeight = 28, Padding = new Thickness(0),
                FontSize = 16, Style = (Style)Application.Current.Resources["SwGhostButton"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetToolTip(remove, LangExtension.Get("overlay_ignore_remove", null));
            remove.Click += (_, __) => OverlayIgnoreList.Remove(name);

            // The label takes the star column and the remove button the auto column, so long names
            // push against the button instead of overlapping it.
            var inner = new Grid { ColumnSpacing = 4, Height = 32 };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(remove, 1);
            inner.Children.Add(label);
            inner.Children.Add(remove);

            return new Border
            {
                Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 0, 2, 0),
                CornerRadius = Application.Current.Resources["SwRadiusS"] is CornerRadius cr ? cr : new CornerRadius(10),
                Background = (Brush)Application.Current.Resources["SwCardHiBrush"],
                BorderBrush = (Brush)Application.Current.Resources["SwLineBrush"], BorderThickness = new Thickness(1),
                MinHeight = 32, Child = inner,
            };
        }
    }
}

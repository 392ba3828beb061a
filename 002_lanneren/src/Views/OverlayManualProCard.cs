/*
 * Keeps a settings card in step with the manual PRO preferences and writes the user's edits back.
 * Bind copies every preference into the switches, combo boxes and sliders while _syncing is set,
 * so the change handlers ignore those writes. Paint then shows the forced-hold state and the
 * hotkey text. Hold and preference change events are queued onto the card's dispatcher and run
 * Bind again. Hotkey capture starts in Bind_Click, which pauses the global hotkeys; Bind_KeyDown,
 * Escape, lost focus or unloading ends it through EndListen, which resumes them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using lanneren.Core;
using lanneren.Services;
using Windows.System;

namespace lanneren.Views
{
    public sealed partial class OverlayManualProCard : UserControl
    {
        /// <summary>
        /// True while the hotkey button is waiting for a key press; global hotkeys stay paused for
        /// that whole time.
        /// </summary>
        private bool _listen;
        /// <summary>
        /// Set while code writes control values, so the Toggled and Changed handlers fired by those
        /// writes return without storing anything back.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Makes the slider handlers attach only once, and makes Look_Changed ignore any event that
        /// comes before the first Bind.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Bind runs on every Loaded and on each change notification, so this flag keeps the combo
        /// items from being added again.
        /// </summary>
        private bool _listsReady;

        public OverlayManualProCard()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // Loaded can fire more than once for the same control, so each handler is removed
                // before it is added; otherwise handlers would stack up and Bind would run once
                // for each copy.
                OverlayHudService.ManualHoldChanged -= OnHoldChanged;
                OverlayHudService.ManualHoldChanged += OnHoldChanged;
                OverlayManualProPrefs.Changed -= OnPrefsChanged;
                OverlayManualProPrefs.Changed += OnPrefsChanged;
                Bind();
            };
            Unloaded += (_, _) =>
            {
                OverlayHudService.ManualHoldChanged -= OnHoldChanged;
                OverlayManualProPrefs.Changed -= OnPrefsChanged;
                // Ending capture here resumes the hotkeys, which would otherwise stay paused after
                // the card goes away.
                if (_listen) EndListen();
            };
        }

        private void ResetBadge_Click(object sender, RoutedEventArgs e)
            => OverlayHudService.ResetManualProPosition();

        private void Bind()
        {
            // The items have to exist before Select can match a tag.
            EnsureLists();
            _syncing = true;
            NoAutoSwitch.IsOn = OverlayManualProPrefs.NoAutoDetect;
            BadgeSwitch.IsOn = OverlayManualProPrefs.Badge;
            DeskSwitch.IsOn = OverlayManualProPrefs.Desk;
            DeskClickSwitch.IsOn = OverlayManualProPrefs.DeskClick;

            Select(WhenList, OverlayManualProPrefs.BadgeWhen);
            Select(CornerList, OverlayManualProPrefs.DeskCorner);

            // Enabled states are set here directly because the toggle handlers return early during
            // the sync.
            WhenList.IsEnabled = BadgeSwitch.IsOn;
            CornerList.IsEnabled = DeskSwitch.IsOn;
            DeskClickSwitch.IsEnabled = DeskSwitch.IsOn;

            OpacitySlider.Value = OverlayManualProPrefs.Opacity;
            HoverSlider.Value = OverlayManualProPrefs.HoverOpacity;
            // While a hold request is still pending, the switch keeps the user's choice and is not
            // reset from the app's older state.
            if (!OverlayHudService.ManualHoldPending)
                HoldSwitch.IsOn = (Application.Current as App)?.optimizeProApp?.ManualHold ?? false;
            _syncing = false;

            PaintLook();
            Paint();

            // The slider handlers attach after the first sync, and only once, so later Binds don't
            // subscribe them again.
            if (_ready) return;
            OpacitySlider.ValueChanged += Look_Changed;
            HoverSlider.ValueChanged += Look_Changed;
            _ready = true;
        }

        private void OnHoldChanged()
        {
            // With no dispatcher there is nothing to update.
            if (DispatcherQueue == null) return;
            DispatcherQueue.TryEnqueue(Bind);
        }

        private void OnPrefsChanged()
        {
            if (DispatcherQueue == null) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                // This is checked when the callback runs rather than when it is queued, so no
                // rebind starts while a sync is in progress.
                if (_syncing) return;
                Bind();
            });
        }

        private void Hold_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // When turning the hold on and PRO isn't running yet, the starting text appears at
            // once; a later Paint replaces it.
            if (HoldSwitch.IsOn && (Application.Current as App)?.optimizePro != true)
                StatusText.Text = LangExtension.Get("overlay_manual_pro_starting", "Starting PRO...");
            OverlayHudService.RequestManualHold(HoldSwitch.IsOn);
        }

        private void NoAuto_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            OverlayManualProPrefs.NoAutoDetect = NoAutoSwitch.IsOn;
            (Application.Current as App)?.optimizeProApp?.RefreshShortcutOnly();
        }

        private void Badge_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            OverlayManualProPrefs.Badge = BadgeSwitch.IsOn;
            WhenList.IsEnabled = BadgeSwitch.IsOn;
            OverlayHudService.RefreshManualPro();
        }

        private void Look_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (!_ready || _syncing) return;
            // Slider values can be fractional, so they are rounded before storing; 72.6 is stored
            // as 73.
            int value = (int)System.Math.Round(e.NewValue);
            // The object casts make these reference comparisons that identify which slider raised
            // the event.
            if (sender == (object)OpacitySlider) OverlayManualProPrefs.Opacity = value;
            else if (sender == (object)HoverSlider) OverlayManualProPrefs.HoverOpacity = value;
            else return;
            PaintLook();
            OverlayHudService.RefreshManualPro();
        }

        private void PaintLook()
        {
            // Returns quietly if any of the named elements is still missing.
            if (OpacityLabel == null || HoverLabel == null || OpacitySlider == null || HoverSlider == null) return;
            OpacityLabel.Text = LangExtension.Get("overlay_chip_opacity", "Opacity") + ": " + ((int)OpacitySlider.Value) + "%";
            HoverLabel.Text = LangExtension.Get("overlay_chip_hover", "On hover") + ": " + ((int)HoverSlider.Value) + "%";
        }

        private void When_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A selection that isn't a ComboBoxItem with a string tag, such as a cleared one, is
            // ignored.
            if (_syncing || !(WhenList.SelectedItem is ComboBoxItem item) || !(item.Tag is string when)) return;
            OverlayManualProPrefs.BadgeWhen = when;
            OverlayHudService.RefreshManualPro();
        }

        private void Desk_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            OverlayManualProPrefs.Desk = DeskSwitch.IsOn;
            // The corner and click settings are disabled together with the desk switch.
            CornerList.IsEnabled = DeskSwitch.IsOn;
            DeskClickSwitch.IsEnabled = DeskSwitch.IsOn;
        }

        private void Corner_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing || !(CornerList.SelectedItem is ComboBoxItem item) || !(item.Tag is string corner)) return;
            OverlayManualProPrefs.DeskCorner = corner;
        }

        private void DeskClick_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            OverlayManualProPrefs.DeskClick = DeskClickSwitch.IsOn;
        }

        private void Paint()
        {
            bool active = (Application.Current as App)?.optimizeProApp?.ManualHold ?? false;
            // The switch is resynced only when no request is pending, and under _syncing so
            // Hold_Toggled doesn't send a new hold request.
            if (!OverlayHudService.ManualHoldPending && HoldSwitch.IsOn != active)
            {
                _syncing = true;
                HoldSwitch.IsOn = active;
                _syncing = false;
            }
            // Pending and wanted shows starting; pending but not wanted shows off; otherwise the
            // text follows the actual hold state.
            StatusText.Text = OverlayHudService.ManualHoldPending
                ? OverlayHudService.ManualHoldWanted
                    ? LangExtension.Get("overlay_manual_pro_starting", "Starting PRO...")
                    : LangExtension.Get("overlay_manual_pro_status_off", null)
                : active ? LangExtension.Get("overlay_manual_pro_status_on", null) : LangExtension.Get("overlay_manual_pro_status_off", null);

            string press = LangExtension.Get("hotkey_press", "Press a key…");
            BindBtn.Content = _listen
                ? press
                : OverlayHotkeyCombo.Shown(OverlayManualProPrefs.Hotkey, "Ctrl+Shift+P");
            // The clear button is hidden while capturing or when the hotkey is already off.
            ClearBtn.Visibility = _listen || OverlayHotkeyCombo.IsOff(OverlayManualProPrefs.Hotkey)
                ? Visibility.Collapsed : Visibility.Visible;
            ToolTipService.SetToolTip(ClearBtn, OverlayHotkeyCombo.ClearTip());
        }

        private void Bind_Click(object sender, RoutedEventArgs e)
        {
            _listen = true;
            // Both hotkey services are paused so that pressing a combination to record it doesn't
            // also fire it.
            OverlayHudService.PauseHotkeys(true);
            FpsSessionService.PauseHotkey(true);
            Paint();
            // Focus sends key presses to Bind_KeyDown; losing focus ends capture through
            // Bind_LostFocus.
            BindBtn.Focus(FocusState.Programmatic);
        }

        private void Bind_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_listen) EndListen();
        }

        private void EndListen()
        {
            _listen = false;
            OverlayHudService.PauseHotkeys(false);
            FpsSessionService.PauseHotkey(false);
            Paint();
        }

        private void Bind_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (!_listen) return;
            // Escape cancels the capture and leaves the stored hotkey unchanged.
            if (e.Key == VirtualKey.Escape) { EndListen(); e.Handled = true; return; }
            uint mods, vk;
            // Keys that TryFromRouted rejects leave capture running, so the user can keep
            // pressing.
            if (!OverlayHotkeyCombo.TryFromRouted(e, out mods, out vk)) return;

            OverlayManualProPrefs.Hotkey = OverlayHotkeyCombo.Format(mods, vk);
            EndListen();
            // The rebind comes after EndListen has unpaused the hotkeys, so it picks up the new
            // combination.
            OverlayHudService.RebindHotkeys();
            e.Handled = true;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // A cleared hotkey is stored as "-".
            OverlayManualProPrefs.Hotkey = "-";
            // EndListen already repaints, so the method returns early here.
            if (_listen) { EndListen(); return; }
            OverlayHudService.RebindHotkeys();
            Paint();
        }

        private void EnsureLists()
        {
            if (_listsReady) return;
            _listsReady = true;
            WhenList.Items.Add(Choice("flash", "overlay_mpro_when_flash", "On switch"));
            WhenList.Items.Add(Choice("held", "overlay_mpro_when_held", "While forced"));
            WhenList.Items.Add(Choice("always", "overlay_mpro_when_always", "Always"));
            CornerList.Items.Add(Choice("left", "overlay_mpro_desk_left", "Top left"));
            CornerList.Items.Add(Choice("right", "overlay_mpro_desk_right", "Top right"));
        }

        /// <summary>
        /// Tag holds the identifier stored in the preferences, and Content holds the localized
        /// label with a fallback text.
        /// </summary>
        private static ComboBoxItem Choice(string tag, string key, string fallback)
            => new ComboBoxItem { Tag = tag, Content = LangExtension.Get(key, fallback) };

        /// <summary>
        /// When no item's tag matches, the current selection stays as it is.
        /// </summary>
        private static void Select(ComboBox list, string tag)
        {
            foreach (object obj in list.Items)
            {
                if (!(obj is ComboBoxItem item) || !(item.Tag is string t) || t != tag) continue;
                list.SelectedItem = item;
                return;
            }
        }
    }
}

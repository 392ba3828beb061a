/*
 * Mirrors the friends-overlay preferences into a master switch, two show-mode checkboxes, an
 * invites switch and four sliders, and writes user edits back to OverlayFriendsPrefs before asking
 * OverlayHudService to apply or refresh the overlay. While loaded it listens to FriendsSync and
 * OverlayFriendsPrefs change events, repainting the master switch and a live count of online
 * friends. Two flags steer the flow: _syncing mutes handlers while code sets control values, and
 * _ready keeps slider writes off until Bind has finished.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayFriendsCard : UserControl
{
    bool _syncing, _ready;

    public OverlayFriendsCard()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a repeated Loaded from subscribing OnLive twice to the
            // same static event.
            FriendsSync.Changed -= OnLive;
            FriendsSync.Changed += OnLive;
            OverlayFriendsPrefs.Changed -= OnLive;
            OverlayFriendsPrefs.Changed += OnLive;
            Bind();
        };
        Unloaded += (_, _) => { FriendsSync.Changed -= OnLive; OverlayFriendsPrefs.Changed -= OnLive; UnhookSliders(); };
    }

    void Bind()
    {
        // Order matters: values are assigned with _syncing raised and sliders unhooked, so initial
        // assignment never writes back into prefs; labels are then painted from the slider values,
        // and only after that are sliders hooked.
        _ready = false; _syncing = true;
        FriendsSwitch.IsOn = OverlayFriendsPrefs.Enabled;
        ShowOnline.IsChecked = OverlayFriendsPrefs.Show == 0;
        ShowInGame.IsChecked = OverlayFriendsPrefs.Show == 1;
        InvitesSwitch.IsOn = OverlayFriendsPrefs.Invites;
        RowsSlider.Value = OverlayFriendsPrefs.MaxRows;
        ScaleSlider.Value = OverlayFriendsPrefs.Scale;
        OpacitySlider.Value = OverlayFriendsPrefs.Opacity;
        HoverSlider.Value = OverlayFriendsPrefs.HoverOpacity;
        _syncing = false;
        PaintLabels(); PaintLive();
        HookSliders();
        _ready = true;
    }

    void HookSliders()
    {
        // Unhooking first means repeated Bind calls never stack duplicate ValueChanged handlers.
        UnhookSliders();
        RowsSlider.ValueChanged += Look_Changed;
        ScaleSlider.ValueChanged += Look_Changed;
        OpacitySlider.ValueChanged += Look_Changed;
        HoverSlider.ValueChanged += Look_Changed;
    }

    void UnhookSliders()
    {
        RowsSlider.ValueChanged -= Look_Changed;
        ScaleSlider.ValueChanged -= Look_Changed;
        OpacitySlider.ValueChanged -= Look_Changed;
        HoverSlider.ValueChanged -= Look_Changed;
        _ready = false;
    }

    void OnLive()
    {
        // Change events may arrive off the UI thread, so the work is queued onto the control's
        // dispatcher, and dropped when there is none.
        if (DispatcherQueue == null) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Only the master switch is re-read here; the other controls keep their values until
            // the next Bind.
            _syncing = true; FriendsSwitch.IsOn = OverlayFriendsPrefs.Enabled; _syncing = false;
            PaintLive();
        });
    }

    void PaintLive()
    {
        bool on = FriendsSwitch.IsOn;
        OptionsCard.Opacity = on ? 1 : 0.5;
        OptionsCard.IsHitTestVisible = on;

        var s = FriendsSync.Current;
        if (s == null) { LiveLine.Text = "overlay_friends_login".Get("Zaloguj się, żeby widzieć znajomych"); return; }
        // The online count includes tray and ingame states, so friends in states ingame, tray and
        // offline give 2 online, 1 in game.
        int ingame = s.Friends.Count(f => f.State == "ingame");
        int anyOnline = s.Friends.Count(f => f.State is "online" or "tray" or "ingame");
        LiveLine.Text = string.Format("overlay_friends_live".Get("Teraz: {0} online, w tym {1} w grze."), anyOnline, ingame);
    }

    void Friends_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayFriendsPrefs.Enabled = FriendsSwitch.IsOn;
        OverlayHudService.ApplyEnabled();
        PaintLive();
    }

    void Show_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing || sender is not FrameworkElement fe) return;
        // The sender's Tag carries the mode as text, e.g. "1" becomes Show 1, which Bind maps back
        // to ShowInGame; a missing or non-numeric Tag is ignored.
        if (fe.Tag is not string t || !int.TryParse(t, out int v)) return;
        OverlayFriendsPrefs.Show = v;
        OverlayHudService.RefreshChips();
    }

    void Invites_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayFriendsPrefs.Invites = InvitesSwitch.IsOn;
        OverlayHudService.RefreshChips();
    }

    void Look_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || _syncing) return;
        // Slider values are doubles and are rounded before storing, e.g. 72.6 becomes 73.
        int v = (int)Math.Round(e.NewValue);
        if (sender == RowsSlider) OverlayFriendsPrefs.MaxRows = v;
        else if (sender == ScaleSlider) OverlayFriendsPrefs.Scale = v;
        else if (sender == OpacitySlider) OverlayFriendsPrefs.Opacity = v;
        else if (sender == HoverSlider) OverlayFriendsPrefs.HoverOpacity = v;
        else return;
        PaintLabels();
        OverlayHudService.RefreshChips();
    }

    void PaintLabels()
    {
        // Painting is skipped entirely unless all four labels exist.
        if (RowsLabel == null || ScaleLabel == null || OpacityLabel == null || HoverLabel == null) return;
        RowsLabel.Text = string.Format("overlay_friends_rows".Get("Ilu znajomych naraz: {0}"), (int)RowsSlider.Value);
        ScaleLabel.Text = "overlay_chip_size".Get(null) + ": " + ((int)ScaleSlider.Value) + "%";
        OpacityLabel.Text = "overlay_chip_opacity".Get(null) + ": " + ((int)OpacitySlider.Value) + "%";
        HoverLabel.Text = "overlay_chip_hover".Get(null) + ": " + ((int)HoverSlider.Value) + "%";
    }

    void ResetPos_Click(object sender, RoutedEventArgs e) => OverlayHudService.ResetFriendsPosition();
}

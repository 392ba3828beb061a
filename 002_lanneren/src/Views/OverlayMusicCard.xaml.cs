/*
 * A settings card for the music overlay. It copies OverlayMusicPrefs into a switch, three mode
 * options and three sliders, writes the user's changes back, and asks OverlayHudService to apply
 * them. It also shows the track from OverlayMusic and turns its cover bitmap into a XAML image.
 * Hotkeys are recorded in three steps: Bind_Click starts listening and pauses the global hotkeys,
 * Bind_KeyDown stores the combo, and EndListen resumes the hotkeys. The two Changed subscriptions
 * are held only while the control is loaded.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services;
using Windows.System;

namespace lanneren.Views;

public sealed partial class OverlayMusicCard : UserControl
{
    /// <summary>
    /// Tag of the binding button waiting for a key ("play", "next" or "prev"), or null when none is
    /// waiting; while it is set, the global hotkeys are paused.
    /// </summary>
    private string? _listen;
    /// <summary>
    /// True while code copies prefs into controls, so the change handlers those assignments raise
    /// do not write the same values back.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Cover reference last sent for display; it is compared by reference to skip repeat
    /// conversions and to drop stale async results.
    /// </summary>
    private System.Drawing.Bitmap? _shownCover;

    public OverlayMusicCard()
    {
        this.InitializeComponent();
        this.Loaded += (_, _) =>
        {
            // Removing before adding keeps the handlers from being attached twice when the control
            // is loaded again.
            OverlayMusic.Changed -= OnMusicChanged;
            OverlayMusic.Changed += OnMusicChanged;
            OverlayMusicPrefs.Changed -= OnPrefsChanged;
            OverlayMusicPrefs.Changed += OnPrefsChanged;
            Bind();
        };
        this.Unloaded += (_, _) =>
        {
            OverlayMusic.Changed -= OnMusicChanged;
            OverlayMusicPrefs.Changed -= OnPrefsChanged;
            // Unloading during a capture must resume the paused hotkeys, or they would stay
            // paused.
            if (_listen is not null) EndListen();
        };
    }

    private void Bind()
    {
        _syncing = true;
        MusicSwitch.IsOn = OverlayMusicPrefs.Enabled;
        int mode = OverlayMusicPrefs.Mode;
        ModeChange.IsChecked = mode == 0;
        ModeAlways.IsChecked = mode == 1;
        ModeHidden.IsChecked = mode == 2;
        ScaleSlider.Value = OverlayMusicPrefs.Scale;
        OpacitySlider.Value = OverlayMusicPrefs.Opacity;
        HoverSlider.Value = OverlayMusicPrefs.HoverOpacity;
        _syncing = false;
        PaintLook();
        PaintOptions();
        PaintBinds();
        PaintNow();
    }

    private void OnPrefsChanged()
    {
        // Prefs can change off the UI thread, so the handler re-posts itself to the dispatcher
        // before touching controls.
        if (!this.DispatcherQueue.HasThreadAccess)
        {
            this.DispatcherQueue.TryEnqueue(OnPrefsChanged);
            return;
        }
        // Only Enabled is mirrored here; nothing happens when the switch already matches, such as
        // right after Music_Toggled wrote it.
        if (_syncing || MusicSwitch.IsOn == OverlayMusicPrefs.Enabled) return;
        _syncing = true;
        MusicSwitch.IsOn = OverlayMusicPrefs.Enabled;
        _syncing = false;
        PaintOptions();
        PaintNow();
    }

    private void Music_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayMusicPrefs.Enabled = MusicSwitch.IsOn;
        OverlayHudService.ApplyEnabled();
        PaintOptions();
        PaintNow();
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // Each mode option carries its number as a string Tag, matching Bind: "0" change, "1"
        // always, "2" hidden; a Tag that is not a number is ignored.
        if (_syncing || sender is not FrameworkElement el || !int.TryParse(el.Tag as string, out int mode)) return;
        OverlayMusicPrefs.Mode = mode;
        OverlayHudService.ApplyEnabled();
    }

    private void Look_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // ValueChanged can fire while XAML is still building the control, before every slider
        // exists, so the handler waits until all three are set.
        if (_syncing || ScaleSlider is null || OpacitySlider is null || HoverSlider is null) return;
        // Slider values are cut to whole numbers, so 87.6 is stored as 87.
        OverlayMusicPrefs.Scale = (int)ScaleSlider.Value;
        OverlayMusicPrefs.Opacity = (int)OpacitySlider.Value;
        OverlayMusicPrefs.HoverOpacity = (int)HoverSlider.Value;
        PaintLook();
        OverlayHudService.RefreshChips();
    }

    private void PaintLook()
    {
        if (ScaleLabel is null || OpacityLabel is null || HoverLabel is null) return;
        ScaleLabel.Text = LangExtension.Get("overlay_chip_size") + ": " + (int)ScaleSlider.Value + "%";
        OpacityLabel.Text = LangExtension.Get("overlay_chip_opacity") + ": " + (int)OpacitySlider.Value + "%";
        HoverLabel.Text = LangExtension.Get("overlay_chip_hover") + ": " + (int)HoverSlider.Value + "%";
    }

    private void ResetPos_Click(object sender, RoutedEventArgs e) => OverlayHudService.ResetMusicPosition();

    private void PaintOptions()
    {
        // When the overlay is off, the options are dimmed to half opacity and stop taking input.
        OptionsCard.Opacity = MusicSwitch.IsOn ? 1.0 : 0.5;
        OptionsCard.IsHitTestVisible = MusicSwitch.IsOn;
    }

    private void OnMusicChanged()
    {
        if (this.DispatcherQueue is null) return;
        // Track events may arrive on another thread, so the repaint is always queued on the UI
        // thread.
        this.DispatcherQueue.TryEnqueue(PaintNow);
    }

    private void PaintNow()
    {
        // When the overlay is disabled the track is treated as null, so the cover is cleared as
        // well.
        OverlayMusicTrack? track = OverlayMusicPrefs.Enabled ? OverlayMusic.Track : null;
        if (!OverlayMusicPrefs.Enabled)
        {
            NowTitle.Text = LangExtension.Get("overlay_music_off");
            NowArtist.Text = "";
        }
        else if (track is null)
        {
            NowTitle.Text = LangExtension.Get("overlay_music_none");
            NowArtist.Text = LangExtension.Get("overlay_music_none_hint");
        }
        else
        {
            NowTitle.Text = track.Title;
            // A paused track with artist "X" shows "X · " plus the paused text; an empty artist
            // shows the paused text without the separator.
            NowArtist.Text = track.Playing ? track.Artist : track.Artist + (track.Artist.Length > 0 ? " · " : "") + LangExtension.Get("overlay_music_paused");
        }

        System.Drawing.Bitmap? cover = track?.Cover;
        // Same reference, including null and null, means the cover has not changed, so no new
        // conversion starts.
        if (ReferenceEquals(cover, _shownCover)) return;
        _shownCover = cover;
        _ = ShowCoverAsync(cover);
    }

    private async Task ShowCoverAsync(System.Drawing.Bitmap? cover)
    {
        if (cover is null) { NowCover.Source = null; return; }
        try
        {
            // The System.Drawing bitmap is encoded to PNG in memory because BitmapImage reads from
            // a stream.
            using var ms = new MemoryStream();
            cover.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            BitmapImage bmp = new();
            await bmp.SetSourceAsync(ms.AsRandomAccessStream());
            // Another cover may have been requested during the await; only the latest one is
            // shown.
            if (ReferenceEquals(cover, _shownCover)) NowCover.Source = bmp;
        }
        catch { NowCover.Source = null; }
    }

    private void PaintBinds()
    {
        string waiting = LangExtension.Get("hotkey_press", "Press a key…");
        // A button that is listening shows the waiting prompt; the others show their stored combo
        // through OverlayHotkeyCombo.Shown.
        PlayBindBtn.Content = _listen == "play" ? waiting : OverlayHotkeyCombo.Shown(OverlayMusicPrefs.PlayPauseKey, "Alt+P");
        NextBindBtn.Content = _listen == "next" ? waiting : OverlayHotkeyCombo.Shown(OverlayMusicPrefs.NextKey, "Alt+N");
        PrevBindBtn.Content = _listen == "prev" ? waiting : OverlayHotkeyCombo.Shown(OverlayMusicPrefs.PreviousKey, "Alt+B");

        MarkClear(PlayClearBtn, OverlayMusicPrefs.PlayPauseKey, _listen == "play");
        MarkClear(NextClearBtn, OverlayMusicPrefs.NextKey, _listen == "next");
        MarkClear(PrevClearBtn, OverlayMusicPrefs.PreviousKey, _listen == "prev");
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string which) return;
        switch (which)
        {
            // A hotkey is cleared by storing "-".
            case "play": OverlayMusicPrefs.PlayPauseKey = "-"; break;
            case "next": OverlayMusicPrefs.NextKey = "-"; break;
            case "prev": OverlayMusicPrefs.PreviousKey = "-"; break;
            default: return;
        }
        // Clearing the key being recorded ends listening, which resumes the hotkeys and repaints;
        // otherwise the hotkeys are rebound right away.
        if (_listen == which) EndListen();
        else { OverlayHudService.RebindHotkeys(); PaintBinds(); }
    }

    private static void MarkClear(Button? button, string stored, bool listening)
    {
        if (button is null) return;
        // The clear button is hidden while its key is being recorded or when the stored value
        // counts as off.
        button.Visibility = listening || OverlayHotkeyCombo.IsOff(stored) ? Visibility.Collapsed : Visibility.Visible;
        ToolTipService.SetToolTip(button, OverlayHotkeyCombo.ClearTip());
    }

    private void Bind_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string which) return;
        _listen = which;
        // The overlay and FPS hotkeys are both paused, so pressing a combo that is already bound
        // does not set off its action during capture.
        OverlayHudService.PauseHotkeys(true);
        FpsSessionService.PauseHotkey(true);
        PaintBinds();
        // Focus sends KeyDown to this button; losing focus cancels the capture through
        // Bind_LostFocus.
        btn.Focus(FocusState.Programmatic);
    }

    private void Bind_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_listen is not null) EndListen();
    }

    private void EndListen()
    {
        _listen = null;
        OverlayHudService.PauseHotkeys(false);
        FpsSessionService.PauseHotkey(false);
        PaintBinds();
    }

    private void Bind_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Keys pressed on a button other than the one listening are ignored.
        if (_listen is null || sender is not Button btn || btn.Tag as string != _listen) return;
        if (e.Key == VirtualKey.Escape)
        {
            EndListen();
            e.Handled = true;
            return;
        }
        // Listening continues when TryFromRouted does not accept the key.
        if (!OverlayHotkeyCombo.TryFromRouted(e, out uint mods, out uint vk)) return;
        string combo = OverlayHotkeyCombo.Format(mods, vk);
        switch (_listen)
        {
            case "play": OverlayMusicPrefs.PlayPauseKey = combo; break;
            case "next": OverlayMusicPrefs.NextKey = combo; break;
            case "prev": OverlayMusicPrefs.PreviousKey = combo; break;
        }
        e.Handled = true;
        // EndListen resumes the paused hotkeys and repaints the buttons with the new combo.
        EndListen();
    }
}

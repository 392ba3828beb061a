/*
 * Routes the card's UI events to its own operations. Toolbar clicks, size changes and keyboard
 * shortcuts each hand off to a single method defined elsewhere in this partial class. Loading adds
 * the card to the shared Open list, and unloading calls Shutdown. Pin and opacity changes are
 * written to OverlayWebPrefs under the card's _id. MenuButton builds icon-and-label menu buttons,
 * and Tab holds the state of each tab.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayWebCard
{
    private void BackClick(object sender, RoutedEventArgs e)
    {
        // If there is no active tab, or its WebView2 does not exist yet, the null-conditional
        // chain makes the click do nothing.
        Active()?.View?.GoBack();
    }

    private void ForwardClick(object sender, RoutedEventArgs e)
    {
        Active()?.View?.GoForward();
    }

    private void ReloadClick(object sender, RoutedEventArgs e) => Reload();

    private void MarkClick(object sender, RoutedEventArgs e) => ToggleMark();

    private void MuteClick(object sender, RoutedEventArgs e) => ToggleMute();

    private void SettingsClick(object sender, RoutedEventArgs e) => ToggleSettings();

    private void NewTabClick(object sender, RoutedEventArgs e) => NewTab();

    private void TabsSizeChanged(object sender, SizeChangedEventArgs e) => FitTabs();

    private void AddressGotFocus(object sender, RoutedEventArgs e)
    {
        // Suggestions open only when focus comes from the user. Programmatic focus does not open
        // them, and an empty box has nothing to suggest from.
        if (_address.Text.Length > 0 && _address.FocusState != FocusState.Programmatic) Suggest(_address.Text);
    }

    private void PinClick(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate toggle is saved as unpinned.
        OverlayWebPrefs.SetPinned(_id, _pin.IsChecked.GetValueOrDefault());
        PaintPin();
    }

    private void OpacityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        PaintOpacity();
        // The slider value is truncated to an integer, so 72.9 is stored as 72. OpacityPreview
        // receives the same integer.
        OverlayWebPrefs.SetOpacity(_id, (int)e.NewValue);
        OpacityPreview?.Invoke((int)e.NewValue);
    }

    private void DownloadsClick(object sender, RoutedEventArgs e) => ToggleDownloads();

    private void PipClick(object sender, RoutedEventArgs e) => PictureInPicture();

    private void ShellNoteClose(object sender, RoutedEventArgs e) => _shellNote.Visibility = Visibility.Collapsed;

    private void StartSizeChanged(object sender, SizeChangedEventArgs e) => Fit(_start, 760);

    /// <summary>
    /// Rehold is queued at low priority on the card's dispatcher instead of running inside the
    /// SizeChanged handler.
    /// </summary>
    private void HoldSizeChanged(object sender, SizeChangedEventArgs e) => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Rehold);

    private void SettingsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // If the panel is visible, has content, and SettingsSide no longer matches the side it was
        // last painted for (_settingsSide), it is repainted rather than refitted.
        if (_settings.Visibility == Visibility.Visible && _settings.Content != null && SettingsSide != _settingsSide)
        {
            PaintSettings();
            return;
        }
        // The side layout passes 1020 to Fit, and the other layout passes 680.
        Fit(_settings, _settingsSide ? 1020 : 680);
    }

    /// <summary>
    /// Each shortcut only passes a command name to Key, so these strings must match the names that
    /// Key handles.
    /// </summary>
    private void KeyNew() => Key("new");
    private void KeyClose() => Key("w");
    private void KeyAddress() => Key("l");
    private void KeyFind() => Key("f");
    private void KeyMark() => Key("d");
    private void KeyReopen() => Key("reopen");
    private void KeyNext() => Key("next");
    private void KeyPrev() => Key("prev");
    private void KeyBar() => Key("bar");
    private void KeyPrivate() => Key("private");
    private void KeyTabSearch() => Key("tabsearch");
    private void KeyHistory() => Key("h");
    private void KeyDownloads() => Key("j");
    private void KeySave() => Key("s");
    private void KeyClear() => Key("clear");
    private void KeyFullScreen() => Key("f11");

    private void CardLoaded(object sender, RoutedEventArgs e)
    {
        // A card marked _gone is never re-registered. The Contains check stops a card that loads
        // more than once from appearing twice in Open.
        if (!_gone && !Open.Contains(this)) Open.Add(this);
        HookPipClickThrough();
        StartSaver(DispatcherQueue);
        // A sleeping card skips pulling shared state when it loads.
        if (!_asleep) PullShared();
    }

    private void CardUnloaded(object sender, RoutedEventArgs e) => Shutdown();

    private FrameworkElement PrivacySection() => _privacySection;

    private void PanicTimerTick(DispatcherQueueTimer timer, object args) => PanicTick();

    /// <summary>
    /// Builds a ghost-styled button with an icon and a label, using the Fluent icon font with the
    /// MDL2 font as fallback. It sets an automation id, and its click passes the button itself to
    /// the callback.
    /// </summary>
    internal static Button MenuButton(string glyph, string text, string automationId, Action<Button> click)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new FontIcon
        {
            Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15,
            Foreground = Brush("SwAccBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
        Button button = new()
        {
            Content = row, Style = Res("SwGhostButton") as Style,
            Margin = new Thickness(4), Padding = new Thickness(12, 8, 14, 8),
        };
        AutomationProperties.SetAutomationId(button, automationId);
        // The lambda captures button, so the callback always receives this button and not the
        // event sender.
        button.Click += (_, _) => click(button);
        return button;
    }

    private sealed partial class Tab
    {
        public string Url = "";
        public string Mode = "live";
        /// <summary>
        /// Each key maps to a tuple of Var, Low, Ms and At values.
        /// </summary>
        public readonly Dictionary<object, (int Var, int Low, string Ms, long At)> Fps = new();
        public readonly List<CoreWebView2Frame> Frames = new();
        public string Title = "";
        public Microsoft.UI.Xaml.Controls.FontIcon ModeIcon;
        public Microsoft.UI.Xaml.Controls.Image Favicon;
        public string Icon;
        public bool Locked;
        public System.Action<string> LockSink;
        public Microsoft.UI.Xaml.Controls.FontIcon Audio;
        /// <summary>
        /// WiredBy is a set, so wiring the same card twice leaves a single entry.
        /// </summary>
        public bool Shared = true; public readonly HashSet<OverlayWebCard> WiredBy = new();
        public bool Pinned;
        public double MediaVolume = 100;
        public OverlayWebCard Owner;
        public bool Pip;
        public MediaInfo Media;
        public bool LockGranted;
        public string LockAskOrigin;
        public DateTime BurstAt; public int Burst;
        /// <summary>
        /// Seen starts at the tab's creation time in UTC.
        /// </summary>
        public DateTime Seen = DateTime.UtcNow;
        public bool Slept, Capture;
        public Microsoft.UI.Xaml.Controls.Button Close;
        public string Crash;
        public WebView2 View;
        public Border Chip;    // the hit target and the drag handle
        public TextBlock Label;
    }
}

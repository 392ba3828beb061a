using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Views;

// The Mobile page's panel refreshes, server switch, feature tiles and small helpers its handlers call.
public sealed partial class MobileApp : UserControl
{
    /// <summary>Last confirmed state of the phone-optimisation switch (Back in the terms prompt returns to it).</summary>
    private bool _prevOptimizeOn;

    private static Brush Res(string key) => ThemeBrush(key);

    private Task RefreshPairPaneAsync() => RefreshPairingAsync();

    /// <summary>A line under the QR code (no address, no image); empty hides it.</summary>
    private void ShowPairHint(string text)
    {
        if (PairHint == null) return;
        PairHint.Text = text ?? "";
        PairHint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Starts or stops the phone server; applied runs when it ended in the state asked for.</summary>
    private async Task<bool> SetMobileServerOnAsync(bool on, Action? applied = null)
    {
        var app = AppCurrent;
        if (app == null) return false;
        bool ok = await app.SetMobileServerEnabledAsync(on).ConfigureAwait(true);
        if (ok) applied?.Invoke();
        SyncServerStatusFromBackend();
        return ok;
    }

    private Task LoadMobileOptimizeToggleStateAsync()
    {
        _prevOptimizeOn = MobileFeatSettings.Raw("opt");
        if (MobileOptimizeToggle == null) return Task.CompletedTask;
        bool s = _syncingToggles; _syncingToggles = true;
        try { MobileOptimizeToggle.IsOn = _prevOptimizeOn; }
        finally { _syncingToggles = s; }
        return Task.CompletedTask;
    }

    /// <summary>The picture the virtual camera shows while no phone sends frames ("" = the default one).</summary>
    private void SaveWaitImgPath(string path)
    {
        var app = AppCurrent;
        if (app == null) return;
        app.MobileVcamWaitImg = path ?? "";
        app.SettingStringSave("MobileVcamWaitImg", app.MobileVcamWaitImg);
        MobileCamPump.RefreshWaitFrame();
        RefreshVcamUi();
    }

    /// <summary>The camera panel follows the settings and the pump: switches, status badge, preview.</summary>
    private void RefreshVcamUi()
    {
        var app = AppCurrent;
        if (app == null) return;
        bool s = _syncingToggles; _syncingToggles = true;
        try
        {
            if (VcamDriverSwitch != null) VcamDriverSwitch.IsOn = app.MobileVcamAutostart;
            if (VcamWindowsSwitch != null)
            {
                VcamWindowsSwitch.IsOn = app.MobileVcamWindowsVisible;
                VcamWindowsSwitch.IsEnabled = MobileWin11.CamSupported;
            }
            if (VcamPreviewSwitch != null) VcamPreviewSwitch.IsOn = app.MobileCamPreviewShow;
            if (VcamSmoothSwitch != null) VcamSmoothSwitch.IsOn = app.MobileCamSmooth;
        }
        finally { _syncingToggles = s; }

        bool live = MobileCamPump.IsLive;
        if (VcamStatus != null)
        {
            VcamStatus.Text = FeatLabel(live ? "mobile_vcam_ok"
                : MobileFeatSettings.On("cam") && MobileFeatSettings.WantVcamDriver() ? "mobile_vcam_off" : "mobile_vcam_disabled");
            PaintStatus(VcamStatus, VcamBadge, live);
        }
        if (VcamPreview != null) VcamPreview.Visibility = app.MobileCamPreviewShow ? Visibility.Visible : Visibility.Collapsed;
        if (app.MobileCamPreviewShow && CamPane?.Visibility == Visibility.Visible) StartVcamPreview();
        else StopVcamPreview();
    }

    /// <summary>The virtual microphone panel: the install button only while VB-CABLE is missing, the progress while it installs.</summary>
    private void RefreshVbCableUi()
    {
        bool busy = MobileVbCable.IsBusy;
        bool installed = !busy && MobileVbCable.IsInstalled();
        if (VbCableInstallBtn != null)
        {
            VbCableInstallBtn.IsEnabled = !busy;
            VbCableInstallBtn.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        }
        if (VbCableBusy != null) VbCableBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (VbCableProgress != null && !busy) VbCableProgress.Visibility = Visibility.Collapsed;
    }

    /// <summary>One feature tile: title, description and its switch, the nested features' switches under it.
    /// Tag = the feature key (FindFeatVisual finds it for the pulse).</summary>
    private FrameworkElement BuildFeatTile(MobileFeatDef def)
    {
        var col = new StackPanel { Spacing = 4 };
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = FeatLabel(def.TitleKey), FontSize = 14, Foreground = ThemeBrush("SwFgBrush"),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var sw = FeatSwitch(def.Key);
        Grid.SetColumn(sw, 1);
        head.Children.Add(sw);
        col.Children.Add(head);
        if (!string.IsNullOrEmpty(def.DescKey))
            col.Children.Add(new TextBlock { Text = FeatLabel(def.DescKey), FontSize = 12, Foreground = ThemeBrush("SwMutedBrush"),
                TextWrapping = TextWrapping.Wrap });
        foreach (var kid in def.Kids ?? Array.Empty<string>())
        {
            var row = new Grid { ColumnSpacing = 10, Margin = new Thickness(12, 2, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            string title = MobileFeatSettings.Nested.TryGetValue(kid, out var kd) ? kd.TitleKey : kid;
            row.Children.Add(new TextBlock { Text = FeatLabel(title), FontSize = 12.5, Foreground = ThemeBrush("SwFgBrush"),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            var ksw = FeatSwitch(kid);
            ksw.IsEnabled = MobileFeatSettings.Raw(def.Key);
            Grid.SetColumn(ksw, 1);
            row.Children.Add(ksw);
            col.Children.Add(row);
        }
        var tile = new Border { Child = col, Tag = def.Key };
        ApplyFeatTileChrome(tile);
        return tile;
    }

    private ToggleSwitch FeatSwitch(string key)
    {
        var sw = new ToggleSwitch { IsOn = MobileFeatSettings.Raw(key), OnContent = "", OffContent = "", MinWidth = 0 };
        if (ToggleStyle() is Style st) sw.Style = st;
        var handler = new FeatToggleHandler { page = this, key = key, sw = sw };
        sw.Toggled += handler.OnToggled;
        return sw;
    }

    /// <summary>A tile's normal look (the pulse highlight is undone through this).</summary>
    private static void ApplyFeatTileChrome(Border tile)
    {
        tile.Background = ThemeBrush("SwCardBrush");
        tile.BorderBrush = ThemeBrush("SwTileBorderBrush");
        tile.BorderThickness = new Thickness(1);
        tile.CornerRadius = new CornerRadius(8);
        tile.Padding = new Thickness(14, 10, 14, 10);
    }

    /// <summary>A feature switch moved by the user: stored, then its group is drawn again (nested switches follow the parent).</summary>
    private void OnFeatToggled(string key, ToggleSwitch sw)
    {
        if (_syncingToggles) return;
        MobileFeatSettings.Set(key, sw.IsOn);
        if (key == "cam") RefreshVcamUi();
        var def = MobileFeatSettings.Catalog.FirstOrDefault(d => d.Key == key);
        if (def != null && (def.Kids?.Length ?? 0) > 0)
            DispatcherQueue.TryEnqueue(() => RebuildFeatUi(def.Group));
    }
}

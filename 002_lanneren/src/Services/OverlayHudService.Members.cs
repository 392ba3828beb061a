using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;

namespace lanneren.Services;

// The members the other OverlayHudService parts call and none of them holds: the licence gate,
// the stop on the UI thread, the in-game menu entries and the setters those menus use.
public static partial class OverlayHudService
{
    /// <summary>PRO from the App licence state; no App, no PRO.</summary>
    internal static bool IsPro() => CurrentApplication() is App app && AppHasProCatalogAccess(app);

    private static void StopOnUi() => ShutdownCore();

    /// <summary>One layout pass now, while the overlay runs and has something to watch.</summary>
    private static void Tick()
    {
        if (_started && WantsWatch()) PlaceAndPaint();
    }

    private static void OnGameMoved(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime) =>
        OnGameMove(hook, eventType, hwnd, idObject, idChild, eventThread, eventTime);

    /// <summary>After the manual PRO hold changed: the manual PRO chip shows the new state.</summary>
    private static void ScheduleMeasure() => RefreshManualPro();

    private static void ScheduleHoldRefresh() => RefreshManualPro();

    private static void DisablePane(string pane) => DisableChip(pane);

    private static void PinHide(string pinId) => OverlayPinPrefs.Update(pinId, p => p.Visible = false);

    private static void PinSetKeepAspect(string pinId, bool keep) => OverlayPinPrefs.Update(pinId, p => p.KeepAspect = keep);

    /// <summary>Checking a preset applies it; unchecking the active one leaves the loose layout.</summary>
    private static void PinTogglePreset(string name, bool on)
    {
        if (on) OverlayPinPrefs.ApplyPreset(name);
        else if (OverlayPinPrefs.ActivePreset == name) OverlayPinPrefs.Detach();
    }

    private static void ApplyKeysHint(App app, bool on)
    {
        app.OverlayShowKeyHints = on;
        app.SettingUse("OverlayShowKeyHints", on);
        RefreshLook();
    }

    /// <summary>Sets one HUD box's App flag (the names HudItemOn knows), stores it and repaints.</summary>
    private static void SetAndApplyHudItem(App app, string setting, bool on)
    {
        switch (setting)
        {
            case "OverlayShowFps": app.OverlayShowFps = on; break;
            case "OverlayShowAvg": app.OverlayShowAvg = on; break;
            case "OverlayShowCpu": app.OverlayShowCpu = on; break;
            case "OverlayShowRam": app.OverlayShowRam = on; break;
            case "OverlayShowGpu": app.OverlayShowGpu = on; break;
            case "OverlayShowMs": app.OverlayShowMs = on; break;
            case "OverlayShowHz": app.OverlayShowHz = on; break;
            case "OverlayShowClocks": app.OverlayShowClocks = on; break;
            case "OverlayShowFrameGraph": app.OverlayShowFrameGraph = on; break;
            case "OverlayShowChart": app.OverlayShowChart = on; break;
            case "OverlayShowSession": app.OverlayShowSession = on; break;
            default: return;
        }
        app.SettingUse(setting, on);
        RefreshLook();
    }

    private static void SetAndApplyOverlayHud(App app, bool on)
    {
        app.OverlayHudEnabled = on;
        app.SettingUse("OverlayHudEnabled", on);
        ApplyEnabled();
    }

    private static void AddImageMenuItem(MenuFlyout flyout, string key, string fallback, Action click)
    {
        var item = new MenuFlyoutItem { Text = LangExtension.Get(key, fallback) };
        item.Click += (_, _) => click();
        UiCursor.Hand(item);
        flyout.Items.Add(item);
    }

    /// <summary>A section heading: disabled, small, upper case.</summary>
    private static void AddLegibleImageMenuHeader(MenuFlyout flyout, string key, string fallback) =>
        flyout.Items.Add(new MenuFlyoutItem
        {
            Text = LangExtension.Get(key, fallback).ToUpperInvariant(),
            IsEnabled = false,
            FontSize = 11
        });

    /// <summary>An entry that opens a pane; a one-character icon is a font glyph, a longer one a dock image.</summary>
    private static void AddPaneMenuItem(MenuFlyout flyout, string pane, string key, string fallback, string icon)
    {
        var item = new MenuFlyoutItem
        {
            Text = key.Length == 0 ? fallback : LangExtension.Get(key, fallback),
            Icon = icon.Length == 1
                ? new FontIcon { Glyph = icon, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") }
                : new ImageIcon { Source = EmbeddedAssets.GetBitmap("overlay/" + icon + ".png", 32) }
        };
        item.Click += (_, _) => OpenPane(pane);
        UiCursor.Hand(item);
        flyout.Items.Add(item);
    }

    private static void AddProStatusToggle(MenuFlyout flyout, string key, string fallback, bool on, Action<bool> set)
    {
        var item = new ToggleMenuFlyoutItem { Text = LangExtension.Get(key, fallback), IsChecked = on };
        // IsChecked is read at click time, after the toggle flipped.
        item.Click += (_, _) => { set(item.IsChecked); RefreshProStatus(); };
        UiCursor.Hand(item);
        flyout.Items.Add(item);
    }
}

/*
 * Holds only state for the overlay view, with no behavior: two static tables describing paywall
 * entries, one static tab key shared by every instance, and per-instance flags and markers. Fields
 * without initializers start as false, null or zero.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Core.Compat;
using System;
using Windows.UI;
using Windows.UI.Text;
using WS = Windows.UI.Color;

namespace lanneren.Views;

public sealed partial class OverlayView
{
    private bool _notifyModeSyncing;

    // ── Overlay paywall ─────────────────────────────────────────
    // Paid modules shown on the paywall: tab key, glyph, name, description.
    private static readonly (string Tab, string Glyph, string Name, string Desc)[] PayModules = new[]
    {
        ("tabSettings", "\uE713", Strings.OvPayMod_Settings,   Strings.OvPayMod_Settings_D),
        ("tabPerf",     "\uE9D9", Strings.OvPayMod_Perf,       Strings.OvPayMod_Perf_D),
        ("tabMusic",    "\uE8D6", Strings.OvPayMod_Music,      Strings.OvPayMod_Music_D),
        ("tabInput",    "\uE8C3", Strings.OvPayMod_Input,      Strings.OvPayMod_Input_D),
        ("tabSeek",     "\uE8B7", Strings.OvPayMod_Seek,       Strings.OvPayMod_Seek_D),
        ("tabMixer",    "\uE767", Strings.OvPayMod_Mixer,      Strings.OvPayMod_Mixer_D),
        ("tabSens",     "\uE962", Strings.OvPayMod_Sens,       Strings.OvPayMod_Sens_D),
        ("tabStream",   "\uE714", Strings.OvPayMod_Web,        Strings.OvPayMod_Web_D),
    };

    /// <summary>
    /// Each entry pairs an icon glyph with a localized name and description, without the tab key
    /// PayModules carries. Both tables read their Strings values once, when the type's static
    /// fields are initialized, so later changes to those values are not reflected here.
    /// </summary>
    private static readonly (string Glyph, string Name, string Desc)[] PayWebFeatures = new[]
    {
        ("\uE81E", Strings.OvPayWeb_F1, Strings.OvPayWeb_F1D),
        ("\uE895", Strings.OvPayWeb_F2, Strings.OvPayWeb_F2D),
        ("\uE891", Strings.OvPayWeb_F3, Strings.OvPayWeb_F3D),
        ("\uE9CE", Strings.OvPayWeb_F4, Strings.OvPayWeb_F4D),
        ("\uE8F1", Strings.OvPayWeb_F5, Strings.OvPayWeb_F5D),
        ("\uE8FD", Strings.OvPayWeb_F6, Strings.OvPayWeb_F6D),
    };

    /// <summary>
    /// One value is shared by every OverlayView instance rather than kept per view, and it starts
    /// as null.
    /// </summary>
    internal static string NextPayTab;

    /// <summary>
    /// These four fields have no initializers, so they start as false or null.
    /// </summary>
    private bool _payHooked;
    private bool _syncing;
    private string _listen;
    private bool _profileFill;

    // ── Seek & Destroy › History panel ─────────────────────────────
    private string _seekHistSig;

    // ── Upgrade-intent dwell tracking (paywall funnel) ────────────
    private long _upsellTick;

    /// <summary>
    /// This array is static, so it is shared across instances, and it stays null until it is
    /// assigned.
    /// </summary>
    private static nint[] getCurrentSizeParseRecord;
}

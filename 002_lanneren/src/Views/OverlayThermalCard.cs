/*
 * Binds a settings card for the overlay's thermal plaque to shared preferences and live thermal
 * readings. On Loaded it subscribes to both Changed events and calls Bind, which fills the
 * controls from the prefs, then hooks the slider handlers and marks the card ready. Unloaded
 * removes both subscriptions and the slider hooks. User edits write straight into
 * OverlayThermalPrefs and then ask OverlayHudService to refresh or re-apply the overlay. Live
 * updates are queued onto the UI thread and repaint the temperature and state texts.
 */
namespace lanneren.Views;
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

/// <summary>
/// Settings card for the thermal plaque shown on the overlay. The values it edits live in OverlayThermalPrefs;
/// the live readings come from OverlayThermal.
/// </summary>
public sealed partial class OverlayThermalCard : UserControl
{
    /// <summary>
    /// True while code assigns control values, so the toggle, click and slider handlers return
    /// early instead of writing those values back into the prefs.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set only at the end of Bind, and cleared both at the start of Bind and by UnhookSliders.
    /// </summary>
    private bool _ready; // slider handlers only write once Bind() has finished

    public OverlayThermalCard()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Unsubscribe first so a repeated Loaded never subscribes twice.
            Services.OverlayThermal.Changed -= OnLive;
            Services.OverlayThermal.Changed += OnLive;
            Services.OverlayThermalPrefs.Changed -= OnLive;
            Services.OverlayThermalPrefs.Changed += OnLive;
            // Bind runs on every Loaded, so the controls always show the prefs as they are at that
            // moment.
            Bind();
        };
        Unloaded += (_, _) =>
        {
            Services.OverlayThermal.Changed -= OnLive;
            Services.OverlayThermalPrefs.Changed -= OnLive;
            // Removing the slider handlers here lets the next Bind hook them again exactly once.
            UnhookSliders();
        };
    }

    /// <summary>
    /// Paint from Prefs. Setting a control's value fires its event, which is why writes are gated on _syncing.
    /// </summary>
    private void Bind()
    {
        // Cleared first so that slider handlers still hooked from an earlier pass ignore the
        // values written below.
        _ready = false;
        _syncing = true;
        ThermalSwitch.IsOn = Services.OverlayThermalPrefs.Enabled;
        LoadSwitch.IsOn = Services.OverlayThermalPrefs.LoadAlert;
        // Mode 0 checks ModeAlways and 1 checks ModeAlert, and any other value leaves both
        // unchecked.
        ModeAlways.IsChecked = Services.OverlayThermalPrefs.Mode == 0;
        ModeAlert.IsChecked = Services.OverlayThermalPrefs.Mode == 1;
        CpuLimitSlider.Value = Services.OverlayThermalPrefs.CpuLimit;
        GpuLimitSlider.Value = Services.OverlayThermalPrefs.GpuLimit;
        ScaleSlider.Value = Services.OverlayThermalPrefs.Scale;
        OpacitySlider.Value = Services.OverlayThermalPrefs.Opacity;
        HoverSlider.Value = Services.OverlayThermalPrefs.HoverOpacity;
        _syncing = false;
        // PaintLabels reads the slider values, so it has to run after they are set above.
        PaintLabels();
        PaintLive();
        // Hooking only after the writes means the assignments above never reach Limit_Changed or
        // Look_Changed.
        HookSliders();
        _ready = true;
    }

    private void HookSliders()
    {
        // Unhooking first keeps repeated calls from subscribing twice, and it also clears _ready,
        // which Bind sets again afterwards.
        UnhookSliders();
        CpuLimitSlider.ValueChanged += Limit_Changed;
        GpuLimitSlider.ValueChanged += Limit_Changed;
        ScaleSlider.ValueChanged += Look_Changed;
        OpacitySlider.ValueChanged += Look_Changed;
        HoverSlider.ValueChanged += Look_Changed;
    }

    private void UnhookSliders()
    {
        CpuLimitSlider.ValueChanged -= Limit_Changed;
        GpuLimitSlider.ValueChanged -= Limit_Changed;
        ScaleSlider.ValueChanged -= Look_Changed;
        OpacitySlider.ValueChanged -= Look_Changed;
        HoverSlider.ValueChanged -= Look_Changed;
        _ready = false;
    }

    /// <summary>
    /// Live preview feed. Changed may fire off the UI thread, so the refresh is queued onto the DispatcherQueue.
    /// </summary>
    private void OnLive()
    {
        // With no dispatcher queue the update is dropped rather than touching controls off the UI
        // thread.
        if (DispatcherQueue == null) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Only the switch is resynced from the prefs here, and the sliders and mode buttons
            // keep their current values.
            _syncing = true;
            ThermalSwitch.IsOn = Services.OverlayThermalPrefs.Enabled;
            _syncing = false;
            PaintLive();
        });
    }

    private void PaintLive()
    {
        // The switch state is read rather than the prefs, so the dimming follows what the user
        // sees.
        bool on = ThermalSwitch.IsOn;
        // While the plaque is off the options are dimmed and do not take input.
        OptionsCard.Opacity = on ? 1 : 0.5;
        OptionsCard.IsHitTestVisible = on;

        var s = Services.OverlayThermal.State;
        Paint(CpuNow, CpuState, s.Cpu, on);
        Paint(GpuNow, GpuState, s.Gpu, on);
    }

    private static void Paint(TextBlock now, TextBlock label, Services.ThermalPart part, bool on)
    {
        // A temperature of zero or below shows "-", and any fraction is truncated, so 67.8 becomes
        // "67°C".
        now.Text = on && part.Temp > 0 ? ((int)part.Temp) + "°C" : "-";
        // The heat state is the primary reading and utilisation is appended rather than folded in.
        string txt = !on ? Core.LangExtension.Get("overlay_thermal_off", null)
                   : part.Level switch
                   {
                       Services.ThermalLevel.Throttle => Core.LangExtension.Get("overlay_thermal_state_throttle", null),
                       Services.ThermalLevel.Hot => Core.LangExtension.Get("overlay_thermal_state_hot", null),
                       Services.ThermalLevel.Warm => Core.LangExtension.Get("overlay_thermal_state_warm", null),
                       Services.ThermalLevel.Ok => Core.LangExtension.Get("overlay_thermal_state_ok", null),
                       _ => Core.LangExtension.Get("overlay_thermal_state_none", null),
                   };
        // When on, a maxed part replaces the level text entirely.
        if (on && part.Maxed) txt = Core.LangExtension.Get("overlay_thermal_state_maxed", null);
        // A negative load means there is no reading, so a load of 83.6 appends " · 83%" and a load
        // of -1 appends nothing.
        if (on && part.Load >= 0) txt += " · " + ((int)part.Load) + "%";
        label.Text = txt;
    }

    // ---- Handlers -------------------------------------------------------------

    private void Load_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        Services.OverlayThermalPrefs.LoadAlert = LoadSwitch.IsOn;
        Services.OverlayHudService.RefreshChips();
    }

    private void Thermal_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        // Enabling uses ApplyEnabled instead of RefreshChips, and PaintLive then dims or restores
        // the options card.
        Services.OverlayThermalPrefs.Enabled = ThermalSwitch.IsOn;
        Services.OverlayHudService.ApplyEnabled();
        PaintLive();
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // The sender's Tag must be a string that parses as an integer, so Tag "1" selects mode 1,
        // and anything else is ignored.
        if (_syncing || (sender as FrameworkElement)?.Tag is not string tag ||
            !int.TryParse(tag, out int mode)) return;
        Services.OverlayThermalPrefs.Mode = mode;
        Services.OverlayHudService.RefreshChips();
    }

    private void Limit_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || _syncing) return;
        // Math.Round rounds halves to even by default, so 72.5 is stored as 72 and 73.5 as 74.
        int v = (int)Math.Round(e.NewValue);
        if (sender == CpuLimitSlider) Services.OverlayThermalPrefs.CpuLimit = v;
        else if (sender == GpuLimitSlider) Services.OverlayThermalPrefs.GpuLimit = v;
        else return;
        PaintLabels();
        Services.OverlayHudService.RefreshChips();
    }

    private void Look_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || _syncing) return;
        int v = (int)Math.Round(e.NewValue);
        if (sender == ScaleSlider) Services.OverlayThermalPrefs.Scale = v;
        else if (sender == OpacitySlider) Services.OverlayThermalPrefs.Opacity = v;
        else if (sender == HoverSlider) Services.OverlayThermalPrefs.HoverOpacity = v;
        else return;
        PaintLabels();
        Services.OverlayHudService.RefreshChips();
    }

    private void PaintLabels()
    {
        // Painting is skipped if any named label is still null.
        if (CpuLimitLabel == null || GpuLimitLabel == null || ScaleLabel == null ||
            OpacityLabel == null || HoverLabel == null) return;
        // The localized text is used as a format string, with the truncated slider value as its
        // only argument.
        CpuLimitLabel.Text = string.Format(Core.LangExtension.Get("overlay_thermal_limit_cpu", null), (int)CpuLimitSlider.Value);
        GpuLimitLabel.Text = string.Format(Core.LangExtension.Get("overlay_thermal_limit_gpu", null), (int)GpuLimitSlider.Value);
        ScaleLabel.Text = Core.LangExtension.Get("overlay_chip_size", null) + ": " + (int)ScaleSlider.Value + "%";
        OpacityLabel.Text = Core.LangExtension.Get("overlay_chip_opacity", null) + ": " + (int)OpacitySlider.Value + "%";
        HoverLabel.Text = Core.LangExtension.Get("overlay_chip_hover", null) + ": " + (int)HoverSlider.Value + "%";
        // Headers and mode captions are set here as well, so they are repainted whenever the
        // labels are.
        ThermalSwitch.Header = Core.LangExtension.Get("overlay_tab_thermal", null);
        LoadSwitch.Header = Core.LangExtension.Get("overlay_thermal_load_alert", null);
        ModeAlways.Content = Core.LangExtension.Get("overlay_thermal_mode_always", null);
        ModeAlert.Content = Core.LangExtension.Get("overlay_thermal_mode_alert", null);
    }

    // Resets the plaque's saved position.
    private void ResetPos_Click(object sender, RoutedEventArgs e) => Services.OverlayHudService.ResetThermalPosition();
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace lanneren.Views;

public sealed partial class OptimizeGpuV : UserControl
{
    private const int ReadTimeoutMs = 20000;
    private bool _isProLicense;
    private bool _entered;
    private bool _readStarted;
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? _skeletonPulse;
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? _enterMotion;

    private const int CoreWarnMhz = 100;
    private const int MemWarnMhz = 500;
    private bool _tuneConfirmed;  // the user accepted the warning for this page visit
    private bool _regSync;        // suppresses writes while loading state
    private bool _bootSync;       // suppresses toggle events while syncing the switch
    private bool _bootTesting;    // the runtime test is running, the switch follows it

    // The pieces the whole card shares, set when the card is built.
    private Microsoft.UI.Xaml.Controls.Slider? _powerSlider, _coreSlider, _memSlider, _clockSlider;
    private Microsoft.UI.Xaml.Controls.ToggleSwitch? _bootSwitch;
    private Microsoft.UI.Xaml.Controls.TextBlock? _tuneStatus;
    private Microsoft.UI.Xaml.Controls.Grid? _tuneGrid;
    private readonly List<FrameworkElement> _tuneTiles = new List<FrameworkElement>();
    private Microsoft.UI.Xaml.Controls.Grid? _fanRotor;
    private readonly List<Border> _fanBadges = new List<Border>();
    private GpuVendorTune.State? _vendor;
    private int _fanSpinMs;
    private bool _liveFaultShown;

    private NvmlGpu.Tune _tune;
    // Card tabs: one read lists every display adapter, the page shows one gpu at a time.
    private readonly List<BiosGuideWindowsReads.BiosGpuLive> _cards = new List<BiosGuideWindowsReads.BiosGpuLive>();
    private int _cardIndex;
    private bool _cardSync;
    private bool _cardLiveBusy;
    private int _tuneCols = -1; // column count the tune grid was last laid out for, -1 before its first layout
    private string _gpuName = "";
    private DispatcherTimer? _liveTimer;
    private readonly Dictionary<string, TextBlock> _live = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
    private bool _viewReady;
    private ComboBox? _profileBox;
    private Button? _profileLoad, _profileDelete;
    private TextBox? _profileName;
    private Button? _profileSave;
    private TextBlock? _profileGate;
    private bool _profileLoading;
    private (int PowerW, int CoreMhz) _passPeak;

    public OptimizeGpuV()
    {
        InitializeComponent();
        // A license change elsewhere re-applies the gate; a fresh switch to Pro starts the read.
        if (App.Current is App app) app.LicenseUiChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            var wasPro = _isProLicense;
            ApplyLicenseGateUi();
            // Only a fresh change to Pro starts the read, and only while the view has not been
            // built, so repeated license events do not start a second read.
            if (_isProLicense && !wasPro && !_viewReady) ReadAsync();
        });
    }

    // Guide: bring the device name or the readout into view.
    public void Guide(string focus)
    {
        // "read" targets the device name; any other value falls back to the readout host.
        UIElement? anchor = focus == "read" ? GpuDeviceName : GpuReadyHost;
        anchor?.StartBringIntoView(new BringIntoViewOptions
        {
            AnimationDesired = true,
            VerticalAlignmentRatio = 0.25,
        });
    }

    private static App? AppCurrent => Application.Current as App;

    // The page hides quietly when the app leaves it: stop the entrance motion and the expensive loops, so the closing fade does not animate.
    public void QuietLeave()
    {
        // Stopping can throw once the visual tree is torn down; the leave must still go on to stop
        // the timer and spinner.
        try { _enterMotion?.Stop(); } catch { }
        _enterMotion = null;
        if (GpuContentRoot != null) GpuContentRoot.Opacity = 1;
        if (ContentShift != null) ContentShift.Y = 0;
        StopSkeleton();
        StopLive();
        lanneren.Core.FanSpin.Stop(_fanRotor);
    }

    // Back on the page: the live readout and the cooler spinner stop with the hide so nothing polls or rotates out of view, they resume from the cached reads here.
    public void ResumeAfterShow()
    {
        try
        {
            // Without Pro access nothing resumes, so the paywall never runs the timer or the
            // spinner.
            if (AppCurrent?.HasProCatalogAccess() != true) return;
            // The timer restarts only when readouts exist and it is not already running, so a
            // second show does not stack timers.
            if (_live.Count > 0 && _liveTimer == null) StartLive();
            // A spin period under 200 ms counts as no known fan speed and leaves the rotor still.
            if (_fanRotor != null && _fanSpinMs >= 200) lanneren.Core.FanSpin.Start(_fanRotor, _fanSpinMs);
        }
        catch (Exception) { }
    }

    private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e)
        => PaywallHeroLayout.Apply(PaywallHeroGrid, PaywallHeroActions, e.NewSize.Width);

    private void Upgrade_Click(object sender, RoutedEventArgs e)
        => Services.TrialUpsellService.OpenPurchase("gpu_view", true);

    private void Gpu_Loaded(object sender, RoutedEventArgs e)
    {
        // The gate is applied on every load, the read starts once for Pro.
        ApplyLicenseGateUi();
        PlayEnter();
        if (_isProLicense && !_viewReady) ReadAsync();
    }

    // Pro shows the page, Basic shows the paywall.
    private void ApplyLicenseGateUi()
    {
        var app = AppCurrent;
        _isProLicense = app?.HasProCatalogAccess() ?? false;
        if (_isProLicense)
        {
            LicensePro.Visibility = Visibility.Visible;
            NotInLicenseBasic.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Unclaim the read guard, so a later Pro read does not find _readStarted set.
            _readStarted = false;
            LicensePro.Visibility = Visibility.Collapsed;
            NotInLicenseBasic.Visibility = Visibility.Visible;
        }
        // The trial button is re-evaluated on every gate pass, so it also hides once a trial is no
        // longer offered.
        if (TestPro != null)
            TestPro.Visibility = Services.TrialUiHelper.CanOfferTrial(app)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    // One entrance: the page fades up a few points, and reload does not replay it because _entered stays with the view.
    private void PlayEnter()
    {
        // The motion needs both targets; without either the page simply shows at full opacity with
        // no shift.
        if (_entered || GpuContentRoot == null || ContentShift == null) return;
        _entered = true;
        var fade = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0, To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(420)),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fade, GpuContentRoot);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fade, "Opacity");
        var rise = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 18, To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(460)),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(rise, ContentShift);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(rise, "Y");
        var board = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        board.Children.Add(fade);
        board.Children.Add(rise);
        // The storyboard is kept so QuietLeave can stop it and snap opacity and offset to their
        // final values.
        _enterMotion = board;
        board.Begin();
    }

    private void Bind(BiosGuideWindowsReads.BiosGpuLive gpu)
    {
        if (GpuReadyHost == null) return;
        // Everything bound to the previous card is dropped first, so the timer and fan spinner
        // never write into controls of a card that is no longer shown.
        StopLive();
        lanneren.Core.FanSpin.Stop(_fanRotor);
        _fanRotor = null;
        _fanSpinMs = 0;
        _live.Clear();
        _fanBadges.Clear();
        _bootSwitch = null;
        _powerSlider = _coreSlider = _memSlider = null;
        _clockSlider = null;
        _vendor = null;
        // An empty read shows one note and nothing else.
        GpuReadyHost.Children.Clear();
        // A read with no name and no metrics at all counts as empty; a name alone or a single
        // metric still builds the page.
        if (string.IsNullOrWhiteSpace(gpu.Name) && (gpu.Metrics?.Count ?? 0) == 0)
        {
            GpuReadyHost.Children.Add(NoteBlock("", lanneren.Core.LangExtension.Get("gpu_empty"), false));
            return;
        }
        ClearPageError();
        // Tabs appear only with two or more cards; _cardSync is raised while they are built so the
        // Checked event fired by IsChecked on the current tab does not switch cards mid-bind.
        if (_cards.Count > 1 && GpuReadyHost != null)
        {
            _cardSync = true;
            try { GpuReadyHost.Children.Add(CardTabs()); }
            finally { _cardSync = false; }
        }
        // Every card is optional: what the driver did not answer is skipped, never a zero invented from a miss.
        try
        {
            if (GpuDeviceName != null)
            {
                // A blank name collapses the heading instead of leaving an empty line.
                var devName = string.IsNullOrWhiteSpace(gpu.Name) ? "" : gpu.Name.Trim();
                GpuDeviceName.Text = devName;
                GpuDeviceName.Visibility = devName.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        catch (Exception ex) { ShowPageError(ex); }

        var shown = new List<(string Id, string Title, string Text)>();
        var missing = new List<BiosGuideRow>();
        foreach (var spec in Specs)
        {
            var title = lanneren.Core.LangExtension.Get(spec.Key);
            string? val = null;
            if (gpu.Metrics != null)
                foreach (var (id, v) in gpu.Metrics)
                    if (id == spec.Id) { val = v; break; }
            // A blank string is treated like no answer at all.
            if (string.IsNullOrWhiteSpace(val))
            {
                // Only worth listing when the driver can hold the setting at all and answered nothing.
                if (spec.Miss)
                    missing.Add(new BiosGuideRow
                    {
                        Id = "gpu-" + spec.Id,
                        Name = title,
                        Current = lanneren.Core.LangExtension.Get("bios_gpu_miss_why"),
                        Status = BiosGuideStatus.Unread,
                    });
                continue;
            }
            shown.Add((spec.Id, title, val));
        }
        // Power cap and offsets join the readout when the driver exposes them.
        if (gpu.Tune.Power)
            shown.Add(("plimit", lanneren.Core.LangExtension.Get("bios_gpu_plimit"),
                NvmlGpu.PowerText(gpu.Tune.PowerW, gpu.Tune.PowerDefaultW)));
        if (gpu.Tune.Offsets)
        {
            // Core and memory offsets are added together, as the driver reports them as one pair.
            shown.Add(("coreoff", lanneren.Core.LangExtension.Get("bios_gpu_core_off"), SignedMhz(gpu.Tune.CoreOffset)));
            shown.Add(("memoff", lanneren.Core.LangExtension.Get("bios_gpu_mem_off"), SignedMhz(gpu.Tune.MemOffset)));
        }
        try
        {
            if (shown.Count > 0) GpuReadyHost.Children.Add(LiveSplit(shown, gpu.Tune));
            if (missing.Count > 0) GpuReadyHost.Children.Add(MissBlock(missing));
        }
        catch (Exception ex) { ShowPageError(ex); } // readout column faults, the power and tune cards below survive

        // Name and tune are cached here because the live timer re-reads the same card by name
        // every tick, and the cards built below read the cached tune.
        _gpuName = gpu.Name ?? "";
        _tune = gpu.Tune;
        // Each card sits in its own try, so a fault in the power card still lets the tune card
        // build.
        try { if (PowerStateCard(gpu.Name) is { } powerCard) GpuReadyHost.Children.Add(powerCard); } catch (Exception ex) { ShowPageError(ex); }
        try { GpuReadyHost.Children.Add(TuneCard(gpu.Tune)); }
        catch (Exception ex) { ShowPageError(ex); }
        // The timer starts only when some readout registered a live block; with none there is
        // nothing to refresh.
        if (_live.Count > 0) StartLive();
    }

    // One second is enough for a watt and a MHz readout; the DispatcherTimer ticks on the UI thread.
    private void StartLive()
    {
        StopLive();
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _liveTimer.Tick += (_, _) => RefreshLive();
        _liveTimer.Start();
    }

    private void StopLive()
    {
        if (_liveTimer == null) return;
        _liveTimer.Stop();
        _liveTimer = null;
    }

    private void RefreshLive()
    {
        // Without NVML tunables only the idle card is refreshed.
        if (!_tune.Available)
        {
            RefreshIdleCard();
            return;
        }
        try
        {
            var snap = NvmlGpu.TryReadNamed(_gpuName);
            // A failed snapshot leaves every readout at its last value until the next tick.
            if (!snap.Ok) return;
            if (snap.Metrics != null)
                foreach (var (id, v) in snap.Metrics)
                    SetLive(id, v);
            var t = snap.Tune;
            // The fresh tune replaces the cached one, so a driver that stops exposing tunables
            // switches later ticks to the idle-card path.
            _tune = t;
            if (t.Power) SetLive("plimit", NvmlGpu.PowerText(t.PowerW, t.PowerDefaultW));
            if (t.Offsets)
            {
                SetLive("coreoff", SignedMhz(t.CoreOffset));
                SetLive("memoff", SignedMhz(t.MemOffset));
            }
            // A negative fan percent means no reading; the fan fields keep their last text rather
            // than show a made-up value.
            if (t.Fan && t.FanPercent >= 0)
            {
                var fanText = t.FanPercent.ToString(CultureInfo.InvariantCulture) + "%";
                // A zero or negative RPM blanks the RPM fields instead of printing "0 RPM".
                var rpmText = t.FanRpm > 0 ? (t.FanRpm.ToString(CultureInfo.InvariantCulture) + " RPM") : "";
                SetLive("fan", fanText);
                SetLive("fanwell", fanText);
                SetLive("fanrpm", rpmText);
                SetLive("fanrowrpm", rpmText);
                foreach (var badge in _fanBadges)
                    GpuFanBadge.Set(badge, t.FanMode);
                // The cooler spins while it cools: the watched fan speed drives the turn, a stalled reading leaves it still.
                UpdateFanSpin(t.FanPercent);
            }
        }
        catch (Exception ex)
        {
            // The timer always rearms, so a driver read that faults repeats every tick without this guard.
            if (_liveFaultShown) return;
            _liveFaultShown = true;
            ShowPageError(ex);
        }
    }

    // One tab per GPU the driver reported, the readouts below follow the selection.
    private FrameworkElement CardTabs()
    {
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 14) };
        for (int i = 0; i < _cards.Count; i++)
        {
            // The loop variable is copied so each tab's handler keeps its own index.
            int index = i;
            var tab = new RadioButton
            {
                Content = ShortGpu(_cards[index].Name),
                GroupName = "GpuCard",
                IsChecked = index == _cardIndex,
                MinHeight = 36,
                // A narrower pill so several cards fit side by side.
                Padding = new Thickness(14, 6, 14, 6),
                Style = TryStyle("SwSeg"),
            };
            tab.Checked += (_, _) => CardTabChanged(index);
            tabs.Children.Add(tab);
        }
        return tabs;
    }

    // The model name fits a tab, the vendor prefix does not.
    private static string ShortGpu(string? name)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return "GPU";
        // The vendor prefix is cut only when a brand word sits after the start; with g == 0 the
        // name is already short enough to keep. For example "NVIDIA GeForce RTX 4070" becomes
        // "GeForce RTX 4070".
        int g = n.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase);
        if (g < 0) g = n.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase);
        if (g < 0) g = n.IndexOf("Arc", StringComparison.OrdinalIgnoreCase);
        if (g > 0) n = n[g..];
        // Names longer than 32 characters are cut to 32 so tabs keep a steady width.
        return n.Length <= 32 ? n : n[..32];
    }

    private void SetLive(string id, string value)
    {
        // Ids with no registered block are ignored, so the driver may report more metrics than the
        // page shows.
        if (_live.TryGetValue(id, out var block)) block.Text = value;
    }

    /// <summary>
    /// Zero is shown as "+0 MHz" and positive values take a plus sign, so every offset reads as
    /// signed: 150 becomes "+150 MHz", -200 stays "-200 MHz".
    /// </summary>
    private static string SignedMhz(int mhz) => mhz > 0 ? "+" + mhz.ToString(CultureInfo.InvariantCulture) + " MHz" : mhz == 0 ? "+0 MHz" : mhz.ToString(CultureInfo.InvariantCulture) + " MHz";
    /// <summary>
    /// Picks which registry tweaks are marked recommended per vendor; an unknown vendor gets none.
    /// </summary>
    private static bool Recommend(string gpuName, string titleKey)
    {
        var integrated = Engine.GpuDisplayPicker.IsIntegrated(gpuName);
        var vendor = GpuPowerRegistry.Vendor(gpuName);
        if (vendor == "nvidia") return titleKey == "gpu_reg_nv_pstate_t" || titleKey == "gpu_reg_nv_async_t";
        // Integrated AMD parts get only ULPS, discrete ones also get ASPM.
        if (vendor == "amd") return integrated
            ? titleKey == "gpu_reg_amd_ulps_t"
            : titleKey == "gpu_reg_amd_ulps_t" || titleKey == "gpu_reg_amd_aspm_t";
        if (vendor == "intel") return titleKey == "gpu_reg_intel_flip_t";
        return false;
    }
}

using Microsoft.UI.Dispatching;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using System;
using System.Threading;
using static lanneren.Scripts.SystemOpt.DisplayMonitors;

namespace lanneren.Services;

// The other half of the flow: the licence gate and the session's driver calls
// (open the monitor, try one rate, commit the kept one).
internal static partial class MonitorOcFlow
{
    // A missing App instance counts as no licence.
    public static bool HasPro()
    {
        try { return Microsoft.UI.Xaml.Application.Current is App app && app.HasProCatalogAccess(); }
        catch { return false; }
    }

    private sealed partial class Session
    {
        // Runs off the UI thread. A monitor that cannot be overclocked, or a driver that does not
        // open, gives a null session and the reason to show.
        public static (Session? s, string? blocker) Open(MonitorInfo m, DispatcherQueue queue)
        {
            string? why = Blocker(m);
            if (why is not null) return (null, why);
            string vendor = Vendor(m);
            bool amd = vendor == "amd", intel = vendor == "intel";
            uint id = 0;
            byte[]? monitor = null, prev = null;
            int code = amd ? AmdCustomDisplay.Init()
                : intel ? IntelEdidOverride.Init()
                : NvCustomDisplay.DisplayId(m.Device, out id);
            // Intel adds the mode to an EDID override: the monitor's own EDID and any override
            // already set are read now; the latter is put back on revert.
            if (code == 0 && intel) code = IntelEdidOverride.Read(m.Device, out monitor, out prev);
            if (code == 0 && intel && monitor is null) code = IntelEdidOverride.ErrEdid;
            if (code != 0)
            {
                Report(vendor, m, "open", code);
                CrashProbe.Line("DISP OC open " + m.Device + " code=" + code);
                return (null, NvText(code));
            }
            var s = new Session(m, id, amd, m.MaxHz, queue)
            {
                _intel = intel, _intelMonitorEdid = monitor, _intelPrevOverride = prev
            };
            s._key = DisplayPanicKey.Start(s.OnPanic);
            return (s, null);
        }

        // One trial at hz on the current size, not saved: NVIDIA tries a custom mode, AMD creates
        // a custom resolution and Intel overrides the EDID with the mode added; the last two then
        // switch Windows to it. 0 = the trial is on screen.
        public int Try(int hz)
        {
            lock (_lock)
            {
                // After the hotkey the monitor stays reverted: no new trial.
                if (_panicked) return NvCustomDisplay.ErrModeChange;
                int w = Monitor.Width, h = Monitor.Height, code;
                _trial = true;       // whatever the driver did from here on, Restore undoes
                if (_amd)
                {
                    code = AmdCustomDisplay.Create(Monitor.Device, w, h, hz);
                    if (code == 0) { _amdCreated.Add(hz); code = SwitchTo(hz, 20); }
                }
                else if (_intel)
                {
                    var edid = EdidBuilder.WithMode(_intelPrevOverride ?? _intelMonitorEdid!, AmdCustomDisplay.CvtRb(w, h, hz));
                    code = edid is null ? IntelEdidOverride.ErrEdid : IntelEdidOverride.Override(Monitor.Device, edid);
                    if (code == 0)
                    {
                        _intelOverridden = true;
                        Thread.Sleep(1500);      // the override reconnects the monitor
                        code = SwitchTo(hz, 20);
                    }
                }
                else code = NvCustomDisplay.Try(_id, w, h, hz);
                if (code != 0)
                {
                    Report(VendorName, Monitor, "try", code, hz);
                    return code;
                }
                TrialHz = hz;
                return 0;
            }
        }

        // Keep: NVIDIA saves the tried mode (AMD's custom resolution and Intel's override stay as
        // they are), then Windows stores the mode. Only after 0 does Dispose leave it in place.
        public int Commit()
        {
            lock (_lock)
            {
                if (!_trial || _panicked || TrialHz == 0) return NvCustomDisplay.ErrModeChange;
                int code = _amd || _intel ? 0 : NvCustomDisplay.Save(_id);
                if (code != 0)
                {
                    Report(VendorName, Monitor, "save", code, TrialHz);
                    return code;
                }
                int reg = DisplayMonitors.ApplyMode(Monitor.Device, Monitor.Width, Monitor.Height, TrialHz, true);
                if (reg != 0)
                {
                    CommitError = RefreshRateFlow.ErrorText(reg);
                    Report(VendorName, Monitor, "save_registry", reg, TrialHz);
                    return reg;
                }
                _committed = true;
                return 0;
            }
        }
    }
}

/*
 * Holds the mobile-app feature switches and everything built on them. Raw reads each switch from
 * the running App. On combines a child's switch with its parent's. Snapshot, the camera checks and
 * the AllowOp and AllowPipe gates all read On. Set writes a switch back to the App, passes it to
 * SettingUse and stops any backend the change turns off. When no App is reachable, every read
 * counts as on and Set does nothing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using lanneren.Properties.Langs;

namespace lanneren.Core;

/// <summary>One configurable feature in the LanneRen mobile app.</summary>
internal sealed class MobileFeatDef
{
    /// <summary>
    /// Must be one of the keys in the switch statements of Raw, Set and Snapshot; any other key
    /// reads as on in Raw and is ignored by Set.
    /// </summary>
    public string Key { get; init; } = "";
    public string TitleKey { get; init; } = "";
    public string DescKey { get; init; } = "";
    /// <summary>
    /// Default icon for a definition that sets none; every Catalog and Nested entry here overrides
    /// it.
    /// </summary>
    public string Icon { get; init; } = "menu-icons/pc.png";
    public string Group { get; init; } = "desk";
    /// <summary>
    /// Keys of child definitions; each key listed in Catalog has a matching entry in Nested.
    /// </summary>
    public string[] Kids { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Both unless set; Catalog entries and two Nested entries override it.
    /// </summary>
    public MobileFeatOs Os { get; init; } = MobileFeatOs.Both;
    /// <summary>
    /// Set to true only on the macros entry.
    /// </summary>
    public bool ConfigMacros { get; init; }
    public bool ConfigFiles { get; init; }
    /// <summary>
    /// Set to true only on the share entry.
    /// </summary>
    public bool ConfigShare { get; init; }
}

/// <summary>
/// Per-feature state of the mobile app: switches, parent cascade, op gates and the feature catalog.
/// </summary>
internal static class MobileFeatSettings
{
    // The running app, or null where none is reachable (off Windows Application.Current throws).
    static App? CurrentApp() { try { return Microsoft.UI.Xaml.Application.Current as App; } catch { return null; } }
    /// <summary>
    /// Looks the string up in the current language culture; when the resource manager returns null,
    /// the key itself is returned, so a missing translation shows as the raw key.
    /// </summary>
    public static string Label(string key) => lang.ResourceManager.GetString(key, lang.Culture) ?? key;
    /// <summary>Raw switch state; true when there is no app or the key is unknown.</summary>
    public static bool Raw(string key)
    {
        // With no App, every key reads as on, so On, Snapshot and both gates allow everything in
        // that case.
        if (CurrentApp() is not App app) return true;
        // Unknown keys fall to the default and read as on, so a new feat needs a case here and in
        // Set and Snapshot before it can be switched off.
        return key switch
        {
            "shot"     => app.MobileShotEnabled,
            "clip"     => app.MobileFeatClip,
            "clipSync" => app.MobileFeatClipSync,
            "files"    => app.MobileFeatFiles,
            "media"    => app.MobileFeatMedia,
            "power"    => app.MobileFeatPower,
            "opt"      => app.MobileFeatOpt,
            "optPro"   => app.MobileFeatOptPro,
            "counters" => app.MobileFeatCounters,
            "proc"     => app.MobileFeatProc,
            "procKill" => app.MobileFeatProcKill,
            "procStart"=> app.MobileFeatProcStart,
            "spec"     => app.MobileFeatSpec,
            "macros"   => app.MobileFeatMacros,
            "mic"      => app.MobileFeatMic,
            "micSpk"   => app.MobileFeatMicSpk,
            "find"     => app.MobileFeatFind,
            "cam"      => app.MobileFeatCam,
            "view"     => app.MobileFeatView,
            "share"    => app.MobileFeatShare,
            _          => true,
        };
    }

    /// <summary>Effective state: the switch, and for child feats also the parent's switch.</summary>
    public static bool On(string key)
    {
        // The cascade goes one level up. For example, if optPro's switch is on but opt's is off,
        // On("optPro") is false. The parent's Raw is read, not its On, so a parent that is itself
        // a child is not chained further.
        var raw = Raw(key);
        return key switch
        {
            "optPro" => raw && Raw("opt"),
            "procKill" or "procStart" => raw && Raw("proc"),
            "clipSync" => raw && Raw("clip"),
            "micSpk" => raw && Raw("mic"),
            "find" => raw && Raw("power"),                     // Find My PC needs PC power
            _ => raw,
        };
    }

    /// <summary>VCam driver wanted: virtual camera feat ON and its autostart switch.</summary>
    public static bool WantVcamDriver()
    {
        // Uses On, so a cam switch that is off rules out the driver. With no App this returns
        // false, unlike Raw's default of true.
        if (!On("cam")) return false;
        return CurrentApp() is App app && app.MobileVcamAutostart;
    }

    /// <summary>Stop the backends whose feats are off.</summary>
    public static void ApplyIdleBackends()
    {
        // A mic that is off stops the whole pump. A mic that is on but has micSpk off only stops
        // the part that StopIfSpk handles. Each stop has its own try, so a throwing backend cannot
        // keep the later stops from running.
        if (!On("mic")) { try { MobileMicPump.Stop(); } catch { } }
        else if (!On("micSpk")) { try { MobileMicPump.StopIfSpk(); } catch { } }
        if (!On("share")) { try { MobilePhoneView.Stop(); } catch { } }
        // The pointer state is reset before the view stops, and each step is guarded on its own.
        if (!On("view")) { try { MobileDeskPtr.Reset(); } catch { } try { MobileDeskView.Stop(); } catch { } }
        // find also needs power in On, so turning power off stops Find My PC here too.
        if (!On("find")) { try { MobileFindPc.Stop(); } catch { } }
        // The camera is handled last and separately, because its idle rule also depends on the
        // visibility switch and on whether the pump is live.
        ApplyVcamIdle();
    }

    /// <summary>Virtual camera driver wanted and set to be visible to Windows.</summary>
    public static bool WantVcamWindowsVisible()
    {
        // Visibility only counts when the driver is wanted at all, that is, when cam is on and
        // autostart is set.
        if (!WantVcamDriver()) return false;
        if (CurrentApp() is not App app) return true;
        return app.MobileVcamWindowsVisible;
    }

    /// <summary>Keep the driver enabled when it should be visible to Windows; otherwise unregister it unless the pump is live.</summary>
    public static void ApplyVcamIdle()
    {
        // When the driver should stay visible, it is enabled and stale pump state is cleared, and
        // the method returns before the unregister step can run.
        if (WantVcamWindowsVisible())
        {
            try { MobileVirtualCam.Enable(); } catch { }
            try { MobileCamPump.ClearStale(); } catch { }
            return;
        }
        // A live pump keeps its registration even when the driver is not wanted; it is only
        // unregistered once it is no longer live.
        if (MobileCamPump.IsLive) return;
        try { MobileCamPump.Unregister(); } catch { }
    }

    /// <summary>Sets a feat switch, persists it and stops the backends it turns off.</summary>
    public static void Set(string key, bool on)
    {
        // Without an App, nothing is stored or stopped, and the call has no effect.
        if (CurrentApp() is not App app) return;
        switch (key)
        {
            // Each case first sets the App property and then calls SettingUse with the same
            // property name. Unknown keys match no case and change nothing.
            case "shot":     app.MobileShotEnabled = on;    app.SettingUse("MobileShotEnabled", on); break;
            case "clip":
                app.MobileFeatClip = on; app.SettingUse("MobileFeatClip", on);
                // Called after both the clip switch and the clipSync switch are updated, so the
                // watch sees the new value; if there is no server, the call is skipped.
                try { app._mobileServer?.ApplyClipWatch(); } catch { }
                break;
            case "clipSync":
                app.MobileFeatClipSync = on; app.SettingUse("MobileFeatClipSync", on);
                try { app._mobileServer?.ApplyClipWatch(); } catch { }
                break;
            case "files":    app.MobileFeatFiles = on;      app.SettingUse("MobileFeatFiles", on); break;
            case "media":    app.MobileFeatMedia = on;      app.SettingUse("MobileFeatMedia", on); break;
            case "power":
                app.MobileFeatPower = on; app.SettingUse("MobileFeatPower", on);
                // Turning power off also stops Find My PC, because On("find") depends on power.
                // Turning it on starts nothing.
                if (!on) { try { MobileFindPc.Stop(); } catch { } }
                break;
            // Turning opt or proc off stops no backend here; their children only go off through
            // the On cascade.
            case "opt":      app.MobileFeatOpt = on;        app.SettingUse("MobileFeatOpt", on); break;
            case "optPro":   app.MobileFeatOptPro = on;     app.SettingUse("MobileFeatOptPro", on); break;
            case "counters": app.MobileFeatCounters = on;   app.SettingUse("MobileFeatCounters", on); break;
            case "proc":     app.MobileFeatProc = on;       app.SettingUse("MobileFeatProc", on); break;
            case "procKill": app.MobileFeatProcKill = on;   app.SettingUse("MobileFeatProcKill", on); break;
            case "procStart":app.MobileFeatProcStart = on;  app.SettingUse("MobileFeatProcStart", on); break;
            case "spec":     app.MobileFeatSpec = on;       app.SettingUse("MobileFeatSpec", on); break;
            case "macros":   app.MobileFeatMacros = on;     app.SettingUse("MobileFeatMacros", on); break;
            case "mic":
                app.MobileFeatMic = on; app.SettingUse("MobileFeatMic", on);
                if (!on) { try { MobileMicPump.Stop(); } catch { } }
                break;
            case "micSpk":
                app.MobileFeatMicSpk = on; app.SettingUse("MobileFeatMicSpk", on);
                // StopIfSpk is used only when micSpk is turned off; turning mic off instead stops
                // the whole pump.
                if (!on) { try { MobileMicPump.StopIfSpk(); } catch { } }
                break;
            case "find":
                app.MobileFeatFind = on; app.SettingUse("MobileFeatFind", on);
                if (!on) { try { MobileFindPc.Stop(); } catch { } }
                break;
            case "cam":
                app.MobileFeatCam = on;
                app.SettingUse("MobileFeatCam", on);
                // Runs in both directions, so turning cam on can enable the driver, and turning it
                // off can unregister it unless the pump is live.
                ApplyVcamIdle();
                break;
            case "view":
                app.MobileFeatView = on;
                app.SettingUse("MobileFeatView", on);
                if (!on)
                {
                    // Same order as in ApplyIdleBackends: the pointer is reset first, then the
                    // view is stopped.
                    try { MobileDeskPtr.Reset(); } catch { }
                    try { MobileDeskView.Stop(); } catch { }
                }
                break;
            case "share":
                app.MobileFeatShare = on;
                app.SettingUse("MobileFeatShare", on);
                if (!on)
                {
                    try { MobilePhoneView.Stop(); } catch { }
                }
                break;
        }
    }

    /// <summary>Effective state of every feat in one object.</summary>
    public static JObject Snapshot() => new()
    {
        ["shot"]      = On("shot"),
        ["clip"]      = On("clip"),
        ["clipSync"]  = On("clipSync"),
        ["files"]     = On("files"),
        ["media"]     = On("media"),
        ["power"]     = On("power"),
        ["opt"]       = On("opt"),
        ["optPro"]    = On("optPro"),
        ["counters"]  = On("counters"),
        ["proc"]      = On("proc"),
        ["procKill"]  = On("procKill"),
        ["procStart"] = On("procStart"),
        ["spec"]      = On("spec"),
        ["macros"]    = On("macros"),
        ["mic"]       = On("mic"),
        ["micSpk"]    = On("micSpk"),
        ["find"]      = On("find"),
        ["cam"]       = On("cam"),
        ["view"]      = On("view"),
        ["share"]     = On("share"),
    };

    /// <summary>Op gate — false when the op's feat is off; session and unknown ops are always allowed.</summary>
    public static bool AllowOp(string op)
    {
        // A null op becomes empty and is trimmed, so " desk.shot " still matches. Matching is
        // exact and case-sensitive; an empty or differently cased op falls to the default and is
        // allowed.
        switch ((op ?? "").Trim())
        {
            // always-on vocabulary: session, feature status, hellos
            case "ping": case "hello":
            // Feature status and highlight requests pass even when every feat is off, so the phone
            // can still learn what is enabled.
            case "feat.state": case "feat.highlight":
            case "phone.hello": case "media.hello":
                return true;
            case "desk.shot":
                return On("shot");
            // desktop-sharing family
            case "desk.view": case "desk.view.start": case "desk.view.stop": case "desk.ptr":
            case "desk.key": case "desk.kbd":
                return On("view");
            // browse + transfer (the same file feat)
            case "file.list": case "file.offer": case "file.cancel": case "file.delete":
                return On("files");
            // command macros
            case "macro.list": case "macro.get": case "macro.run":
                return On("macros");
            // optimisation
            case "opt.state": case "opt.candidates":
            case "opt.get": case "opt.set": case "opt.list":
                return On("opt");
            // opt.profile checks optPro, whose On also requires opt; if opt is off, profiles are
            // refused even when optPro is on.
            case "opt.profile":
                return On("optPro");
            case "mic.start": case "mic.stop": case "mic.set": case "mic.level":
                return On("mic");
            // Find My PC
            case "pc.find.start": case "pc.find.stop":
                return On("find");
            // virtual camera
            case "cam.start": case "cam.stop":
                return On("cam");
            case "phone.ptr": case "phone.view.start": case "phone.view.stop":
                return On("share");
            // media keys
            case "media.key": case "media.vol":
                return On("media");
            case "sensors": case "sensors.get":
                return On("counters");
            case "hw.spec": case "hw.inventory":
                return On("spec");
            case "apps.search": case "apps.run": case "apps.list": case "apps.pin":
                return On("macros");
            // For example, with proc on and procStart off, proc.list is allowed and proc.start is
            // refused. With proc off, both are refused through the cascade.
            case "proc.list": return On("proc");
            case "proc.start": return On("procStart");
            case "clip.get": case "clip.set": return On("clip");
            case "proc.kill": return On("procKill");
            // Ops not listed here are never gated, so a new op stays allowed until a case for it
            // is added.
            default:
                return true;
        }
    }

    /// <summary>Pipe function gate — empty and session functions are allowed, checks are free.</summary>
    public static bool AllowPipe(string? function, string? value)
    {
        // These exact, case-sensitive names and a null or empty function always pass. A function
        // such as "get" in lower case falls through to the later checks.
        if (string.IsNullOrEmpty(function) || function == "SWAPI"
            || function == "GET" || function == "License"
            || function == "PASSWORD") return true;
        // A value of "check" in any case lets the optimisation functions run even while their feat
        // is off; the value is checked only for those functions.
        var checking = string.Equals(value, "check", StringComparison.OrdinalIgnoreCase);
        // PC optimisations — checking is always allowed
        if (function.StartsWith("OptimizePro", StringComparison.OrdinalIgnoreCase))
            return checking || On("optPro");
        // The OptimizePro prefix is tested first. For example, "OptimizeProX" with value "CHECK"
        // returns true whatever optPro is set to.
        if (function.StartsWith("OptimizeBasic", StringComparison.OrdinalIgnoreCase))
            return checking || On("opt");
        // PC power
        if (function is "SHUTDOWNPC" or "RESTARTPC" or "LOGOUTPC"
                     or "SLEEPPC" or "LOCKPC")
            return On("power");
        // The exact name PROCESLIST with value "kill" in any case needs procKill, which also
        // requires proc. Any other value needs only proc.
        if (function == "PROCESLIST")
            return string.Equals(value, "kill", StringComparison.OrdinalIgnoreCase)
                ? On("procKill") : On("proc");
        // Matched as a case-insensitive prefix, whereas the power names above must match exactly.
        if (function.StartsWith("PC_USAGE_DATA", StringComparison.OrdinalIgnoreCase)) return On("counters");
        // Pipe functions not matched above are allowed.
        return true;
    }

    /// <summary>Top-level feats in display order.</summary>
    public static readonly MobileFeatDef[] Catalog =
    {
        new() { Key = "shot",   TitleKey = "mobile_shot_title",       DescKey = "mobile_shot_desc",       Icon = "mobile/feats/feat-shot.png",      Group = "desk", Os = MobileFeatOs.AndroidNow },
        new() { Key = "view",   TitleKey = "mobile_feat_view_title",  DescKey = "mobile_feat_view_desc",  Icon = "mobile/feats/feat-view.png",      Group = "desk", Os = MobileFeatOs.AndroidNow },
        new() { Key = "share",  TitleKey = "mobile_feat_share_title", DescKey = "mobile_feat_share_desc", Icon = "mobile/feats/feat-share.png",     Group = "desk", Os = MobileFeatOs.AndroidNow, ConfigShare = true },
        new() { Key = "clip",   TitleKey = "mobile_feat_clip_title",  DescKey = "mobile_feat_clip_desc",  Icon = "mobile/feats/feat-clip.png",      Group = "desk", Os = MobileFeatOs.AndroidNow, Kids = new[] { "clipSync" } },
        new() { Key = "files",  TitleKey = "mobile_feat_files_title", DescKey = "mobile_feat_files_desc", Icon = "mobile/feats/feat-files.png",     Group = "files", Os = MobileFeatOs.AndroidNow },
        new() { Key = "media",  TitleKey = "mobile_feat_media_title", DescKey = "mobile_feat_media_desc", Icon = "mobile/feats/feat-media.png",     Group = "desk", Os = MobileFeatOs.Both },
        new() { Key = "power",  TitleKey = "mobile_feat_power_title", DescKey = "mobile_feat_power_desc", Icon = "turn_off.png",                    Group = "pc",  Os = MobileFeatOs.Both, Kids = new[] { "find" } },
        new() { Key = "counters",TitleKey="mobile_feat_counters_title",DescKey="mobile_feat_counters_desc",Icon="mobile/feats/feat-counters.png", Group = "pc",  Os = MobileFeatOs.Both },
        new() { Key = "opt",    TitleKey = "mobile_feat_opt_title",   DescKey = "mobile_feat_opt_desc",   Icon = "menu-icons/optimize.png",     Group = "pc",  Os = MobileFeatOs.Both, Kids = new[] { "optPro" } },
        new() { Key = "proc",   TitleKey = "mobile_feat_proc_title",  DescKey = "mobile_feat_proc_desc",  Icon = "menu-icons/hamburger.png",    Group = "pc",  Os = MobileFeatOs.Both, Kids = new[] { "procKill", "procStart" } },
        new() { Key = "spec",   TitleKey = "mobile_feat_spec_title",  DescKey = "mobile_feat_spec_desc",  Icon = "cpu.png",                     Group = "pc",  Os = MobileFeatOs.Both },
        new() { Key = "macros", TitleKey = "mobile_feat_macros_title",DescKey = "mobile_feat_macros_desc",Icon = "menu-icons/tray_shortcut_default.png", Group = "pc", Os = MobileFeatOs.Both, ConfigMacros = true },
        new() { Key = "mic",    TitleKey = "mobile_feat_mic_title",   DescKey = "mobile_feat_mic_desc",   Icon = "mobile/feats/feat-mic.png",       Group = "mic", Os = MobileFeatOs.AndroidNow, Kids = new[] { "micSpk" } },
        new() { Key = "cam",    TitleKey = "mobile_feat_cam_title",   DescKey = "mobile_feat_cam_desc",   Icon = "mobile/feats/feat-webcam.png",    Group = "cam", Os = MobileFeatOs.AndroidNow },
    };

    /// <summary>Child feats by key.</summary>
    public static readonly Dictionary<string, MobileFeatDef> Nested = new()
    {
        ["clipSync"]  = new() { Key = "clipSync",  TitleKey = "mobile_feat_clipsync_title",  DescKey = "mobile_feat_clipsync_desc",  Icon = "mobile/feats/feat-clipsync.png",  Os = MobileFeatOs.IosNo },
        ["optPro"]    = new() { Key = "optPro",    TitleKey = "mobile_feat_optpro_title",    DescKey = "mobile_feat_optpro_desc",    Icon = "menu-icons/optimizepro.png" },
        ["procKill"]  = new() { Key = "procKill",  TitleKey = "mobile_feat_prockill_title",  DescKey = "mobile_feat_prockill_desc",  Icon = "menu-icons/killer.png" },
        ["procStart"] = new() { Key = "procStart", TitleKey = "mobile_feat_procstart_title", DescKey = "mobile_feat_procstart_desc", Icon = "mobile/feats/feat-procstart.png" },
        ["micSpk"]    = new() { Key = "micSpk",    TitleKey = "mobile_feat_micspk_title",    DescKey = "mobile_feat_micspk_desc",    Icon = "mobile/feats/feat-mic.png", Os = MobileFeatOs.AndroidNow },
        ["find"]      = new() { Key = "find",      TitleKey = "mobile_feat_find_title",      DescKey = "mobile_feat_find_desc",      Icon = "menu-icons/dashboard.png" },
    };
}

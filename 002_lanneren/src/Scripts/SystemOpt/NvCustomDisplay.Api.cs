using System;
using System.Collections.Generic;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The calls half: nvapi is initialised once and its functions resolved; then the display id of
/// a GDI device, the saved custom modes of a display, deleting them all, and reverting a trial.
/// </summary>
internal static partial class NvCustomDisplay {
    /// <summary>0 when nvapi is ready; ErrNoLibrary without an NVIDIA driver. The first outcome is kept.</summary>
    private static int Init() {
        lock (Gate) {
            if (_init != int.MinValue) return _init;
            _init = ErrNoLibrary;
            if (!OperatingSystem.IsWindows()) return _init;
            try {
                _initialize = Fn<InitFn>(IdInitialize);
                if (_initialize == null) return _init;
                int r = _initialize();
                if (r != Ok) return _init = r;
                _idByName = Fn<IdByNameFn>(IdGetDisplayIdByDisplayName);
                _getTiming = Fn<GetTimingFn>(IdGetTiming);
                _enum = Fn<EnumFn>(IdEnumCustomDisplay);
                _try = Fn<TryFn>(IdTryCustomDisplay);
                _delete = Fn<DeleteFn>(IdDeleteCustomDisplay);
                _save = Fn<SaveFn>(IdSaveCustomDisplay);
                _revert = Fn<RevertFn>(IdRevertCustomDisplayTrial);
                return _init = _idByName == null || _enum == null ? ErrNotSupported : Ok;
            } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
                return _init = ErrNoLibrary;
            }
        }
    }

    /// <summary>The nvapi display id of a GDI device name (\\.\DISPLAY1).</summary>
    public static int DisplayId(string device, out uint id) {
        id = 0;
        int rc = Init();
        if (rc != Ok) return rc;
        lock (Gate) return _idByName!(device, out id);
    }

    /// <summary>The custom modes saved for the display, in the driver's order.</summary>
    public static int Saved(uint id, out List<Mode> modes) {
        modes = new List<Mode>();
        int rc = Init();
        if (rc != Ok) return rc;
        lock (Gate) {
            foreach (var cd in Enumerate(id, out rc)) modes.Add(ModeOf(cd));
            return rc;
        }
    }

    /// <summary>Deletes every saved custom mode of the display; total = how many went.</summary>
    public static int DeleteAll(uint id, out int total) {
        total = 0;
        int rc = Init();
        if (rc != Ok) return rc;
        if (_delete == null) return ErrNotSupported;
        lock (Gate) {
            // Listed first: deleting while enumerating would shift the indices.
            var all = Enumerate(id, out rc);
            if (rc != Ok) return rc;
            foreach (var cd in all) {
                var custom = cd;
                uint target = id;
                int r = _delete(ref target, 1, ref custom);
                if (r != Ok) return r;
                total++;
            }
            return Ok;
        }
    }

    /// <summary>Drops a mode that was tried but not saved.</summary>
    public static int Revert(uint id) {
        int rc = Init();
        if (rc != Ok) return rc;
        if (_revert == null) return ErrNotSupported;
        lock (Gate) {
            uint target = id;
            return _revert(ref target, 1);
        }
    }

    /// <summary>Tries width x height at hz (CVT reduced blanking) on the display; Revert drops it, Save keeps it.</summary>
    public static int Try(uint id, int width, int height, int hz) {
        int rc = Init();
        if (rc != Ok) return rc;
        if (_try == null || _getTiming == null) return ErrNotSupported;
        lock (Gate) {
            var input = new NV_TIMING_INPUT { version = Version<NV_TIMING_INPUT>(1), width = (uint)width, height = (uint)height, rr = hz, type = TimingCvtRb };
            int r = _getTiming(id, ref input, out var timing);
            if (r != Ok) return r;
            var custom = NewCustom();
            custom.width = (uint)width; custom.height = (uint)height; custom.depth = 32;
            custom.timing = timing;
            uint target = id;
            return _try(ref target, 1, ref custom);
        }
    }

    /// <summary>Saves the mode last tried on the display, for this output and monitor only.</summary>
    public static int Save(uint id) {
        int rc = Init();
        if (rc != Ok) return rc;
        if (_save == null) return ErrNotSupported;
        lock (Gate) {
            uint target = id;
            return _save(ref target, 1, 1, 1);
        }
    }

    /// <summary>The saved customs up to the end of the list; rc is Ok at the normal end.</summary>
    private static List<NV_CUSTOM_DISPLAY> Enumerate(uint id, out int rc) {
        var list = new List<NV_CUSTOM_DISPLAY>();
        rc = Ok;
        for (uint i = 0; i < 64; i++) {
            var cd = NewCustom();
            int r = _enum!(id, i, ref cd);
            if (r == ErrEnd) break;
            if (r != Ok) { rc = r; break; }
            list.Add(cd);
        }
        return list;
    }
}

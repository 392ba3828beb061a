/*
 * Reads a display's monitor and override EDIDs, writes an override EDID and removes it again,
 * through callbacks that `WithOutput` runs for the named device with a native output handle.
 * Results are plain ints: `Ok`, one of the negative `Err*` codes, or whatever a callback passes
 * back. `Saved` builds on `Read` and returns only the timings that the override adds to the
 * monitor's own. Static fields hold the native entry points and the last raw failure code, shared
 * by all callers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace lanneren.Scripts.SystemOpt;

/// <summary>Drives the Intel graphics driver's EDID override: reads the monitor and override
/// EDIDs of a display, writes an override and removes it again.</summary>
internal static partial class IntelEdidOverride
{
    // Return codes. Negative so they never collide with a real EDID length.
    public const int Ok            = 0;
    /// <summary>
    /// Each error code is `ErrBase` minus a small offset, so `ErrNoDisplay` is -2002 and `ErrEdid`
    /// is -2006.
    /// </summary>
    public const int ErrBase       = -2000;
    public const int ErrNoLibrary  = ErrBase - 1;
    public const int ErrNoDisplay  = ErrBase - 2;
    public const int ErrAmbiguous  = ErrBase - 3;
    public const int ErrNoOverride = ErrBase - 4; // read had no override block
    public const int ErrCall       = ErrBase - 5; // an igfx call returned a failure code
    public const int ErrEdid       = ErrBase - 6;

    private const uint ResultDataNotFound = 0x4000_0014;
    private const uint AppVersion = 0x0001_0001;

    /// <summary>
    /// These values go into `EdidArgs.OpType` and `EdidArgs.EdidType`.
    /// </summary>
    private const int OpRead = 1, OpOverride = 4, OpUndoOverride = 5;
    private const int TypeCurrent = 1, TypeOverride = 2, TypeMonitor = 3;

    /// <summary>
    /// `Fail` stores the native failure code here, so after `ErrCall` a caller can read it through
    /// `LastRaw`.
    /// </summary>
    private static uint _lastRaw;

    private static uint _lastOutFlags;

    public static uint LastRaw { get => _lastRaw; private set => _lastRaw = value; }
    public static uint LastOutFlags { get => _lastOutFlags; private set => _lastOutFlags = value; }

    private struct InitArgs
    {
        public uint Size;
        public byte Version;
        public uint AppVersion;
        public uint Flags;
        public uint SupportedVersion;
        public uint Uid1; public ushort Uid2, Uid3; public ulong Uid4;
    }

    /// <summary>
    /// This struct is passed by pointer to `_edid`, so the field order and types must match what
    /// the native side expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EdidArgs
    {
        public uint Size;
        public byte Version;
        public int OpType;
        public int EdidType;
        public uint EdidSize;
        public nint EdidBuf;
        public uint OutFlags;
    }

    private static nint _api;
    private static unsafe delegate* unmanaged[Cdecl]<nint, uint*, nint*, uint> _enumDevices;
    private static unsafe delegate* unmanaged[Cdecl]<nint, uint*, nint*, uint> _enumOutputs;
    private static unsafe delegate* unmanaged[Cdecl]<nint, EdidArgs*, uint> _edid;

    private static readonly object Gate = new object();
    private static int _init = int.MinValue;
    private static readonly Dictionary<string, string> EdidCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Read the monitor EDID and, if an override is active, the override EDID.</summary>
    public static int Read(string device, out byte[] monitor, out byte[] overridden)
    {
        byte[] mon = null;
        byte[] ovr = null;
        // The monitor EDID is read first, and any failure there stops the read. A missing override
        // is turned into `Ok` with `overridden` left null, so callers tell "no override" apart by
        // the null.
        int f = WithOutput(device, h =>
        {
            int r = ReadEdid(h, TypeMonitor, out mon);
            if (r != Ok) return r;
            r = ReadEdid(h, TypeOverride, out ovr);
            if (r == ErrNoOverride) { ovr = null; return Ok; } // no override, Monitor IS the effective EDID
            return r == Ok ? Ok : r;
        });
        // A lambda cannot capture out parameters, so the callback fills locals and they are copied
        // out here.
        monitor = mon;
        overridden = ovr;
        return f;
    }

    public static int Override(string device, byte[] edid)
    {
        return WithOutput(device, h => Call(h, OpOverride, TypeOverride, edid));
    }

    public static int Undo(string device)
    {
        return WithOutput(device, h =>
        {
            int r = Call(h, OpUndoOverride, TypeOverride, null);
            // Undoing when no override is active counts as success, so `Undo` can safely run more
            // than once.
            if (r == ErrNoOverride) return Ok; // already clean, treat as success
            return r;
        });
    }

    /// <summary>The modes the active override adds on top of the monitor's own timings.</summary>
    public static int Saved(string device, out List<NvCustomDisplay.Mode> modes)
    {
        var list = new List<NvCustomDisplay.Mode>();
        int result = Read(device, out byte[] monitor, out byte[] overridden);
        // Without an active override the list stays empty, but the `Read` result code is still
        // returned.
        if (result == Ok && monitor != null && overridden != null)
        {
            // The result is a set difference that relies on `Dtd` equality. If the monitor has
            // 1920x1080 at 60 Hz and the override has that plus 143.98 Hz, only one mode is added:
            // refresh 144 rounded, with the exact Hz kept.
            var stock = new HashSet<EdidBuilder.Dtd>(EdidBuilder.Dtds(monitor));
            foreach (EdidBuilder.Dtd dtd in EdidBuilder.Dtds(overridden))
                if (!stock.Contains(dtd))
                    list.Add(new NvCustomDisplay.Mode(dtd.Width, dtd.Height, (int)Math.Round(dtd.Hz), dtd.Hz));
        }
        modes = list;
        return result;
    }

    private static bool SameAs(nint output, int type, string wantHex)
    {
        // Anything shorter than one 128-byte base block never matches.
        if (ReadEdid(output, type, out byte[] edid) != Ok || edid == null || edid.Length < 128) return false;
        string hex = Convert.ToHexString(edid);
        // Only the shorter hex string's length is compared, and it must cover at least 256 hex
        // chars. So a 256-byte EDID matches a 128-byte wanted block when the first 128 bytes
        // agree.
        int len = Math.Min(hex.Length, wantHex.Length);
        if (len >= 256) return string.Compare(hex, 0, wantHex, 0, len, StringComparison.OrdinalIgnoreCase) == 0;
        return false;
    }

    private static int Fail(uint raw)
    {
        LastRaw = raw;
        return ErrCall;
    }
}

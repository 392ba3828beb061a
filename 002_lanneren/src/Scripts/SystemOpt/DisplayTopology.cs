using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// Snapshot/restore of the OS display topology via the QueryDisplayConfig /
/// SetDisplayConfig API.
///
/// The topology is captured with QDC_ONLY_ACTIVE_PATHS (active paths only) and can
/// be re-applied verbatim, re-applied with moved sources, reduced to a single
/// target, or rebuilt with one target cloned from another.
/// </summary>
internal static partial class DisplayTopology
{
    public const int ErrCrossAdapter = -110;
    public const int ErrNoConfig = -111;
    public const int ErrNoPath = -112;

    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const uint DISPLAYCONFIG_PATH_ACTIVE = 0x00000001;
    private const uint DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1;
    private const uint DISPLAYCONFIG_ROTATION_ROTATE90 = 2;
    private const uint DISPLAYCONFIG_ROTATION_ROTATE270 = 4;
    private const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xFFFFFFFF;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] PATH[] pathArray,
        ref uint numModeInfoArrayElements, [Out] MODE[] modeInfoArray, IntPtr currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint numPathArrayElements, [In] PATH[] pathArray,
        uint numModeInfoArrayElements, [In] MODE[] modeInfoArray, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DisplayConfigGetDeviceInfo(ref SOURCE_NAME requestPacket);

    internal sealed class Snapshot
    {
        private readonly PATH[] _paths;
        private readonly MODE[] _modes;
        internal Snapshot(PATH[] paths, MODE[] modes) { _paths = paths; _modes = modes; }
        internal PATH[] Paths => _paths;
        internal MODE[] Modes => _modes;
    }

    /// <summary>The captured active topology, or null if the driver refused.</summary>
    public static Snapshot Capture()
    {
        // Three attempts bound the retry when the display set keeps changing; after that the
        // capture is reported as failed.
        for (int i = 0; i < 3; i++)
        {
            // A display arriving between the two queries (a seat plugging) grows
            // the set and QueryDisplayConfig fails ERROR_INSUFFICIENT_BUFFER;
            // re-query at the new size instead of giving up.
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint np, out uint nm) != 0)
                return null;
            PATH[] paths = new PATH[np];
            MODE[] modes = new MODE[nm];
            int r = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref np, paths, ref nm, modes, IntPtr.Zero);
            if (r == ERROR_INSUFFICIENT_BUFFER) continue;
            if (r != 0) return null;
            // QueryDisplayConfig may fill fewer entries than were sized, so the arrays are trimmed
            // to the returned counts.
            return new Snapshot(paths.Take((int)np).ToArray(), modes.Take((int)nm).ToArray());
        }
        return null;
    }

    /// <summary>
    /// One desktop screen = one active source: GDI name + rect in virtual-desktop
    /// space + every target driven by that source. The rect size is the source mode's,
    /// which already accounts for 90/270 target rotation, so layout math sees the visual rect.
    /// </summary>
    internal sealed record Screen(string Gdi, int X, int Y, int Width, int Height, IReadOnlyList<DisplayMonitors.TargetRef> Targets)
    {
        /// <summary>
        /// Only the screen whose rect starts at the virtual-desktop origin is treated as primary.
        /// </summary>
        public bool Primary => X == 0 && Y == 0;
    }

    public static List<Screen> Screens(Snapshot s)
    {
        var screens = new List<Screen>();
        foreach (var srcGroup in s.Paths.Where(p => (p.flags & DISPLAYCONFIG_PATH_ACTIVE) != 0)
                     .GroupBy(p => (p.sourceInfo.adapterId.LowPart, p.sourceInfo.adapterId.HighPart, p.sourceInfo.id)))
        {
            var first = srcGroup.First();
            uint midx = first.sourceInfo.modeInfoIdx;
            // Screens whose source mode index is out of range or not a source mode are skipped,
            // since no rect can be read for them.
            if (midx >= s.Modes.Length || s.Modes[midx].infoType != DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE) continue;
            var mode = s.Modes[midx];
            string gdi = SourceName(first.sourceInfo.adapterId, first.sourceInfo.id) ?? "";
            var targets = srcGroup.Select(p => new DisplayMonitors.TargetRef(p.targetInfo.adapterId.LowPart,
                p.targetInfo.adapterId.HighPart, p.targetInfo.id)).ToList();
            // m0/m1 are the source width/height in the source-mode layout, which for a 90/270
            // rotated target is already the rotated desktop size.
            int w = (int)mode.m0, h = (int)mode.m1;
            screens.Add(new Screen(gdi, mode.SourceX, mode.SourceY, w, h, targets));
        }
        return screens;
    }

    /// <summary>
    /// Where every screen lands after one screen changes size. An anchor left of
    /// (above) the origin keeps its right (bottom) edge, so it and the screens beyond
    /// its left (top) edge in the same row (column) move by the size delta; otherwise
    /// the anchor stays and the screens beyond its right (bottom) edge in the same row
    /// (column) move by the size delta. All other screens keep their position. Pure
    /// math, no Win32: returns gdi → screen (x,y) for ApplyLayout, or null when the
    /// screen is unknown or the result would overlap.
    /// </summary>
    public static Dictionary<string, (int X, int Y)> KeepAttached(
        IReadOnlyList<(string Gdi, int X, int Y, int W, int H)> before, string gdi, int newW, int newH)
    {
        var a = before.FirstOrDefault(s => s.Gdi.Equals(gdi, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null Gdi, which is how "not found" shows up for a value-type
        // element.
        if (a.Gdi is null) return null;
        int dw = newW - a.W, dh = newH - a.H;
        // A screen exactly at X 0 counts as right of the origin, so it keeps its left edge and
        // pushes its right-hand neighbours instead.
        bool leftAnchor = a.X < 0;   // the screen sits left of the origin
        bool topAnchor = a.Y < 0;    // the screen sits above the origin
        var pos = new Dictionary<string, (int X, int Y)>(StringComparer.OrdinalIgnoreCase);
        var size = new Dictionary<string, (int W, int H)>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in before)
        {
            // The anchor itself never follows the "same row/column" rules below except through the
            // leftAnchor/topAnchor branches, so its size change moves it only when it sits left of
            // or above the origin.
            bool anchor = b.Gdi.Equals(a.Gdi, StringComparison.OrdinalIgnoreCase);
            bool ovY = b.Y < a.Y + a.H && a.Y < b.Y + b.H;   // overlap along Y
            bool ovX = b.X < a.X + a.W && a.X < b.X + b.W;   // overlap along X
            int x;
            if (!leftAnchor)
                // Screens in the same row at/right of the old right edge follow the
                // anchor's growing right edge.
                x = !anchor && ovY && b.X >= a.X + a.W ? b.X + dw : b.X;
            else
                // The anchor keeps its right edge; it and the screens in the same row
                // at/left of its old left edge move by the width delta.
                x = anchor || (ovY && b.X + b.W <= a.X) ? b.X - dw : b.X;
            int y;
            if (!topAnchor)
                y = !anchor && ovX && b.Y >= a.Y + a.H ? b.Y + dh : b.Y;
            else
                y = anchor || (ovX && b.Y + b.H <= a.Y) ? b.Y - dh : b.Y;
            pos[b.Gdi] = (x, y);
            size[b.Gdi] = anchor ? (newW, newH) : (b.W, b.H);
        }
        var names = pos.Keys.ToList();
        for (int i = 0; i < names.Count; i++)
            for (int j = i + 1; j < names.Count; j++)
            {
                var (ax, ay) = pos[names[i]];
                var (bx, by) = pos[names[j]];
                var (aw, ah) = size[names[i]];
                var (bw, bh) = size[names[j]];
                // Strict comparisons: screens that merely share an edge (ax + aw == bx) are
                // attached, not overlapping. Any real overlap rejects the whole layout rather than
                // applying a partial one.
                if (ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah) return null;
            }
        return pos;
    }

    /// <summary>
    /// Re-captures the current topology, computes where the screens go around the
    /// resized screen (see KeepAttached) from the earlier snapshot and applies that
    /// layout if anything moves. 0 on success or when nothing changes, negative on failure.
    /// </summary>
    public static int ReattachAfterResize(Snapshot before, string gdi, bool save)
    {
        var b = Capture();
        if (b == null) return ErrNoConfig;
        var prior = Screens(before);
        // The new size is read from the live topology, while positions are computed from the
        // earlier snapshot, so the delta is the change between the two captures.
        var after = Screens(b).FirstOrDefault(s => s.Gdi.Equals(gdi, StringComparison.OrdinalIgnoreCase));
        if (after == null) return ErrNoPath;
        var positions = KeepAttached(prior.Select(s => (s.Gdi, s.X, s.Y, s.Width, s.Height)).ToList(),
            gdi, after.Width, after.Height);
        // A null result (unknown screen or overlap) and a layout identical to the current one both
        // return 0 without touching the display configuration.
        if (positions == null || Screens(b).All(s => !positions.TryGetValue(s.Gdi, out var p) || (p.X == s.X && p.Y == s.Y))) return 0;
        return ApplyLayout(b, positions, save);
    }

    /// <summary>Re-emit the topology with selected sources' X/Y rewritten.</summary>
    public static int ApplyLayout(Snapshot s, IReadOnlyDictionary<string, (int X, int Y)> positions, bool save)
    {
        // Arrays are cloned so the snapshot stays reusable for Restore after the edited copy is
        // applied.
        var paths = (PATH[])s.Paths.Clone();
        var modes = (MODE[])s.Modes.Clone();
        foreach (var p in paths)
        {
            uint midx = p.sourceInfo.modeInfoIdx;
            if (midx >= modes.Length || modes[midx].infoType != DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE) continue;
            // Sources with no readable GDI name can't be matched to a position and keep their
            // captured X/Y.
            string gdi = SourceName(p.sourceInfo.adapterId, p.sourceInfo.id);
            if (gdi != null && positions.TryGetValue(gdi, out var pos))
            {
                modes[midx].SourceX = pos.X;
                modes[midx].SourceY = pos.Y;
            }
        }
        return Set(paths, modes, save);
    }

    /// <summary>
    /// Restore always saves to the database, unlike ApplyLayout whose saving follows its caller.
    /// </summary>
    public static int Restore(Snapshot s) => Set(s.Paths, s.Modes, true);

    /// <summary>Re-applies the driver's current topology with saving enabled.</summary>
    public static int SaveCurrent()
    {
        var s = Capture();
        return s != null ? Set(s.Paths, s.Modes, true) : ErrNoConfig;
    }

    private const uint SDC_TOPOLOGY_CLONE = 0x00000002;   // SetDisplayConfig flag names
    private const uint SDC_TOPOLOGY_EXTEND = 0x00000004;
    private const uint SDC_TOPOLOGY_SUPPLIED = 0x00000010;
    private const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x00000020;
    private const uint SDC_VALIDATE = 0x00000040;
    private const uint SDC_APPLY = 0x00000080;
    private const uint SDC_SAVE_TO_DATABASE = 0x00000200;
    private const uint SDC_ALLOW_CHANGES = 0x00000400;
    private const uint SDC_ALLOW_PATH_ORDER_CHANGES = 0x00002000;

    /// <summary>Applies the OS extend topology (every display its own part of the desktop).</summary>
    public static int ExtendAll() => SetDisplayConfig(0, null, 0, null, SDC_APPLY | SDC_TOPOLOGY_EXTEND);

    /// <summary>Applies the OS clone topology (every display shows the same desktop).</summary>
    public static int CloneAll() => SetDisplayConfig(0, null, 0, null, SDC_APPLY | SDC_TOPOLOGY_CLONE);

    /// <summary>Target `target` becomes the lone active path, placed at the origin.</summary>
    public static int OnlyTarget(Snapshot s, DisplayMonitors.TargetRef target)
    {
        // Only the first matching path is kept; every other path is dropped so this target ends up
        // the only active display.
        var p = s.Paths.Where(p => Matches(p.targetInfo, target)).Take(1).ToArray();
        if (p.Length == 0) return ErrNoPath;
        // After dropping paths the mode indices point into the full array, so they must be
        // compacted before supplying the set.
        var (paths, modes) = Compact(p, s.Modes);
        uint midx = paths[0].sourceInfo.modeInfoIdx;
        if (midx < modes.Length && modes[midx].infoType == DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
        {
            // With one display left its source must sit at the origin to be primary.
            modes[midx].SourceX = 0;
            modes[midx].SourceY = 0;
        }
        return SetWithFallbacks(paths, modes);
    }

    /// <summary>
    /// Member target cloned from leader within the captured topology: the member's
    /// path takes the leader's source. Fails when the leader's source is on a
    /// different adapter than the member.
    /// </summary>
    public static int CloneInto(Snapshot s, DisplayMonitors.TargetRef member, DisplayMonitors.TargetRef leader)
    {
        int mi = Array.FindIndex(s.Paths, p => Matches(p.targetInfo, member));
        int li = Array.FindIndex(s.Paths, p => Matches(p.targetInfo, leader));
        if (mi < 0 || li < 0) return ErrNoPath;
        var lp = s.Paths[li].sourceInfo;
        // The member's path must use a source from its own adapter; a source on another adapter
        // can't drive it.
        if (lp.adapterId.LowPart != member.AdapterLow || lp.adapterId.HighPart != member.AdapterHigh)
            return ErrCrossAdapter;
        var paths = (PATH[])s.Paths.Clone();
        // Only the source part is replaced; the member keeps its own target info and target mode
        // index.
        paths[mi].sourceInfo = lp;  // the clone
        var (cp, cm) = Compact(paths, s.Modes);
        return SetWithFallbacks(cp, cm);
    }

    /// <summary>
    /// A clone topology cannot encode a member on a different adapter than its leader.
    /// </summary>
    public static bool SameAdapter(DisplayMonitors.TargetRef a, DisplayMonitors.TargetRef b) =>
        a.AdapterLow == b.AdapterLow && a.AdapterHigh == b.AdapterHigh;

    /// <summary>
    /// Keeps only the modes the given paths reference and dense-renumbers the
    /// paths' mode indices, so the supplied set is internally consistent.
    /// </summary>
    private static (PATH[], MODE[]) Compact(PATH[] paths, MODE[] modes)
    {
        var p = (PATH[])paths.Clone();
        var outModes = new List<MODE>();
        var map = new Dictionary<uint, uint>();
        uint Map(uint idx)
        {
            // The invalid sentinel and out-of-range indices both map to the invalid sentinel
            // instead of a stale mode.
            if (idx == DISPLAYCONFIG_PATH_MODE_IDX_INVALID || idx >= modes.Length) return DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
            // A mode shared by several paths (cloned source) is emitted once and every path gets
            // the same new index.
            if (!map.TryGetValue(idx, out uint n))
            {
                n = (uint)outModes.Count;
                outModes.Add(modes[idx]);
                map[idx] = n;
            }
            return n;
        }
        for (int i = 0; i < p.Length; i++)
        {
            p[i].sourceInfo.modeInfoIdx = Map(p[i].sourceInfo.modeInfoIdx);
            p[i].targetInfo.modeInfoIdx = Map(p[i].targetInfo.modeInfoIdx);
        }
        return (p, outModes.ToArray());
    }

    private static bool Matches(PATH_TARGET t, DisplayMonitors.TargetRef r) =>
        t.id == r.Id && t.adapterId.LowPart == r.AdapterLow && t.adapterId.HighPart == r.AdapterHigh;

    private static int Validate(PATH[] paths, MODE[] modes, uint flags) =>
        SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, SDC_VALIDATE | flags);

    private static string SourceName(LUID adapter, uint id)
    {
        var req = new SOURCE_NAME();
        req.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
        // The header size must equal the full request struct or DisplayConfigGetDeviceInfo rejects
        // the call.
        req.header.size = (uint)Marshal.SizeOf<SOURCE_NAME>();
        req.header.adapterId = adapter;
        req.header.id = id;
        return DisplayConfigGetDeviceInfo(ref req) == 0 && !string.IsNullOrEmpty(req.viewGdiDeviceName)
            ? req.viewGdiDeviceName : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SOURCE_NAME
    {
        public HEADER header;
        /// <summary>
        /// 32 UTF-16 characters is the fixed buffer size of the GDI device name field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;   // e.g. \\.\DISPLAY2
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    // DISPLAYCONFIG_PATH_INFO and DISPLAYCONFIG_MODE_INFO — winuser.h layout.
    [StructLayout(LayoutKind.Sequential)]
    internal struct PATH
    {
        public PATH_SOURCE sourceInfo;
        public PATH_TARGET targetInfo;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PATH_SOURCE
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PATH_TARGET
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshNumerator;
        public uint refreshDenominator;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint statusFlags;
    }

    // MODE_INFO: infoType, id, adapterId(8), then SOURCE=(w,h,pixelFormat,x,y) /
    // TARGET=video-signal block — read as m0..m11 and re-emitted verbatim except source X/Y.
    [StructLayout(LayoutKind.Sequential)]
    internal struct MODE
    {
        public uint infoType;
        public uint id;
        public LUID adapterId;
        public uint m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
        /// <summary>
        /// m3/m4 hold the source position; casting through uint keeps negative coordinates left of
        /// or above the origin intact.
        /// </summary>
        public int SourceX { get => (int)m3; set => m3 = (uint)value; }
        public int SourceY { get => (int)m4; set => m4 = (uint)value; }
    }
}

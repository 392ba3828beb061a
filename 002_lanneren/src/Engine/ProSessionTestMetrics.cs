/*
 * Holds what a PRO session actually changed on the machine and turns it into display tiles: a
 * before/after available-RAM pair, a game/background core split, suspended and closed process
 * counts, and on/off tweaks with their levels. Callers fill the settable properties, then read
 * HasAnyTile to decide whether to show the section and call EnumerateTiles for the tiles, in
 * English or Polish, in a fixed order. Nothing counts unless SessionActive is set. Clone takes a
 * snapshot with its own copies of the core lists. Static helpers read physical memory through
 * GlobalMemoryStatusEx and format byte counts and core lists for the tiles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace lanneren.Engine;

/// <summary>
/// Metryki realnego nakladu sesji PRO (kafelki Z testu). Odlaczone od ProSessionTestContext —
/// zbierane tez dla zwyklej aktywacji PRO, nie tylko podczas PRO Test.
/// </summary>
public sealed class ProSessionTestMetrics
{
    /// <summary>
    /// Master gate: while false, HasAnyTile is false and EnumerateTiles returns an empty list
    /// whatever else is set.
    /// </summary>
    public bool SessionActive { get; set; }

    // RAM fizyczna: dostepne przed PRO (zamrozone) vs po PRO (najnizsza zaufana probka).
    public bool HasRamSample { get; set; }
    public long RamAvailBeforeBytes { get; set; }
    public long RamAvailAfterBytes { get; set; }
    /// <summary>
    /// Positive when more memory is available after PRO than before, e.g. before 4 GB and after 4.5
    /// GB gives 536,870,912 bytes, shown as "+512 MB".
    /// </summary>
    public long RamFreedBytes => RamAvailAfterBytes - RamAvailBeforeBytes;

    public bool AffinityApplied { get; set; }
    /// <summary>
    /// Empty by default, so FormatCoreList renders "-" when affinity is applied without a core
    /// list.
    /// </summary>
    public IReadOnlyList<int> GameCores { get; set; } = System.Array.Empty<int>();
    public IReadOnlyList<int> BackgroundCores { get; set; } = System.Array.Empty<int>();
    /// <summary>
    /// Not read by HasAnyTile or EnumerateTiles; only Clone carries it along.
    /// </summary>
    public int AffinityProcessesTouched { get; set; }

    public int SuspendedCount { get; set; }
    public int KilledCount { get; set; }

    public bool FocusAssist { get; set; }
    public bool GamePriority { get; set; }
    /// <summary>
    /// Shown verbatim as the Priority tile value, and only when GamePriority is set.
    /// </summary>
    public string GamePriorityLevel { get; set; } = "";
    public int GamePriorityPid { get; set; }

    public bool Mmcss { get; set; }
    /// <summary>
    /// Blank or whitespace makes the GPU tile hint fall back to "Games".
    /// </summary>
    public string MmcssLevel { get; set; } = "";

    public bool ExplorerKilled { get; set; }
    public bool MinimizeMask { get; set; }

    public bool KernelTimer { get; set; }
    /// <summary>
    /// Blank or whitespace makes the Timer tile show "0.5 ms" instead.
    /// </summary>
    public string KernelTimerMs { get; set; } = "";

    public bool RamBackgroundClean { get; set; }

    /// <summary>Co najmniej jeden kafelek z realnym nakladem — sekcja moze byc pokazana.</summary>
    public bool HasAnyTile
    {
        get
        {
            // This is broader than EnumerateTiles: a small RAM delta, RamBackgroundClean without a
            // RAM sample, or MinimizeMask without ExplorerKilled makes it true even though no tile
            // is produced for them.
            if (!SessionActive) return false;
            return HasRamSample
                || AffinityApplied
                || SuspendedCount > 0
                || KilledCount > 0
                || FocusAssist
                || GamePriority
                || Mmcss
                || ExplorerKilled
                || MinimizeMask
                || KernelTimer
                || RamBackgroundClean;
        }
    }

    /// <summary>
    /// The copy is always marked active, whatever this instance's flag holds, and gets new lists
    /// built from GameCores and BackgroundCores.
    /// </summary>
    public ProSessionTestMetrics Clone() => new()
    {
        SessionActive = true,
        HasRamSample = HasRamSample,
        RamAvailBeforeBytes = RamAvailBeforeBytes,
        RamAvailAfterBytes = RamAvailAfterBytes,
        AffinityApplied = AffinityApplied,
        GameCores = GameCores.ToList(),
        BackgroundCores = BackgroundCores.ToList(),
        AffinityProcessesTouched = AffinityProcessesTouched,
        SuspendedCount = SuspendedCount,
        KilledCount = KilledCount,
        FocusAssist = FocusAssist,
        GamePriority = GamePriority,
        GamePriorityLevel = GamePriorityLevel,
        GamePriorityPid = GamePriorityPid,
        Mmcss = Mmcss,
        MmcssLevel = MmcssLevel,
        ExplorerKilled = ExplorerKilled,
        MinimizeMask = MinimizeMask,
        KernelTimer = KernelTimer,
        KernelTimerMs = KernelTimerMs,
        RamBackgroundClean = RamBackgroundClean,
    };

    /// <summary>
    /// Value is the large text and Hint the small line under it; Accent marks the tile as
    /// highlighted.
    /// </summary>
    public readonly struct ProMetricTile
    {
        public string Title { get; init; }
        public string Value { get; init; }
        public string Hint { get; init; }
        public bool Accent { get; init; }
    }

    /// <summary>Kafelki metryk w kolejnosci slotow — brak fantomow (tylko realne zmiany).</summary>
    public IReadOnlyList<ProMetricTile> EnumerateTiles(bool pl, bool includeSmallRam = false)
    {
        // Tiles are appended in a fixed slot order: RAM, Freeze, Close, CPU, Priority, GPU, Focus,
        // Explorer, Timer. Each appears only when its flag or count shows a change. The RAM tile's
        // hint reads the live memory load at enumeration time, not at sampling time. Its accent is
        // on when the delta is zero or positive. A delta of -5 MB is hidden unless includeSmallRam
        // or RamBackgroundClean is set.
        List<ProMetricTile> tiles = new();
        // An inactive session yields an empty list, not null.
        if (!SessionActive) return tiles;

        // Pokaz tylko istotnych zmian (RamBackground=1 lub |dFree|>=8 MB),
        // chyba ze PRO Test zada includeSmallRam=true.
        if (HasRamSample
            && (includeSmallRam
                || RamBackgroundClean
                || System.Math.Abs(RamFreedBytes) >= 8L * 1024 * 1024))
            tiles.Add(new ProMetricTile
            {
                Title = pl ? "RAM wolne" : "RAM free",
                Value = FormatBytesSigned(RamFreedBytes),
                Hint = pl ? $"obciazenie {GetMemoryLoadPercent()}%" : $"load {GetMemoryLoadPercent()}%",
                Accent = RamFreedBytes >= 0,
            });

        if (SuspendedCount > 0)
            tiles.Add(new ProMetricTile { Title = "Freeze", Value = SuspendedCount.ToString(), Hint = pl ? "procesy" : "processes", Accent = true });
        if (KilledCount > 0)
            tiles.Add(new ProMetricTile { Title = pl ? "Zamykanie" : "Close", Value = KilledCount.ToString(), Hint = pl ? "procesy" : "processes", Accent = true });

        if (AffinityApplied)
        {
            // Both lists are sorted and collapsed into ranges, e.g. game [2,3,4,5] and background
            // [0,1] give "game 2-5" and "bg 0-1".
            string gameCores = FormatCoreList(GameCores);
            string bgCores = FormatCoreList(BackgroundCores);
            tiles.Add(new ProMetricTile
            {
                Title = "CPU",
                Value = pl ? $"gra {gameCores}" : $"game {gameCores}",
                Hint = pl ? $"tlo {bgCores}" : $"bg {bgCores}",
                Accent = true,
            });
        }

        if (GamePriority)
            tiles.Add(new ProMetricTile { Title = pl ? "Priorytet" : "Priority", Value = GamePriorityLevel, Hint = $"pid {GamePriorityPid}", Accent = true });

        if (Mmcss)
            tiles.Add(new ProMetricTile { Title = "GPU", Value = "MMCSS", Hint = string.IsNullOrWhiteSpace(MmcssLevel) ? "Games" : MmcssLevel, Accent = true });

        if (FocusAssist)
            tiles.Add(new ProMetricTile { Title = "Focus", Value = "ON", Hint = pl ? "toasty off" : "toasts off", Accent = true });

        // Of all the tiles, only the Explorer tile is never accented. MinimizeMask shows only as
        // its hint, so the mask alone produces no tile.
        if (ExplorerKilled)
            tiles.Add(new ProMetricTile { Title = "Explorer", Value = "OFF", Hint = MinimizeMask ? (pl ? "+ maska" : "+ mask") : "", Accent = false });

        if (KernelTimer)
        {
            string ms = string.IsNullOrWhiteSpace(KernelTimerMs) ? "0.5 ms" : KernelTimerMs;
            tiles.Add(new ProMetricTile { Title = "Timer", Value = ms, Hint = "kernel", Accent = true });
        }

        return tiles;
    }

    /// <summary>
    /// Sequential layout mirrors the native MEMORYSTATUSEX, so field order and widths must not
    /// change. The struct has no strings, so CharSet has no effect on it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        /// <summary>
        /// Must be set to the struct size before the call, as every caller below does.
        /// </summary>
        public uint Length;
        /// <summary>
        /// Percentage of physical memory in use, as reported by Windows.
        /// </summary>
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    /// <summary>Live RAM fizyczny (Total/Avail/MemoryLoad) bez zaleznosci od ProSessionTestContext.</summary>
    public readonly struct PhysicalRamSnapshot
    {
        public long TotalBytes { get; init; }
        public long AvailBytes { get; init; }
        public int LoadPercent { get; init; }
        /// <summary>
        /// Clamped to zero when available exceeds total, including the all-zero default returned
        /// after a failed read.
        /// </summary>
        public long UsedBytes => TotalBytes > AvailBytes ? TotalBytes - AvailBytes : 0L;
    }

    /// <summary>Format bajtow ze znakiem: "+1.5 GB" / "-16 MB" / "+812 KB".</summary>
    public static string FormatBytesSigned(long bytes)
    {
        // The sign is taken separately so the thresholds compare the magnitude. Zero gets no sign
        // and prints "0 B". E.g. -16,777,216 gives "-16 MB", 1,610,612,736 gives "+1.5 GB", and KB
        // values are rounded to whole numbers.
        double a = System.Math.Abs(bytes);
        string sign = bytes > 0 ? "+" : (bytes < 0 ? "-" : "");
        if (a >= 1024 * 1024 * 1024) return $"{sign}{a / (1024.0 * 1024 * 1024):0.##} GB";
        if (a >= 1024 * 1024) return $"{sign}{a / (1024.0 * 1024):0.#} MB";
        if (a >= 1024) return $"{sign}{a / 1024.0:0} KB";
        return $"{sign}{a} B";
    }

    /// <summary>Lista rdzeni jako zakres: [0,1,2,3] -> "0-3".</summary>
    public static string FormatCoreList(IReadOnlyList<int> cores)
    {
        if (cores == null || cores.Count == 0) return "-";
        // Sorting makes input order irrelevant: [3,0,1,5,2] becomes 0,1,2,3,5 and prints "0-3,5".
        // Duplicates are not merged, so [1,1,2] prints "1,1-2".
        List<int> sorted = cores.OrderBy(c => c).ToList();
        List<string> parts = new();
        for (int i = 0; i < sorted.Count; i++)
        {
            int start = sorted[i];
            int end = start;
            // The inner loop advances the shared index i while the next core is consecutive, so
            // the outer loop resumes right after the run.
            while (i + 1 < sorted.Count && sorted[i + 1] == end + 1) { i++; end = sorted[i]; }
            parts.Add(start == end ? start.ToString() : $"{start}-{end}");
        }
        return string.Join(",", parts);
    }

    public static PhysicalRamSnapshot ReadPhysical()
    {
        MemoryStatusEx ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // A failed call or a zero total returns default, a snapshot of all zeros.
        if (!GlobalMemoryStatusEx(ref ms) || ms.TotalPhys == 0) return default;
        return new PhysicalRamSnapshot
        {
            TotalBytes = (long)ms.TotalPhys,
            AvailBytes = (long)ms.AvailPhys,
            LoadPercent = (int)ms.MemoryLoad,
        };
    }

    /// <summary>Dostepna pamiec fizyczna w bajtach (GlobalMemoryStatusEx) — source of truth dla kafelka RAM.</summary>
    public static long GetAvailablePhysicalBytes()
    {
        MemoryStatusEx ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // Failure returns 0, which looks the same as no available memory.
        if (!GlobalMemoryStatusEx(ref ms)) return 0L;
        return (long)ms.AvailPhys;
    }

    public static int GetMemoryLoadPercent()
    {
        MemoryStatusEx ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // Failure returns 0, which looks the same as a real 0% load.
        if (!GlobalMemoryStatusEx(ref ms)) return 0;
        return (int)ms.MemoryLoad;
    }
}

using System.Diagnostics;
using lanneren.Core;

namespace lanneren.Engine;

/// <summary>
/// The PRO wizard's short pass over the live PC: how full the memory is now, which background
/// programs hold a lot of it, and whether FACEIT is present. It only reads; the wizard turns the
/// result into its first card, the RAM advice and the "heavy" tags of the freeze list.
/// </summary>
public sealed class ProPcCheck
{
    /// <summary>Memory use (percent) from which RAM cleaning counts as helping now.</summary>
    private const int PressurePercent = 75;
    /// <summary>Working set (MB) from which a background program counts as heavy.</summary>
    private const long HeavyMb = 400;

    public List<PcCheckItem> Items { get; } = new();
    public bool MemoryPressure { get; private set; }
    public List<string> HeavyBackground { get; } = new();
    public bool FaceitInstalled { get; private set; }
    public int HelpsCount => Items.Count(i => i.Status == PcCheckStatus.Helps);
    public int TipCount => Items.Count(i => i.Status == PcCheckStatus.Tip);

    public static Task<ProPcCheck> RunAsync() => Task.Run(Run);

    private static ProPcCheck Run()
    {
        var c = new ProPcCheck();
        var mem = GC.GetGCMemoryInfo();
        int load = mem.TotalAvailableMemoryBytes > 0 ? (int)(mem.MemoryLoadBytes * 100 / mem.TotalAvailableMemoryBytes) : 0;
        c.MemoryPressure = load >= PressurePercent;
        c.Items.Add(new PcCheckItem
        {
            Status = c.MemoryPressure ? PcCheckStatus.Helps : PcCheckStatus.Good,
            Title = string.Format(LangExtension.Get("pcchk_ram_title", "Memory in use: {0}%"), load),
            HelpsWith = c.MemoryPressure ? LangExtension.Get("pcchk_opt_ram", "Background RAM cleaning") : "",
        });

        int own = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (p.Id == own || p.SessionId == 0) continue;
                    string name = p.ProcessName;
                    if (name.Equals("faceit", StringComparison.OrdinalIgnoreCase) || name.Equals("faceitservice", StringComparison.OrdinalIgnoreCase))
                        c.FaceitInstalled = true;
                    if (p.WorkingSet64 / (1024 * 1024) < HeavyMb || ProcessSkipLists.IsProtectedProcess(name) || ProcessSkipLists.IsNeverSuspend(name)) continue;
                    if (!c.HeavyBackground.Contains(name, StringComparer.OrdinalIgnoreCase)) c.HeavyBackground.Add(name);
                }
                catch { }
            }
        }
        if (!c.FaceitInstalled)
            c.FaceitInstalled = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FACEIT AC"));
        c.Items.Add(new PcCheckItem
        {
            Status = c.HeavyBackground.Count > 0 ? PcCheckStatus.Helps : PcCheckStatus.Good,
            Title = string.Format(LangExtension.Get("pcchk_heavy_title", "Heavy background programs: {0}"), c.HeavyBackground.Count),
            Detail = string.Join(", ", c.HeavyBackground),
            HelpsWith = c.HeavyBackground.Count > 0 ? LangExtension.Get("pcchk_opt_freeze", "Freeze background apps") : "",
        });
        return c;
    }
}

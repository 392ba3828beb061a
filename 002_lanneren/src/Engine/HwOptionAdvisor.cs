using lanneren.Core;

namespace lanneren.Engine;

/// <summary>
/// One verdict per hardware-gated option: true = fine to turn on for this PC; false = the option
/// shows a warning badge and its reason, and turning it on asks first.
/// </summary>
public sealed class HwOptionAdvice
{
    public HwProfile Hardware { get; init; } = HwProfile.Current;

    public bool Affinity { get; init; }
    public string AffinityOffReason { get; init; } = "";
    public bool Kernel { get; init; }
    public string KernelOffReason { get; init; } = "";
    public bool Explorer { get; init; }
    public string ExplorerOffReason { get; init; } = "";
    public bool Mmcss { get; init; }
    public string MmcssOffReason { get; init; } = "";
    public bool RamClean { get; init; }
    public string RamCleanOffReason { get; init; } = "";
    public bool MemComprOff { get; init; }
    public string MemComprOffReason { get; init; } = "";
    public bool Flip { get; init; }
    public string FlipOffReason { get; init; } = "";
    public bool SearchOff { get; init; }
    public string SearchOffReason { get; init; } = "";
    public bool PowerPlan { get; init; }
    public string PowerPlanOffReason { get; init; } = "";
}

/// <summary>The shared hardware gates: the wizard, the Settings panels and the phone read them here.</summary>
public static class HwOptionAdvisor
{
    /// <summary>Pinning background work to a few cores needs spare threads.</summary>
    public const int AffinityMinThreads = 8;
    public const int KernelTimerMinThreads = 6;
    public const int MmcssMinThreads = 4;

    public static HwOptionAdvice Evaluate() => Evaluate(HwProfile.Current);

    public static HwOptionAdvice Evaluate(HwProfile hw)
    {
        bool ramKnown = hw.RamGb > 0;
        // RAM cleaning pays off only when memory is tight: under 16 GB, or a weak CPU under 32 GB.
        bool ramTight = ramKnown && (hw.RamGb < 16 || (hw.WeakCpu && hw.RamGb < 32));
        return new HwOptionAdvice
        {
            Hardware = hw,
            Affinity = hw.Threads >= AffinityMinThreads,
            AffinityOffReason = Reason("hw_off_affinity", "This CPU has {0} threads; pinning background work to fewer cores can slow the game.", hw.Threads),
            Kernel = hw.Threads >= KernelTimerMinThreads,
            KernelOffReason = Reason("hw_off_kernel", "This CPU has {0} threads; a high timer resolution costs more than it gives here.", hw.Threads),
            Explorer = hw.IsLeanForExplorer,
            ExplorerOffReason = Reason("hw_off_explorer", "This PC has enough CPU and RAM; closing the shell gives little here."),
            Mmcss = hw.Threads >= MmcssMinThreads,
            MmcssOffReason = Reason("hw_off_mmcss", "This CPU has {0} threads; reserving them for multimedia can starve the game.", hw.Threads),
            RamClean = ramTight,
            RamCleanOffReason = Reason("hw_off_ramclean", "This PC has {0} GB RAM; cleaning memory in the background is not needed.", hw.RamGb),
            MemComprOff = ramKnown && hw.RamGb >= 16,
            MemComprOffReason = Reason("hw_off_memcompr", "This PC has {0} GB RAM; memory compression keeps games from paging.", hw.RamGb),
            Flip = !hw.IgpuOnly,
            FlipOffReason = Reason("hw_off_flip", "Integrated graphics: the fullscreen change gives nothing here."),
            SearchOff = !hw.BootHdd,
            SearchOffReason = Reason("hw_off_search", "Windows is on a hard drive; without the index, searches read the whole disk."),
            PowerPlan = !hw.OnBattery,
            PowerPlanOffReason = Reason("hw_off_powerplan", "This PC has a battery; a performance power plan drains it fast."),
        };
    }

    private static string Reason(string key, string fallback, params object[] args)
    {
        string text = LangExtension.Get(key, fallback);
        try { return args.Length == 0 ? text : string.Format(text, args); }
        catch (FormatException) { return text; }
    }
}

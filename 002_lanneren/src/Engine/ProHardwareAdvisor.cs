using lanneren.Engine.Management;
using lanneren.Properties.Langs;

namespace lanneren.Engine;

/// <summary>
/// The "Hardware optimization" wizard brain: interprets the detected hardware, decides
/// which optional modules suit it well, builds the per-option "recommended / with reason"
/// display, and pre-loads the wizard's settings.
///
/// It merely PREPARES — <see cref="Analyze"/> reads spec only and never touches the system;
/// nothing changes until the user applies.
/// Pure C# — no UI references.
/// </summary>
public static partial class ProHardwareAdvisor
{
    // Threads below which we WARN that affinity (core pinning) is likely to hurt more than
    // help: with few threads, the exclude-OS / separate-adapter / AI-core slicing that makes
    // affinity shine has nothing left, and it can mess up OS/driver IRQ routing.
    public const int MinThreadsForAffinity = 8;

    // Threads at/above which enabling the kernel timer is actively RECOMMENDED. Kernel timer
    // (clock-tick frequency) is a real input-latency win on a capable CPU, but each tick costs
    // the CPU a little — so on a LOW-END machine it can trade more than it gains.
    public const int MinThreadsForKernelTimer = 6;

    // Threads at/above which killing explorer is worthwhile for focus — the screen frees up
    // a real core or two that a foreground game can use. On a weaker machine (fewer than
    // this), killing the taskbar can hurt more than it helps, so we advise against it.
    public const int MinThreadsForExplorerKill = 8;

    /// <summary>
    /// Run the advisor: recommend/reason each feature from the detected hardware, using the
    /// shared option evaluation so the wizard agrees with the Settings panel's checks.
    /// </summary>
    public static ProHardwareAdvice Analyze()
    {
        // All hardware facts and gate decisions come from this one evaluation, so the wizard and
        // the Settings panel reach the same verdict for every option.
        HwOptionAdvice opts = HwOptionAdvisor.Evaluate(); // single source of truth for the gates
        HwProfile hw = opts.Hardware;
        var advice = new ProHardwareAdvice
        {
            LogicalProcessors = hw.Threads,
            CpuSummary = string.IsNullOrWhiteSpace(hw.Summary) ? string.Format(lang.pro_hw_wizard_cpu_summary, hw.Threads) : hw.Summary,

            // WARNING gates come straight from the shared HwOptionAdvisor evaluation, so the
            // wizard can never disagree with the Settings panel's per-option checks.
            RecommendAffinity      = opts.Affinity,
            RecommendKernelTimer   = opts.Kernel,
            RecommendExplorerKill  = opts.Explorer,
            RecommendSuspend       = true,
            // Auto-clean RAM is graduated by specs, not threads — its WARNING gate is RAM size,
            // so the wizard shares the Settings evaluation.
            RecommendRamBackground = opts.RamClean,
            RecommendGamePriority  = true,
            RecommendMmcss         = opts.Mmcss,
            RecommendFocusAssist   = true,
        };
        // Each reason follows its own recommendation flag, so an option that is not recommended
        // always shows the off-reason supplied by the shared evaluation rather than a wizard
        // string.
        advice.AffinityReason    = advice.RecommendAffinity ? lang.pro_hw_wizard_affinity_on : opts.AffinityOffReason;
        advice.KernelTimerReason = advice.RecommendKernelTimer ? lang.pro_hw_wizard_kernel_on : opts.KernelOffReason;
        advice.ExplorerReason    = advice.RecommendExplorerKill ? lang.pro_hw_wizard_explorer_on : opts.ExplorerOffReason;
        return advice;
    }

    /// <summary>
    /// Pre-load the settings snapshot from the advice (advising doesn't change the system).
    /// Toggles follow the recommendation; the remaining options start at their defaults and
    /// empty levels get a default value.
    /// </summary>
    public static void ApplyToSnapshot(ProSettingsSnapshot snap, ProHardwareAdvice advice)
    {
        // Only the toggles are copied from the advice; exclusions, custom detect, delay and
        // explorer mask are forced off whatever the snapshot held before.
        snap.Affinity      = advice.RecommendAffinity;
        snap.KernelTimer   = advice.RecommendKernelTimer;
        snap.SuspendList   = advice.RecommendSuspend;
        snap.RamBackground = advice.RecommendRamBackground;
        snap.GamePriority  = advice.RecommendGamePriority;
        snap.ExcludesList   = false;
        snap.CustomDetect   = false;           // custom detect begins OFF — the User arms it (never shipped ON)
        // DelayMs is clamped to ProBridgeProfile.CapDelayMs even though the delay starts disabled,
        // so a stored value above the cap never reaches the settings; values at or below the cap
        // are left unchanged.
        snap.DelayEnabled = false; if (snap.DelayMs > ProBridgeProfile.CapDelayMs) snap.DelayMs = ProBridgeProfile.CapDelayMs;
        snap.ExplorerExe = advice.RecommendExplorerKill; snap.ExplorerMask = false; snap.FocusAssist = advice.RecommendFocusAssist;
        snap.MmcssGames = advice.RecommendMmcss;
        snap.KernelTimerSkipList = true;
        // A null, empty or whitespace-only priority level falls back to "high", while any other
        // stored text is kept as it stands.
        if (string.IsNullOrWhiteSpace(snap.GamePriorityLevel)) snap.GamePriorityLevel = "high";
        // Only a null MmcssLevel is replaced, so an empty string survives here, unlike
        // GamePriorityLevel above.
        snap.MmcssLevel ??= "default";
    }
}

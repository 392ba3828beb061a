using lanneren.Engine.Management;
using Microsoft.UI.Xaml;

namespace lanneren.Engine;

/// <summary>The wizard's halves of the advisor: the hardware report, the quiz defaults and the snapshot the answers make.</summary>
public static partial class ProHardwareAdvisor
{
    /// <summary>The wizard's first card without a PC check: the CPU line, then the reason of each gated option.</summary>
    public static string FormatHardwareReport(ProHardwareAdvice advice)
    {
        if (advice == null) return string.Empty;
        return string.Join(Environment.NewLine, new[] { advice.CpuSummary, advice.AffinityReason, advice.KernelTimerReason, advice.ExplorerReason }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>The quiz starts from the advice: each "want" follows its recommendation.</summary>
    public static void ApplyQuizDefaults(ProQuizAnswers quiz, ProHardwareAdvice advice)
    {
        if (quiz == null || advice == null) return;
        quiz.WantSuspend = advice.RecommendSuspend;
        quiz.WantAffinity = advice.RecommendAffinity;
        quiz.WantKernelTimer = advice.RecommendKernelTimer;
        quiz.WantRam = advice.RecommendRamBackground;
        quiz.WantGamePriority = advice.RecommendGamePriority;
        quiz.WantMmcss = advice.RecommendMmcss;
        quiz.WantFocusAssist = advice.RecommendFocusAssist;
        quiz.WantExplorerKill = advice.RecommendExplorerKill && !quiz.CompetitiveAc;
    }

    /// <summary>
    /// The settings the answers make: the app's current settings (defaults without an app), the
    /// advice's pre-load (ApplyToSnapshot), then the user's answers; the ticked freeze list replaces
    /// the suspend list only when the freeze page was shown (FreezeProcesses not null).
    /// </summary>
    public static ProSettingsSnapshot BuildSnapshot(ProHardwareAdvice advice, ProQuizAnswers quiz)
    {
        var snap = Application.Current is App app ? ProSettingsSnapshot.CaptureFromApp(app) : new ProSettingsSnapshot();
        if (advice != null) ApplyToSnapshot(snap, advice);
        if (quiz == null) return snap;
        snap.SuspendList = quiz.WantSuspend;
        snap.Affinity = quiz.WantAffinity;
        snap.KernelTimer = quiz.WantKernelTimer;
        snap.RamBackground = quiz.WantRam;
        snap.GamePriority = quiz.WantGamePriority;
        snap.MmcssGames = quiz.WantMmcss;
        snap.FocusAssist = quiz.WantFocusAssist;
        snap.ExplorerExe = quiz.WantExplorerKill && !quiz.CompetitiveAc;
        if (quiz.FreezeProcesses != null)
            snap.SuspendProcesses = quiz.FreezeProcesses.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return snap;
    }
}

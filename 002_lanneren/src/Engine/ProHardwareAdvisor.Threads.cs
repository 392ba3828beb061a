namespace lanneren.Engine;

public static partial class ProHardwareAdvisor
{
    /// <summary>The same gate HwOptionAdvisor uses for the kernel timer option.</summary>
    public static bool HasEnoughThreadsForKernelTimer(int threads) => threads >= HwOptionAdvisor.KernelTimerMinThreads;
}

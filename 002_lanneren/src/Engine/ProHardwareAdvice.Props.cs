namespace lanneren.Engine
{
    /// <summary>What the PRO wizard recommends for this PC (ProHardwareAdvisor.Analyze), in the order it fills them.</summary>
    public sealed partial class ProHardwareAdvice
    {
        public int LogicalProcessors { get => logicalProcessors; set => logicalProcessors = value; }
        public string CpuSummary { get => cpuSummary; set => cpuSummary = value; }
        public bool RecommendAffinity { get => recommendAffinity; set => recommendAffinity = value; }
        public bool RecommendKernelTimer { get => recommendKernelTimer; set => recommendKernelTimer = value; }
        public bool RecommendExplorerKill { get => recommendExplorerKill; set => recommendExplorerKill = value; }
        public bool RecommendSuspend { get => recommendSuspend; set => recommendSuspend = value; }
        public bool RecommendRamBackground { get => recommendRamBackground; set => recommendRamBackground = value; }
        public bool RecommendGamePriority { get => recommendGamePriority; set => recommendGamePriority = value; }
        public bool RecommendMmcss { get => recommendMmcss; set => recommendMmcss = value; }
        public bool RecommendFocusAssist { get => recommendFocusAssist; set => recommendFocusAssist = value; }
        public string AffinityReason { get => affinityReason; set => affinityReason = value; }
        public string KernelTimerReason { get => kernelTimerReason; set => kernelTimerReason = value; }
        public string ExplorerReason { get => explorerReason; set => explorerReason = value; }
    }
}

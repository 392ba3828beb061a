namespace lanneren.Engine
{
    /// <summary>What the PRO wizard recommends for this PC (ProHardwareAdvisor.Analyze), in the order it fills them.</summary>
    public sealed partial class ProHardwareAdvice
    {
        public int LogicalProcessors { get => number; set => number = value; }
        public string CpuSummary { get => text1; set => text1 = value; }
        public bool RecommendAffinity { get => flag1; set => flag1 = value; }
        public bool RecommendKernelTimer { get => flag2; set => flag2 = value; }
        public bool RecommendExplorerKill { get => flag3; set => flag3 = value; }
        public bool RecommendSuspend { get => flag4; set => flag4 = value; }
        public bool RecommendRamBackground { get => flag5; set => flag5 = value; }
        public bool RecommendGamePriority { get => flag6; set => flag6 = value; }
        public bool RecommendMmcss { get => flag7; set => flag7 = value; }
        public bool RecommendFocusAssist { get => flag8; set => flag8 = value; }
        public string AffinityReason { get => text2; set => text2 = value; }
        public string KernelTimerReason { get => text3; set => text3 = value; }
        public string ExplorerReason { get => text4; set => text4 = value; }
    }
}

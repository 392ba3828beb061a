namespace lanneren.Engine
{
    /// <summary>How a PC check came out: fine, a change that helps, or a tip.</summary>
    public enum PcCheckStatus
    {
        Good,
        Helps,
        Tip
    }
}

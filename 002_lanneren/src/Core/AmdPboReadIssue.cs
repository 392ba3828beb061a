namespace lanneren.Core
{
    /// <summary>Why an AMD PBO/SMU read gave nothing (None when it worked).</summary>
    internal enum AmdPboReadIssue
    {
        None,
        UnsupportedCpu,
        DeviceUnavailable,
        Busy,
        ReadFailed,
        UnsupportedTable,
        TopologyUnknown,
        CurveTimedOut,
        CurveReadFaulted
    }
}

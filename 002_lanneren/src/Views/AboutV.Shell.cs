namespace lanneren.Views;

public sealed partial class AboutV
{
    /// <summary>
    /// The user came back to About while its leave was deferred: a leave that is still current
    /// is cancelled and the live page resumes; a stale epoch (another leave since) is left alone.
    /// </summary>
    public void EndDeferredLeave(int epoch)
    {
        if (epoch != CurrentLeaveEpoch) return;
        ResumeLiveIfStillVisible();
    }
}

namespace lanneren.Services;

internal static partial class ProSeekRunner
{
    /// <summary>The programs picked in the suspend window become the run's suspend list
    /// (ApplySuspendList adds them to the profile when the result is applied).</summary>
    public static void ChooseSuspend(IEnumerable<string> names)
    {
        lock (Gate)
        {
            _view.SuspendChosen = names.ToList();
            _view.Version++;
        }
    }
}

namespace lanneren.Services;

public static partial class ThreadHelper
{
    /// <summary>Runs the work on the thread pool; the name only labels the work for the caller's logs.</summary>
    public static Task RunOnBackgroundAsync(Action work, string name) => Task.Run(work);

    public static Task RunOnBackgroundAsync(Func<Task> work, string name) => Task.Run(work);
}

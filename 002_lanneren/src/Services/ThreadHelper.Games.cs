namespace lanneren.Services;

public static partial class ThreadHelper
{
    /// <summary>Runs a dialog step on the UI thread and completes when it has (the game config prompts).</summary>
    public static Task Run(Func<Task> work) => RunOnUIAsync(work);

    public static Task RunOnMainThreadAsync(Func<Task> work) => RunOnUIAsync(work);
}

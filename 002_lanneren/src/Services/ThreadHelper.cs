using Microsoft.UI.Dispatching;

namespace lanneren.Services;

/// <summary>Runs page work on a pool thread or on the main window's UI thread and waits for it.</summary>
public static partial class ThreadHelper
{
    public static Task RunOnBackgroundAsync(Action work) => Task.Run(work);

    /// <summary>
    /// Runs <paramref name="work"/> on the UI thread (directly when already there) and completes when
    /// it has finished; without a main window it runs where it is called.
    /// </summary>
    public static Task RunOnUIAsync(Func<Task> work)
    {
        var queue = App.Dispatcher;
        if (queue == null || queue.HasThreadAccess) return work();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(async () =>
            {
                try { await work(); done.TrySetResult(); }
                catch (Exception ex) { done.TrySetException(ex); }
            }))
            done.TrySetException(new InvalidOperationException("The UI thread queue is shut down."));
        return done.Task;
    }
}

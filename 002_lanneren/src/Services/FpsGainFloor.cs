/*
 * Hands optimize-related work to tasks. An Xbox option change goes to a runner carrying the chosen
 * flag, and nested helpers await the NVIDIA floor apply and a control-panel backup restore.
 */
using System;
using System.Threading.Tasks;
using lanneren.Engine;

namespace lanneren.Services;

internal static partial class FpsGainFloor
{
    public static Task EnsureAppliedAsync() => EnsureAppliedAsync(true);

    public static Task OnXboxOptionChangedAsync(bool xboxOff)
    {
        var runner = new XboxOptionRunner { xboxOff = xboxOff };
        // Task.Run unwraps the inner task, so the returned task ends when RunXboxOptionAsync does.
        return Task.Run(new Func<Task>(runner.RunXboxOptionAsync));
    }

    private static class LineWriterHolder
    {
        public static Action<string> Writer;
    }

    private sealed class TaskDelegates
    {
        public static readonly TaskDelegates Instance = new TaskDelegates();
        public static Func<Task> EnsureAppliedTask;
        public static Func<Task> RestoreBackupTask;

        internal async Task RunEnsureAppliedAsync()
        {
            await NvidiaFpsFloor.EnsureAppliedAsync().ConfigureAwait(false);
        }

        internal async Task RunRestoreBackupAsync()
        {
            // Passes null to RestoreBackupAsync; ConfigureAwait(false) lets the continuation run
            // off the caller's context.
            await new NvidiaControlPanel().RestoreBackupAsync(null).ConfigureAwait(false);
        }
    }

    private sealed partial class XboxOptionRunner
    {
        public bool xboxOff;
    }
}

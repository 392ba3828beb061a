using System;

namespace lanneren.Engine.Management
{
    public static partial class SystemWindowsFixer
    {
        private struct FixProgressState
        {
            public Action<int, string, string>? progress;
            public int done;
            public int totalSteps;
            public Action<string, bool>? log;
        }

        private static void RunFixStep(string status, Func<bool> work, ref FixProgressState state)
        {
            // Progress is computed from completed steps and capped at 99, so 100 is left for the
            // caller. totalSteps must be non-zero. For example, 2 done of 3 gives 66.
            state.progress?.Invoke(Math.Min(99, (int)(state.done * 100.0 / state.totalSteps)), status, null!);
            state.log?.Invoke(status, true);

            var ok = false;
            // An exception inside work is logged and counted as a failure, and the step still
            // counts as done.
            try { ok = work(); }
            catch (Exception ex) { state.log?.Invoke(ex.Message, false); }
            // Incremented whether the step passed or failed, so progress always advances one step
            // per call.
            state.done++;
            state.progress?.Invoke(Math.Min(99, (int)(state.done * 100.0 / state.totalSteps)), status, null!);
            state.log?.Invoke(ok ? "OK: " + status : "FAIL/CANCEL: " + status, ok);
        }

        private sealed class ServiceFix
        {
            public string svc = null!;
            public bool RunServiceFix()
            {
                // svc is inserted into the command unquoted, so it must be a plain service name
                // without spaces. A service that already runs counts as started (net start would
                // fail on it).
                return RunCommandAsAdmin(
                    $"title LanneRen - service {svc} && " +
                    $"sc config {svc} start= auto && (sc query {svc} | findstr RUNNING >nul || net start {svc}) && " +
                    "echo. && echo LanneRen: service step finished.", true);
            }

            public ServiceFix() { }
        }
    }
}

/*
 * Runs operations one at a time behind a single-slot gate, executing each on the thread pool and
 * reporting whether it finished within a time limit. A timed-out operation keeps the gate held
 * until it really completes, so later callers wait for it or skip instead of overlapping with it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Scripts.Basic
{
    internal static class ScmQueue
    {
        private static readonly SemaphoreSlim ScmGate = new(1, 1);

        public static async Task<bool> RunQueuedAsync(string tag, Action op, int gateWaitMs = 30000, int opTimeoutMs = 20000)
        {
            try
            {
                // If the gate is not acquired within gateWaitMs (30000 by default), the operation
                // is never started and the caller gets false.
                if (!await ScmGate.WaitAsync(gateWaitMs).ConfigureAwait(false))
                {
                    CrashProbe.Line("SCM busy-skip " + tag);
                    return false;
                }
            }
            catch (Exception ex) { CrashProbe.Fail("SCM gate " + tag, ex); return false; }
            Task work;
            // Exceptions from op are logged inside the task, so work never faults. An op that
            // throws within the time limit therefore still reaches the success branch and returns
            // true.
            try { work = Task.Run(() => { try { op(); } catch (Exception ex) { CrashProbe.Fail("SCM " + tag, ex); } }); }
            catch (Exception ex) { ScmGate.Release(); CrashProbe.Fail("SCM start " + tag, ex); return false; }
            var sw = Stopwatch.StartNew();
            var done = await Task.WhenAny(work, Task.Delay(opTimeoutMs)).ConfigureAwait(false);
            if (done == work)
            {
                ScmGate.Release();
                CrashProbe.Line("SCM " + tag + " " + sw.ElapsedMilliseconds + "ms");
                return true;
            }
            CrashProbe.Line("SCM timeout " + tag + " " + opTimeoutMs + "ms (dokańcza w tle)");
            // The release is deferred to this continuation so the gate stays owned until the
            // operation actually ends. The false returned here only means the caller stopped
            // waiting.
            _ = work.ContinueWith(_ => { ScmGate.Release(); CrashProbe.Line("SCM late-done " + tag); }, TaskScheduler.Default);
            return false;
        }
    }
}

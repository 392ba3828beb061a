using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace lanneren.Engine
{
    // The two members OptimizeRunner calls on the PRO engine.
    public partial class optimizePRO
    {
        /// <summary>The engine has session work: its scan loop runs (or is finishing) or a PRO session is entered.</summary>
        public bool HasProSessionWork() =>
            isTaskRunning || _proSessionActive || (_optimizerTask != null && !_optimizerTask.IsCompleted);

        /// <summary>
        /// Switches the engine: on = this engine becomes the app's PRO engine, the app's PRO switch
        /// (optimizePro, which the scan loop asks with the licence) is set and the loop starts (once);
        /// off = the switch is cleared, the loop stops and every session change is put back (StopOptimizerTask).
        /// The ETW session names are the FPS chain's own sessions; the FPS chain clears its leftovers
        /// itself (FpsEtwPresentSource), so here they are only named in the trace.
        /// </summary>
        public async Task OptimizePro_RunCore(bool run, IReadOnlyList<string> etwSessions, bool force)
        {
            Trace.WriteLine($"lanneren PRO switch | on={run} | force={force} | etw={string.Join(",", etwSessions ?? new string[0])}");
            var app = Microsoft.UI.Xaml.Application.Current as App;
            if (app != null)
                app.optimizePro = run;
            if (run)
            {
                if (app != null)
                    app.optimizeProApp = this;
                if (!isTaskRunning && (_optimizerTask == null || _optimizerTask.IsCompleted))
                    await StartOptimizerTask().ConfigureAwait(false);
                return;
            }
            await StopOptimizerTask().ConfigureAwait(false);
        }
    }
}

using System;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    // The step form the Optimize System run uses: the bar moves to the step's mark with its label,
    // then the step's work runs off the UI thread and is awaited.
    public sealed partial class OptimizeWindowProgress
    {
        public void Update(int percentage, string status) => UpdateProgress(percentage, status);

        public async Task RunStepAsync(int percentage, string status, Action work)
        {
            UpdateProgress(percentage, status);
            if (work != null) await Task.Run(work).ConfigureAwait(true);
        }
    }
}

using System.Threading.Tasks;

namespace lanneren.Services
{
    public enum TrialResult
    {
        NotStarted,
    }

    // Starts no trial: the answer is always NotStarted and nothing is sent or stored. Nothing
    // calls it; the Optimize System page's test button asks for the trial through
    // Functions.BTNTrial (StartTrialAndWarm), as the other pages' trial buttons do.
    public sealed class TrialManager
    {
        public Task<TrialResult> ActivateTrialAsync() => Task.FromResult(TrialResult.NotStarted);
    }
}

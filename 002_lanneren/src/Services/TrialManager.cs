using System.Threading.Tasks;

namespace lanneren.Services
{
    public enum TrialResult
    {
        NotStarted,
    }

    // The Optimize System page's test button asks for a trial. New code starts no trial: the
    // answer is always NotStarted and nothing is sent or stored.
    public sealed class TrialManager
    {
        public Task<TrialResult> ActivateTrialAsync() => Task.FromResult(TrialResult.NotStarted);
    }
}

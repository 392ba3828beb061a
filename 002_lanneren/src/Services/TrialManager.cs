using System.Threading.Tasks;

namespace lanneren.Services
{
    public enum TrialResult
    {
        Requested,
    }

    // The Optimize System page's test button asks for a trial through Functions.BTNTrial, as the
    // other pages' trial buttons do; the licence state is read again by the caller.
    public sealed class TrialManager
    {
        public async Task<TrialResult> ActivateTrialAsync()
        {
            await new lanneren.Engine.Functions().BTNTrial();
            return TrialResult.Requested;
        }
    }
}

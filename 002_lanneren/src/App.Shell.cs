using System.Threading.Tasks;

namespace lanneren;

public partial class App
{
    /// <summary>
    /// The appearance card's "Try PRO": no trial is started from the app; the plans page opens
    /// instead and the answer is false (nothing changed).
    /// </summary>
    public Task<bool> TryStartTrialSilent()
    {
        lanneren.Services.TrialUpsellService.OpenPurchase("appearance_trial", false);
        return Task.FromResult(false);
    }
}

using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

/// <summary>
/// The shell's licence banner check: "ok", or "expired" when a logged-in account has used its
/// trial and holds no Pro access now. It is read from the login state the app already has and
/// grants nothing; the server-only answers (soft lock, new device) come from the login itself.
/// </summary>
internal static class IDDSDCheck
{
    /// <summary>skipResourceCheck: only the licence state is read here, never the app's files.</summary>
    public static Task<string> CheckIfCanUseAsync(bool skipResourceCheck = false)
    {
        if (Application.Current is not App app || !app.IsLoggedIn)
            return Task.FromResult("ok");
        bool trialUsed = app.TrialOfferLocked && !app.trialbool && !app.trialPartner;
        return Task.FromResult(trialUsed && !app.HasProCatalogAccess() ? "expired" : "ok");
    }
}

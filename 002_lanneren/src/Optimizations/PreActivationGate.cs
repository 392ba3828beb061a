using lanneren.Engine.ApiCrypto;

namespace lanneren.Optimizations;

/// <summary>
/// The licence check before a Pro session is switched on. Pro runs only where the app's Pro rule
/// (LicenseAccessGate.HasProCatalog: partner licence, running trial or paid Pro) allows it.
/// </summary>
internal static class PreActivationGate
{
    public static bool PassesProOptimizeGate(App app) => app != null && LicenseAccessGate.HasProCatalog(app);
}

namespace lanneren.Engine.ApiCrypto
{
    internal static partial class LicenseAccessGate
    {
        /// <summary>
        /// The Pro catalog (Pro lists, profiles, Pro sections) is open to the app's rule: a partner
        /// licence, a running trial, or a logged-in account with a paid Pro licence.
        /// </summary>
        internal static bool HasProCatalog(App app) => app != null && app.HasProCatalog();
    }
}

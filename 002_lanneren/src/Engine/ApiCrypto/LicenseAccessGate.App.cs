namespace lanneren.Engine.ApiCrypto
{
    internal static partial class LicenseAccessGate
    {
        /// <summary>
        /// The Pro catalog (Pro lists, profiles, Pro sections) is open only to a Pro licence;
        /// a running trial shows as the "pro" type, which the trial check sets.
        /// </summary>
        internal static bool HasProCatalog(App app) => app != null && IsProLicense(app.license_type);
    }
}

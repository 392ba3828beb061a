using System;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Single code path for "may this machine use the app?".
    /// </summary>
    internal static partial class LicenseAccessGate
    {
        /// <summary>Only the "pro" licence type (any case, trimmed) is Pro; blank, "basic" and errors are not.</summary>
        internal static bool IsProLicense(string licenseType)
            => string.Equals(licenseType?.Trim(), "pro", StringComparison.OrdinalIgnoreCase);
    }
}

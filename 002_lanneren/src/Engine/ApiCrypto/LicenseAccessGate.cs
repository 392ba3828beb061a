using System;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Single code path for "may this machine use the app?".
    /// </summary>
    internal static class LicenseAccessGate
    {
    }
}

using System;
using Microsoft.Win32;

namespace lanneren.Engine
{
    /// <summary>
    /// The setting "ApiAddress" (a string value under HKCU\Software\LanneRen, the value ProApiLists
    /// also reads) points every API base address at another server, e.g. "http://127.0.0.1:5000/":
    /// Resolve keeps a request's path and query and takes scheme, host and port from the setting.
    /// Without the setting (and off Windows, where there is no registry) the code's own addresses
    /// stay.
    /// </summary>
    internal static class ApiAddress
    {
        internal const string RegistryKey = @"Software\LanneRen";
        internal const string ValueName = "ApiAddress";

        private static string _value;

        /// <summary>The setting for this process: read from the registry on first use, empty when unset.</summary>
        internal static string Value
        {
            get => _value ??= Read();
            set => _value = value ?? string.Empty;
        }

        internal static string Resolve(string url)
        {
            string setting = Value;
            if (string.IsNullOrWhiteSpace(setting)
                || !Uri.TryCreate(setting.Trim(), UriKind.Absolute, out Uri target)
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri original))
                return url;
            return new UriBuilder(original) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
        }

        private static string Read()
        {
            if (!OperatingSystem.IsWindows()) return string.Empty;
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            return key?.GetValue(ValueName) as string ?? string.Empty;
        }
    }
}

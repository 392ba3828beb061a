using System;
using System.Net.Http;
using System.Text.Json;

namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Compares the running version against the newest published release;
    /// a build older than that release is treated as retired.
    /// </summary>
    internal static partial class ReleaseValidity
    {
        private static int _retired;
        private static string _status = string.Empty;
        private static string _current = string.Empty;

        /// <summary>True when a newer release than the running build exists.</summary>
        internal static bool IsRetired => IsRetiredNow();

        internal static string Status => _status;
        internal static string CurrentVersion => _current;

        private static int CompareFour(string a, string b)
        {
            var x = Parts(a);
            var y = Parts(b);
            for (var i = 0; i < 4; i++)
            {
                if (x[i] != y[i])
                    return x[i] > y[i] ? 1 : -1;
            }
            return 0;
        }

        private static int[] Parts(string v)
        {
            var result = new int[4];
            var p = (v ?? string.Empty).Split('.');
            for (var i = 0; i < 4 && i < p.Length; i++)
                int.TryParse(p[i], out result[i]);
            return result;
        }
    }
}

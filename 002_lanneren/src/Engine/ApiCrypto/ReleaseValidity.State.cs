using System.Threading;

namespace lanneren.Engine.ApiCrypto
{
    internal static partial class ReleaseValidity
    {
        /// <summary>
        /// Records the running build and the newest published release (four-part versions);
        /// the build is retired when the release is newer. A blank release keeps what was known.
        /// </summary>
        internal static void Record(string currentVersion, string newestRelease)
        {
            _current = currentVersion ?? string.Empty;
            if (string.IsNullOrWhiteSpace(newestRelease)) return;
            bool retired = CompareFour(newestRelease.Trim(), _current) > 0;
            _status = retired ? "retired:" + newestRelease.Trim() : "current";
            Volatile.Write(ref _retired, retired ? 1 : 0);
        }

        private static bool IsRetiredNow() => Volatile.Read(ref _retired) != 0;

        /// <summary>A retired build must update before it may run.</summary>
        internal static bool ShouldForceUpdate() => IsRetired;
    }
}

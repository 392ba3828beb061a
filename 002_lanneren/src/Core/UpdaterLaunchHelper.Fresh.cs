using System.Threading.Tasks;

namespace lanneren.Core
{
    internal static partial class UpdaterLaunchHelper
    {
        /// <summary>
        /// Brings the updater up to the server's version before it is started (download when it is
        /// missing or older); a failed check leaves the present updater in place.
        /// </summary>
        public static Task EnsureUpdaterFreshAsync() => EnsureLatestUpdaterDownloadedAsync();
    }
}

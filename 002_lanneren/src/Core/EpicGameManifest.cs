using System;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Core
{
    /// <summary>
    /// One installed Epic Games title, read from a launcher manifest (*.item) by EpicGamesHelper.
    /// </summary>
    public sealed class EpicGameManifest
    {
        public string AppName { get; set; }
        public string DisplayName { get; set; }
        public string InstallLocation { get; set; }
        public string LaunchExecutable { get; set; }
        public string LaunchCommandUri { get; set; }
        public string IconPath { get; set; }

        public EpicGameManifest()
        {
        }

        /// <summary>
        /// A lookup over the installed manifests; the flag tells whether the machine is online.
        /// </summary>
        public EpicGameManifest(bool isOffline)
        {
        }

        /// <summary>
        /// The manifest AppName for a launch command, a slug or a display name; null when no
        /// installed title matches.
        /// </summary>
        public Task<string> GetGameName(string command)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(command)) return null;
                var query = EpicGamesHelper.TryParseAppSlug(command, out var slug) ? slug : command.Trim();
                return EpicGamesHelper.TryResolveManifest(query)?.AppName;
            });
        }
    }
}

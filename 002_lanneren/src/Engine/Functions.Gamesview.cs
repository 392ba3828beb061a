using lanneren.Engine.Windows;
using lanneren.Services.GConfig;

namespace lanneren.Engine
{
    public partial class Functions
    {
        /// <summary>
        /// The game's G-Config backup sessions, newest first (the games page shows its backup and
        /// restore buttons when there is one). The kind names the backup family; "config" is the
        /// G-Config one the catalog holds.
        /// </summary>
        public IEnumerable<GConfigBackupSession> GetLastBackup(string gameId, string kind)
        {
            if (string.IsNullOrWhiteSpace(gameId) || kind != "config") return Array.Empty<GConfigBackupSession>();
            string root = (Microsoft.UI.Xaml.Application.Current as App)?.mainfolderofapp ?? lanneren.Core.AppPaths.Root;
            return GConfigBackupRestoreWindow.LoadSessions(root, "game", gameId);
        }

        /// <summary>
        /// One Minecraft request of the games page (versions, loader ids, mod packs) to the API:
        /// its trimmed reply, empty when offline.
        /// </summary>
        public async Task<string> MinecraftApiAsync(string action, params (string Key, string Value)[] fields)
            => Clean(await ApiAsync(action, fields).ConfigureAwait(false));
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace lanneren.Engine
{
    public static partial class ProGameProcessResolver
    {
        static ProGameProcessResolver()
        {
            // Launchers whose window often holds the foreground while their game runs.
            AddLauncher(LauncherToGames, "RiotClientServices", new[] { "VALORANT-Win64-Shipping", "League of Legends" });
            AddLauncher(LauncherToGames, "LeagueClient", new[] { "League of Legends" });
            AddLauncher(LauncherToGames, "LeagueClientUx", new[] { "League of Legends" });
            AddLauncher(LauncherToGames, "EpicGamesLauncher", new[] { "FortniteClient-Win64-Shipping", "RocketLeague" });
            AddLauncher(LauncherToGames, "Battle.net", new[] { "Overwatch", "Diablo IV", "cod", "Wow" });
            AddLauncher(LauncherToGames, "steam", new[] { "cs2", "dota2", "r5apex", "RustClient", "PUBG-Win64-Shipping" });
            AddLauncher(LauncherToGames, "EADesktop", new[] { "r5apex", "bf2042" });
            AddLauncher(LauncherToGames, "upc", new[] { "RainbowSix", "RainbowSix_BE" });
            foreach (var games in LauncherToGames.Values)
                foreach (var g in games)
                    AddName(KnownGames, g);
            foreach (var g in new[] { "csgo", "javaw", "Minecraft.Windows", "GTA5", "eldenring", "cod22-cod", "Marvel-Win64-Shipping" })
                AddName(KnownGames, g);
        }

        static unsafe void InitResolveHelpers()
        {
            _resolveHelpers = new nint[8];
            _resolveHelpers[0]=(nint)(delegate*<Process, string>)&GetProcessName;
            _resolveHelpers[1]=(nint)(delegate*<string, bool>)&IsKnownGameName;
            _resolveHelpers[2]=(nint)(delegate*<Dictionary<string, string[]>>)&GetLaunchers;
            _resolveHelpers[3]=(nint)(delegate*<Dictionary<string, string[]>, string, ref string[], bool>)&TryGetLauncherGames;
            _resolveHelpers[4]=(nint)(delegate*<string, Process>)&FindAliveByName;
            _resolveHelpers[5]=(nint)(delegate*<string, ref int, bool>)&TryParsePid;
            _resolveHelpers[6]=(nint)(delegate*<int, Process>)&GetProcessById;
            _resolveHelpers[7]=(nint)(delegate*<Process, Process>)&ResolveTarget;
        }

        static void InitSessionHelpers() => _sessionHelpers = Array.Empty<nint>();

        /// <summary>True for a game process name in the catalog (".exe" and case ignored).</summary>
        public static bool IsKnownGame(string processName)
        {
            if (IsBlankGameName(processName)) return false;
            return SetContains(GetKnownGames(), StripExe(TrimGameName(processName)));
        }

        /// <summary>True for a launcher that starts catalog games.</summary>
        public static bool IsLauncher(string processName)
        {
            if (IsBlankLauncherName(processName)) return false;
            return MapContains(GetLauncherMap(), StripExe(TrimLauncherName(processName)));
        }

        /// <summary>
        /// The game a launcher process stands for: the first running game of that launcher; null when
        /// the process is not a launcher, is a game itself, or none of its games runs.
        /// </summary>
        public static Process? ResolveSessionTarget(Process process)
        {
            if (process == null) return null;
            string name;
            try { name = GetProcessName(process); }
            catch { return null; }
            if (IsKnownGameName(name)) return null;
            string[] games = null!;
            if (!TryGetLauncherGames(GetLaunchers(), name, ref games) || games == null) return null;
            foreach (var g in games)
            {
                var alive = FindAliveByName(g);
                if (alive != null) return alive;
            }
            return null;
        }

        static Process? FindFirstAlive(string name)
        {
            if (IsBlankProcessName(name)) return null;
            try
            {
                return FirstMatch(GetProcessesByName(name), p =>
                {
                    try { return !p.HasExited; }
                    catch { return false; }
                });
            }
            catch
            {
                return null;
            }
        }

        static string StripExe(string name) =>
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}

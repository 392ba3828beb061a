using System;
using System.Globalization;
using System.IO;
using lanneren.Core;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// A journal of every system tweak applied or restored: one tab-separated line a change
    /// (UTC time, tweak name, state before, state after) in data\tweaks.log.
    /// </summary>
    public static class TweakSnapshot
    {
        private static readonly object Gate = new();

        public static string LogPath => Path.Combine(AppPaths.Data, "tweaks.log");

        public static void Record(string tweak, string before, string after)
        {
            try
            {
                string line = string.Join("\t",
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Clean(tweak), Clean(before), Clean(after));
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
            }
            catch
            {
                // The journal never stops a tweak.
            }
        }

        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}

namespace lanneren.Engine
{
    public partial class optimizeGames
    {
        /// <summary>
        /// The games page's "Set Steam Config" ("set") and its reset ("reset"). Nothing in the
        /// sources says which Steam values these meant, so they write the Steam client options
        /// the Apps page shows (SteamClientSettings): "set" turns them all off (the Apps page's
        /// recommended preset), "reset" puts back Steam's own defaults (all on). Returns "ok",
        /// "steam missing" or "fail"; any other action does nothing and returns "".
        /// </summary>
        public string SteamConfig(string action)
        {
            bool off;
            if (string.Equals(action, "set", StringComparison.OrdinalIgnoreCase)) off = true;
            else if (string.Equals(action, "reset", StringComparison.OrdinalIgnoreCase)) off = false;
            else return "";
            var result = SteamClientSettings.Apply(new SteamClientSettings.State
            {
                Installed = true,
                OverlayOff = off,
                GpuWebOff = off,
                H264Off = off,
                ShaderBackgroundOff = off,
                DownloadsWhilePlayingOff = off,
            });
            return result.SteamMissing ? "steam missing" : result.Ok ? "ok" : "fail";
        }
    }
}

namespace lanneren.Core
{
    /// <summary>Session-wide G-Config choices of the user.</summary>
    public static class ConfigHolder
    {
        /// <summary>The user ticked "do not warn me again" on a config write warning (this session).</summary>
        public static bool SuppressRisk { get; set; }
    }
}

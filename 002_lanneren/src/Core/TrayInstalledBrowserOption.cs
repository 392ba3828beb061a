namespace lanneren.Core
{
    /// <summary>A browser offered for URL shortcuts; an empty path means the system default.</summary>
    public sealed class TrayInstalledBrowserOption
    {
        public string ExecutablePath { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }
}

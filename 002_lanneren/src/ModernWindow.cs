using lanneren.Core;

namespace lanneren
{
    /// <summary>
    /// The progress target the app-removal step reports to: the removal's percentage (progressInt)
    /// and the share the steps around it add (progressIntAdd). The WinUI app has no separate
    /// progress window for it; UpdateProgress writes the combined value to the live trace, and the
    /// callers' log lines carry the progress on screen.
    /// </summary>
    internal sealed class ModernWindow
    {
        public static ModernWindow Instance { get; } = new ModernWindow();

        public int progressInt;

        public int progressIntAdd;

        public void UpdateProgress(int progress, int add) =>
            LiveTraceLog.Log("AppRemovalProgress", Math.Clamp(progress + add, 0, 100) + "%");
    }
}

using System.Threading.Tasks;

namespace lanneren.Core
{
    internal static partial class ToolShortcut
    {
        /// <summary>Puts the desktop shortcut of one tool, named as the support chat names the tool.</summary>
        public static Task<bool> CreateAsync(string id)
        {
            string title = lanneren.Services.SupportGuide.ToolName(id, lanneren.Services.SupportGuide.Polish());
            return Task.Run(() => Create(id, LinkPath(title), title));
        }

        /// <summary>
        /// Brings the tool shortcuts already on the desktop to the current Style (Settings calls it
        /// after a style change, with force). reason names the caller in the trace; the count of
        /// re-stamped shortcuts comes back.
        /// </summary>
        public static Task<int> EnsureFreshAsync(string reason, bool force = false) => Task.Run(() =>
        {
            int done = RestyleDesktop();
            LiveTraceLog.Log("shortcuts", reason + (force ? " (force)" : "") + ": " + done + " restyled");
            return done;
        });
    }
}

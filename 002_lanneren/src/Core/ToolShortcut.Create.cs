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
    }
}

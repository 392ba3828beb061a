using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV
    {
        /// <summary>
        /// Opens the collapsed sections around the RAM/background switch and scrolls it into view
        /// (the shell's "PRO: RAM and background" link).
        /// </summary>
        public Task ScrollAndExpandRamBackgroundAsync()
        {
            var target = Ram_ussage_background_new;
            if (target is null) return Task.CompletedTask;
            CollapsibleSection.RevealAncestors(target);
            target.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.2 });
            return Task.CompletedTask;
        }
    }
}

using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views
{
    // The page's members its callers use that the other parts do not hold.
    public sealed partial class ToolsView : UserControl
    {
        /// <summary>The support chat's "endtask" step: "on" or "off" sets the switch; its Toggled handler applies it (with the PRO check).</summary>
        public void GuideEndTask(string value)
        {
            if (EndTaskSwitch is null) return;
            bool on = value == "on";
            if (EndTaskSwitch.IsOn != on) EndTaskSwitch.IsOn = on;
        }
    }
}

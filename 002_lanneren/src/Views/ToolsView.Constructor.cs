using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Svg;

namespace lanneren.Views
{
    /// <summary>
    /// Tools tab. Two visual treatments, gated by Pro status:
    ///
    ///   Owner/Pro: each tool shows a live ON/OFF pill (proToggle)
    ///              and an inline status block.
    ///   Free user: pill is hidden, the static small Select button
    ///              stays, and the upsell is offered instead.
    /// </summary>
    public sealed partial class ToolsView : UserControl
    {
        /// <summary>
        /// Pro status is read once, when the tab is built, so a change in status shows only in a
        /// newly constructed view.
        /// </summary>
        public ToolsView()
        {
            // Must run first: the named pills, status blocks and buttons below are created here
            // and would still be null before it.
            this.InitializeComponent();

            // Owner/Pro: pills + status. Free: plain Select buttons + upsell.
            bool isPro = lanneren.Services.MonitorOcFlow.HasPro();
            // The two values are always opposite, so every tool shows either its pill and status
            // block or its Select button, never both and never neither.
            var proVisibility = isPro ? Visibility.Visible : Visibility.Collapsed;
            var freeVisibility = isPro ? Visibility.Collapsed : Visibility.Visible;

            // Pro pills (left slot).
            EtwPill.Visibility       = proVisibility;
            VbsPill.Visibility       = proVisibility;
            MsiPill.Visibility       = proVisibility;
            SchedPill.Visibility     = proVisibility;
            AdBlockPill.Visibility   = proVisibility;
            DebloatPill.Visibility   = proVisibility;
            LegacyCtxPill.Visibility = proVisibility;

            // Pro status blocks (right slot, inline status text).
            EtwStatus.Visibility       = proVisibility;
            VbsStatus.Visibility       = proVisibility;
            MsiStatus.Visibility       = proVisibility;
            SchedStatus.Visibility     = proVisibility;
            AdBlockStatus.Visibility   = proVisibility;
            DebloatStatus.Visibility   = proVisibility;
            LegacyCtxStatus.Visibility = proVisibility;

            // Free buttons (right slot, "Select" + Unlock).
            EtwLaunchBtn.Visibility       = freeVisibility;
            VbsLaunchBtn.Visibility       = freeVisibility;
            MsiLaunchBtn.Visibility       = freeVisibility;
            SchedLaunchBtn.Visibility     = freeVisibility;
            AdBlockLaunchBtn.Visibility   = freeVisibility;
            DebloatLaunchBtn.Visibility   = freeVisibility;
            LegacyCtxLaunchBtn.Visibility = freeVisibility;

            // Always-Pro tools have no Free launch path.
            TaskbarEndTaskLaunchBtn.Visibility = Visibility.Collapsed;

            // Pin the Window-Zones toggle to the saved state. The handler
            // ignores changes while _zonesSyncing is set, so this doesn't
            // fire as a user click.
            SyncZonesSwitch();

            // Brings the "new" badges in line with saved state each time the tab is constructed.
            SyncToolNew();
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;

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

        /// <summary>The temp tile's click runs the temp clean of ToolsView.TempClean (TempCleanSession).</summary>
        private Task TempCleanAsync() => OnTempClean(this, new RoutedEventArgs());

        /// <summary>The fix tile's button (FixSystemBTN) runs the repair with the ticked options (SystemFixSession).</summary>
        private void FixSystem_Click(object sender, RoutedEventArgs e) => FixSystemBTN_Click(sender, e);

        /// <summary>A progress window started from the page stays with the main window (owner), above the dashboard.</summary>
        private static void TagForDiskDashboard(ProgressWindow progress)
        {
            if (App.ResolveMainWindow() is Window main) progress.AttachOwner(main);
        }

        /// <summary>Dialog text: wrapping, selectable, in the page's muted style.</summary>
        private static TextBlock HintText(string text) => new()
        {
            Text = text ?? "",
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = 13,
            Foreground = Application.Current.Resources.TryGetValue("SwMutedBrush", out var b) ? b as Brush : null,
        };

        /// <summary>True while ctl is still inside tile (the folder may have been closed meanwhile).</summary>
        private static bool ControlWithin(DependencyObject tile, DependencyObject ctl)
        {
            for (var node = ctl; node != null; node = VisualTreeHelper.GetParent(node))
                if (ReferenceEquals(node, tile)) return true;
            return false;
        }

        /// <summary>A folder menu entry: runs the row's own button as if it were clicked.</summary>
        private static void ToolsView_Select(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.IsEnabled)
                new ButtonAutomationPeer(b).Invoke();
        }

        /// <summary>The tool window of the width-first generation (ToolsView.RestoreAndShader): width in DIP, a fixed height.</summary>
        private static FriendDialogWindow ToolWindow(string glyph, string title, string subtitle, int widthDip, int heightDip = 460)
        {
            var f = new FriendDialogWindow(widthDip, heightDip);
            f.SetIconHeader(glyph, title, subtitle, L("Narzędzia LanneRen", "LanneRen tools"));
            return f;
        }

        /// <summary>Reserved storage through DISM (SpaceTweaks); "in use" is the last change's refusal reason.</summary>
        private static class ReserveStorage
        {
            private static readonly ThreadLocal<bool> LastInUse = new();

            public static bool Enable() => Set(true);

            public static bool Disable() => Set(false);

            public static bool ReservationInUse() => LastInUse.Value;

            private static bool Set(bool on)
            {
                bool ok = SpaceTweaks.SetReservedStorage(on, out bool inUse);
                LastInUse.Value = inUse;
                return ok;
            }
        }

        /// <summary>When the last restore point was made (HKCU\Software\LanneRen), read by the restore point reminder.</summary>
        private static class RestorePointTimer
        {
            public static void SetStringRegistryValue(string name, int value)
            {
                try
                {
                    using var key = Registry.CurrentUser.CreateSubKey(@"Software\LanneRen", true);
                    key?.SetValue(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
                catch { }
            }
        }
    }
}

/*
 * Shared helpers for the tools view: one checks a title's style, one appends an eased animation to
 * a storyboard, one chooses between two strings, and the rest forward calls to ShowToolUpsell, one
 * of them through a stored function pointer.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Net.NetworkInformation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using Microsoft.Win32;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace lanneren.Views
{
    public sealed partial class ToolsView : UserControl
    {

        /// <summary>
        /// True only when the block uses the exact Style instance stored under "ToolTitle".
        /// </summary>
        private bool IsToolTitle(TextBlock t) => t.Style == Resources["ToolTitle"];

        private static void AddAnimation(DependencyObject target, string prop, double to, ref xg a)
        {
            // No From is set, so each animation starts from the property's current value.
            var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation { To = to, Duration = TimeSpan.FromMilliseconds(170), EasingFunction = a.ease };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, target);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, prop);
            a.story.Children.Add(anim);
        }

        /// <summary>
        /// Returns p when a.pl is true, otherwise e.
        /// </summary>
        private static string PickText(string p, string e, ref wo a) => a.pl ? p : e;

        private static void ShowToolUpsellThunk(ToolsView a, string b, string c, string d, string e, string f) => a.ShowToolUpsell(b, c, d, e, f);

        private static unsafe void RegisterUpsellThunk()
        {
            // Replaces any earlier array with a new one-slot array.
            FUNCFLAGFUSESGETLASTERRORBrtrueS = new nint[1];
            delegate*<ToolsView, string, string, string, string, string, void> handler = &ShowToolUpsellThunk;
            // The address is stored as nint; invoking it needs a cast back to this exact
            // signature.
            FUNCFLAGFUSESGETLASTERRORBrtrueS[0] = (nint)handler;
        }

        private static void ShowToolUpsellRelay(ToolsView a, string b, string c, string d, string e, string f) => a.ShowToolUpsell(b, c, d, e, f);
    }
}

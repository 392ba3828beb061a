/*
 * Wires the overlay menu window's load, close and live-refresh events, and sizes its sheet to the
 * root. On load it applies compact styling to the root. On close it tears the window down before
 * telling the HUD service that the pane is gone. A live refresh redraws the shared live content,
 * then repaints the active pane only when it is "oc" or "seek". The static tab fields sit on the
 * type rather than on an instance, so every menu window shares them.
 */
using System;
using H.NotifyIcon;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Navigation;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow : AppWindowBase
{
    private static string _setTab = "general";
    internal static string NextSetTab = "";

    /// <summary>
    /// The fill has the same RGB as ExcludedEdge (229, 72, 77) but alpha 0x33, so it is a
    /// see-through tint of the edge colour.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ExcludedFill = new(global::Windows.UI.Color.FromArgb(0x33, 0xE5, 0x48, 0x4D));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ExcludedEdge = new(global::Windows.UI.Color.FromArgb(255, 229, 72, 77));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ExcludedInk = new(global::Windows.UI.Color.FromArgb(255, 255, 138, 142));

    #region Live refresh — rebuild everything which reads the current skin/theme
    private void OnRootLoaded(object a, Microsoft.UI.Xaml.RoutedEventArgs b) => OverlayCompact.Apply(this.Root);

    private void OnClosed(object a, Microsoft.UI.Xaml.WindowEventArgs b)
    {
        Gone();
        OverlayHudService.AfterPaneDismissed();
    }

    private void OnLiveRefresh(object a, object b)
    {
        RefreshLive();
        // Only these two panes get an extra repaint here; any other pane relies on RefreshLive
        // alone.
        if (Pane == "oc") OcCard.Refresh(false);
        if (Pane == "seek") PaintSeek();
    }

    private void FitSheet()
    {
        // Root reports ActualWidth 0 until its first layout pass, so sizing waits until then; any
        // web scale other than 1.0 also leaves Sheet at its own size.
        if (_webScale != 1.0 || Root.ActualWidth <= 0) return;
        Sheet.Width = Root.ActualWidth;
        Sheet.Height = Root.ActualHeight;
    }
    #endregion

    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The values are combinable bits, so a corner is a union: Left | Top is 5.
    /// </summary>
    [Flags]
    private enum ResizeEdge
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
    }
}

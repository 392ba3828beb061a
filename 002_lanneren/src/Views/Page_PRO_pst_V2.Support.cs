using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;

namespace lanneren.Views
{
    /// <summary>Plan ids the PRO page stamps into the licence key.</summary>
    internal static class ProPlanIds
    {
        public const string Trial = "trial";
    }

    /// <summary>
    /// The PRO page's licence re-check. The licence is the server's answer
    /// (App.RefreshLicenseStateAsync); nothing stored on this machine grants it.
    /// </summary>
    internal sealed class BasicSubscription
    {
        public static BasicSubscription Instance { get; } = new();

        public void DetectLicense()
        {
            if (Application.Current is App app) _ = app.RefreshLicenseStateAsync();
        }
    }

    /// <summary>Owner and centring for the PRO page's small message window.</summary>
    internal static class WindowOwnership
    {
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

        private const int GWLP_HWNDPARENT = -8;

        public static void SetOwner(Window window, Window owner)
            => SetWindowLongPtr(WinRT.Interop.WindowNative.GetWindowHandle(window), GWLP_HWNDPARENT, WinRT.Interop.WindowNative.GetWindowHandle(owner));

        public static void PositionCenter(Window window, int width, int height)
        {
            var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
        }
    }

    /// <summary>The PRO page's log line (category, text) into the trace log.</summary>
    internal static class LogTree
    {
        public static void Log(string category, string message) => LiveTraceLog.Log(category, message);
    }

    internal static class ThemesDispatcher
    {
        /// <summary>
        /// Shows the dialog on the main window's XAML root; a second dialog while one is open
        /// (WinUI allows one at a time) answers None instead of throwing.
        /// </summary>
        public static async Task<ContentDialogResult> ShowContentDialogReliableAsync(ContentDialog dialog)
        {
            dialog.XamlRoot ??= App.ResolveMainWindow()?.Content?.XamlRoot;
            try { return await dialog.ShowAsync(); }
            catch { return ContentDialogResult.None; }
        }
    }
}

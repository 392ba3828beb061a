using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace lanneren.Core
{
    /// <summary>
    /// Taskbar icon and identity of the WinUI windows: the bundled .ico on the window, shortcuts
    /// that carry an AppUserModelID, and a window of its own taskbar group (the browser tool).
    /// RemoteImageDownloader.cs holds the older WPF helper of the same name.
    /// </summary>
    public static class WindowIconHelper
    {
        private const string DefaultIcon = "Assets/Images/LanneRen-Logo-bubble.ico";

        [DllImport("shell32.dll")]
        private static extern int SHGetPropertyStoreForWindow(IntPtr hwnd, ref Guid iid, out ShellNative.IPropertyStore store);

        private static readonly Guid PropertyStoreIid = new("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99");
        private static readonly Guid AppUserModelFmtid = new("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

        /// <summary>
        /// Sets the window's icon from a file under the app folder (the LanneRen bubble when none is
        /// given) and, when given, its title.
        /// </summary>
        public static void EnsureWindowIcon(Window window, string? title, string? iconRelativePath)
        {
            if (window is null) return;
            try
            {
                var appWindow = window.AppWindow;
                if (appWindow is null) return;
                var icon = ResolveIcon(iconRelativePath ?? DefaultIcon);
                if (icon != null) appWindow.SetIcon(icon);
                if (!string.IsNullOrEmpty(title)) appWindow.Title = title;
            }
            catch
            {
            }
        }

        /// <summary>A shortcut to this program with the given arguments, icon and AppUserModelID.</summary>
        public static bool CreateShortcut(string linkPath, string arguments, string iconPath, string description, string appId)
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            return ShellHelper.TryCreateShortcutWithAppId(linkPath, exe, arguments, iconPath, description, appId);
        }

        /// <summary>
        /// Gives the window its own taskbar group: AppUserModelID, and the command, icon and name the
        /// taskbar uses to start it again when pinned.
        /// </summary>
        public static void ApplyOwnIdentity(Window window, string appId, string iconPath, string relaunchArguments, string displayName)
        {
            if (window is null || string.IsNullOrEmpty(appId)) return;
            try
            {
                var hwnd = WindowNative.GetWindowHandle(window);
                var iid = PropertyStoreIid;
                if (hwnd == IntPtr.Zero || SHGetPropertyStoreForWindow(hwnd, ref iid, out var store) != 0 || store is null) return;
                try
                {
                    Set(store, 5, appId);                                   // System.AppUserModel.ID
                    var exe = Environment.ProcessPath ?? "";
                    Set(store, 2, "\"" + exe + "\" " + (relaunchArguments ?? ""));   // RelaunchCommand
                    if (!string.IsNullOrEmpty(iconPath)) Set(store, 3, iconPath);     // RelaunchIconResource
                    if (!string.IsNullOrEmpty(displayName)) Set(store, 4, displayName); // RelaunchDisplayNameResource
                    store.Commit();
                }
                finally
                {
                    Marshal.ReleaseComObject(store);
                }
                if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath)) window.AppWindow?.SetIcon(iconPath);
            }
            catch
            {
            }
        }

        private static void Set(ShellNative.IPropertyStore store, uint pid, string value)
        {
            var key = new ShellNative.PROPERTYKEY { fmtid = AppUserModelFmtid, pid = pid };
            var pv = ShellNative.PROPVARIANT.FromString(value);
            try { store.SetValue(ref key, ref pv); }
            finally { pv.Dispose(); }
        }

        private static string? ResolveIcon(string relative)
        {
            if (Path.IsPathRooted(relative)) return File.Exists(relative) ? relative : null;
            var path = Path.Combine(AppContext.BaseDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(path) ? path : null;
        }
    }
}

/*
 * Resolves one application icon and pushes it onto WPF windows, both through Window.Icon and at
 * the native level, so the title bar and taskbar show it. The native path loads a
 * System.Drawing.Icon once and keeps CopyIcon duplicates of a full-size and a 16x16 handle in
 * static fields. These handles go to each window's HWND and to its window class. Lookups fall back
 * from a sidecar .ico beside the executable, to a packaged resource, and finally to the
 * executable's own associated icon. Native application needs an existing window handle, so calls
 * made without one wait for SourceInitialized or are retried later on the dispatcher.
 */
using lanneren.Resources.Strings;
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace lanneren.Core
{
    /// <summary>
    /// Applies the bundled LanneRen .ico to WPF windows.
    /// - Ship LanneRenIcon.ico next to the exe.
    /// - Window.Icon is set from a WPF frame; the HWND and its window class get
    ///   CopyIcon handles through WM_SETICON and SetClassLongPtr.
    /// </summary>
    public static class WindowIconHelper
    {
        private const int WmSeticon = 0x0080;
        private const int IconSmall = 0;
        private const int IconBig = 1;
        private const int GclpHicon = -14;
        private const int GclpHiconSm = -34;

        public const string SidecarIconFileName = "LanneRenIcon.ico";

        private static readonly Uri BubblePackUri = new Uri("pack://application:,,,/Assets/Icons/bubble.ico", UriKind.Absolute);

        /// <summary>
        /// Static cache shared by all windows: the loaded icon, the in-memory stream it was read
        /// from when it came from the pack resource, the two native handle copies, and the frozen
        /// WPF frame.
        /// </summary>
        private static Icon? _cachedIcon;
        private static MemoryStream? _iconStreamKeepAlive;
        private static IntPtr _cachedBigHandle;
        private static IntPtr _cachedSmallHandle;
        private static BitmapFrame? _cachedWpfIcon;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "CopyIcon")]
        private static extern IntPtr CopyIcon(IntPtr hIcon);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetClassLongPtrW", SetLastError = true)]
        private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetClassLongW", SetLastError = true)]
        private static extern IntPtr SetClassLongPtr32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// SetClassLongPtrW exists only in 64-bit user32, so 32-bit processes call SetClassLongW
        /// with the same arguments.
        /// </summary>
        private static IntPtr SetClassLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong) =>
            IntPtr.Size == 8 ? SetClassLongPtr64(hWnd, nIndex, dwNewLong) : SetClassLongPtr32(hWnd, nIndex, dwNewLong);

        /// <summary>Loads the native handles and the WPF icon ahead of the first window.</summary>
        public static ImageSource? LoadWpfApplicationIcon()
        {
            EnsureNativeHandles();
            return GetWpfIconSource();
        }

        public static void ApplyTaskbarIcon(Window window)
        {
            if (window == null)
                return;

            if (string.IsNullOrWhiteSpace(window.Title))
                window.Title = "LanneRen";

            window.Icon = GetWpfIconSource();

            var helper = new WindowInteropHelper(window);
            // EnsureHandle creates the HWND without showing the window. The native step waits for
            // SourceInitialized only when even that yields zero.
            if (helper.Handle == IntPtr.Zero && helper.EnsureHandle() == IntPtr.Zero)
            {
                window.SourceInitialized += OnSourceInitialized;
                return;
            }

            ApplyNative();

            void ApplyNative() => ApplyNativeTaskbarIcon(window);

            void OnSourceInitialized(object sender, EventArgs e)
            {
                window.SourceInitialized -= OnSourceInitialized;
                ApplyNative();
            }
        }

        /// <summary>
        /// Re-applies the taskbar icon now and again once the dispatcher has caught up.
        /// </summary>
        public static void HandOffNativeTaskbarIcon(Window window)
        {
            if (window == null)
                return;

            window.ShowInTaskbar = true;
            EnsureWindowIcon(window);

            var icon = window.Icon;
            // Setting null before restoring the same value makes the Icon property change twice,
            // so its change handling runs again even though the final value is unchanged.
            window.Icon = null;
            window.Icon = icon;

            ApplyNativeTaskbarIcon(window);
            RefreshTaskbarButton(window);

            // Two deferred passes repeat the native step at Loaded priority and again at
            // ApplicationIdle, after the dispatcher work already queued ahead of them has run.
            window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                window.ShowInTaskbar = true;
                EnsureWindowIcon(window);
                ApplyNativeTaskbarIcon(window);
            }));
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ApplyNativeTaskbarIcon(window)));
        }

        public static void RefreshTaskbarButton(Window window)
        {
            if (window == null || !window.ShowInTaskbar)
                return;

            // Toggling off and back on rebuilds the taskbar entry. Windows not shown in the
            // taskbar are skipped, so this never adds one.
            window.ShowInTaskbar = false;
            window.ShowInTaskbar = true;
        }

        private static void ApplyNativeTaskbarIcon(Window window)
        {
            if (window == null)
                return;

            var helper = new WindowInteropHelper(window);
            var hwnd = helper.Handle;
            // Returns when there is no handle instead of creating one. A true result from
            // EnsureNativeHandles guarantees both cached handles are non-zero.
            if (hwnd == IntPtr.Zero || !EnsureNativeHandles())
                return;

            // Class icons apply to every window that shares this window class, while the
            // WM_SETICON messages below set this window's own big and small icons.
            if (_cachedBigHandle != IntPtr.Zero)
                SetClassLongPtr(hwnd, GclpHicon, _cachedBigHandle);
            if (_cachedSmallHandle != IntPtr.Zero)
                SetClassLongPtr(hwnd, GclpHiconSm, _cachedSmallHandle);

            SendMessage(hwnd, WmSeticon, (IntPtr)IconBig, _cachedBigHandle);
            SendMessage(hwnd, WmSeticon, (IntPtr)IconSmall, _cachedSmallHandle);
        }

        public static void EnsureWindowIcon(Window window)
        {
            if (window == null)
                return;

            window.ShowInTaskbar = true;
            ApplyNativeTaskbarIcon(window);
        }

        /// <summary>Load raw HICON copies for native message paths only (never Icon.Handle directly).</summary>
        private static bool EnsureNativeHandles()
        {
            if (_cachedIcon != null && _cachedBigHandle != IntPtr.Zero && _cachedSmallHandle != IntPtr.Zero)
                return true;

            var icon = LoadApplicationIcon();
            if (icon == null)
                return false;

            _cachedIcon = icon;

            // CopyIcon makes an independent HICON, so the cached handle stays valid however long
            // the managed Icon lives.
            if (_cachedBigHandle == IntPtr.Zero)
                _cachedBigHandle = CopyIcon(icon.Handle);

            if (_cachedSmallHandle == IntPtr.Zero)
            {
                using var owned = new Icon(icon, 16, 16);
                _cachedSmallHandle = CopyIcon(owned.Handle);
            }

            // Handles that are already non-zero are kept across calls, so a failed copy is retried
            // on a later call without replacing one that succeeded.
            return _cachedBigHandle != IntPtr.Zero && _cachedSmallHandle != IntPtr.Zero;
        }

        private static Icon? LoadApplicationIcon()
        {
            string? exePath = null;

            try
            {
                // Assembly.Location can be empty, as in single-file deployments. In that case both
                // file lookups and the final executable fallback are skipped.
                exePath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(exePath))
                {
                    var exeDir = Path.GetDirectoryName(exePath);
                    if (!string.IsNullOrEmpty(exeDir))
                    {
                        var sidecarPath = Path.Combine(exeDir, SidecarIconFileName);
                        if (File.Exists(sidecarPath))
                            return new Icon(sidecarPath);

                        var icoPath = Path.Combine(exeDir, @"Assets\Icons", SidecarIconFileName);
                        if (File.Exists(icoPath))
                            return new Icon(icoPath);
                    }
                }
            }
            catch { }

            try
            {
                var resource = Application.GetResourceStream(BubblePackUri);
                if (resource?.Stream != null)
                {
                    // The packaged stream is copied into memory and held in a static field until a
                    // later load replaces it. Any stream held from before is disposed first.
                    _iconStreamKeepAlive?.Dispose();

                    var ms = new MemoryStream();
                    resource.Stream.CopyTo(ms);
                    resource.Stream.Dispose();
                    ms.Position = 0;
                    _iconStreamKeepAlive = ms;

                    return new Icon(ms);
                }
            }
            catch { }

            // Fallback: the icon embedded in the executable.
            try
            {
                // Last resort is the icon associated with the executable file; null is returned if
                // this also fails.
                if (!string.IsNullOrEmpty(exePath))
                    return Icon.ExtractAssociatedIcon(exePath);
            }
            catch { }

            return null;
        }

        private static ImageSource? GetWpfIconSource()
        {
            if (_cachedWpfIcon != null)
                return _cachedWpfIcon;

            try
            {
                var exePath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(exePath))
                {
                    var exeDir = Path.GetDirectoryName(exePath);
                    if (!string.IsNullOrEmpty(exeDir))
                    {
                        // Unlike the native lookup, this tries only the sidecar beside the
                        // executable, not the Assets\Icons folder.
                        var icoPath = Path.Combine(exeDir, SidecarIconFileName);
                        if (File.Exists(icoPath))
                        {
                            // OnLoad reads the whole image at creation so the file is not held
                            // open, and Freeze lets the frame be shared across threads.
                            var frame = BitmapFrame.Create(new Uri(icoPath, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                            if (frame.CanFreeze)
                                frame.Freeze();
                            _cachedWpfIcon = frame;
                            return frame;
                        }
                    }
                }
            }
            catch { }

            try
            {
                var frame = BitmapFrame.Create(BubblePackUri);
                if (frame.CanFreeze)
                    frame.Freeze();
                _cachedWpfIcon = frame;
                return frame;
            }
            catch { }

            // The converted native icon is not stored in _cachedWpfIcon, so every call that
            // reaches this fallback retries the file and pack lookups first.
            if (EnsureNativeHandles() && _cachedIcon != null)
                return IconHelper.ToImageSource(_cachedIcon);

            return null;
        }
    }

    /// <summary>
    /// Plain result holder for an image download: a success flag, the local file path, whether a
    /// fallback was used, and an error message.
    /// </summary>
    public sealed class RemoteImageDownloadResult
    {
        public bool Success { get; set; }
        public string? LocalPath { get; set; }
        public bool UsedFallback { get; set; }
        public string? ErrorMessage { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using lanneren.Core;
using Microsoft.UI.Dispatching;

namespace lanneren.Services.Zones;

/// Snaps windows into zones. While a window is dragged with the drag key held (or, in "always"
/// mode, without Shift), the zones of the monitor under the cursor are shown; letting go over a
/// zone moves the window into it. Other programs' drags come from a WinEvent hook; the app's own
/// windows, which move themselves, report through OwnDragStart/OwnDragEnd. Runs on the UI thread.
internal static class ZoneEngine
{
    private const uint EventMoveSizeStart = 0x000A, EventMoveSizeEnd = 0x000B, OutOfContext = 0x0000, SkipOwnProcess = 0x0002;

    private static IntPtr _hook;
    private static WinEventProc _proc;
    private static DispatcherQueueTimer _timer;
    private static IntPtr _drag;
    private static ZoneSettings.Data _data;
    private static List<ZoneRect> _zones;
    private static int _zone = -1;
    private static int _picked = -1;
    private static string _shown = "";
    private static IntPtr _overlay;
    private static IntPtr _mouseHook;
    private static MouseProc _mouseProc;
    private static int _wheel;
    private static readonly List<OverlayHotkey> _global = new();
    private static string _globalMode = "off";

    /// <summary>Hooks window drags (and registers the global layout keys) when zones are on; undoes both when they are off.</summary>
    public static void Start()
    {
        try
        {
            var s = ZoneSettings.Snapshot();
            bool on = s.Enabled;
            GlobalKeys(on ? s.GlobalLayoutKeys : "off");
            if (on && _hook == IntPtr.Zero)
            {
                // The overlay takes the app theme's colours (and follows theme changes) without the Zones window opened first.
                ZoneTheme.Capture();
                _proc ??= OnWinEvent;
                _hook = SetWinEventHook(EventMoveSizeStart, EventMoveSizeEnd, IntPtr.Zero, _proc, 0, 0, OutOfContext | SkipOwnProcess);
                CrashProbe.Line("Zones engine on hook=" + (_hook != IntPtr.Zero));
            }
            else if (!on && _hook != IntPtr.Zero)
            {
                UnhookWinEvent(_hook);
                _hook = IntPtr.Zero;
                EndDrag(false);
            }
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones engine start", ex);
        }
    }

    /// <summary>One of the app's own windows starts a drag it moves itself.</summary>
    public static void OwnDragStart(IntPtr hwnd)
    {
        try { if (ZoneSettings.Snapshot().Enabled) BeginDrag(hwnd); }
        catch (Exception ex) { CrashProbe.Fail("Zones own drag", ex); }
    }

    public static void OwnDragEnd(IntPtr hwnd)
    {
        if (hwnd == _drag) EndDrag(true);
    }

    private static void OnWinEvent(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Only the window itself (OBJID_WINDOW), not its parts.
        if (idObject != 0 || hwnd == IntPtr.Zero) return;
        if (ev == EventMoveSizeStart) BeginDrag(hwnd);
        else if (ev == EventMoveSizeEnd && hwnd == _drag) EndDrag(true);
    }

    private static void BeginDrag(IntPtr hwnd)
    {
        EndDrag(false);
        _drag = hwnd;
        _data = ZoneSettings.Snapshot();
        if (_timer == null)
        {
            var q = DispatcherQueue.GetForCurrentThread();
            if (q == null) return;
            _timer = q.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(30);
            _timer.Tick += (_, _) => Track();
        }
        _timer.Start();
        // The wheel switches layouts during the drag (WheelLayouts); the hook sees it while another program moves its window.
        if (_data.WheelLayouts) _mouseHook = SetWindowsHookEx(14, _mouseProc ??= OnMouse, GetModuleHandle(null), 0);
    }

    private static void EndDrag(bool snap)
    {
        _timer?.Stop();
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
        _mouseHook = IntPtr.Zero;
        _wheel = 0;
        IntPtr hwnd = _drag;
        int zone = _zone;
        var zones = _zones;
        _drag = IntPtr.Zero;
        _zone = -1;
        _picked = -1;
        _zones = null;
        _shown = "";
        if (_overlay != IntPtr.Zero) ShowWindow(_overlay, 0);
        if (snap && hwnd != IntPtr.Zero && zones != null && zone >= 0 && zone < zones.Count)
            MoveInto(hwnd, zones[zone]);
    }

    /// <summary>Follows the cursor: which monitor, which zone, and whether snapping is wanted now.</summary>
    private static void Track()
    {
        try
        {
            if (_drag == IntPtr.Zero || _data == null) return;
            if (!GetCursorPos(out POINT pt)) return;
            if (!Wanted(_data.DragKey))
            {
                _zone = -1;
                _shown = "";
                _wheel = 0;
                if (_overlay != IntPtr.Zero) ShowWindow(_overlay, 0);
                return;
            }
            IntPtr mon = MonitorFromPoint(pt, 2);
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (!GetMonitorInfo(mon, ref mi)) return;
            var work = new ZoneRect(mi.rcWork.Left, mi.rcWork.Top, mi.rcWork.Right - mi.rcWork.Left, mi.rcWork.Bottom - mi.rcWork.Top);
            var full = new ZoneRect(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top);
            string monitor = InstanceOf(mi.szDevice);
            var layout = ZoneSettings.LayoutFor(_data, monitor, full.H > full.W);
            // A layout digit held now, or a wheel turn, switches the monitor to that layout, and it stays on that monitor.
            int turned = _wheel;
            _wheel = 0;
            if ((LayoutKey(_data, Down) ?? Wheeled(_data, layout, turned)) is { } picked && picked.Id != layout.Id)
            {
                layout = picked;
                if (monitor != null) { _data.Monitors[monitor] = picked.Id; ZoneSettings.Update(d => d.Monitors[monitor] = picked.Id); }
            }
            _zones = layout.Compute(work, layout.Spacing ?? _data.Spacing);
            // A zone digit pressed during the drag picks that zone (numbered from 1), wherever the window is dropped.
            if (ZoneKey(_data, Down) is int n and > 0) _picked = n - 1;
            _zone = _picked >= 0 && _picked < _zones.Count ? _picked : ZoneLayout.ZoneAt(_zones, pt.X, pt.Y);
            string stamp = mi.szDevice + "|" + layout.Id + "|" + _zone;
            if (stamp == _shown) return;
            _shown = stamp;
            using var bmp = ZoneOverlay.Render(full, _zones, _zone, layout.Name, ZoneSettings.OverlayHint(_data), ZoneOverlay.Style.Of(_data));
            ShowOverlay(full, bmp);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones track", ex);
            EndDrag(false);
        }
    }

    /// <summary>The layout whose digit is held: top-row digits for LayoutKeys "top", numpad digits for "numpad", either for "any".</summary>
    internal static ZoneLayout LayoutKey(ZoneSettings.Data d, Func<int, bool> down)
    {
        for (int digit = 0; digit <= 9; digit++)
            if (((d.LayoutKeys is "top" or "any" && down(0x30 + digit)) || (d.LayoutKeys is "numpad" or "any" && down(0x60 + digit)))
                && ZoneSettings.LayoutByDigit(d, digit) is { } layout)
                return layout;
        return null;
    }

    /// <summary>The zone digit held (1-9, 0 for none): top-row digits for ZoneKeys "top", numpad digits for "numpad".</summary>
    internal static int ZoneKey(ZoneSettings.Data d, Func<int, bool> down)
    {
        for (int digit = 1; digit <= 9; digit++)
            if ((d.ZoneKeys is "top" or "any" && down(0x30 + digit)) || (d.ZoneKeys is "numpad" or "any" && down(0x60 + digit)))
                return digit;
        return 0;
    }

    /// <summary>The layout the wheel turned to (WheelLayouts on): per notch the next layout in the list, or the previous one for
    /// a notch up, round the list; null without a turn.</summary>
    internal static ZoneLayout Wheeled(ZoneSettings.Data d, ZoneLayout current, int notches)
    {
        if (notches == 0 || !d.WheelLayouts) return null;
        int n = d.Layouts.Count, i = d.Layouts.FindIndex(l => l.Id == current.Id);
        return d.Layouts[((i + notches) % n + n) % n];
    }

    /// <summary>A global layout key: the layout that holds the digit goes onto the monitor (no monitor, or a digit no layout holds, changes nothing).</summary>
    internal static void LayoutHotkey(ZoneSettings.Data d, string monitor, int digit)
    {
        if (monitor != null && ZoneSettings.LayoutByDigit(d, digit) is { } layout) d.Monitors[monitor] = layout.Id;
    }

    /// <summary>Registers the global layout keys, GlobalLayoutKeys' modifiers + a top-row digit, for the mode given ("off": none).</summary>
    private static void GlobalKeys(string mode)
    {
        if (mode == _globalMode) return;
        _globalMode = mode;
        _global.ForEach(k => k.Dispose());
        _global.Clear();
        uint mods = OverlayHotkeyCombo.ModCtrl | OverlayHotkeyCombo.ModAlt | (mode == "ctrl+win+alt" ? OverlayHotkeyCombo.ModWin : OverlayHotkeyCombo.ModShift);
        for (int digit = 0; digit <= 9 && mode != "off"; digit++)
        {
            int n = digit;
            _global.Add(OverlayHotkey.Start("Zones layout " + n, 0x5A30 + n, mods, (uint)(0x30 + n),
                () => { string monitor = MonitorUnderCursor(); ZoneSettings.Update(d => LayoutHotkey(d, monitor, n)); }));
        }
    }

    private static string MonitorUnderCursor()
    {
        var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        return GetCursorPos(out POINT pt) && GetMonitorInfo(MonitorFromPoint(pt, 2), ref mi) ? InstanceOf(mi.szDevice) : null;
    }

    /// <summary>WM_MOUSEWHEEL during a drag: the turn is the high word of mouseData (after the POINT); a notch down counts +1, up -1.</summary>
    private static IntPtr OnMouse(int code, IntPtr msg, IntPtr info)
    {
        if (code >= 0 && msg.ToInt32() == 0x020A) _wheel += Marshal.ReadInt32(info, 8) >> 16 > 0 ? -1 : 1;
        return CallNextHookEx(_mouseHook, code, msg, info);
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>The drag key decides: held means snap; in "always" mode Shift means a free move.</summary>
    private static bool Wanted(string mode)
    {
        return mode switch
        {
            "always" => !Down(0x10),
            "ctrl" => Down(0x11),
            "alt" => Down(0x12),
            _ => Down(0x10),
        };
    }

    /// <summary>The monitor's device instance ("DISPLAY\model\instance"), the key the zone settings map layouts by.</summary>
    private static string InstanceOf(string adapterDevice)
    {
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // EDD_GET_DEVICE_INTERFACE_NAME gives \\?\DISPLAY#model#instance#{guid}.
        if (!EnumDisplayDevices(adapterDevice, 0, ref dd, 1) || string.IsNullOrEmpty(dd.DeviceID)) return null;
        string[] parts = dd.DeviceID.Split('#');
        return parts.Length >= 3 ? "DISPLAY\\" + parts[1] + "\\" + parts[2] : null;
    }

    /// <summary>Moves the window so its visible frame fills the zone (the invisible resize border
    /// of Windows 10/11 is added back around it).</summary>
    private static void MoveInto(IntPtr hwnd, ZoneRect z)
    {
        try
        {
            if (IsZoomed(hwnd)) ShowWindow(hwnd, 9);
            int l = 0, t = 0, r = 0, b = 0;
            if (GetWindowRect(hwnd, out RECT wr) && DwmGetWindowAttribute(hwnd, 9, out RECT fr, Marshal.SizeOf<RECT>()) == 0)
            {
                l = fr.Left - wr.Left; t = fr.Top - wr.Top; r = wr.Right - fr.Right; b = wr.Bottom - fr.Bottom;
            }
            SetWindowPos(hwnd, IntPtr.Zero, z.X - l, z.Y - t, z.W + l + r, z.H + t + b, 0x0004 | 0x0010);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones snap", ex);
        }
    }

    /// <summary>A click-through, always-on-top layered popup over the monitor showing the rendered zones.</summary>
    private static void ShowOverlay(ZoneRect at, Bitmap bmp)
    {
        if (_overlay == IntPtr.Zero)
        {
            // WS_EX_LAYERED | TRANSPARENT | TOPMOST | TOOLWINDOW | NOACTIVATE, WS_POPUP.
            _overlay = CreateWindowEx(0x00080000 | 0x00000020 | 0x00000008 | 0x00000080 | 0x08000000, "Static", "",
                unchecked((int)0x80000000), at.X, at.Y, at.W, at.H, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (_overlay == IntPtr.Zero) return;
        }
        IntPtr screen = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(screen), dib = IntPtr.Zero, old = IntPtr.Zero;
        try
        {
            var bi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = bmp.Width, biHeight = -bmp.Height, biPlanes = 1, biBitCount = 32 };
            dib = CreateDIBSection(screen, ref bi, 0, out IntPtr bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero) return;
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // UpdateLayeredWindow wants premultiplied alpha.
                var row = new byte[bmp.Width * 4];
                for (int y = 0; y < bmp.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int i = 0; i < row.Length; i += 4)
                    {
                        int a = row[i + 3];
                        row[i] = (byte)(row[i] * a / 255); row[i + 1] = (byte)(row[i + 1] * a / 255); row[i + 2] = (byte)(row[i + 2] * a / 255);
                    }
                    Marshal.Copy(row, 0, bits + y * row.Length, row.Length);
                }
            }
            finally { bmp.UnlockBits(data); }
            old = SelectObject(mem, dib);
            var pos = new POINT { X = at.X, Y = at.Y };
            var size = new SIZE { cx = bmp.Width, cy = bmp.Height };
            var src = new POINT();
            var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            UpdateLayeredWindow(_overlay, screen, ref pos, ref size, mem, ref src, 0, ref blend, 2);
            SetWindowPos(_overlay, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
            ShowWindow(_overlay, 4);
        }
        finally
        {
            if (old != IntPtr.Zero) SelectObject(mem, old);
            if (dib != IntPtr.Zero) DeleteObject(dib);
            DeleteDC(mem);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private delegate IntPtr MouseProc(int code, IntPtr msg, IntPtr info);
    private delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, MouseProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr msg, IntPtr info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevices(string device, uint index, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dst, ref POINT pos, ref SIZE size, IntPtr src, ref POINT srcPos, int key, ref BLENDFUNCTION blend, int flags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
}

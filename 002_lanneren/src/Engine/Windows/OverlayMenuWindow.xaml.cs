using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using lanneren.Core.Compat;
using lanneren.Services;
using lanneren.Views;
using WinRT.Interop;
using Windows.UI;
using WinColor = Windows.UI.Color;

namespace lanneren.Engine.Windows
{
    // The in-game settings panel that floats over the running game.
    public sealed partial class OverlayMenuWindow : AppWindowBase
    {
        // ---- _sync helpers ----
        // The control events check `_syncing` to avoid writing back to config / triggering apply-state when we're
        // merely restoring the UI from a property change.
        private bool _syncing;
        // The shape picker's paint canvas, built on first use and reused after. See XhPaintPad.
        private lanneren.Views.XhPaintPad? _paint;
        private bool _paintReady;
        // Last generated code, so a failed write-back doesn't leave the box showing a code that was never applied.
        private string? _xhCode;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so its handler can touch controls
        /// directly.
        /// </summary>
        private DispatcherTimer? _tick;
        private string _dock = "autoright";

        // ---- Drag window state ----
        private bool _drag;
        // Cursor and window position captured at drag start.
        private POINT _dragCursor;
        private PointInt32 _dragWin;
        // Slide-in destination in this window's own device pixels.
        private int _slideX, _slideY;
        // ---- Resize window state ----
        private bool _resize;
        // Which edge/corner the resize grip being dragged sits on. Set at press, read by ApplyResize.
        private ResizeEdge _edge;
        // Cursor + window origin and size captured at resize-drag start.
        private POINT _resizeCursor;
        private int _resizeX, _resizeY, _resizeW, _resizeH;
        // Game-area origin and size the panel is placed against.
        private bool _gone;
        /// <summary>
        /// Origin and size of the game area the panel is placed against and kept within while it is
        /// dragged or resized.
        /// </summary>
        private int _gameX, _gameY, _gameW, _gameH;
        // Whether a present has latched the game-area origin/size.
        private bool _synced;
        // Whether the panel has been presented at least once.
        private bool _presented;
        private bool _webPinned;
        private bool _webHidden;
        private DispatcherTimer? _alphaPeek;
        private Viewbox? _scaleBox;
        private double _webScale = 1.0;
        private RectInt32? _unscaledRect;
        private int _chasePx, _chasePy;
        // Whether the one-time CS2 tip card has been dismissed.
        private bool _cs2TipOff;
        private readonly Dictionary<string, Button> _quick;
        private readonly Dictionary<string, Button> _gameOff;
        // Fingerprint of the last built key inventory, so the list only rebuilds when it changes.
        private string _keysStamp = "";
        // _seekVersion invalidates a run that is leaving, so a late finish cannot touch a view that has since
        // been rebuilt.
        private int _seekVersion;
        private int _seekBrought;
        private double _seekShown;
        // Per-run latches: one card ask per run.
        private bool _suspendPrompted;
        private bool _seekSetupBrought;
        private bool _seekFocusHanded;
        /// <summary>
        /// Kept so the suspend card can be reached again after it is shown. Null when no card is
        /// open.
        /// </summary>
        private SeekSuspendWindow? _suspendWindow;
        // The element holding pointer capture during a drag.
        private UIElement? _dragCapture;

        /// <summary>
        /// Used with a window handle to check whether that window currently holds the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        /// <summary>
        /// Converts a point from a window's client coordinates to screen coordinates in place, so
        /// it can be compared with cursor positions.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(nint hwnd, ref POINT point);

        /// <summary>
        /// Returns the cursor in screen coordinates. Drag and resize deltas are taken against the
        /// screen-space position captured at press, not against XAML pointer positions.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);
    }
}

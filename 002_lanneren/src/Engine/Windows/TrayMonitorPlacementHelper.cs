using System.Drawing;
using lanneren.Core;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// The monitor a tray group is placed on (1-based number, as in TrayDisplayHelper) and the area
    /// the zone picker may use there, in screen pixels.
    /// </summary>
    internal static class TrayMonitorPlacementHelper
    {
        internal sealed class Screen
        {
            public Rectangle Bounds { get; init; }
            public Rectangle WorkingArea { get; init; }
            public TrayDisplayHelper.MonitorInfo Monitor { get; init; }
        }

        /// <summary>The monitor with this 1-based number, or null when there is none.</summary>
        public static Screen? GetScreen(int monitorIndex)
        {
            if (TrayDisplayHelper.GetMonitor(monitorIndex) is not { } m) return null;
            return new Screen { Bounds = ToRectangle(m.Bounds), WorkingArea = ToRectangle(m.WorkArea), Monitor = m };
        }

        /// <summary>The work area without the taskbar, or the whole monitor; empty without a monitor.</summary>
        public static Rectangle GetPlacementBounds(Screen? screen, bool excludeTaskbar)
        {
            if (screen == null) return Rectangle.Empty;
            return excludeTaskbar ? screen.WorkingArea : screen.Bounds;
        }

        /// <summary>The strip of the monitor the taskbar covers; empty without a monitor or taskbar.</summary>
        public static Rectangle GetTaskbarOcclusion(Screen? screen)
            => screen == null ? Rectangle.Empty : ToRectangle(TrayDisplayHelper.GetTaskbarOcclusion(screen.Monitor));

        private static Rectangle ToRectangle(global::Windows.Graphics.RectInt32 r) => new(r.X, r.Y, r.Width, r.Height);
    }
}

using System;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Services;

public static partial class OverlayHudService
{
    /// <summary>One overlay surface's hover fade: eases the surface's opacity toward the
    /// target for its hover state; each surface keeps its own.</summary>
    private sealed class ChipFade
    {
        private readonly Func<OverlayLayeredSurface?> _surface;
        private readonly Func<bool, byte> _alphaFor;
        private readonly Func<bool> _edit;
        public double Alpha { get; private set; } = 255d;
        public ChipFade(Func<OverlayLayeredSurface?> surface, Func<bool, byte> alphaFor, Func<bool> edit)
        {
            _surface = surface; _alphaFor = alphaFor; _edit = edit;
            // Every fade registers itself in Fades on construction, so creating a ChipFade has a
            // side effect beyond the object.
            Fades.Add(this);
        }
        public byte Current => (byte)Math.Round(Alpha);
        /// <summary>
        /// Jumps to the non-hover alpha without touching the surface; the next Step applies
        /// opacity.
        /// </summary>
        public void Snap() => Alpha = _alphaFor(false);
        /// <summary>One interpolation step; true while still travelling.</summary>
        public bool Step(bool haveCursor, int cx, int cy, double dtMs)
        {
            var surface = _surface();
            // A missing or hidden surface reports no travel, so it never keeps the animation loop
            // running.
            if (surface == null || !surface.IsShown)
                return false;
            // Edit mode suppresses hover, so panels stay at their non-hover alpha while being
            // arranged.
            bool hover = !_edit() && haveCursor && surface.Hit(cx, cy);
            double target = _alphaFor(hover);
            // Within half a level the rounded byte already matches the target, so no opacity call
            // is made.
            if (Math.Abs(Alpha - target) < 0.5) return false;
            // The step is linear in elapsed time, so a full 0-to-255 fade always takes FadeMs; for
            // example, with FadeMs of 150 a 16 ms frame moves about 27 levels.
            double step = 255d * dtMs / FadeMs;
            // Clamp to the target so a large dtMs never overshoots and makes the fade oscillate.
            Alpha = Alpha < target ? Math.Min(target, Alpha + step) : Math.Max(target, Alpha - step);
            surface.SetOpacity((byte)Math.Round(Alpha));
            return Math.Abs(Alpha - target) >= 0.5;
        }
    }

    /// <summary>One custom mouse/keyboard chip: layered pane + drag + resize + display prefs.
    /// Keys + Mouse share this class; the per-chip variation is the getter/setter pair below.</summary>
    private sealed class InputPanel
    {
        private readonly Func<OverlayLayeredSurface?> _get;
        private readonly Action<OverlayLayeredSurface?> _set;
        private readonly string _id;
        private readonly bool _main;
        public OverlayChipDrag Drag { get; }
        public OverlayChipResize Resize { get; }
        public ChipFade Fade { get; }
        public int W { get; set; }
        public int H { get; set; }
        public OverlayInputPart Part { get; set; } = OverlayInputPart.Both;
        public string Stamp { get; set; } = "";
        public InputPanel(Func<OverlayLayeredSurface?> get, Action<OverlayLayeredSurface?> set,
            string id, OverlayChipDrag drag, bool main)
        {
            _get = get; _set = set; _id = id; _main = main;
            Drag = drag;
            Resize = new OverlayChipResize();
            Fade = new ChipFade(get, InputAlpha, () => _inputEdit);
        }
        public OverlayLayeredSurface? Surface => _get();

        /// <summary>The window, materialised on first use (its mouse callback wired once).</summary>
        public OverlayLayeredSurface Ensure()
        {
            var s = _get();
            if (s != null)
                return s;
            s = new OverlayLayeredSurface(_id);
            // The callback captures this panel, so one OnInputMouse handler serves both Keys and
            // Mouse.
            s.MouseInput = (kind, sx, sy, _) => OnInputMouse(this, kind, sx, sy);
            s.CursorId = ChipMoveCursor;
            _set(s);
            return s;
        }
        /// <summary>Where a chip with no saved spot lands: bottom-left; a non-main panel sits to
        /// the right of a shown Keys panel.</summary>
        public void DefaultSpot(int gx, int gy, int gw, int gh, int pad, out int x, out int y)
        {
            x = gx + pad;
            y = gy + Math.Max(0, gh - H - pad);
            // The main panel never offsets against itself; only other panels look at the Keys
            // surface.
            var keys = _main ? null : _keysPanel.Surface;
            if (keys != null && keys.IsShown)
            {
                x = keys.X + keys.Width + Math.Max(8, pad / 2);
                // Bottom-aligns with the Keys panel; a taller panel is pinned to the Keys top
                // instead of going above it.
                y = keys.Y + Math.Max(0, keys.Height - H);
            }
        }
        /// <summary>Withdraw the window but keep the panel.</summary>
        public void Hide()
        {
            // Clearing Stamp makes the next show treat the panel as changed.
            Stamp = "";
            Drag.Cancel();
            try { _get()?.Hide(); } catch { /* pane going away */ }
        }
    }
}

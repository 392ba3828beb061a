/*
 * Provides two pieces for the crosshair settings view: a number formatter/parser and a square
 * pixel painter. SensFlexFormatter shows doubles with up to six decimals and reads them back with
 * either a comma or a dot as the decimal mark. XhPaintPad keeps one nullable colour per grid cell
 * (32 or 64 cells a side) and redraws the whole grid into a WriteableBitmap after every change.
 * Load picks the grid size and reads an existing image. SizeChanged calls Fit, which builds the
 * bitmap. Pointer events stamp cells. Commit, run at the end of each stroke or on Clear, writes
 * center.png under the crosshair data folder and raises Saved with its path.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using lanneren.Core;
using lanneren.Services;
using Windows.Foundation;

namespace lanneren.Views
{
    /// <summary>
    /// Plugs into WinUI number formatting: doubles are displayed in the current culture but parsed
    /// with either separator, while integers use the current culture both ways.
    /// </summary>
    sealed class SensFlexFormatter : Windows.Globalization.NumberFormatting.INumberFormatter2, Windows.Globalization.NumberFormatting.INumberParser
    {
        /// <summary>
        /// Non-finite values show as empty text. The pattern trims trailing zeros, so 1.0 shows as
        /// "1" and 0.125 as "0.125", using the culture's decimal mark.
        /// </summary>
        public string FormatDouble(double value)
        {
            if (!double.IsFinite(value)) return "";
            return value.ToString("0.######", System.Globalization.CultureInfo.CurrentCulture);
        }

        public string FormatInt(long value) => value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        public string FormatUInt(ulong value) => value.ToString(System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Empty or blank text yields null. Otherwise a comma becomes a dot before an invariant
        /// parse, so both "0,25" and "0.25" give 0.25, and unparsable text gives null.
        /// </summary>
        public double? ParseDouble(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return double.TryParse(text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double value) ? value : null;
        }

        public long? ParseInt(string text) =>
            long.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out long value) ? value : null;

        public ulong? ParseUInt(string text) =>
            ulong.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out ulong value) ? value : null;
    }

    /// <summary>
    /// Each cell holds an opaque colour or null. Null cells are saved as fully transparent pixels
    /// and shown as a dark checkerboard.
    /// </summary>
    sealed class XhPaintPad : UserControl
    {
        public event Action<string> Saved;

        const int Cells = 32;
        const int HighCells = 64;
        /// <summary>
        /// Current cells per side, either Cells or HighCells, set by Load.
        /// </summary>
        int _n;
        /// <summary>
        /// Board edge in screen pixels, always a multiple of _n once Fit has run. Zero means no
        /// bitmap has been sized for the current grid.
        /// </summary>
        int _boardPx;
        /// <summary>
        /// Indexed [y, x], matching the row-major loops in Load, Commit and Present.
        /// </summary>
        Windows.UI.Color?[,] _ink;
        Windows.UI.Color _color;
        bool _erase;
        /// <summary>
        /// True while the pointer is held down on the board. It suppresses the hover preview and
        /// makes release trigger Commit.
        /// </summary>
        bool _down;
        /// <summary>
        /// Set by any cell change, cleared by a successful Commit.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Hover cell, or -1 in both coordinates when no cell is hovered.
        /// </summary>
        int _hoverX;
        int _hoverY;
        Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap _bmp;
        /// <summary>
        /// BGRA pixel buffer of _boardPx * _boardPx * 4 bytes, copied whole into _bmp by Present.
        /// </summary>
        byte[] _pixels;
        readonly Microsoft.UI.Xaml.Controls.Border _hit;
        readonly Microsoft.UI.Xaml.Controls.Image _image;
        readonly Microsoft.UI.Xaml.Controls.Border _swatch;
        readonly Microsoft.UI.Xaml.Controls.Button _eraser;

        public XhPaintPad()
        {
            _n = Cells;
            _ink = new Windows.UI.Color?[Cells, Cells];
            _color = Windows.UI.Color.FromArgb(255, 0x2F, 0xEA, 0x15);
            _hoverX = -1;
            _hoverY = -1;
            _pixels = System.Array.Empty<byte>();
            HorizontalAlignment = HorizontalAlignment.Stretch;

            _image = new Microsoft.UI.Xaml.Controls.Image
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                IsHitTestVisible = false
            };
            // The border is the hit-test surface. The image inside ignores hits, so pointer
            // positions are measured relative to this border.
            _hit = new Microsoft.UI.Xaml.Controls.Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 0x16, 0x16, 0x1A)),
                CornerRadius = new CornerRadius(8),
                Child = _image
            };
            _hit.PointerPressed += Board_Pressed;
            _hit.PointerMoved += Board_Moved;
            _hit.PointerReleased += Board_Released;
            // Losing capture ends a stroke just like a release, so the stroke is still committed.
            _hit.PointerCaptureLost += Board_Released;
            _hit.PointerExited += Board_Exited;

            _swatch = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 14, Height = 14,
                CornerRadius = new CornerRadius(4),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(_color),
                VerticalAlignment = VerticalAlignment.Center
            };

            var palette = new Core.Compat.WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            palette.Children.Add(ColorButton());
            foreach (var hex in new[] { "#2FEA15", "#E84DFF", "#7ECBFF", "#F4F4F8", "#FF4D4D", "#08080A" })
                palette.Children.Add(Swatch(hex));
            _eraser = ToolButton(LangExtension.Get("overlay_xh_paint_eraser", "Eraser"), Eraser_Click);
            palette.Children.Add(_eraser);
            palette.Children.Add(ToolButton(LangExtension.Get("overlay_xh_paint_clear", "Clear"), Clear_Click));

            Content = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Spacing = 0,
                Children = { _hit, palette }
            };
            SizeChanged += (_, _) => Fit(ActualWidth);
        }

        /// <summary>
        /// Resets the stroke and hover state. The prefer value only chooses the size of a blank
        /// grid when there is no readable file: above 32 gives 64 cells, otherwise 32.
        /// </summary>
        public void Load(string path, int prefer)
        {
            _down = false;
            _hoverX = -1;
            _hoverY = -1;
            _dirty = false;
            _n = prefer > Cells ? HighCells : Cells;
            _ink = new Windows.UI.Color?[_n, _n];
            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
            {
                try
                {
                    using (var src = new System.Drawing.Bitmap(path))
                    {
                        // The image decides the grid size: 32 cells if it fits within 32x32,
                        // otherwise 64.
                        _n = src.Width <= Cells && src.Height <= Cells ? Cells : HighCells;
                        _ink = new Windows.UI.Color?[_n, _n];
                        for (int y = 0; y < _n; y++)
                        {
                            // Nearest-sample by integer division. A 16-pixel image on the 32 grid
                            // gives sx = x / 2, so each source pixel fills 2x2 cells. A 48-pixel
                            // image on the 64 grid maps x = 10 to sx = 7.
                            int sy = src.Height == _n ? y : y * src.Height / _n;
                            for (int x = 0; x < _n; x++)
                            {
                                int sx = src.Width == _n ? x : x * src.Width / _n;
                                if (sx < 0 || sy < 0 || sx >= src.Width || sy >= src.Height) continue;
                                var px = src.GetPixel(sx, sy);
                                // Pixels with alpha below 16 count as empty. Every other pixel is
                                // stored fully opaque.
                                if (px.A < 16) continue;
                                _ink[y, x] = Windows.UI.Color.FromArgb(255, px.R, px.G, px.B);
                            }
                        }
                    }
                }
                catch { /* start from a blank square */ }
            }
            // Zeroing the board size forces Fit to rebuild the bitmap for the new grid, even if
            // the width has not changed.
            _boardPx = 0;
            Fit(ActualWidth);
        }

        /// <summary>
        /// Does nothing unless something changed. It overwrites the same center.png each time and
        /// passes the full path to Saved listeners.
        /// </summary>
        public void Commit()
        {
            if (!_dirty) return;
            // Cleared before writing, so the catch below can restore it.
            _dirty = false;
            _hoverX = -1;
            _hoverY = -1;
            try
            {
                string dir = System.IO.Path.Combine(AppPaths.Data, "crosshair");
                System.IO.Directory.CreateDirectory(dir);
                string target = System.IO.Path.Combine(dir, "center.png");
                using (var bmp = new System.Drawing.Bitmap(_n, _n,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    for (int y = 0; y < _n; y++)
                        for (int x = 0; x < _n; x++)
                        {
                            if (_ink[y, x] is Windows.UI.Color c)
                                bmp.SetPixel(x, y, System.Drawing.Color.FromArgb(255, c.R, c.G, c.B));
                            else
                                bmp.SetPixel(x, y, System.Drawing.Color.FromArgb(0, 0, 0, 0));
                        }
                    bmp.Save(target, System.Drawing.Imaging.ImageFormat.Png);
                }
                Saved?.Invoke(target);
            }
            catch
            {
                _dirty = true; // a failed save is retried on the next commit
            }
        }

        /// <summary>
        /// Clamps the width to 192–384 and rounds it down to a multiple of _n, so every cell is a
        /// whole-pixel square. For example, width 300 gives 288 on the 32 grid (9 px cells) and 256
        /// on the 64 grid. Width 1000 gives 384.
        /// </summary>
        void Fit(double width)
        {
            // NaN or tiny widths occur before layout and are ignored.
            if (double.IsNaN(width) || width < 32) return;
            int target = (int)System.Math.Clamp(System.Math.Floor(width), 192d, 384d);
            int board = System.Math.Max(_n, (target / _n) * _n);
            // Same size with a bitmap already present means nothing to rebuild.
            if (board == _boardPx && _bmp != null) return;
            _boardPx = board;
            _bmp = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(board, board);
            _pixels = new byte[board * board * 4];
            _image.Width = board;
            _image.Height = board;
            _image.Source = _bmp;
            Present();
        }

        void Board_Pressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            _down = true;
            // Capture keeps move and release events coming when the pointer leaves the board
            // mid-stroke.
            _hit.CapturePointer(e.Pointer);
            if (CellAt(e, out int x, out int y)) Stamp(x, y);
            e.Handled = true;
        }

        void Board_Moved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Outside the grid, a stroke simply pauses. Without a stroke, the hover preview is
            // removed.
            if (!CellAt(e, out int x, out int y))
            {
                if (!_down) ClearHover();
                e.Handled = true;
                return;
            }
            // While drawing, only the cell under each move event is painted. Otherwise, a redraw
            // happens only when the hover cell changes.
            if (_down) Stamp(x, y);
            else if (x != _hoverX || y != _hoverY)
            {
                _hoverX = x;
                _hoverY = y;
                Present();
            }
            e.Handled = true;
        }

        void Board_Released(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (_hit.PointerCaptures.Contains(e.Pointer)) _hit.ReleasePointerCapture(e.Pointer);
            // Commit runs only when a stroke was in progress, so each stroke is saved once, at its
            // end.
            if (!_down) return;
            _down = false;
            Commit();
            e.Handled = true;
        }

        void Board_Exited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!_down) ClearHover();
        }

        void ClearHover()
        {
            // No hover means nothing to redraw.
            if (_hoverX < 0) return;
            _hoverX = -1;
            _hoverY = -1;
            Present();
        }

        /// <summary>
        /// Maps the pointer to a cell using the integer cell size. With board 288 and 32 cells, the
        /// cell is 9 px, so point (100, 40) gives x = 11, y = 4. It returns false before Fit has
        /// sized the board.
        /// </summary>
        bool CellAt(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, out int x, out int y)
        {
            x = 0;
            y = 0;
            if (_boardPx < _n) return false;
            Point p = e.GetCurrentPoint(_hit).Position;
            int cell = _boardPx / _n;
            x = (int)(p.X / cell);
            y = (int)(p.Y / cell);
            return x >= 0 && y >= 0 && x < _n && y < _n;
        }

        /// <summary>
        /// Also moves the hover to the stamped cell. Eraser mode writes null. Stamping an unchanged
        /// value skips the redraw and leaves the dirty flag alone.
        /// </summary>
        void Stamp(int x, int y)
        {
            _hoverX = x;
            _hoverY = y;
            var next = _erase ? (Windows.UI.Color?)null : _color;
            if (_ink[y, x].Equals(next)) return;
            _ink[y, x] = next;
            _dirty = true;
            Present();
        }

        /// <summary>
        /// Repaints every cell, then draws the centre cross. The guard skips drawing until Fit has
        /// built a bitmap whose size matches the buffer.
        /// </summary>
        void Present()
        {
            if (_bmp == null || _pixels.Length != _boardPx * _boardPx * 4) return;
            int s = System.Math.Max(1, _boardPx / _n);
            for (int y = 0; y < _n; y++)
                for (int x = 0; x < _n; x++)
                    Fill(x * s, y * s, s, Shown(x, y));
            // A faint cross marks the centre
            int p = _boardPx / 2;
            // The cross arm reaches q pixels each way. Board 288 gives centre 144 and q = 28, so
            // both lines span pixels 116 to 172.
            int q = System.Math.Max(8, _boardPx / 10);
            var dot = Windows.UI.Color.FromArgb(90, 0xF4, 0xF4, 0xF8);
            for (int k = -q; k <= q; k++)
            {
                Plot(p + k, p, dot);
                Plot(p, p + k, dot);
            }
            // Copies the whole buffer into the bitmap, then Invalidate makes the image show the
            // new pixels.
            using (var dst = _bmp.PixelBuffer.AsStream())
            {
                dst.Position = 0;
                dst.Write(_pixels, 0, _pixels.Length);
                _bmp.Invalidate();
            }
        }

        /// <summary>
        /// The hover preview is shown only when not drawing: the current colour, or the
        /// checkerboard in eraser mode.
        /// </summary>
        Windows.UI.Color Shown(int x, int y)
        {
            if (!_down && x == _hoverX && y == _hoverY)
                return _erase ? Checker(x, y) : _color;
            return _ink[y, x] ?? Checker(x, y);
        }

        void Fill(int left, int top, int size, Windows.UI.Color color)
        {
            // The bitmap is pre-multiplied BGRA, transparent cells stay clear
            byte a = color.A;
            // Integer premultiplication: the cross colour at alpha 90 turns channel 0xF4 (244)
            // into 244 * 90 / 255 = 86. Pixels are overwritten, not blended.
            byte b = (byte)(color.B * a / 255);
            byte g = (byte)(color.G * a / 255);
            byte r = (byte)(color.R * a / 255);
            int board = _boardPx;
            // Rows and columns outside the board are skipped, so callers may pass rectangles that
            // overhang the edges.
            for (int dy = 0; dy < size; dy++)
            {
                int y = top + dy;
                if (y < 0 || y >= board) continue;
                int row = y * board * 4;
                for (int dx = 0; dx < size; dx++)
                {
                    int x = left + dx;
                    if (x < 0 || x >= board) continue;
                    int o = row + x * 4;
                    _pixels[o] = b;
                    _pixels[o + 1] = g;
                    _pixels[o + 2] = r;
                    _pixels[o + 3] = a;
                }
            }
        }

        void Plot(int x, int y, Windows.UI.Color color)
        {
            if (x < 0 || y < 0 || x >= _boardPx || y >= _boardPx) return;
            Fill(x, y, 1, color);
        }

        Windows.UI.Color Checker(int x, int y)
        {
            // Checker squares are 2 cells on the 32 grid and 4 on the 64 grid. On a 384 px board
            // both come out 24 px wide, because 64-grid cells are half as large.
            int step = _n > Cells ? 4 : 2;
            return (x / step + y / step) % 2 != 0
                ? Windows.UI.Color.FromArgb(255, 0x26, 0x26, 0x2C)
                : Windows.UI.Color.FromArgb(255, 0x1C, 0x1C, 0x20);
        }

        Microsoft.UI.Xaml.Controls.Button ColorButton()
        {
            var body = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    _swatch,
                    new Microsoft.UI.Xaml.Controls.TextBlock
                    {
                        Text = LangExtension.Get("overlay_xh_paint_color", "Color"),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 12
                    }
                }
            };
            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = body,
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
                MinHeight = 32,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 8)
            };
            // A picked colour leaves eraser mode, updates the swatch, and restyles the eraser
            // button to match.
            button.Click += (_, _) => OverlayColorPick.Show(button, _color, color =>
            {
                _erase = false;
                _color = color;
                _swatch.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
                MarkEraser();
            });
            return button;
        }

        Microsoft.UI.Xaml.Controls.Button Swatch(string hex)
        {
            var color = OverlayColorPick.FromHex(hex);
            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                Width = 36, Height = 28,
                Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(6),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(color),
                BorderThickness = new Thickness(0)
            };
            button.Click += (_, _) =>
            {
                _erase = false;
                _color = color;
                _swatch.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
                MarkEraser();
            };
            return button;
        }

        Microsoft.UI.Xaml.Controls.Button ToolButton(string text, Microsoft.UI.Xaml.RoutedEventHandler click)
        {
            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = text,
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
                MinHeight = 32,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 8)
            };
            button.Click += click;
            return button;
        }

        void Eraser_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            _erase = !_erase;
            MarkEraser();
        }

        /// <summary>
        /// Reads the theme brushes by key from application resources, so these keys must exist
        /// there.
        /// </summary>
        void MarkEraser()
        {
            var theme = Microsoft.UI.Xaml.Application.Current.Resources;
            _eraser.Background = (Microsoft.UI.Xaml.Media.Brush)theme[_erase ? "SwAccSoftBrush" : "SwCardBrush"];
            _eraser.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)theme[_erase ? "SwAccBrush" : "SwLineBrush"];
            _eraser.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Empties every cell and commits at once, so the saved file becomes an all-transparent
        /// image.
        /// </summary>
        void Clear_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            _hoverX = -1;
            _hoverY = -1;
            for (int y = 0; y < _n; y++)
                for (int x = 0; x < _n; x++) _ink[y, x] = null;
            _dirty = true;
            Present();
            Commit();
        }
    }
}

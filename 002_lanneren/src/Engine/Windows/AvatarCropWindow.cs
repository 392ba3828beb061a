/*
 * Lets the user pick an image file, position it under a 300 px circular frame, and save the framed
 * square as a 512 px JPEG in base64. PickAndCropAsync drives the whole sequence. LoadAsync decodes
 * and shrinks the file to BGRA8 bytes, the constructor builds the UI and calls Fit,
 * InitSourceAsync fills the one SoftwareBitmapSource that every view shares, and ShowOwnedAsync
 * waits until the window closes before Result is read. Pan and zoom live in _z, _tx and _ty; every
 * input path changes them and then calls Apply, which clamps them and redraws the work view and
 * both previews. SaveAsync re-encodes the stored pixel buffer with the same numbers, lowering JPEG
 * quality until the output fits the byte limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT.Interop;
using lanneren.Core;
using static lanneren.Core.LangExtension;

namespace lanneren.Engine.Windows
{
    // Okno dopasowania zdjęcia profilowego: wybrać kadr, przesunąć, przybliżyć, a z miniaturą podglądu.
    public sealed class AvatarCropWindow : lanneren.Core.Compat.AppWindowBase
    {
        private const double View = 300;              // kadr podglądu w px ekranu, kadr to okrąg
        private const uint MaxSourceSide = 2048;      // twardy limit wymiaru źródła
        private const uint OutSide = 512;             // wynikowy kwadrat wyboru
        private const int MaxEncodedBytes = 112640;  // maks. 110 KiB zakodowanego obrazu

        private static string L(string key, string fallback) => Get(key, fallback);

        private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        // Wybór, dopasowanie i zapis siedzą tu.
        // Zwraca zakodowane zdjęcie (null = brak) i to, czy wczytanie pliku się nie powiodło.
        public static async Task<(string code, bool changed)> PickAndCropAsync(Window owner)
        {
            // The filter string holds label and pattern pairs separated by null characters and
            // ends with a double null.
            string path = lanneren.Core.NativeFileDialog.Open(WindowNative.GetWindowHandle(owner),
                L("friendswin_avatar_pick", "Wybierz zdjęcie profilowe"),
                "Obrazy (*.png;*.jpg;*.jpeg;*.webp)\0*.png;*.jpg;*.jpeg;*.webp\0\0", "png");
            // An empty path gives (null, false), so the caller gets neither a picture nor a
            // load-failure flag.
            if (string.IsNullOrWhiteSpace(path)) return (null, false);
            var pixels = await LoadAsync(path);
            // Every rejection inside LoadAsync returns null here, including a wrong extension, a
            // bad size, a bad file length or a decoder exception, and is reported with the second
            // flag set to true.
            if (pixels == null) return (null, true);
            var crop = new AvatarCropWindow(pixels.Value.Item1, pixels.Value.Item2, pixels.Value.Item3);
            // The bitmap is filled before the window is shown, so the views never open empty.
            await crop.InitSourceAsync();
            await crop.ShowOwnedAsync(owner);
            // Result is still null when the window was closed by Cancel, the close button or
            // Escape.
            return (crop.Result, false);
        }

        // Wczytanie obrazka do BGRA8 rozmiar z dekodera piksele dostajemy już w żądanym wymiarze
        private static async Task<(byte[], uint, uint)?> LoadAsync(string path)
        {
            try
            {
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                // Only these four extensions pass; ToLowerInvariant makes the check ignore case.
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".webp") return null;
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length == 0 || fi.Length > 15728640) // 15 MiB
                    return null;
                byte[] raw = await File.ReadAllBytesAsync(path);
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(raw.AsBuffer());
                stream.Seek(0);
                var dec = await BitmapDecoder.CreateAsync(stream);
                // The oriented sizes are the width and height after EXIF rotation, so a portrait
                // photo stored sideways is measured upright.
                uint w = dec.OrientedPixelWidth, h = dec.OrientedPixelHeight;
                if (w < 32 || h < 32) return null; // za mały na avatar
                // Skalowanie wprost do limitu dekoder ma to w natywie, a nie my pikselami.
                double k = Math.Min(1.0, MaxSourceSide / (double)Math.Max(w, h));
                var tr = new BitmapTransform
                {
                    ScaledWidth = Math.Max(1u, (uint)Math.Round(dec.PixelWidth * k)),
                    ScaledHeight = Math.Max(1u, (uint)Math.Round(dec.PixelHeight * k)),
                    InterpolationMode = BitmapInterpolationMode.Fant
                };
                var pd = await dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, tr, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
                var rgba = pd.DetachPixelData();
                // The expected output size is the oriented size times k. A BGRA8 buffer holds
                // exactly width*height*4 bytes, which is what the next line checks.
                uint pw = Math.Max(1u, (uint)Math.Round(w * k)), ph = Math.Max(1u, (uint)Math.Round(h * k));
                if ((long)pw * ph * 4 != rgba.Length)
                {
                    // orientacja zamienila wymiary z dekodera swap i powtorka
                    uint t2 = ph; ph = pw; pw = t2;
                    // If neither order of the dimensions matches the buffer length, the image is
                    // rejected instead of being built with a wrong row width.
                    if ((long)pw * ph * 4 != rgba.Length) return null;
                }
                return (rgba, pw, ph);
            }
            catch { return null; }
        }

        /// <summary>
        /// Holds the decoded source, at most 2048 px on the longer side. The on-screen views and
        /// the JPEG encoder both read from it.
        /// </summary>
        private readonly byte[] _pixels;
        private readonly uint _w, _h;
        private readonly SoftwareBitmapSource _source = new();
        /// <summary>
        /// Each entry pairs an Image with its side length in screen px; Apply uses that side to
        /// rescale the shared transform for that view.
        /// </summary>
        private readonly List<(Image img, double size)> _views = new(); // widoki roboczy + miniatury
        private readonly Slider _zoom;
        private readonly Button _save;
        /// <summary>
        /// _cover is the zoom at which the shorter side of the image just fills the 300 px frame.
        /// Clamp keeps _z between _cover and four times _cover.
        /// </summary>
        private double _z, _tx, _ty, _cover; // skala/przesunięcie dopasowania w px ekranu strona kwadratu
        private bool _dragging;
        /// <summary>
        /// These are captured when the pointer is pressed. Each move applies the total distance
        /// from this start point, not small increments, so drift does not build up.
        /// </summary>
        private Point _dragStart;
        private double _dragTx, _dragTy;
        /// <summary>
        /// True while an encode is running; Save, Cancel, close and the keyboard shortcuts are
        /// ignored during that time.
        /// </summary>
        private bool _busy;
        public string Result { get; private set; } // base64 JPEG 512 px, null = anulowano

        private AvatarCropWindow(byte[] pixels, uint w, uint h)
        {
            _pixels = pixels; _w = w; _h = h;
            UsePopupDialogChrome(true);
            Title = L("avcrop_title", "Dopasuj zdjęcie profilowe");
            SetSize(420, 660);
            // Stałe wymiary dialog nie rozciąga się i nie minimalizuje.
            if (AppWindow.Presenter is OverlappedPresenter pres) { pres.IsResizable = false; pres.IsMaximizable = false; pres.IsMinimizable = false; }

            var headerTitle = new TextBlock { Text = Title, Style = (Style)Application.Current.Resources["DialogTitleText"] };
            var closeButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Style = (Style)Application.Current.Resources["SwBtn2"],
                Width = 32, Height = 32, MinWidth = 32, Padding = new Thickness(0),
                Content = new FontIcon { Glyph = "\uE711", FontSize = 12, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") }
            };
            // Closing is blocked while _busy is set, so the window cannot disappear in the middle
            // of SaveAsync.
            closeButton.Click += (_, _) => { if (!_busy) Close(); };
            var headerGrid = new Grid { Margin = new Thickness(16, 0, 8, 0) };
            headerGrid.Children.Add(headerTitle);
            headerGrid.Children.Add(closeButton);
            var titleBar = new Border { Style = (Style)Application.Current.Resources["DialogTitleBar"], Child = headerGrid };

            // Roboczy widok kadru: poza kołem przyciemnienie, na brzegu koła obwódka w kolorze akcentu.
            var viewport = new Canvas { Width = View, Height = View, Background = Res("SwBgBrush") };
            // The clip stops the scaled image from drawing outside the square frame.
            viewport.Clip = new RectangleGeometry { Rect = new Rect(0, 0, View, View) };
            // The work view is added to _views first, at the full View scale.
            viewport.Children.Add(MakeView(View));
            var cutout = new Microsoft.UI.Xaml.Shapes.Path();
            cutout.Fill = new SolidColorBrush(global::Windows.UI.Color.FromArgb(150, 0, 0, 0));
            cutout.IsHitTestVisible = false;
            // With EvenOdd, the area inside both the square and the circle stays unfilled, so the
            // dark fill covers only the corners outside the circle. The centre (150,150) and
            // radius 150 are View/2.
            cutout.Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children = new GeometryCollection { new RectangleGeometry { Rect = new Rect(0, 0, View, View) }, new EllipseGeometry { Center = new Point(150, 150), RadiusX = 150, RadiusY = 150 } }
            };
            viewport.Children.Add(cutout);
            viewport.Children.Add(new Ellipse { Width = View, Height = View, Stroke = Res("SwAccBrush"), StrokeThickness = 2, IsHitTestVisible = false });
            var view = new Border { Width = View, Height = View, CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Center, Child = viewport };
            // The image and the overlays have hit testing turned off, so every press lands on the
            // canvas that carries these handlers.
            UiCursor.SizeAll(viewport);
            viewport.PointerPressed += OnPressed;
            viewport.PointerMoved += OnMoved;
            viewport.PointerReleased += OnReleased;
            // Ends the drag when pointer capture is taken away without a release event.
            viewport.PointerCaptureLost += (_, _) => _dragging = false;
            viewport.PointerWheelChanged += OnWheel;

            // The slider value is zoom relative to _cover. Its range of 1 to 4 matches the limits
            // in Clamp.
            _zoom = new Slider { Minimum = 1, Maximum = 4, StepFrequency = 0.01, Value = 1, VerticalAlignment = VerticalAlignment.Center };
            // _cover is zero until Fit runs, so early changes are ignored. When Apply writes the
            // slider, _z already matches, so the handler does nothing and no loop starts. Zooming
            // from the slider keeps the frame centre fixed.
            _zoom.ValueChanged += (_, e) => { if (_cover > 0 && Math.Abs(_z - _cover * e.NewValue) > 1e-6) ZoomAround(_cover * e.NewValue, new Point(150, 150)); };
            var fitButton = new Button { Content = L("avcrop_fit", "Dopasuj"), Style = (Style)Application.Current.Resources["SwGhostButton"], VerticalAlignment = VerticalAlignment.Center };
            UiCursor.Hand(fitButton);
            fitButton.Click += (_, _) => Fit();
            var zoomRow = new Grid { ColumnSpacing = 10 };
            zoomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zoomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            zoomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var zoomOutIcon = new FontIcon { Glyph = "\uE71E", FontSize = 14, Foreground = Res("SwMutedBrush"), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") };
            zoomRow.Children.Add(zoomOutIcon);
            Grid.SetColumn(_zoom, 1); zoomRow.Children.Add(_zoom);
            Grid.SetColumn(fitButton, 2); zoomRow.Children.Add(fitButton);

            // Miniatury w kółku jak awatar; pod spodem rozmiar w px.
            var previews = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };
            // The 64 and 32 px previews also come from MakeView, so Apply moves them together with
            // the work view.
            foreach (var size in new[] { 64.0, 32.0 })
            {
                var picked = new Grid { Width = size, Height = size };
                var canvas = new Canvas { Width = size, Height = size };
                canvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, size, size) };
                canvas.Children.Add(MakeView(size));
                // A Border with corner radius size/2 clips the square canvas into a circle.
                var clip = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Child = canvas };
                picked.Children.Add(clip);
                picked.Children.Add(new Ellipse { Width = size, Height = size, Stroke = Res("SwLineBrush"), StrokeThickness = 1 });
                var col = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom };
                col.Children.Add(picked);
                col.Children.Add(new TextBlock { Text = $"{size:0} px", FontSize = 11, Foreground = Res("SwMutedBrush"), HorizontalAlignment = HorizontalAlignment.Center });
                previews.Children.Add(col);
            }

            var hint = new TextBlock { Text = L("avcrop_hint", "Przeciągnij zdjęcie, żeby ustawić kadr. Kółko myszy albo suwak zmienia powiększenie."), Foreground = Res("SwMutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };

            var body = new StackPanel { Spacing = 14, Padding = new Thickness(22, 16, 22, 12) };
            body.Children.Add(view);
            body.Children.Add(zoomRow);
            body.Children.Add(previews);
            body.Children.Add(hint);

            var cancel = new Button { Content = L("avcrop_cancel", "Anuluj"), Style = (Style)Application.Current.Resources["SwGhostButton"] };
            cancel.Click += (_, _) => { if (!_busy) Close(); };
            _save = new Button { Content = L("avcrop_save", "Zapisz"), Style = (Style)Application.Current.Resources["SwAccentButton"] };
            // SaveAsync checks _busy itself, so repeated clicks or Enter presses during an encode
            // return at once.
            _save.Click += async (_, _) => { await SaveAsync(); };
            UiCursor.Hand(cancel); UiCursor.Hand(_save);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            bar.Children.Add(cancel); bar.Children.Add(_save);
            var footBar = new Border
            {
                Background = Res("SwPanelBrush"), BorderBrush = Res("SwLineBrush"),
                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(22, 12, 22, 12), Child = bar
            };

            var chrome = new Grid();
            chrome.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            chrome.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            chrome.Children.Add(titleBar);
            Grid.SetRow(body, 1); chrome.Children.Add(body);
            Grid.SetRow(footBar, 2); chrome.Children.Add(footBar);
            var frame = new Border { Style = (Style)Application.Current.Resources["WindowFrameBorder"], Child = chrome };
            // Enter saves and Escape closes; both are ignored while an encode runs.
            frame.KeyDown += (s, e) =>
            {
                if (e.Key == global::Windows.System.VirtualKey.Escape && !_busy) { e.Handled = true; Close(); }
                else if (e.Key == global::Windows.System.VirtualKey.Enter && !_busy) { e.Handled = true; _ = SaveAsync(); }
            };
            Content = frame;
            SetTitleBar(titleBar);
            // Fit must run after _zoom is assigned and all three views are added, because Apply
            // writes the slider and walks _views.
            Fit();
        }

        // Ten sam obraz w kilku widokach, każdy z własną skalą.
        private Image MakeView(double size)
        {
            // Width and Height equal the source size in pixels, so with Stretch.Fill one source
            // pixel is one layout unit. The RenderTransform then applies zoom and offset from the
            // top-left corner.
            var img = new Image
            {
                Source = _source, Width = _w, Height = _h,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false
            };
            _views.Add((img, size));
            return img;
        }

        private async Task InitSourceAsync()
        {
            // The buffer must hold _w*_h*4 bytes, which LoadAsync already checked.
            using var sb = SoftwareBitmap.CreateCopyFromBuffer(_pixels.AsBuffer(), BitmapPixelFormat.Bgra8, (int)_w, (int)_h, BitmapAlphaMode.Premultiplied);
            await _source.SetBitmapAsync(sb);
        }

        // --- transformacja obrazu strona kadru --------------------------------

        private void Fit()
        {
            // Example with a 1200x800 source: _cover = 300/800 = 0.375. The image then shows as
            // 450x300, and _tx = (300-450)/2 = -75 centres it horizontally.
            _cover = View / Math.Min(_w, _h);
            _z = _cover; _tx = (View - _w * _z) / 2; _ty = (View - _h * _z) / 2;
            Apply();
        }

        // Krawędzie obrazka nigdy nie wejdą do środka kadru inaczej powstałoby przezroczyste pole.
        private void Clamp()
        {
            // The offset ranges depend on the new _z, so zoom is clamped first. For 1200x800 at
            // zoom 0.375, _tx may go from 300-450 = -150 up to 0.
            _z = Math.Clamp(_z, _cover, _cover * 4);
            _tx = Math.Clamp(_tx, View - _w * _z, 0);
            _ty = Math.Clamp(_ty, View - _h * _z, 0);
        }

        // Zoom wokół punktu w px ekranu trzymamy go nieruchomo pod kursorem.
        private void ZoomAround(double z, Point at)
        {
            double clampedZ = Math.Clamp(z, _cover, _cover * 4);
            // Converts the anchor point to source px, keeps that point fixed, and recomputes the
            // offset for the new zoom. Example: anchor (150,150), _tx = -75, _ty = 0, _z = 0.375
            // gives ix = 600 and iy = 400. At zoom 0.75 this gives _tx = 150-450 = -300 and _ty =
            // -150.
            double ix = (at.X - _tx) / _z, iy = (at.Y - _ty) / _z; // punkt docelowy w px źródła
            _z = clampedZ;
            _tx = at.X - ix * _z; _ty = at.Y - iy * _z;
            Apply();
        }

        /// <summary>
        /// Every change to pan or zoom ends here. Apply clamps the state, pushes one scaled
        /// transform to each view, and syncs the slider.
        /// </summary>
        private void Apply()
        {
            Clamp();
            foreach (var (img, size) in _views)
            {
                // obrazek jest _w x _h w px kadru skalujemy do tego widoku osobną skalą
                double s = size / View;
                // For the 64 px preview, s = 64/300 ≈ 0.213. Scale and offset shrink by the same
                // factor, so the preview shows exactly the frame's square.
                img.RenderTransform = new CompositeTransform { ScaleX = _z * s, ScaleY = _z * s, TranslateX = _tx * s, TranslateY = _ty * s };
            }
            double pct = _z / _cover;
            if (Math.Abs(_zoom.Value - pct) > 1e-6) _zoom.Value = pct; // bez pętli zwrotnej z ValueChanged
        }

        private void OnPressed(object sender, PointerRoutedEventArgs e)
        {
            var p = (UIElement)sender;
            // Saves the start point and the current offsets for OnMoved.
            _dragging = true; _dragStart = e.GetCurrentPoint(p).Position; _dragTx = _tx; _dragTy = _ty;
            // Pointer capture keeps move and release events coming even when the cursor leaves the
            // canvas.
            p.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        private void OnMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_dragging) return;
            var pos = e.GetCurrentPoint((UIElement)sender).Position;
            // Clamp inside Apply stops the drag at the image edges.
            _tx = _dragTx + (pos.X - _dragStart.X);
            _ty = _dragTy + (pos.Y - _dragStart.Y);
            Apply();
            e.Handled = true;
        }

        private void OnReleased(object sender, PointerRoutedEventArgs e)
        {
            _dragging = false;
            ((UIElement)sender).ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        }

        private void OnWheel(object sender, PointerRoutedEventArgs e)
        {
            var pt = e.GetCurrentPoint((UIElement)sender);
            // Each wheel event is one step, whatever the size of its delta. Two steps up from
            // _cover give a zoom of 1.21 times _cover.
            double f = pt.Properties.MouseWheelDelta > 0 ? 1.10 : 1 / 1.10; // 10% na ząbek kółka
            // Zooms around the cursor position, so the spot under the pointer stays in place.
            ZoomAround(_z * f, pt.Position);
            e.Handled = true;
        }

        // --- zapis: kadr źródła jako JPEG 512 px (base64) ----------

        private async Task SaveAsync()
        {
            if (_busy) return;
            _busy = true; _save.IsEnabled = false;
            // The window closes only when encoding produced a result. On failure it stays open and
            // Save is enabled again.
            try { Result = await EncodeAsync(); if (Result != null) Close(); }
            finally { _busy = false; _save.IsEnabled = true; }
        }

        // Schodzimy z jakością, aż wynik zmieści się w limicie awatara.
        private async Task<string> EncodeAsync()
        {
            // Example with 1200x800 at _z = 0.375: ratio = 800 and the scale factor OutSide/ratio
            // = 0.64.
            double ratio = View / _z; // bok kadru w px źródła
            double ox = -_tx / _z, oy = -_ty / _z; // lewy górny róg kadru w px źródła
            // The encoder scales the whole image to outSide x outSideH and then cuts out a 512
            // square. With the example numbers, that is 768x512.
            uint outSide = Math.Max(OutSide, (uint)Math.Round(_w * (OutSide / ratio)));
            uint outSideH = Math.Max(OutSide, (uint)Math.Round(_h * (OutSide / ratio)));
            // Clamping keeps the 512 square inside the scaled image. In the example, ox = 200
            // gives offX = round(200*0.64) = 128, inside the range 0 to 256.
            uint offX = (uint)Math.Clamp(Math.Round(ox * (OutSide / ratio)), 0, outSide - OutSide);
            uint offY = (uint)Math.Clamp(Math.Round(oy * (OutSide / ratio)), 0, outSideH - OutSide);
            // Quality goes down step by step until the JPEG fits under MaxEncodedBytes.
            var qualities = new[] { 0.9, 0.82, 0.72, 0.6 };
            foreach (double quality in qualities)
            {
                try
                {
                    using var ms = new InMemoryRandomAccessStream();
                    var props = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(quality, global::Windows.Foundation.PropertyType.Single) } };
                    var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, ms, props);
                    // AlphaMode.Ignore is used because JPEG stores no alpha channel. Each try
                    // encodes from the same _pixels buffer.
                    enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, _w, _h, 96, 96, _pixels);
                    enc.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
                    enc.BitmapTransform.ScaledWidth = outSide;
                    enc.BitmapTransform.ScaledHeight = outSideH;
                    // Bounds are measured in the scaled image, after ScaledWidth and ScaledHeight
                    // are applied.
                    enc.BitmapTransform.Bounds = new BitmapBounds { X = offX, Y = offY, Width = OutSide, Height = OutSide };
                    await enc.FlushAsync();
                    var bytes = new byte[ms.Size];
                    ms.Seek(0);
                    await ms.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
                    // An exception in any try returns null at once, without trying the lower
                    // qualities.
                    if (bytes.Length <= MaxEncodedBytes) return Convert.ToBase64String(bytes);
                }
                catch { return null; }
            }
            return null; // nie zeszło poniżej limitu przy żadnej jakości
        }
    }
}

/*
 * Draws a live preview of the overlay crosshair on PreviewCanvas from the settings held on App,
 * and keeps the option panel's buttons and sections in step with the chosen shape. PaintPreview
 * clears the canvas and stops if the crosshair is off. It then tries the exact renderer and, if
 * that fails, builds WinUI shapes around a centre at (100, 100) shifted by the user offsets. For
 * every element a black or image shadow is added before the main element, using the offset and
 * opacity from OverlayPrefs.ShadowShift. Image shapes get their source from LoadPreviewImage,
 * which may add an outline frame and report how far it overhangs. The Mark* helpers use
 * HighlightShape to swap theme brushes on the selector buttons.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayView
{
    /// <summary>Redibuja el preview del crosshair.</summary>
    private void PaintPreview()
    {
        // Runs before any early return, so the code refresh happens even when the crosshair is
        // disabled.
        RefreshXhCode(false);
        // The canvas is rebuilt from scratch on each call; when App is missing or the crosshair is
        // off, it stays empty.
        PreviewCanvas.Children.Clear();
        App? A = Application.Current as App;
        if (A == null || !A.OverlayCrosshair) return;
        // Preview fiel al crosshair real.
        // Si falla por cualquier motivo, cae a la geometría WinUI de abajo.
        if (TryPaintRealPreview()) return;
        Windows.UI.Color col = ParseHex(OverlayPrefs.NormalizeColor(A.OverlayXhColor, "#2FEA15"));
        string shape = OverlayPrefs.NormalizeShape(A.OverlayXhShape);
        double size = A.OverlayXhSize;
        int gap = A.OverlayXhGap;
        int thick = A.OverlayXhThick;
        // The centre is fixed at 100,100 in preview pixels, and the offsets move it directly; for
        // example, OffX = -5 gives cx = 95.
        double cx = 100.0 + A.OverlayXhOffX;
        double cy = 100.0 + A.OverlayXhOffY;
        // Opacity is stored as 0–100; 80 becomes 0.8, and out-of-range values such as 150 clamp to
        // 1.0.
        double opac = Math.Clamp(A.OverlayXhOpacity / 100.0, 0.0, 1.0);
        SolidColorBrush brush = new(col) { Opacity = opac };
        PenLineCap cap = A.OverlayXhRoundLines ? PenLineCap.Round : PenLineCap.Flat;
        // Sombra: sombra propia de la forma, desplazada X/Y y opacity 0-100.
        OverlayPrefs.ShadowShift(A, out int shOx, out int shOy,
            out _, out int shOp);
        // Shadow alpha multiplies the shadow's own opacity by the crosshair opacity; shOp 50 with
        // opac 0.8 gives 255 × 0.5 × 0.8 = 102.
        byte shA = (byte)Math.Clamp((int)Math.Round(255.0 * (shOp / 100.0)
            * opac), 0, 255);
        SolidColorBrush shadow = new(Windows.UI.Color.FromArgb(shA, 0, 0, 0));

        // Both image modes return here even when the path is blank or the file is missing, leaving
        // only a cleared canvas.
        if (shape == "png" || shape == "custom")
        {
            // Una imagen o el lienzo del pincel.
            string? p = shape == "custom" ? A.OverlayXhCustom : A.OverlayXhPng;
            if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
            {
                // Image size is at least 1 px so a zero size slider still produces a visible
                // element.
                double outerPx = Math.Max(1, size);
                double pad = 0;
                ImageSource srcImg = LoadPreviewImage(A, shape, p,
                    (int)Math.Round(outerPx), out pad);
                // PNG: ancho/alto desde el toggle de escala (Toggles: PNG
                // "Mantener relación"). Paint: exacto, sin ningún ajuste.
                bool png = shape == "png";
                // Custom (paint) images always keep their aspect ratio and scale 1.0; only PNG
                // reads the per-axis scale percentages.
                bool keep = !png || A.OverlayXhPngKeep;
                double ox = png ? A.OverlayXhPngScaleX / 100.0 : 1.0;
                double oy = png ? (keep ? ox : A.OverlayXhPngScaleY / 100.0) : 1.0;
                // The frame overhang is added on both sides; size 40, ScaleX 150 with keep on and
                // pad 2 gives 40 × 1.5 + 4 = 64 px square.
                double w = Math.Max(1, outerPx * ox) + pad * 2.0;
                double h = Math.Max(1, outerPx * (keep ? ox : oy)) + pad * 2.0;
                // Fill is used only when the PNG aspect is unlocked, so the image stretches to
                // different width and height; otherwise Uniform preserves proportions.
                var stretch = (png && !keep) ? Stretch.Fill : Stretch.Uniform;
                if (A.OverlayXhShadow)
                {
                    // The image shadow is the same picture drawn with the shadow opacity and
                    // shifted, not a black silhouette, and its opacity is not multiplied by the
                    // crosshair opacity.
                    Image sh = new()
                    {
                        Width = w,
                        Height = h,
                        Opacity = shOp / 100.0,
                        Stretch = stretch,
                        Source = srcImg
                    };
                    Canvas.SetLeft(sh, cx - w / 2.0 + shOx);
                    Canvas.SetTop(sh, cy - h / 2.0 + shOy);
                    PreviewCanvas.Children.Add(sh);
                }
                Image im = new()
                {
                    Width = w,
                    Height = h,
                    Opacity = opac,
                    Stretch = stretch,
                    Source = srcImg
                };
                // Positions are top-left corners, so half the width and height are subtracted to
                // centre the image on cx, cy.
                Canvas.SetLeft(im, cx - w / 2.0);
                Canvas.SetTop(im, cy - h / 2.0);
                PreviewCanvas.Children.Add(im);
            }
            return;
        }
        if (shape == "dot")
        {
            // The dot diameter is 70% of size with a 4 px floor; size 10 gives 7, and size 4 gives
            // 4 rather than 2.8.
            double d = Math.Max(4.0, size * 0.7);
            Ellipse el = new() { Width = d, Height = d, Fill = brush };
            Canvas.SetLeft(el, cx - d / 2.0); Canvas.SetTop(el, cy - d / 2.0);
            PreviewCanvas.Children.Add(el);
            return;
        }
        if (shape == "circle")
        {
            // The ring diameter is 2.2 × size, for example 22 px at size 10, and it is drawn as a
            // stroke of the thickness setting.
            double d = size * 2.2;
            Ellipse el = new()
            {
                Width = d,
                Height = d,
                Stroke = brush,
                StrokeThickness = thick
            };
            Canvas.SetLeft(el, cx - d / 2.0); Canvas.SetTop(el, cy - d / 2.0);
            PreviewCanvas.Children.Add(el);
            // En el juego el centro del círculo también lleva punto.
            MaybePreviewDot(A, cx, cy, brush);
            return;
        }
        if (shape == "square")
        {
            // The half side is size plus gap, so gap enlarges the box instead of opening it; the
            // four calls draw top, bottom, left and right edges.
            double half = Math.Max(1.0, size + gap);
            Add(cx - half, cy - half, cx + half, cy - half);
            Add(cx - half, cy + half, cx + half, cy + half);
            Add(cx - half, cy - half, cx - half, cy + half);
            Add(cx + half, cy - half, cx + half, cy + half);
            MaybePreviewDot(A, cx, cy, brush);
            return;
        }
        if (shape == "quad")
        {
            double half = Math.Max(1.0, size + gap);
            // Each corner gets two segments of length seg running inward along the edges, forming
            // corner brackets instead of a closed box.
            double seg = Math.Max(4.0, size * 0.7);
            Add(cx - half, cy - half, cx - half + seg, cy - half);
            Add(cx - half, cy - half, cx - half, cy - half + seg);
            Add(cx + half, cy - half, cx + half - seg, cy - half);
            Add(cx + half, cy - half, cx + half, cy - half + seg);
            Add(cx - half, cy + half, cx - half + seg, cy + half);
            Add(cx - half, cy + half, cx - half, cy + half - seg);
            Add(cx + half, cy + half, cx + half - seg, cy + half);
            Add(cx + half, cy + half, cx + half, cy + half - seg);
            MaybePreviewDot(A, cx, cy, brush);
            return;
        }
        if (shape == "plus")
        {
            // Plus draws two unbroken lines through the centre and ignores gap.
            double outer = Math.Max(1.0, size);
            Add(cx - outer, cy, cx + outer, cy);
            Add(cx, cy - outer, cx, cy + outer);
        }
        else
        {
            // t: brazo superior ausente.
            Add(cx - size - gap, cy, cx - gap, cy);
            // Any shape not handled above is drawn as gapped arms here; each arm runs from gap to
            // size+gap from the centre, so gap 3 and size 8 put the right arm from cx+3 to cx+11.
            Add(cx + gap, cy, cx + size + gap, cy);
            if (shape != "t")
                Add(cx, cy - size - gap, cx, cy - gap);
            Add(cx, cy + gap, cx, cy + size + gap);
        }
        // The optional centre dot is added for plus, cross, t and every other shape reaching this
        // point.
        MaybePreviewDot(A, cx, cy, brush);
        return;

        // This local function captures brush, shadow, cap, thick and the shadow offsets from the
        // enclosing method. It is only reached after the App null check, which is what the
        // null-forgiving operator relies on.
        void Add(double x1, double y1, double x2, double y2)
        {
            // Sombra primero, línea encima, desplazada X/Y (opacity separada).
            if (A!.OverlayXhShadow)
                PreviewCanvas.Children.Add(new Line
                {
                    X1 = x1 + shOx,
                    Y1 = y1 + shOy,
                    X2 = x2 + shOx,
                    Y2 = y2 + shOy,
                    Stroke = shadow,
                    StrokeThickness = thick,
                    StrokeStartLineCap = cap,
                    StrokeEndLineCap = cap
                });
            PreviewCanvas.Children.Add(new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush,
                StrokeThickness = thick,
                StrokeStartLineCap = cap,
                StrokeEndLineCap = cap
            });
        }
    }

    /// <summary>Fuente del preview para un marco: la seta de trazo si está
    /// activa, si no el PNG escalado y, si falla, un BitmapImage.
    /// pad recibe el desborde de seta en px.</summary>
    private static ImageSource LoadPreviewImage(App app, string shape,
        string path, int size, out double pad)
    {
        // pad stays 0 unless a framed bitmap is actually produced and converted.
        pad = 0;
        // The outline frame applies only to the custom paint image; PNG crosshairs always take
        // mode 0.
        int mode = shape == "custom"
            ? OverlayPrefs.NormalizeOutlineMode(app.OverlayXhOutlineMode) : 0;
        if (mode != 0)
        {
            try
            {
                // The System.Drawing bitmap is disposed once framing ends; any exception in this
                // block drops to the plain raster path.
                using var bmp = new System.Drawing.Bitmap(path);
                int st = Math.Clamp(app.OverlayXhOutlineThick, 1, 4);
                // Full mode trims by the whole stroke; half mode uses half rounded up, with a
                // minimum of 1. For example, stroke 3 gives trim 3 in full mode and 2 in half
                // mode.
                int trim = mode == 2 ? Math.Max(1, (st + 1) / 2) : st;
                Windows.UI.Color oc = ParseHex(OverlayPrefs.NormalizeColor(
                    app.OverlayXhOutlineColor, "#08080A"));
                // The opacity 0–100 maps to alpha 0–255; 50 gives 127.5, which Math.Round rounds
                // to even as 128.
                int alpha = (int)Math.Round(2.55 * Math.Clamp(
                    app.OverlayXhOutlineOpac, 0, 100));
                using var framed = OverlayXhImage.Frame(bmp, size, trim,
                    System.Drawing.Color.FromArgb(alpha, oc.R, oc.G, oc.B));
                if (framed != null)
                {
                    // The caller grows each side of the image by this amount so the frame is not
                    // squeezed into the crosshair size.
                    pad = trim;
                    var srcFramed = XhPreviewImage.FromBitmap(framed);
                    if (srcFramed != null) return srcFramed;
                }
            }
            catch { /* seta falló → raster plano */ }
        }
        try
        {
            // This is the second attempt: a scaled decode capped at 512 px, skipped if it throws
            // or returns null.
            var src = XhPreviewImage.FromFile(path, 512);
            if (src != null) return src;
        }
        catch { }
        // Decode a resolución lógica (512px cubre un crosshair a pantalla
        // 4K con margen).
        BitmapImage bi = new();
        // This is the last resort; IgnoreImageCache makes WinUI reread the file, so edits saved
        // under the same path appear.
        BitmapDecodeHelper.ApplyLogicalDecode(bi, 512);
        bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bi.UriSource = new Uri(path, UriKind.Absolute);
        return bi;
    }

    private void MaybePreviewDot(App app, double cx, double cy,
        SolidColorBrush fill)
    {
        if (!app.OverlayXhDot) return;
        // The dot colour falls back to the main crosshair colour when its own colour is not valid,
        // and it copies the main brush's opacity.
        SolidColorBrush dotBrush = new(ParseHex(OverlayPrefs.NormalizeColor(
            app.OverlayXhDotColor, app.OverlayXhColor)))
        { Opacity = fill.Opacity };
        // The dot diameter has a 2 px floor.
        double d = Math.Max(2, app.OverlayXhDotSize);
        // Sombra del punto: misma geometría, desplazada + opacity.
        if (app.OverlayXhShadow)
        {
            OverlayPrefs.ShadowShift(app, out int shOx, out int shOy,
                out _, out int shOp);
            // Uses the same alpha formula as the line shadows: shadow opacity × crosshair opacity,
            // clamped to a byte.
            byte a = (byte)Math.Clamp((int)Math.Round(255.0 * shOp / 100.0
                * fill.Opacity), 0, 255);
            Microsoft.UI.Xaml.Shapes.Shape sm = DotMark(d,
                new SolidColorBrush(Windows.UI.Color.FromArgb(a, 0, 0, 0)),
                app);
            Canvas.SetLeft(sm, cx - d / 2.0 + shOx);
            Canvas.SetTop(sm, cy - d / 2.0 + shOy);
            PreviewCanvas.Children.Add(sm);
        }
        Microsoft.UI.Xaml.Shapes.Shape el = DotMark(d, dotBrush, app);
        Canvas.SetLeft(el, cx - d / 2.0); Canvas.SetTop(el, cy - d / 2.0);
        PreviewCanvas.Children.Add(el);
    }

    /// <summary>Marca de punto: círculo o, con Toggles "Round dot",
    /// cuadrado con esquinas configurables.</summary>
    private static Microsoft.UI.Xaml.Shapes.Shape DotMark(double d,
        Microsoft.UI.Xaml.Media.Brush fill, App app)
    {
        // With the round-dot toggle off, or a rounding of 45% or more, a plain circle is returned.
        // Otherwise a square is drawn whose corner radius is that percent of half the side; d 6 at
        // 20% gives r 0.6.
        if (!app.OverlayXhRoundDot || app.OverlayXhRoundPct >= 45)
            return new Ellipse { Width = d, Height = d, Fill = fill };
        double r = (d * 0.5) * app.OverlayXhRoundPct / 100.0;
        return new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = d,
            Height = d,
            RadiusX = r,
            RadiusY = r,
            Fill = fill
        };
    }

    private void MarkSkin(string skin)
    {
        if (HudThemeHost == null) return;
        // Rebuilds the theme list inside the host, wiring each entry to Skin_Click.
        OverlayHudThemeUi.Fill(HudThemeHost, skin, Skin_Click);
    }


    /// <summary>
    /// At most one button is highlighted; a shape string matching none of these leaves them all
    /// unhighlighted.
    /// </summary>
    private void MarkShape(string shape)
    {
        HighlightShape(ShapeCross, shape == "cross");
        HighlightShape(ShapePlus, shape == "plus");
        HighlightShape(ShapeDot, shape == "dot");
        HighlightShape(ShapeCircle, shape == "circle");
        HighlightShape(ShapeT, shape == "t");
        HighlightShape(ShapeCustom, shape == "custom");
        HighlightShape(ShapePng, shape == "png");
        HighlightShape(ShapeSquare, shape == "square");
        HighlightShape(ShapeQuad, shape == "quad");
        HighlightShape(ShapeValo, shape == "valo");
        HighlightShape(ShapeRing, shape == "ring");
        HighlightShape(ShapeScope, shape == "scope");
        HighlightShape(ShapeBracket, shape == "bracket");
        HighlightShape(ShapeChevron, shape == "chevron");
        HighlightShape(ShapeTriangle, shape == "triangle");
    }

    private void ApplyShapeUi(string shape)
    {
        // Section visibility comes entirely from the per-shape flags returned by
        // OverlayPrefs.UiForShape.
        OverlayPrefs.OverlayXhUi ui = OverlayPrefs.UiForShape(shape);
        // The dot shape reuses the fill colour row but relabels it as dot colour.
        FillLabel.Text = (shape == "dot"
            ? "overlay_xh_dot_color".Get() : "overlay_xh_fill".Get());
        XhOptPng.Visibility = ui.Png ? Visibility.Visible : Visibility.Collapsed;
        XhOptPaint.Visibility = ui.Paint
            ? Visibility.Visible : Visibility.Collapsed;
        XhOptFill.Visibility = ui.Fill ? Visibility.Visible : Visibility.Collapsed;
        XhOptGap.Visibility = ui.Gap ? Visibility.Visible : Visibility.Collapsed;
        XhOptThick.Visibility = ui.Thick
            ? Visibility.Visible : Visibility.Collapsed;
        XhOptOutline.Visibility = ui.Outline
            ? Visibility.Visible : Visibility.Collapsed;
        XhOptDot.Visibility = ui.Dot ? Visibility.Visible : Visibility.Collapsed;
        XhOptRound.Visibility = ui.Round ? Visibility.Visible : Visibility.Collapsed;
        XhOptShadow.Visibility = ui.Shadow ? Visibility.Visible : Visibility.Collapsed;
        SizeLabel.Visibility = ui.Size ? Visibility.Visible : Visibility.Collapsed;
        // El StackPanel del slider oculta su etiqueta aparte.
        if (SizeSlider.Parent is UIElement panel)
            panel.Visibility = SizeLabel.Visibility;
        // Refreshed on every shape change so the paint-resolution buttons match the current custom
        // image.
        MarkPaintRes();
    }

    private void MarkPaintRes()
    {
        App? A = Application.Current as App;
        if (A == null) return;
        // Only a 64 grid selects the 64 button; any other result highlights 32.
        bool grid64 = lanneren.Engine.Windows.XhPaintWindow.GridFor(
            A.OverlayXhCustom) == 64;
        HighlightShape(PaintRes32, !grid64);
        HighlightShape(PaintRes64, grid64);
    }

    private void MarkOutline(int mode)
    {
        // Mode values match LoadPreviewImage: 0 is no outline, 1 is full-stroke trim, 2 is
        // half-stroke trim.
        HighlightShape(OutlineOff, mode == 0);
        HighlightShape(OutlineFull, mode == 1);
        HighlightShape(OutlineHalf, mode == 2);
    }

    private static void HighlightShape(Button btn, bool on)
    {
        // Opacity and border thickness are reset on every call so the selected and unselected
        // states differ only in brushes.
        btn.Opacity = 1.0;
        btn.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[
            on ? "SwAccSoftBrush" : "SwCardBrush"];
        btn.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[
            on ? "SwAccBrush" : "SwLineBrush"];
        btn.BorderThickness = new Thickness(1);
    }

    private static Windows.UI.Color ParseHex(string hex)
    {
        try
        {
            // Expects "#RRGGBB" and forces full alpha; a short or non-hex string throws, and the
            // catch returns the same green used as the default crosshair colour.
            return Windows.UI.Color.FromArgb(255,
                Convert.ToByte(hex.Substring(1, 2), 16),
                Convert.ToByte(hex.Substring(3, 2), 16),
                Convert.ToByte(hex.Substring(5, 2), 16));
        }
        catch
        {
            return Windows.UI.Color.FromArgb(255, 0x2F, 0xEA, 0x15);
        }
    }

    private void FaceitToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the details panel and swaps the chevron glyph to match the new state.
        bool open = FaceitDetails.Visibility != Visibility.Visible;
        FaceitDetails.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        FaceitChevron.Glyph = open ? "\uE70E" : "\uE70D";
    }
}

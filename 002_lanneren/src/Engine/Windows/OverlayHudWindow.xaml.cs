/*
 * Drives a small overlay window that shows either a metrics card with a crosshair or a text
 * notice, never both at once. ShowMetrics and ShowNotice switch between these two states by
 * toggling visibility. Each call re-reads user preferences from the running App, so changed
 * settings take effect on the next update. When Application.Current is not an App, every metric
 * section is shown and the crosshair is drawn with built-in defaults. The crosshair canvas is
 * cleared and rebuilt on every paint, so shapes never pile up across calls.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using WinRT.Interop;
using lanneren.Core;
using LangExtension = lanneren.Core.LangExtension;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>
/// Snapshot das metricas pro HUD Pro do overlay.
/// </summary>
public sealed class OverlayHudSnapshot
{
    /// <summary>
    /// Text fields default to a dash and label or shortcut fields to an empty string, so an unset
    /// value shows a dash rather than null, and FrameTimes defaults to an empty array.
    /// </summary>
    public bool SessionOn    { get; init; }
    public bool FpsIdle      { get; init; }
    public string Cpu        { get; init; } = "-";
    public string CpuClock   { get; init; } = "-";
    public string GpuClock   { get; init; } = "-";
    public string RamLoad    { get; init; } = "-";
    public string RamDelta   { get; init; } = "-";
    public string Gpu        { get; init; } = "-";
    public string CpuTemp    { get; init; } = "-";
    public string GpuTemp    { get; init; } = "-";
    public string Hz         { get; init; } = "-";
    public float[] FrameTimes { get; init; } = Array.Empty<float>();
    public string Suspend    { get; init; } = "-";
    public string Affinity   { get; init; } = "-";
    public string Flags      { get; init; } = "-";
    public string Fps        { get; init; } = "-";
    public string FpsLabel   { get; init; } = "";
    public string OneLow     { get; init; } = "-";
    public string OneLowLabel{ get; init; } = "";
    public string PointOneLow{ get; init; } = "-";
    public string PointOneLowLabel{ get; init; } = "";
    public string FrameMs    { get; init; } = "-";
    public string FrameMsLabel{ get; init; } = "";
    public string Avg        { get; init; } = "-";
    public string AvgLabel   { get; init; } = "";
    public string Limit      { get; init; } = "-";
    public string FpsShortcut{ get; init; } = "";
    public string FpsLiveShortcut{ get; init; } = "";
}

/// <summary>
/// Janela compacta do overlay: HUD Pro, hero FPS, crosshair nativo e card de notificacao.
/// </summary>
public sealed partial class OverlayHudWindow : AppWindowBase
{
    public OverlayHudWindow()
    {
        InitializeComponent();
        UseToastChrome(true);
        BrandText.Text              = LangExtension.Get("overlay_hud_pro", "SW PRO");
        CpuLabel.Text               = LangExtension.Get("overlay_hud_cpu", "CPU");
        RamLoadLabel.Text           = LangExtension.Get("overlay_hud_ram", "RAM");
        RamDeltaLabel.Text          = LangExtension.Get("overlay_hud_ram_delta", "session");
        FpsHeroHint.Text            = "FPS";
        NoticeTitle.Text            = LangExtension.Get("overlay_hud_pro", "SW PRO");
        // The lock on resize, maximize and minimize is applied only when the presenter is an
        // OverlappedPresenter; other presenters are left as they are.
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable   = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
        }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        // Paints the skin and crosshair once at construction, so the window looks right before the
        // first ShowMetrics call.
        ApplyLook();
    }

    public override void SafeDismiss()
    {
        // Hiding is attempted first and any exception is swallowed, so the base dismissal still
        // runs if hiding fails.
        try { WindowDwmHelper.HideWindow(this); } catch { }
        base.SafeDismiss();
    }

    /// <summary>Mostra/atualiza o HUD com metricas. Garante estar no HUD mode.</summary>
    public void ShowMetrics(OverlayHudSnapshot snap)
    {
        // The notice panel is collapsed before the card is shown, so a notice from ShowNotice is
        // replaced by the HUD on the next metrics update.
        NoticePanel.Visibility = Visibility.Collapsed;
        HudCard.Visibility     = Visibility.Visible;
        // Reapplies the skin on every update, so a skin change takes effect without reopening the
        // window.
        ApplyLook();
        var prefs = Application.Current as App;
        bool showFps = prefs?.OverlayShowFps ?? true;
        bool showCpu = prefs?.OverlayShowCpu ?? true;
        bool showRam = prefs?.OverlayShowRam ?? true;
        FpsHero.Visibility     = showFps ? Visibility.Visible : Visibility.Collapsed;
        FpsHeroHint.Visibility = showFps ? Visibility.Visible : Visibility.Collapsed;
        // The row stays visible while at least one of CPU or RAM is enabled and collapses only
        // when both are off.
        MetricsRow.Visibility  = (showCpu || showRam) ? Visibility.Visible : Visibility.Collapsed;
        CpuBox.Visibility      = showCpu ? Visibility.Visible : Visibility.Collapsed;
        RamBox.Visibility      = showRam ? Visibility.Visible : Visibility.Collapsed;
        // Only the FPS value gets a dash fallback for null or whitespace; the other values are
        // copied as given.
        FpsHero.Text   = string.IsNullOrWhiteSpace(snap.Fps) ? "-" : snap.Fps;
        SessionValue.Text = snap.SessionOn ? LangExtension.Get("overlay_hud_on", "ON") : LangExtension.Get("overlay_hud_off", "OFF");
        CpuValue.Text      = snap.Cpu;
        RamLoadValue.Text  = snap.RamLoad;
        RamDeltaValue.Text = snap.RamDelta;
        PaintCrosshair();
    }

    /// <summary>Mostra notificacao substituindo o HUD.</summary>
    public void ShowNotice(string body)
    {
        HudCard.Visibility   = Visibility.Collapsed;
        // Removing the crosshair shapes hides the crosshair while the notice is shown; the next
        // ShowMetrics or ApplyLook redraws it.
        CrosshairCanvas.Children.Clear();
        NoticePanel.Visibility = Visibility.Visible;
        NoticeBody.Text        = body;
    }

    /// <summary>Aplica a skin de cor selecionada pelo usuario no card do HUD.</summary>
    public void ApplyLook()
    {
        var prefs = Application.Current as App;
        var skin  = OverlayPrefs.NormalizeSkin(prefs?.OverlaySkin);
        var accent = SkinAccent(skin);
        // Fundo #141418 quase opaco; borda com o accent em alfa 80.
        var bg     = Color.FromArgb(230, 0x14, 0x14, 0x18);
        var border = Color.FromArgb(80, accent.R, accent.G, accent.B);
        HudCard.Background    = new SolidColorBrush(bg);
        HudCard.BorderBrush   = new SolidColorBrush(border);
        SessionValue.Foreground = new SolidColorBrush(accent);
        RamDeltaValue.Foreground = new SolidColorBrush(accent);
        FpsHero.Foreground      = new SolidColorBrush(Color.FromArgb(255, 0xF4, 0xF4, 0xF8));
        PaintCrosshair();
    }

    /// <summary>Desenha o crosshair nativo conforme prefs do usuario.</summary>
    private void PaintCrosshair()
    {
        CrosshairCanvas.Children.Clear();
        var prefs = Application.Current as App;
        // Drawing is skipped only when an App exists and has the crosshair turned off; with no App
        // the default crosshair is still drawn.
        if (prefs != null && !prefs.OverlayCrosshair) return;
        var color = ParseHex(OverlayPrefs.NormalizeColor(prefs?.OverlayXhColor, "#2FEA15"));
        var shape = OverlayPrefs.NormalizeShape(prefs?.OverlayXhShape);
        double size  = prefs?.OverlayXhSize      ?? 10;
        double gap   = prefs?.OverlayXhGap       ?? 3;
        double thick = prefs?.OverlayXhThick     ?? 2;
        double ox    = prefs?.OverlayXhOffX      ?? 0;
        double oy    = prefs?.OverlayXhOffY      ?? 0;
        // The center is the canvas midpoint shifted by the user offsets, so an offset of 5 on a
        // 100-wide canvas puts cx at 55.
        double cx    = CrosshairCanvas.Width  / 2 + ox;
        double cy    = CrosshairCanvas.Height / 2 + oy;
        var brush    = new SolidColorBrush(color);
        // Sombra escura por baixo para contraste independente do background do jogo.
        var shadow   = new SolidColorBrush(Color.FromArgb(220, 8, 8, 10));

        // Any shape other than "dot" or "circle" falls through to the line-based cross branch.
        if (shape == "dot")
        {
            // The diameter is 70 percent of size, with a floor of 4: size 10 gives 7, size 4 gives
            // 2.8, which is raised to 4. The shadow dot is 2 units wider.
            double d = Math.Max(4, size * 0.7);
            AddDot(cx, cy, d + 2, shadow, fill: true);
            AddDot(cx, cy, d,     brush,  fill: true);
        }
        else if (shape == "circle")
        {
            // The value is passed as the ellipse width and height, so size 10 gives a ring 22
            // units across. The shadow ring is 2 units thicker and sits underneath.
            double r = size * 2.2;
            AddRing(cx, cy, r, shadow, thick + 2);
            AddRing(cx, cy, r, brush,  thick);
        }
        else
        {
            double s = size, g = gap;
            // Each segment is drawn twice, a thicker shadow line first and the colored line on
            // top, so the shadow shows as an outline around it.
            void drawCross(double x1, double y1, double x2, double y2)
            {
                var under = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
                under.Stroke = shadow;
                under.StrokeThickness = thick + 2;
                under.StrokeEndLineCap = PenLineCap.Round;
                CrosshairCanvas.Children.Add(under);
                var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
                line.Stroke = brush;
                line.StrokeThickness = thick;
                line.StrokeEndLineCap = PenLineCap.Round;
                CrosshairCanvas.Children.Add(line);
            }
            // With size 10 and gap 3, the left arm runs from cx-13 to cx-3 and the right arm from
            // cx+3 to cx+13, leaving a 6-unit hole in the middle.
            drawCross(cx - s - g, cy,        cx - g,        cy);
            drawCross(cx + g,     cy,        cx + s + g,    cy);
            // The "t" shape drops only the top arm and keeps the other three.
            if (shape != "t") drawCross(cx, cy - s - g, cx, cy - g);
            drawCross(cx, cy + g,     cx,        cy + s + g);
            if (shape == "plus")
            {
                // The "plus" shape adds a 2-unit mark across the center in both directions,
                // filling the gap left by the arms.
                drawCross(cx - 1, cy,  cx + 1, cy);
                drawCross(cx,     cy - 1, cx,  cy + 1);
            }
        }
    }

    private void AddDot(double cx, double cy, double d, Brush brush, bool fill)
    {
        var e = new Ellipse { Width = d, Height = d };
        // When fill is false the ellipse has neither fill nor stroke, so nothing visible is drawn.
        e.Fill = fill ? brush : null;
        Canvas.SetLeft(e, cx - d / 2);
        Canvas.SetTop(e, cy - d / 2);
        CrosshairCanvas.Children.Add(e);
    }
    private void AddRing(double cx, double cy, double d, Brush brush, double thick)
    {
        // Like AddDot, this centers the ellipse on cx and cy by shifting it half its width and
        // height, but it draws only the outline.
        var e = new Ellipse { Width = d, Height = d };
        e.Stroke = brush;
        e.StrokeThickness = thick;
        e.Fill = null;
        Canvas.SetLeft(e, cx - d / 2);
        Canvas.SetTop(e, cy - d / 2);
        CrosshairCanvas.Children.Add(e);
    }

    /// <summary>
    /// Any skin name not matched here gets the last accent. NormalizeSkin runs before this in
    /// ApplyLook.
    /// </summary>
    private static Color SkinAccent(string skin) => skin switch
    {
        "magenta" => Color.FromArgb(255, 0xE8, 0x4D, 0xFF),
        "lime"    => Color.FromArgb(255, 0x2F, 0xEA, 0x15),
        "ice"     => Color.FromArgb(255, 0x7E, 0xCB, 0xFF),
        _         => Color.FromArgb(255, 0xC9, 0xA0, 0xFF),
    };

    /// <summary>
    /// Expects "#RRGGBB". A shorter string makes Substring throw and a non-hex digit makes Convert
    /// throw. Either way the catch returns the same color as the default passed to NormalizeColor.
    /// Alpha is always forced to 255.
    /// </summary>
    private static Color ParseHex(string hex)
    {
        try
        {
            byte r = Convert.ToByte(hex.Substring(1, 2), 16);
            byte g = Convert.ToByte(hex.Substring(3, 2), 16);
            byte b = Convert.ToByte(hex.Substring(5, 2), 16);
            return Color.FromArgb(255, r, g, b);
        }
        catch { return Color.FromArgb(255, 0x2F, 0xEA, 0x15); }
    }
}

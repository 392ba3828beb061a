namespace lanneren.Engine.Scale;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

public static class WindowScalingHelper
{
    /// <summary>
    /// Returns a uniform scale that fits a designW x designH layout inside the work area less a
    /// margin on each side; it never enlarges and never goes below 0.05. Non-positive design sizes
    /// give 1.0 with zero margin.
    /// </summary>
    public static double ComputeFitScale(double designW, double designH, out Rect workArea, out double margin, double preferredMargin = 40)
    {
        workArea = SystemParameters.WorkArea;
        if (designW <= 0 || designH <= 0)
        {
            margin = 0;
            return 1.0;
        }

        // адаптивная маржа: не больше 2% меньшей стороны рабочей области, либо preferredMargin
        margin = Math.Min(preferredMargin, Math.Min(workArea.Width, workArea.Height) * 0.02);
        // Worked example: on a 1920x1040 work area, 2% of 1040 is 20.8, so the margin is 20.8
        // (under the default 40 and above the 8 floor).
        margin = Math.Max(8, margin); // минимум 8 px чтобы не совсем рядом с краями

        // The floor of 1 keeps the divisor positive when the work area is smaller than twice the
        // margin.
        double availableW = Math.Max(1, workArea.Width - margin * 2);
        double availableH = Math.Max(1, workArea.Height - margin * 2);

        double scaleX = availableW / designW;
        double scaleY = availableH / designH;

        // не масштабируем выше 1.0 (никогда не увеличиваем)
        double scale = Math.Min(scaleX, scaleY);
        // Continuing the example, a 1200x1100 design gives min(1878.4/1200, 998.4/1100) =
        // 0.907..., which rounds down to 0.90.
        scale = Math.Min(scale, 1.0);

        // minimum sensible scale
        if (scale < 0.05) scale = 0.05;

        // round down to 0.01 steps
        return Math.Floor(scale * 100.0) / 100.0;
    }

    /// <summary>
    /// Scales content through LayoutTransform, then sizes the window to the scaled content plus
    /// margin and centres it in the work area.
    /// </summary>
    public static void ApplyScaleToWindow(Window window, FrameworkElement content, double designW, double designH,  double preferredMargin = 40)
    {
        var scale = ComputeFitScale(designW, designH, out var workArea, out var margin, preferredMargin);

        // установить ScaleTransform (создаём отдельный объект чтобы можно было анимировать потом)
        var st = new ScaleTransform(scale, scale);
        // LayoutTransform, unlike RenderTransform, takes part in measuring, so the window's layout
        // sees the reduced size.
        content.LayoutTransform = st;

        // если окно слишком большое, устанавливаем фиксированный размер так, чтобы content + margin помещался в WorkArea
        double scaledW = designW * scale;
        double scaledH = designH * scale;

        // целевой размер окна = масштабированный контент + маржа
        double targetW = scaledW + margin * 2;
        double targetH = scaledH + margin * 2;

        // если target больше рабочей области — уменьшаем
        targetW = Math.Min(targetW, workArea.Width);
        targetH = Math.Min(targetH, workArea.Height);

        // устанавливаем размер окна
        window.SizeToContent = SizeToContent.Manual;
        window.Width = targetW;
        window.Height = targetH;

        // позиционируем по центру рабочей области
        window.Left = workArea.Left + (workArea.Width - targetW) / 2.0;
        window.Top = workArea.Top + (workArea.Height - targetH) / 2.0;

        // финальная проверка — вдруг окно всё ещё выходит за экран (например на очень маленьком экране)
        ClampToWorkArea(window, workArea);
    }

    /// <summary>
    /// Width and Height are clamped before the right and bottom checks, so pulling Left or Top back
    /// can never push the opposite edge off the work area.
    /// </summary>
    private static void ClampToWorkArea(Window window, Rect workArea)
    {
        if (window.Left < workArea.Left) window.Left = workArea.Left;
        if (window.Top < workArea.Top) window.Top = workArea.Top;
        if (window.Width > workArea.Width) window.Width = workArea.Width;
        if (window.Height > workArea.Height) window.Height = workArea.Height;

        // если после сдвига справа/снизу выходит за WorkArea — сместим назад
        if (window.Left + window.Width > workArea.Right) window.Left = workArea.Right - window.Width;
        if (window.Top + window.Height > workArea.Bottom) window.Top = workArea.Bottom - window.Height;
    }

    // Утилита: ждать, пока контент появится в визуальном дереве и получит актуальные размеры.
    // Вызывать из Window_Loaded.
    public static void WaitAndFitWindowToContent(Scale.Window1 window, FrameworkElement content, double designW, double designH, double preferredMargin = 40)
    {
        if (content == null) return;

        // Если элемент ещё не загружен — подпишемся, если уже загружен — сразу выполняем
        if (!content.IsLoaded)
        {
            RoutedEventHandler handler = null;
            handler = (s, e) =>
            {
                content.Loaded -= handler;
                // подождать, пока layout точно закончит обновления
                ScheduleFitAfterLayout(window, content, designW, designH, preferredMargin);
            };
            content.Loaded += handler;
        }
        else
        {
            ScheduleFitAfterLayout(window, content, designW, designH, preferredMargin);
        }
    }

    /// <summary>
    /// Fits once the pending layout pass has run, and again when the content reports a size change:
    /// a ScrollViewer waits for its first
    /// ScrollChanged or its child's SizeChanged, anything else waits for its own SizeChanged. Each
    /// handler detaches itself, so each one fits only once.
    /// </summary>
    public static void ScheduleFitAfterLayout(Scale.Window1 window, FrameworkElement content, double designW, double designH, double preferredMargin = 40)
    {
        if (content == null) return;

        DispatcherOperation op;

        // Loaded priority runs this after the pending layout pass, so the UpdateLayout calls work
        // on an arranged tree.
        op = content.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Если контент — ScrollViewer, ждём, пока его дочерний элемент получит итоговый размер
            if (content is ScrollViewer sv)
            {
                // With a ScrollViewer both ScrollChanged and the child's SizeChanged may fire, so
                // the fit can run twice.
                sv.ScrollChanged += Sv_SizeChanged;
                sv.UpdateLayout();
                // повторно форсируем вычисление размера дочернего элемента
                if (sv.Content is FrameworkElement fe)
                {
                    fe.UpdateLayout();
                    fe.SizeChanged += Fe_SizeChanged;
                }
            }
            else
            {
                content.UpdateLayout();
                content.SizeChanged += Content_SizeChanged;
            }

            // Layout may already be settled, in which case no size event follows, so fit now.
            FitWindowNow();
        }), System.Windows.Threading.DispatcherPriority.Loaded);

        void Content_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            content.SizeChanged -= Content_SizeChanged;
            FitWindowNow();
        }

        void Fe_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement fe)
                fe.SizeChanged -= Fe_SizeChanged;
            FitWindowNow();
        }

        void Sv_SizeChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (sender is ScrollViewer sv)
                sv.ScrollChanged -= Sv_SizeChanged;
            FitWindowNow();
        }
        
        // designW is a captured parameter, so raising it here carries into any later fit from the
        // same call.
        void FitWindowNow()
        {
            // Если дочерний элемент был ScrollViewer, измерим его фактическую желаемую ширину
            if (content is ScrollViewer sv && sv.Content is FrameworkElement fe)
            {
                double itemWidth = fe.ActualWidth > 0 ? fe.ActualWidth : fe.DesiredSize.Width;
                double verticalScrollBarWidth = SystemParameters.VerticalScrollBarWidth;
                double scrollPadding = (sv.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    ? verticalScrollBarWidth + 2 // + небольшой отступ
                    : 0;
                // даём немного запаса
                designW = Math.Max(designW, (int)Math.Ceiling(itemWidth + scrollPadding + preferredMargin * 2 + 20));
            }

            // Always fits window.winScroller, not the content passed in, so the content argument
            // only decides when the fit runs.
            WindowScalingHelper.ApplyScaleToWindow(window, window.winScroller, designW, designH, preferredMargin);
        }
    }
}

/*
 * Draws a row of donut gauges inside a host panel, one per drive letter, and animates them toward
 * disk figures read from Services.DiskVolumeProbe. The constructor builds one Platter per distinct
 * readable volume and snapshots its starting used and free bytes. RefreshFromOs sets new target
 * values, and Tick eases the displayed values toward those targets before redrawing through Apply.
 * The arc shows used space zoomed into a window just below the starting usage, so small changes
 * stay visible. The colour follows how full the whole disk is, and a badge fades in once more than
 * 512 KiB has been freed.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.UI;

namespace lanneren.Engine.Windows;

/// <summary>Radial donut bank: one platter per volume, with a freed-space badge.</summary>
internal sealed class DiskVolumeBank
{
    /// <summary>
    /// Outer diameter of each gauge grid; SetUsedArc derives the arc radius from it, e.g. (132 -
    /// 18) / 2 = 57.
    /// </summary>
    private const double PlatterSize = 132.0;

    private readonly Panel _host;
    private readonly List<Platter> _platters = new();
    /// <summary>
    /// Case-insensitive, so "c" and "C" yield a single platter.
    /// </summary>
    private readonly HashSet<string> _letters = new(StringComparer.OrdinalIgnoreCase);

    public DiskVolumeBank(Panel host, IReadOnlyList<string> letters)
    {
        _host = host;
        Build(letters);
    }

    /// <summary>Pull current used/free from the OS.</summary>
    public void RefreshFromOs()
    {
        foreach (var p in _platters)
        {
            // A null read leaves the previous targets and total in place, so a volume that cannot
            // be read keeps its last values.
            var v = Services.DiskVolumeProbe.ReadLetter(p.Letter);
            if (v != null)
            {
                p.TargetUsed = v.UsedBytes;
                p.TargetFree = v.FreeBytes;
                p.TotalBytes = v.TotalBytes;
            }
        }
    }

    public void Tick()
    {
        foreach (var p in _platters)
        {
            // Easing step: each tick closes 22% of the gap, so a 100 MB gap shrinks to 78 MB. Once
            // the gap is under 256 KiB (262144 bytes) the value snaps to the target so the
            // animation settles exactly.
            var du = p.TargetUsed - p.DisplayUsed;
            if (Math.Abs(du) < 262144) p.DisplayUsed = p.TargetUsed;
            else p.DisplayUsed += du * 0.22;

            var df = p.TargetFree - p.DisplayFree;
            if (Math.Abs(df) < 262144) p.DisplayFree = p.TargetFree;
            else p.DisplayFree += df * 0.22;
        }
        // Runs on every tick even when nothing moved, so the badge opacity keeps fading.
        Apply();
    }

    /// <summary>First platter's used, total and freed bytes.</summary>
    public (long UsedBytes, long TotalBytes, long FreedBytes) PrimaryLive()
    {
        // An empty bank reports all zeros.
        if (_platters.Count == 0) return (0, 0, 0);
        var p = _platters[0];
        // Only growth in free space since construction counts as freed; if free space shrank, this
        // reports 0 rather than a negative.
        long freed = p.StartFree < p.DisplayFree ? (long)(p.DisplayFree - p.StartFree) : 0;
        return ((long)p.DisplayUsed, p.TotalBytes, freed);
    }

    private void Build(IReadOnlyList<string> letters)
    {
        _host.Children.Clear();
        _platters.Clear();
        _letters.Clear();

        // A null or empty list falls back to the system letter alone.
        var list = letters is { Count: > 0 } ? letters : new[] { Services.DiskVolumeProbe.SystemLetter() };
        foreach (var letter in list)
        {
            var vol = Services.DiskVolumeProbe.ReadLetter(letter);
            // Duplicates are detected by the letter the probe returns, not the requested string.
            // Unreadable letters are skipped silently.
            if (vol == null || !_letters.Add(vol.Letter)) continue;
            var platter = CreatePlatter(vol);
            _host.Children.Add(platter.Root);
            _platters.Add(platter);
        }

        Apply();
    }

    private Platter CreatePlatter(Services.DiskVolumeInfo vol)
    {
        // The same brush instance is stored on the platter, so Apply recolours the arc in place
        // instead of replacing it.
        var accentBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 0xE0, 0x70, 0x70));
        var arc = new Microsoft.UI.Xaml.Shapes.Path
        {
            Stroke = accentBrush,
            StrokeThickness = 11,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = null,
            Stretch = Stretch.None
        };

        // Grid children stack in the order they are added. The arc goes after the dark 114-pixel
        // track ring so it draws over it, and the centre disc, letter and badge sit above the arc.
        var grid = new Grid { Width = PlatterSize, Height = PlatterSize };
        grid.Children.Add(Circle(PlatterSize, ColorHelper.FromArgb(255, 0x2A, 0x2A, 0x2A), ColorHelper.FromArgb(255, 0x5A, 0x5A, 0x5A), 2));
        grid.Children.Add(Circle(118, ColorHelper.FromArgb(255, 0x16, 0x16, 0x16), ColorHelper.FromArgb(255, 0x3A, 0x3A, 0x3A), 1));
        grid.Children.Add(Ring(96, ColorHelper.FromArgb(255, 0x33, 0x33, 0x33)));
        grid.Children.Add(Ring(72, ColorHelper.FromArgb(255, 0x30, 0x30, 0x30)));
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 114,
            Height = 114,
            Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 0x2B, 0x2B, 0x2B)),
            StrokeThickness = 11,
            Fill = null,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        grid.Children.Add(arc);
        grid.Children.Add(Circle(50, ColorHelper.FromArgb(255, 0x1C, 0x1C, 0x1C), ColorHelper.FromArgb(255, 0x4A, 0x4A, 0x4A), 1.4));

        TextBlock driveLetter = new()
        {
            Text = vol.Letter,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 0xF0, 0xF0, 0xF0)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(driveLetter);

        TextBlock freedLabel = new()
        {
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 0x2F, 0xEA, 0x15)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };

        // Starts fully transparent; Apply fades it in and out.
        Border freedBadge = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 18),
            Padding = new Thickness(8, 2, 8, 3),
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(ColorHelper.FromArgb(210, 0x10, 0x10, 0x10)),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(90, 0x2F, 0xEA, 0x15)),
            BorderThickness = new Thickness(1),
            Opacity = 0,
            Child = freedLabel
        };
        grid.Children.Add(freedBadge);

        StackPanel root = new()
        {
            Margin = new Thickness(10, 0, 10, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        root.Children.Add(grid);
        root.Children.Add(new TextBlock
        {
            Text = FormatSize(vol.TotalBytes),
            FontSize = 11,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 0xC8, 0xC8, 0xC8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        });

        // The zoom window is fixed once from the starting usage and never recomputed on refresh.
        var window = ZoomWindow(vol.UsedBytes);
        return new Platter
        {
            Root = root,
            UsedArc = arc,
            Brush = accentBrush,
            FreedLabel = freedLabel,
            FreedBadge = freedBadge,
            Letter = vol.Letter,
            TotalBytes = vol.TotalBytes,
            StartUsed = vol.UsedBytes,
            StartFree = vol.FreeBytes,
            DisplayUsed = vol.UsedBytes,
            TargetUsed = vol.UsedBytes,
            DisplayFree = vol.FreeBytes,
            TargetFree = vol.FreeBytes,
            WindowBytes = window
        };
    }

    private void Apply()
    {
        foreach (var p in _platters)
        {
            // Arc length uses the zoomed ratio, while the colour below uses the true used/total
            // ratio; a non-positive total counts as 0.
            double ratio = ZoomedRatio(p.DisplayUsed, p.StartUsed, p.WindowBytes);
            SetUsedArc(p.UsedArc, PlatterSize, ratio);
            p.Brush.Color = MixFill(p.TotalBytes <= 0 ? 0 : Math.Clamp(p.DisplayUsed / p.TotalBytes, 0, 1));

            // Same freed rule as PrimaryLive, so the badge and the reported figure agree.
            long freed = p.StartFree < p.DisplayFree ? (long)(p.DisplayFree - p.StartFree) : 0;
            double targetOpacity = freed > 512 * 1024 ? 1 : 0;
            if (targetOpacity > 0) p.FreedLabel.Text = "-" + Services.RamCleaner.FormatBytes(freed);
            // Opacity moves 22% toward 1 or 0 on each call and snaps to the target within 0.02.
            // The label text is cleared only once the badge is fully faded, so the text does not
            // vanish while it is still visible.
            double op = p.FreedBadge.Opacity;
            op += (targetOpacity - op) * 0.22;
            if (Math.Abs(targetOpacity - op) < 0.02) op = targetOpacity;
            p.FreedBadge.Opacity = op;
            if (op <= 0.02 && targetOpacity <= 0) p.FreedLabel.Text = "";
        }
    }

    private static void SetUsedArc(Microsoft.UI.Xaml.Shapes.Path path, double size, double ratio)
    {
        // Capped just below 1 because a full turn would put the start and end points in the same
        // place, where an arc segment draws nothing. Ratios under 1% remove the arc entirely.
        ratio = Math.Clamp(ratio, 0, 0.999);
        if (ratio < 0.01)
        {
            path.Data = null;
            return;
        }

        double cx = size / 2, cy = size / 2;
        double r = (size - 18) / 2;
        // The arc starts at 12 o'clock (-90°) and runs clockwise.
        double startAngle = -Math.PI / 2;
        double sweep = ratio * Math.PI * 2;
        double endAngle = startAngle + sweep;
        var start = new global::Windows.Foundation.Point(cx + r * Math.Cos(startAngle), cy + r * Math.Sin(startAngle));
        var end = new global::Windows.Foundation.Point(cx + r * Math.Cos(endAngle), cy + r * Math.Sin(endAngle));
        var fig = new Microsoft.UI.Xaml.Media.PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };
        // IsLargeArc must be set once the sweep passes half a circle, otherwise the segment takes
        // the short way round. For example, ratio 0.75 gives a 270° sweep, so it is true.
        fig.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
        {
            Point = end,
            Size = new global::Windows.Foundation.Size(r, r),
            SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
            IsLargeArc = sweep >= Math.PI,
            RotationAngle = 0
        });
        var geom = new Microsoft.UI.Xaml.Media.PathGeometry();
        geom.Figures.Add(fig);
        path.Data = geom;
    }

    private static Microsoft.UI.Xaml.Shapes.Ellipse Circle(double size, Color fill, Color stroke, double strokeWidth) =>
        new()
        {
            Width = size,
            Height = size,
            Fill = new SolidColorBrush(fill),
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = strokeWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

    private static Microsoft.UI.Xaml.Shapes.Ellipse Ring(double size, Color stroke) =>
        new()
        {
            Width = size,
            Height = size,
            Fill = null,
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = 1.2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// The baseline is startUsed minus window, so at start the ratio is 1 and the ring is full. For
    /// example, with startUsed at 200 GiB and a 4 GiB window, freeing 1 GiB gives (199 - 196) / 4 =
    /// 0.75. A non-positive window gives 0.
    /// </summary>
    private static double ZoomedRatio(double used, long startUsed, long window)
    {
        if (window <= 0) return 0;
        double baseline = startUsed - window;
        return Math.Clamp((used - baseline) / window, 0, 1);
    }

    /// <summary>
    /// Window is the larger of 4 GiB and 2% of starting usage, capped at the starting usage itself
    /// when that is positive, and never below 1. For example, 500 GiB used gives 10 GiB, and 1 GiB
    /// used gives 1 GiB.
    /// </summary>
    private static long ZoomWindow(long startUsed)
    {
        long w = Math.Max(4L << 30, startUsed / 50);
        if (startUsed > 0 && w > startUsed) w = startUsed;
        return Math.Max(w, 1);
    }

    private static string FormatSize(long bytes)
    {
        // Divides by 2^30 but labels the result GB. Values of 10 or more round to whole numbers,
        // e.g. "238 GB", and smaller ones keep one decimal, e.g. "7.5 GB".
        double gb = bytes / 1_073_741_824.0;
        return gb >= 10 ? $"{gb:0} GB" : $"{gb:0.0} GB";
    }

    private static Color MixFill(double usedRatio)
    {
        // Colour ramp: up to 30% used gives the pure green endpoint and 85% or more gives the red
        // endpoint, interpolated linearly per channel in between. For example, 57.5% used gives t
        // = 0.5.
        double t = Math.Clamp((usedRatio - 0.30) / 0.55, 0, 1);
        byte r = (byte)Math.Round(0x2F + t * (0xE0 - 0x2F));
        byte g = (byte)Math.Round(0xEA + t * (0x58 - 0xEA));
        byte b = (byte)Math.Round(0x15 + t * (0x50 - 0x15));
        return ColorHelper.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// Holds the visual elements together with three sets of byte values: Start (snapshot at
    /// build), Target (latest OS read) and Display (eased, and what is drawn).
    /// </summary>
    private sealed class Platter
    {
        required public FrameworkElement Root { get; init; }
        required public Microsoft.UI.Xaml.Shapes.Path UsedArc { get; init; }
        required public SolidColorBrush Brush { get; init; }
        required public TextBlock FreedLabel { get; init; }
        required public Border FreedBadge { get; init; }
        public required string Letter { get; init; } = "";
        /// <summary>
        /// Settable because RefreshFromOs overwrites it with each successful read.
        /// </summary>
        public long TotalBytes { get; set; }
        required public long StartUsed { get; init; }
        required public long StartFree { get; init; }
        public required long WindowBytes { get; init; }
        public double DisplayUsed { get; set; }
        public double TargetUsed { get; set; }
        public double DisplayFree { get; set; }
        public double TargetFree { get; set; }
    }
}

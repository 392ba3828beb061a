using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// The RAM clean graphic: a row of memory modules in the host panel, filled from the bottom with
    /// the used share of physical memory. SnapTo shows a reading at once, SetTarget sets the reading
    /// that Tick moves the fill towards (one step per animation frame).
    /// </summary>
    internal sealed class RamDimmBank
    {
        private const int ModuleCount = 4;
        private readonly Rectangle[] _fills = new Rectangle[ModuleCount];
        private readonly double _fillHeight;
        private readonly bool _horizontal;
        private double _shown;
        private double _target;

        public RamDimmBank(Panel host, double moduleWidth, double moduleHeight, bool horizontal)
        {
            _horizontal = horizontal;
            double w = horizontal ? moduleHeight : moduleWidth;
            double h = horizontal ? moduleWidth : moduleHeight;
            _fillHeight = horizontal ? w - 8 : h - 8;
            host.Children.Clear();
            for (int i = 0; i < ModuleCount; i++)
            {
                var fill = new Rectangle
                {
                    Fill = (Application.Current?.Resources.TryGetValue("SwAccBrush", out object b) == true ? b as Brush : null)
                           ?? new SolidColorBrush(ColorHelper.FromArgb(255, 91, 214, 79)),
                    RadiusX = 2,
                    RadiusY = 2,
                    HorizontalAlignment = horizontal ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
                    VerticalAlignment = horizontal ? VerticalAlignment.Stretch : VerticalAlignment.Bottom,
                };
                _fills[i] = fill;
                host.Children.Add(new Border
                {
                    Width = w,
                    Height = h,
                    Padding = new Thickness(4),
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(120, 160, 168, 180)),
                    Background = new SolidColorBrush(ColorHelper.FromArgb(40, 255, 255, 255)),
                    Child = fill,
                });
            }
            Apply();
        }

        /// <summary>Shows this reading at once.</summary>
        public void SnapTo(long usedBytes, long totalBytes)
        {
            _target = Share(usedBytes, totalBytes, _target);
            _shown = _target;
            Apply();
        }

        /// <summary>The reading the next ticks move towards.</summary>
        public void SetTarget(long usedBytes, long totalBytes) => _target = Share(usedBytes, totalBytes, _target);

        /// <summary>One animation frame: a fifth of the way to the target.</summary>
        public void Tick()
        {
            if (Math.Abs(_target - _shown) < 0.001) _shown = _target;
            else _shown += (_target - _shown) * 0.2;
            Apply();
        }

        private static double Share(long used, long total, double previous)
            => total > 0 ? Math.Clamp(used / (double)total, 0, 1) : previous;

        private void Apply()
        {
            double size = Math.Max(0, _fillHeight * _shown);
            foreach (var f in _fills)
            {
                if (_horizontal) f.Width = size;
                else f.Height = size;
            }
        }
    }
}

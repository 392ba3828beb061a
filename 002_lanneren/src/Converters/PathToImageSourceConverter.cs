/*
 * Turns a bound path string into an ImageSource. Paths ending in .ico give a frozen 16x16 bitmap
 * of the file's associated icon. Other paths that exist on disk are decoded by BitmapDecodeHelper
 * at the width given in the converter parameter. Empty input, a missing file or any exception
 * gives UnsetValue, so the binding falls back to its FallbackValue.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using lanneren.Core;
using DrawingIcon = System.Drawing.Icon;

namespace lanneren.Converters
{
    /// <summary>
    /// 将文件路径转换为 ImageSource 的转换器
    /// </summary>
    /// <remarks>
    /// ICO 通过关联图标句柄生成位图并 Freeze；其余类型交给 BitmapDecodeHelper 按参数给定的解码宽度加载。
    /// </remarks>
    public class PathToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string path) || string.IsNullOrEmpty(path))
                return DependencyProperty.UnsetValue;

            // A null or non-numeric parameter leaves decodePixelWidth at 0. For example, "64"
            // gives 64.
            int.TryParse(System.Convert.ToString(parameter, CultureInfo.InvariantCulture), out int decodePixelWidth);

            try
            {
                // The extension is lowercased so that ".ICO" also takes the icon branch.
                string ext = Path.GetExtension(path).ToLowerInvariant();

                // The icon branch runs before the File.Exists check, so a missing .ico relies on
                // the catch inside GetIconImage.
                if (ext == ".ico")
                    return GetIconImage(path);

                if (File.Exists(path))
                    return BitmapDecodeHelper.LoadFromFile(path, decodePixelWidth);
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }

            return DependencyProperty.UnsetValue;
        }

        private static object GetIconImage(string path)
        {
            try
            {
                using var icon = DrawingIcon.ExtractAssociatedIcon(path);
                // The bitmap is created while the Icon and its handle are still alive; the using
                // statement disposes the Icon afterwards. Freezing makes the source read-only so
                // it can be shared across threads.
                var source = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(16, 16));
                if (source.CanFreeze)
                    source.Freeze();
                return source;
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}

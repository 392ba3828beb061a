/*
 * Maps a sensor category name to a single text glyph for WPF data binding, in one direction only.
 * The input is lower-cased with the invariant culture before matching, so "CPU" and "cpu" get the
 * same glyph, and singular and plural forms of several categories share one. Any name that matches
 * no case falls back to a bullet.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace lanneren.SolvoVia.View.Controls
{
    public class SensorCategoryIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes the empty string, which matches no case and so
            // yields the default bullet; ToLowerInvariant keeps matching independent of the
            // current UI culture.
            string category = (value as string ?? string.Empty).ToLowerInvariant();

            // Different categories can deliberately share a glyph, so the output cannot be mapped
            // back to a unique category.
            return category switch
            {
                "all" => "\u25C6", // ◆
                "cpu" => "\u25A3", // ▣
                "gpu" => "\u25EB", // ◫
                "motherboard" => "\u25A7", // ▧
                "load" => "\u25D4", // ◔
                "loads" => "\u25D4", // ◔
                "clock" => "\u23F1", // ⏱
                "clocks" => "\u23F1", // ⏱
                "temperature" => "\u00B0", // °
                "temperatures" => "\u00B0", // °
                "fan" => "\u25CE", // ◎
                "fans" => "\u25CE", // ◎
                "rpm" => "\u25CE", // ◎
                "control" => "\u25C8", // ◈
                "controls" => "\u25C8", // ◈
                "flow" => "\u21AF", // ↯
                "voltage" => "\u2393", // ⎓
                "factor" => "\u00D7", // ×
                "power" => "\u26A1", // ⚡
                "current" => "\u2393", // ⎓
                "timespan" => "\u23F2", // ⏲
                "energy" => "\u26A1", // ⚡
                "level" => "\u25A4", // ▤
                "humidity" => "\uD83D\uDCA7", // 💧
                "noise" => "\u266A", // ♪
                "frequency" => "\u301C", // 〜
                "other" => "\u2022", // •
                "data" => "\u25A4", // ▤
                "smalldata" => "\u25A4", // ▤
                "memory" => "\u25A6", // ▦
                "percent" => "%",
                "timing" => "\u23F2", // ⏲
                "conductivity" => "\u2301", // ⌁
                "storage" => "\u25A8", // ▨
                "battery" => "\uD83D\uDD0B", // 🔋
                "hardware" => "\u2B21", // ⬡
                "network" => "\u21C4", // ⇄
                "throughput" => "\u21C5", // ⇅
                _ => "\u2022" // •
            };
        }

        /// <summary>
        /// Only source-to-target display is supported; a binding that tries to write a value back
        /// will get NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

/*
 * Formats benchmark details for display: drawing-path constants for icons, null-skipping helpers
 * that fill row lists and chip panels, unit suffixes, and the install progress text. Missing
 * values pass through as null or blank and are dropped rather than shown empty. Chips past a fixed
 * cap are only counted, not added.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services;
using lanneren.Services.Bench;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using WinMenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    private static partial class Icons
    {
        /// <summary>
        /// Each constant is path mini-language on a 24-unit grid; arcs end 0.01 right of their
        /// start because an arc whose end equals its start draws nothing, so the offset yields a
        /// full circle.
        /// </summary>
        public const string Cpu = "M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9.5,3.5 V7 M14.5,3.5 V7 " +
                                  "M9.5,17 V20.5 M14.5,17 V20.5 M3.5,9.5 H7 M3.5,14.5 H7 M17,9.5 H20.5 M17,14.5 H20.5";
        public const string Ram = "M2.5,8 H21.5 V15 H2.5 Z M6,10.5 V12.5 M10,10.5 V12.5 M14,10.5 V12.5 " +
                                  "M18,10.5 V12.5 M5,15 V18 M9,15 V18 M15,15 V18 M19,15 V18";
        public const string Gpu = "M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M12,12 L20,7.5 M12,12 L4,7.5 M12,12 V21";
        public const string Web = "M12,4.5 A7.5,7.5 0 1 0 12.01,4.5 Z M12,2 V7 M12,17 V22 M2,12 H7 M17,12 H22 " +
                                  "M12,11 A1,1 0 1 0 12.01,11 Z";
        public const string Pulse = "M3,12 H7 L9,8.5 L12,16 L15,10.5 L17,12 H21";
        public const string Shield = "M12,3 L20,6 V12 C20,16.5 16.5,20 12,21 C7.5,20 4,16.5 4,12 V6 Z";
        public const string Clock = "M12,4.5 A7.5,7.5 0 1 0 12.01,4.5 Z M12,8 V12 L15,14";
        public const string Crosshair = "M12,3.5 A8.5,8.5 0 1 0 12.01,3.5 Z M12,8 A4,4 0 1 0 12.01,8 Z M12,10 A2,2 0 1 0 12.01,10 Z M12,0 V3 M12,21 V24 M0,12 H3 M21,12 H24";
        public const string FlyCam = "M3,7.5 H15 V16.5 H3 Z M15,10.5 L21,7.5 V16.5 L15,13.5 M6,10.5 H9";
        public const string Tree = "M12,2.5 L17.5,9.5 H14.5 L19,15.5 H5 L9.5,9.5 H6.5 Z M12,15.5 V21.5";
    }

    private static void AddField(string key, string? value, ref DetailsData d)
    {
        // Null, empty or whitespace values add no row, so unit helpers returning null drop a field
        // entirely.
        if (!string.IsNullOrWhiteSpace(value)) d.list.Add((T(key), value));
    }

    private void RenderInstallProgress(BenchDownloadProgress p)
    {
        if (p.Stage == "download")
        {
            InstallBar.IsIndeterminate = false;
            // The bar gets the done fraction: 40 of 100 bytes gives 0.4; an unknown total of zero
            // gives 0 instead of dividing by zero.
            InstallBar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            // Remaining bytes over current speed: (100 − 40) / 20 per second gives 3; with no
            // measured speed the estimate is 0.
            var eta = p.BytesPerSecond > 0 ? (p.Total - p.Done) / p.BytesPerSecond : 0;
            InstallProgressText.Text = Tf("progress_download", Mb(p.Done), Mb(p.Total),
                                          Mb(p.BytesPerSecond) + "/s", Clock(eta)) +
                                       (p.Streams > 1 ? "  ·  " + Tf("progress_streams", p.Streams) : "");
        }
        else
        {
            InstallBar.IsIndeterminate = true;
            // Any other stage has no measurable fraction, so the bar spins and the text key is
            // built from the stage name.
            InstallProgressText.Text = T("progress_" + p.Stage);
        }
    }

    /// <summary>
    /// 0.456 becomes "46" then "46 %", with a non-breaking space so the sign never wraps away.
    /// </summary>
    internal static string FmtPercent(double w) => (w * 100).ToString("0", Cul) + "\u00A0%";

    private static void FlagFromHw(string key, string label, ref DetailsData d)
    {
        // Only a JSON boolean adds a flag; a missing key or non-boolean value is skipped.
        if (d.hw[key] is JsonValue v && v.TryGetValue<bool>(out var b)) d.fw.Add(label + " " + (b ? T("on") : T("off")));
    }

    private static void AddExtra(string? text, ref HistChips h)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // At most six chips are shown; each further text only raises the overflow count.
        if (h.sp.Children.Count < 6) h.sp.Children.Add(Chip(text, "SwRowBrush", "SwMutedBrush"));
        else h.extra++;
    }


    /// <summary>
    /// Null stays null so callers can skip the field.
    /// </summary>
    internal static string? Mhz(string? v) => v != null ? v + " MHz" : null;
    internal static string? Volt(string? v) => v != null ? v + " V" : null;
    internal static string? Watt(string? v) => v != null ? v + " W" : null;
    internal static string? Amp(string? v) => v != null ? v + " A" : null;
}

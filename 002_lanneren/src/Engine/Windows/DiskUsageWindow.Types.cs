/*
 * Searches a directory tree for its largest files on a background task and hands the result to the
 * UI thread, and declares the record and classes the window uses for map frames, saved layout
 * sizes and list rows. Each new search cancels the previous one through the shared _filesCts, so
 * only the latest search can store into _files. The list and breadcrumbs refresh only while the
 * largest tab is showing.
 */
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using Windows.Graphics;
using Windows.UI;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using RadioButton = Microsoft.UI.Xaml.Controls.RadioButton;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using WPoint = Windows.Foundation.Point;
using WRect = Windows.Foundation.Rect;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using PathGeometry = Microsoft.UI.Xaml.Media.PathGeometry;
using Color = Microsoft.UI.Colors;

namespace lanneren.Engine.Windows;

public sealed partial class DiskUsageWindow : AppWindowBase
{
    private void StartFilesScan(DiskDir root, bool[]? mask)
    {
        // Cancelling first makes a late-finishing older search fail its cancellation checks, so it
        // cannot overwrite the newer result.
        _filesCts?.Cancel();
        _files = null;
        // The local copy lets the continuation test its own token rather than whichever source
        // _filesCts holds later.
        var cts = _filesCts = new CancellationTokenSource();
        var query = SearchBox.Text;
        _ = Task.Run(() =>
            DiskUsageScanner.LargestFiles(root, FilesTabCount, mask, query, cts.Token), cts.Token)
            .ContinueWith(t =>
            {
                // Faulted, cancelled or superseded runs are dropped without reporting anything.
                if (!(t.IsCompletedSuccessfully && !cts.IsCancellationRequested)) return;
                lanneren.Core.Compat.UiDispatcher.BeginInvoke(() =>
                {
                    // Checked again on the UI thread, because the window may close or another
                    // search may start before the dispatched call runs.
                    if (_closed || cts.IsCancellationRequested || _result == null) return;
                    _files = t.Result;
                    if (_tab == "largest") { ShowList(); BuildCrumbs(); }
                });
            });
    }

    private sealed record Frame(int Epoch, DiskDir Root, int W, int H, byte[] Pixels, List<MapLabel> Labels);

    private sealed class LayoutPrefs
    {
        public double Lists { get; set; }
        public double Types { get; set; }
    }

    private sealed class DuRow : INotifyPropertyChanged
    {
        /// <summary>
        /// The accessors ignore handlers, so no change notification is ever raised.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }

        public DiskNode? Node { get; init; }
        /// <summary>
        /// The secondary line collapses when Sub is empty.
        /// </summary>
        public Visibility SubVisibility => Sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Brush? GlyphBrush { get; init; }
        public Brush? Swatch { get; init; }
        public Brush? BarBrush { get; init; }
        public double BarWidth { get; init; }
        public int Ext { get; init; } = -1;
        public string Name { get; init; } = "";
        public string Sub { get; init; } = "";
        public string Glyph { get; init; } = "";
        public string Percent { get; init; } = "";
        public string SizeText { get; init; } = "";
        public string FilesText { get; init; } = "";
        public string DateText { get; init; } = "";
        public string Tip { get; init; } = "";
    }
}

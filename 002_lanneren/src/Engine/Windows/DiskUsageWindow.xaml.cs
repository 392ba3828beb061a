/*
 * Declares the state behind a disk-usage window: a shell32 binding, tuning constants, treemap
 * bitmap and label state, the live listing drawn while a scan runs, scan and file-load
 * cancellation, back and forward navigation, and the current tab, filter, search and sort
 * settings. Only declarations and initial values appear here.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
using Path = System.IO.Path;
using Exception = System.Exception;
using WinRT.Interop;
using Windows.Win32.UI.Shell.Common;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using lanneren.Services;
using UIColor = Windows.UI.Color;

namespace lanneren.Engine.Windows;

public sealed partial class DiskUsageWindow : AppWindowBase
{
    /// <summary>
    /// Binds the Windows shell function that opens an object's Properties dialog; CharSet.Unicode
    /// passes both strings as UTF-16, so the wide version of the function is called.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(nint hwnd, uint type, string name, string page);

    private const double MinVisiblePx = 18;
    private const int MaxLabels = 140;

    // ====================================================================
    // Treemap
    // ====================================================================

    private DiskDir? _mapRoot;
    private DiskNode? _hover;

    private WriteableBitmap? _bitmap;
    private int _mapW, _mapH;
    /// <summary>
    /// The counter sits next to the task it belongs with, so a later render pass can be told apart
    /// from an earlier one.
    /// </summary>
    private int _renderEpoch;
    private Task? _renderTask;

    private DispatcherTimer? _resizeTimer;
    private List<MapLabel> _labels = new();
    private bool _animating;
    private const int FilesTabCount = 500;
    private const int ListCap = 2000;

    // ====================================================================
    // Convenience
    // ====================================================================

    private static string TabFoldersId;
    private static string TabFilesId;

    /// <summary>
    /// Holds seven glyph strings, so any index into this array must stay between 0 and 6.
    /// </summary>
    private static readonly string[] CategoryGlyphs = ["\uE8F1", "\uECA5", "\uE8D4", "\uE8A5", "\uE91E", "\uE838", "\uE7BE"];

    /// <summary>
    /// These readonly fields can be assigned only here or in a constructor; the references cannot
    /// change after that, though the list and dictionary can still be filled.
    /// </summary>
    private readonly bool _pl;
    private readonly string _cacheDir;
    private readonly List<Button> _driveButtons;
    private readonly Dictionary<int, SolidColorBrush> _extBrushes;

    // Fresh listing, drawn live while the scan is still running.
    private DiskDir? _liveFor;
    private List<DiskNode>? _liveItems;
    private int _liveEpoch;

    /// <summary>
    /// Scans and file loads have separate sources, so cancelling one does not cancel the other.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _filesCts;
    private Task? _scanTask;
    private Task? _cacheTask;
    private bool _cacheDirty;

    /// <summary>
    /// Starts as an empty progress object rather than null, so it can be read before any scan has
    /// run.
    /// </summary>
    private DiskScanProgress _progress = new();
    private DispatcherTimer? _progressTimer;
    private DispatcherTimer? _searchTimer;
    private readonly Stopwatch _scanClock = new();
    /// <summary>
    /// Both are stacks, so the folder pushed most recently is the first one popped.
    /// </summary>
    private readonly Stack<DiskDir> _back = new();
    private readonly Stack<DiskDir> _forward = new();

    // ====================================================================
    // Data state
    // ====================================================================

    private string _target;
    private DiskScanResult? _result;
    private DiskDir? _folder;
    private DiskNode? _selected;
    private List<DiskNode>? _files;
    private int _loadEpoch;
    private bool _busy;
    private bool _closed;

    private string _tab;
    private bool[]? _filterMask;
    private string _filterLabel;
    private string _typesMode;
    private string _search;
    private string _sortKey;
    /// <summary>
    /// Starts true, so descending is the default sort direction until it is changed.
    /// </summary>
    private bool _sortDesc = true;
    private bool _compact;
    private bool _proDenied;
    private bool _syncing;

    private Style? _tipStyle;
    private readonly SolidColorBrush Transparent = new(Colors.Transparent);
    private readonly SolidColorBrush IconInk = IconFactory.Ink(48);

    private double _typesWidth;
    private FrameworkElement? _dragSplitter;
    private double _dragStart;
    private double _dragOrigin;
}

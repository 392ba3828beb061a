// WinUI XAML compiler output of the first commit (Connect, GetBindingConnector), moved here from
// DiskUsageWindow.StaticInit.cs. It stays out of the build: the XAML compiler (off Windows stubs/XamlCompiler) makes
// them itself from DiskUsageWindow.xaml, whose elements carry the names and handlers wired here.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows
{
    public sealed partial class DiskUsageWindow
    {
        /// <summary>
        /// This member is part of the markup connection contract, so edits to it must keep the case
        /// numbering in step with the markup.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            // Each connectionId matches an element numbered in the window's markup. Editing the
            // markup can renumber the ids, so the cases here and the markup have to change
            // together. An id with no case is ignored, and the element is then neither stored nor
            // wired.
            switch (connectionId)
            {
                // The key handler is attached to the root border, so key presses not handled by
                // inner controls bubble up to it.
                case 2:
                    this.RootFrame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RootFrame)).KeyDown += this.Root_KeyDown;
                    break;
                // These rows only react to data context changes and take no taps. This id gets no
                // field because the template creates many instances, so there is no single element
                // to keep.
                case 3:
                    ((global::Microsoft.UI.Xaml.FrameworkElement)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target))).DataContextChanged += this.Row_DataContextChanged;
                    break;
                // Template rows of this kind also open items on double tap and show a menu on
                // right tap. The same handlers serve id 5, so they must read the row's data
                // context rather than assume which list the row came from.
                case 4:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)(element)).DataContextChanged += this.Row_DataContextChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)(element)).DoubleTapped += this.Row_DoubleTapped;
                    ((global::Microsoft.UI.Xaml.UIElement)(element)).RightTapped += this.Row_RightTapped;
                    break;
                }
                // This is the same wiring as id 4 for a second row template. Keep the two in step
                // when adding a row handler.
                case 5:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)(element)).DataContextChanged += this.Row_DataContextChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)(element)).DoubleTapped += this.Row_DoubleTapped;
                    ((global::Microsoft.UI.Xaml.UIElement)(element)).RightTapped += this.Row_RightTapped;
                    break;
                }
                case 6:
                    this.TitleBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                // A size change of the body grid is the hook for rebalancing ListsRow and MapRow
                // after the window is resized.
                case 7:
                    this.BodyGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target
                        );
                    ((global::Microsoft.UI.Xaml.FrameworkElement)(this.BodyGrid)).SizeChanged += this.Body_SizeChanged;
                    break;
                // ListsRow and MapRow are kept as fields so the row splitter can change their
                // heights directly.
                case 8:
                    this.ListsRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition
                        >(target);
                    break;
                case 9:
                    this.MapRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition
                        >(target);
                    break;
                case 10:
                    this.ListsGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid
                        >(target);
                    break;
                // The row splitter needs all six pointer events. Press starts the drag, move
                // resizes, release ends it. Capture-lost must end the drag too, or a drag broken
                // by focus loss would leave the splitter stuck in its dragging state.
                case 11:
                    this.RowSplitter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid
                        >(target);
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RowSplitter)).PointerPressed += this.Splitter_PointerPressed;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RowSplitter)).PointerMoved += this.Splitter_PointerMoved;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RowSplitter)).PointerReleased += this.Splitter_PointerReleased;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RowSplitter)).PointerEntered += this.Splitter_PointerEntered;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RowSplitter)).PointerExited += this.Splitter_PointerExited;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.RowSplitter)).PointerCaptureLost += this.Splitter_PointerCaptureLost;
                    break;
                case 12:
                    this.DetailWell = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                // DetailWell shows the current selection, and the buttons below act on that
                // selection.
                case 13:
                    this.DeselectButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DeselectButton)).Click += this.Deselect_Click;
                    break;
                case 14:
                    this.ExplorerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ExplorerButton)).Click += this.Explorer_Click;
                    break;
                case 15:
                    this.CopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.CopyButton)).Click += this.Copy_Click;
                    break;
                case 16:
                    this.MoreButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.MoreButton)).Click += this.More_Click;
                    break;
                // DeleteButtonText is kept apart from DeleteButton so the label can change without
                // replacing the button's content.
                case 17:
                    this.DeleteButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DeleteButton)).Click += this.Delete_Click;
                    break;
                case 18:
                    this.DeleteButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 19:
                    this.DetailName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 20:
                    this.DetailMeta = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 21:
                    this.DetailPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 22:
                    this.DetailGlyph = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon
                        >(target);
                    break;
                // All map input arrives through MapHost rather than the image or the canvases
                // above it. Elements layered over it must not take hit tests, or the taps,
                // hovering and wheel zoom below would stop firing.
                case 23:
                    this.MapHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target
                        );
                    ((global::Microsoft.UI.Xaml.FrameworkElement)(this.MapHost)).SizeChanged += this.MapHost_SizeChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.MapHost)).Tapped += this.Map_Tapped;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.MapHost)).DoubleTapped += this.Map_DoubleTapped;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.MapHost)).RightTapped += this.Map_RightTapped;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.MapHost)).PointerMoved += this.Map_PointerMoved;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.MapHost)).PointerExited += this.Map_PointerExited;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.MapHost)).PointerWheelChanged += this.Map_PointerWheelChanged;
                    break;
                // The clip geometry is stored on its own, so its rectangle can follow MapHost's
                // size when the map is zoomed or moved.
                case 24:
                    this.MapClip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RectangleGeometry
                        >(target);
                    break;
                case 25:
                    this.MapImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image
                        >(target);
                    break;
                // Labels and the overlay are separate canvases, so hover and selection shapes can
                // be redrawn without rebuilding the labels.
                case 26:
                    this.LabelsCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas
                        >(target);
                    break;
                case 27:
                    this.MapOverlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas
                        >(target);
                    break;
                case 28:
                    this.MapHoverChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 29:
                    this.MapHintChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 30:
                    this.MapEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                case 31:
                    this.ScanHud = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                case 32:
                    this.ScanHudTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 33:
                    this.ScanHudCount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 34:
                    this.ScanBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar
                        >(target);
                    break;
                case 35:
                    this.ScanHudPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 36:
                    this.MapEmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 37:
                    this.MapHintSmallPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                case 38:
                    this.MapHintText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 39:
                    this.MapHintClick = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 40:
                    this.MapHintWheel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 41:
                    this.MapHoverText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                // The four shade rectangles are kept apart from one another so each can be sized
                // around the selected cell.
                case 42:
                    this.ShadeTop = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                case 43:
                    this.ShadeBottom = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                case 44:
                    this.ShadeLeft = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                case 45:
                    this.ShadeRight = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                case 46:
                    this.HoverRect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                // The outer and inner selection rectangles are separate fields, so both must be
                // updated together to stay aligned.
                case 47:
                    this.MapSelectionOuter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                case 48:
                    this.MapSelection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle
                        >(target);
                    break;
                // MapTransform is kept as a field so zoom and pan can be set by code rather than
                // by layout.
                case 49:
                    this.MapTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.CompositeTransform
                        >(target);
                    break;
                case 50:
                    this.MapCrumbScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer
                        >(target);
                    break;
                // The zoom buttons have their own handlers, apart from the wheel handler on
                // MapHost.
                case 51:
                    this.ZoomOutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ZoomOutButton)).Click += this.ZoomOut_Click;
                    break;
                case 52:
                    this.ZoomInButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ZoomInButton)).Click += this.ZoomIn_Click;
                    break;
                case 53:
                    this.MapResetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.MapResetButton)).Click += this.MapReset_Click;
                    break;
                case 54:
                    this.MapResetText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 55:
                    this.MapCrumbPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                case 56:
                    this.RowSplitterLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                // TypesColumn is kept so the column splitter can resize the types card beside the
                // list card.
                case 57:
                    this.TypesColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition
                        >(target);
                    break;
                // A press on the list card is handled here, apart from the splitters, so pressing
                // the card itself can be told apart from a drag.
                case 58:
                    this.ListCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ListCard)).PointerPressed += this.ListCard_PointerPressed;
                    break;
                // The column splitter shares every handler with RowSplitter. Those handlers must
                // use the sender to choose which definition to resize.
                case 59:
                    this.ColSplitter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid
                        >(target);
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ColSplitter)).PointerPressed += this.Splitter_PointerPressed;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ColSplitter)).PointerMoved += this.Splitter_PointerMoved;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ColSplitter)).PointerReleased += this.Splitter_PointerReleased;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ColSplitter)).PointerEntered += this.Splitter_PointerEntered;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ColSplitter)).PointerExited += this.Splitter_PointerExited;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ColSplitter)).PointerCaptureLost += this.Splitter_PointerCaptureLost;
                    break;
                case 60:
                    this.TypesCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 61:
                    this.TypesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.TypesList)).SelectionChanged += this.TypesList_SelectionChanged;
                    break;
                case 62:
                    this.TypesClear = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.TypesClear)).Click += this.TypesClear_Click;
                    break;
                case 63:
                    this.TypesClearText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                // Both type mode radio buttons share one Click handler, so it has to check which
                // button raised the click.
                case 64:
                    this.TypesModeCat = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.TypesModeCat)).Click += this.TypesMode_Click;
                    break;
                case 65:
                    this.TypesModeExt = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.TypesModeExt)).Click += this.TypesMode_Click;
                    break;
                case 66:
                    this.TypesModeExtText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 67:
                    this.TypesModeCatText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 68:
                    this.ColSplitterLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 69:
                    this.HeaderGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target
                        );
                    break;
                // ItemsList gets its own key handler as well as the root's. A key it handles does
                // not reach Root_KeyDown.
                case 70:
                    this.ItemsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.ItemsList)).SelectionChanged += this.ItemsList_SelectionChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)(this.ItemsList)).KeyDown += this.ItemsList_KeyDown;
                    break;
                case 71:
                    this.ListEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                case 72:
                    this.ListLoading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing
                        >(target);
                    break;
                case 73:
                    this.ListEmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                // The header column definitions are stored so columns can be shown or hidden by
                // width when the list changes.
                case 74:
                    this.HeadColBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition
                        >(target);
                    break;
                case 75:
                    this.HeadColFiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition
                        >(target);
                    break;
                case 76:
                    this.HeadColDate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition
                        >(target);
                    break;
                // All four sort headers share Sort_Click, which has to tell the clicked column
                // from the sender.
                case 77:
                    this.SortName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SortName)).Click += this.Sort_Click;
                    break;
                case 78:
                    this.HeadShare = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 79:
                    this.SortSize = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SortSize)).Click += this.Sort_Click;
                    break;
                case 80:
                    this.SortFiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SortFiles)).Click += this.Sort_Click;
                    break;
                case 81:
                    this.SortDate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SortDate)).Click += this.Sort_Click;
                    break;
                case 82:
                    this.BackButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.BackButton)).Click += this.Back_Click;
                    break;
                case 83:
                    this.ForwardButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ForwardButton)).Click += this.Forward_Click;
                    break;
                case 84:
                    this.UpButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.UpButton)).Click += this.Up_Click;
                    break;
                case 85:
                    this.FilterChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 86:
                    this.FilterChipText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 87:
                    this.CrumbScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer
                        >(target);
                    break;
                case 88:
                    this.CrumbPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                // TextBox exposes TextChanged directly, so this subscription needs no cast, unlike
                // the others. The handler runs on every keystroke.
                case 89:
                    this.SearchBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox
                        >(target);
                    this.SearchBox.TextChanged += this.Search_TextChanged;
                    break;
                // The two list tabs share Tab_Click, which tells them apart by sender.
                case 90:
                    this.TabFolders = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.TabFolders)).Click += this.Tab_Click;
                    break;
                case 91:
                    this.TabLargest = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.TabLargest)).Click += this.Tab_Click;
                    break;
                case 92:
                    this.TabLargestText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 93:
                    this.TabFoldersText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                // A size change of the drives strip is the hook for laying out drive entries again
                // to fit the new width.
                case 94:
                    this.DrivesScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer
                        >(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)(this.DrivesScroll)).SizeChanged += this.Drives_SizeChanged;
                    break;
                case 95:
                    this.TargetText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 96:
                    this.ScanStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 97:
                    this.ScanButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ScanButton)).Click += this.Scan_Click;
                    break;
                case 98:
                    this.FolderButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.FolderButton)).Click += this.Folder_Click;
                    break;
                case 99:
                    this.FolderButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 100:
                    this.ScanGlyph = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon
                        >(target);
                    break;
                case 101:
                    this.ScanButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 102:
                    this.DrivesGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(
                        target);
                    break;
                case 103:
                    this.HeadIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 104:
                    this.ChipsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel
                        >(target);
                    break;
                case 105:
                    this.ChipFiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 106:
                    this.ChipDirs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 107:
                    this.ChipSize = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 108:
                    this.ChipTime = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border
                        >(target);
                    break;
                case 109:
                    this.StatTime = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 110:
                    this.StatSize = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 111:
                    this.StatDirs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 112:
                    this.StatFiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 113:
                    this.HeadHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 114:
                    this.HeadTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                case 115:
                    this.TitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock
                        >(target);
                    break;
                // The minimize button is wired but not stored as a field, so code cannot reach it
                // later.
                case 116:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target
                        ))).Click += this.Minimize_func;
                    break;
                // The maximize button and its glyph are stored so the icon can switch between
                // maximize and restore.
                case 117:
                    this.MaximizeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button
                        >(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.MaximizeButton)).Click += this.Maximize_Click;
                    break;
                // Like minimize, the close button is only wired to its handler and not kept as a
                // field.
                case 118:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target
                        ))).Click += this.Exit_func;
                    break;
                case 119:
                    this.MaximizeGlyph = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon
                        >(target);
                    break;
            }
            // This is set on every call, whichever id arrives. It marks the markup as connected,
            // and initialization checks it to avoid loading the markup twice.
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // No element here needs a binding connector, so every id returns null.
            return null;
        }

    }
}

/*
 * Localizes the disk usage window's texts, adapts its layout to the window width, and lets the
 * user drag two splitters whose sizes are stored in a JSON file in the cache directory. It also
 * handles keyboard shortcuts and the mouse side buttons, and builds one button per usable drive.
 * Choosing a drive or a folder goes through SetTarget, which stores _target and highlights the
 * matching drive button. OpenTargetAsync then loads a cached scan for that target or starts a new
 * one. The handlers share the window fields _typesWidth, _compact, _dragSplitter, _dragStart,
 * _dragOrigin, _driveButtons, _target, _busy and _result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows;

public sealed partial class DiskUsageWindow : AppWindowBase
{
    /// <summary>
    /// Every T call passes a Polish text and an English text. The window title is set in three
    /// places: the window title, the title bar text and the header.
    /// </summary>
    private void ApplyTexts()
    {
        var title = T("Analizator dysku", "Disk analyzer");
        Title = title;
        TitleText.Text = title;
        HeadTitle.Text = title;
        HeadHint.Text = T(
            "Znajdź, co zajmuje miejsce. Prawy przycisk: Kosz, usuń trwale, przenieś, Eksplorator. Mapa: kółko myszy przybliża, klik zaznacza, Esc odznacza.",
            "Find what takes up space. Right-click: Recycle Bin, delete permanently, move, Explorer. Map: mouse wheel zooms, click selects, Esc clears.");
        // The header title's tooltip repeats the hint, so the hint can still be read when
        // Body_SizeChanged collapses it on windows under 1000 px wide.
        SetTip(HeadTitle, HeadHint.Text);
        FolderButtonText.Text = T("Folder...", "Folder...");
        TabFoldersText.Text = T("Foldery", "Folders");
        TabLargestText.Text = T("Największe pliki", "Largest files");
        HeadShare.Text = T("Udział", "Share");
        TypesModeCatText.Text = T("Kategorie", "Categories");
        TypesModeExtText.Text = T("Rozszerzenia", "Extensions");
        TypesClearText.Text = T("Wszystkie", "All");
        DeleteButtonText.Text = T("Do Kosza", "Recycle");
        MapResetText.Text = T("Cały skan", "Whole scan");
        MapHintWheel.Text = T("Kółko myszy: przybliż / oddal", "Mouse wheel: zoom in / out");
        MapHintClick.Text = T("Klik: zaznacz · dwuklik: otwórz", "Click: select · double-click: open");
        MapHintText.Text = T("poniżej 1 MB", "under 1 MB");
        SetTip(MaximizeButton, T("Maksymalizuj (pełny ekran: F11)", "Maximize (full screen: F11)"));
        SearchBox.PlaceholderText = T("Szukaj po nazwie...", "Search by name...");
        MapEmptyText.Text = T(
            "Wybierz dysk albo folder i kliknij Skanuj. Tu pojawi się mapa: każdy kafelek to plik, większy kafelek to większy plik.",
            "Pick a drive or folder and click Scan. The map appears here: each tile is a file, a bigger tile is a bigger file.");
        SetTip(BackButton, T("Wstecz (Alt+←, boczny przycisk myszy)", "Back (Alt+←, mouse side button)"));
        SetTip(ForwardButton, T("Dalej (Alt+→)", "Forward (Alt+→)"));
        SetTip(UpButton, T("Folder wyżej (Backspace)", "Up one folder (Backspace)"));
        SetTip(ZoomOutButton, T("Mapa: oddal (kółko w dół)", "Map: zoom out (wheel down)"));
        SetTip(ZoomInButton, T("Mapa: przybliż do zaznaczonego (kółko w górę)", "Map: zoom in to selection (wheel up)"));
        SetTip(DeselectButton, T("Odznacz (Esc)", "Clear selection (Esc)"));
        SetTip(ExplorerButton, T("Pokaż w Eksploratorze (Ctrl+E)", "Show in Explorer (Ctrl+E)"));
        SetTip(CopyButton, T("Kopiuj ścieżkę (Ctrl+C)", "Copy path (Ctrl+C)"));
        SetTip(MoreButton, T("Więcej akcji", "More actions"));
        SetTip(ChipFiles, T("Pliki w skanie", "Files in the scan"));
        SetTip(ChipDirs, T("Foldery w skanie", "Folders in the scan"));
        SetTip(ChipSize, T("Łączny rozmiar", "Total size"));
        SetTip(ChipTime, T("Czas skanu", "Scan time"));
        SetTip(TabLargest, T("Największe pliki z całego skanu. Działa z wyszukiwaniem i filtrem typu.",
            "The largest files in the whole scan. Works with search and the type filter."));
        SetTip(RowSplitter, T("Przeciągnij, żeby zmienić wysokość listy i mapy", "Drag to resize the list and the map"));
        SetTip(ColSplitter, T("Przeciągnij, żeby zmienić szerokość typów plików", "Drag to resize file types"));
        // The sort headers and the scan button build their own texts, so they are refreshed here
        // as well.
        UpdateSortHeaders();
        UpdateScanButton();
        UiCursor.SizeNS(RowSplitter);
        UiCursor.SizeWE(ColSplitter);
    }

    private void UpdateScanButton()
    {
        // There are three states: while busy it reads Stop, with no result yet it reads Scan, and
        // with a loaded result it reads Scan again. It must be called again whenever _busy or
        // _result changes.
        ScanButtonText.Text = _busy
            ? T("Zatrzymaj", "Stop")
            : _result == null ? T("Skanuj", "Scan") : T("Skanuj ponownie", "Scan again");
        ScanGlyph.Glyph = _busy ? "\uE71A" : "\uE721";
        SetTip(ScanButton, T(
            "Cały dysk NTFS: szybki odczyt tablicy MFT (kilka do kilkunastu sekund). Folder albo inny dysk: zwykłe przechodzenie po folderach.",
            "A whole NTFS drive: fast MFT read (a few seconds). A folder or other drive: a normal folder walk."));
    }

    private void Body_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Elements are hidden in steps as the window narrows. At 950 px the hint and the time chip
        // are hidden, while the icon and the folders chip stay. Below 860 px all four are gone.
        var width = e.NewSize.Width;
        HeadHint.Visibility = width < 1000 ? Visibility.Collapsed : Visibility.Visible;
        HeadIcon.Visibility = width < 860 ? Visibility.Collapsed : Visibility.Visible;
        ChipTime.Visibility = width < 1060 ? Visibility.Collapsed : Visibility.Visible;
        ChipDirs.Visibility = width < 900 ? Visibility.Collapsed : Visibility.Visible;
        // The stored _typesWidth is clamped between 180 and 40% of the width. For width 1200 and a
        // stored 600, the column gets 480 and 720 px remain, so the list stays wide. _typesWidth
        // itself is not changed, so the preferred width comes back when the window grows.
        var types = Math.Clamp(_typesWidth, 180, Math.Max(180, width * 0.40));
        TypesColumn.Width = new GridLength(types);
        ApplyCompact(width - types < 700);
    }

    private void ApplyCompact(bool compact)
    {
        // The method returns early unless the mode really changes. The null template check makes
        // the first call always apply a template, whatever _compact started as.
        if (compact == _compact && ItemsList.ItemTemplate != null) return;
        _compact = compact;
        ItemsList.ItemTemplate = (DataTemplate)RootFrame.Resources[compact ? "DuItemCompact" : "DuItemWide"];
        // Compact mode gives the bar, files and date header columns zero width and hides their
        // labels, so the header matches the compact item template.
        HeadColBar.Width = new GridLength(compact ? 0 : 100);
        HeadColFiles.Width = new GridLength(compact ? 0 : 64);
        HeadColDate.Width = new GridLength(compact ? 0 : 80);
        var vis = compact ? Visibility.Collapsed : Visibility.Visible;
        HeadShare.Visibility = vis;
        SortFiles.Visibility = vis;
        SortDate.Visibility = vis;
    }

    #region Splitters

    /// <summary>Ślad pod kursorem nad szczelinami: zwykła linia splittera WinUI jest niewidzialna.</summary>
    private void Splitter_PointerEntered(object sender, PointerRoutedEventArgs e) =>
        SplitterLine(sender).Opacity = 0.55;

    /// <summary>
    /// While a drag is active the line is left visible. EndSplitterDrag hides it when the drag
    /// ends.
    /// </summary>
    private void Splitter_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (_dragSplitter == null) SplitterLine(sender).Opacity = 0;
    }

    /// <summary>
    /// Any sender other than RowSplitter maps to the column splitter's line.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border SplitterLine(object sender) =>
        ReferenceEquals(sender, RowSplitter) ? RowSplitterLine : ColSplitterLine;

    /// <summary>
    /// The drag start coordinate along the splitter's axis and the size at that moment are stored.
    /// Moves are computed from these two values, not from step-by-step deltas. Capturing the
    /// pointer keeps move events arriving after the pointer leaves the thin splitter.
    /// </summary>
    private void Splitter_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement splitter) return;
        _dragSplitter = splitter;
        var pos = e.GetCurrentPoint(BodyGrid).Position;
        if (ReferenceEquals(splitter, RowSplitter))
        {
            _dragStart = pos.Y;
            _dragOrigin = ListsGrid.ActualHeight;
        }
        else
        {
            _dragStart = pos.X;
            _dragOrigin = TypesColumn.ActualWidth;
        }
        splitter.CapturePointer(e.Pointer);
        SplitterLine(sender).Opacity = 1;
        e.Handled = true;
    }

    private void Splitter_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves are ignored unless this splitter started the current drag.
        if (_dragSplitter == null || !ReferenceEquals(sender, _dragSplitter)) return;
        var pos = e.GetCurrentPoint(BodyGrid).Position;
        if (ReferenceEquals(sender, RowSplitter))
        {
            // The lists height is clamped between 150 and total minus 170, so the map keeps at
            // least 170 px when there is room. With total 700 and origin 400, a 250 px drag down
            // gives 650, which is clamped to 530.
            var total = ListsGrid.ActualHeight + MapRow.ActualHeight;
            var lists = Math.Clamp(_dragOrigin + (pos.Y - _dragStart), 150, Math.Max(150, total - 170));
            ListsRow.Height = new GridLength(lists, GridUnitType.Pixel);
            // Once the lists have a height the map takes the rest.
            MapRow.Height = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            // The X delta is subtracted, so dragging left widens the types column. With origin 300
            // and a drag 50 px to the left, the width becomes 350. It is capped at half the body
            // width and uses the same 700 px compact threshold as Body_SizeChanged.
            var width = Math.Clamp(_dragOrigin - (pos.X - _dragStart), 180, Math.Max(180, BodyGrid.ActualWidth * 0.5));
            _typesWidth = width;
            TypesColumn.Width = new GridLength(width);
            ApplyCompact(BodyGrid.ActualWidth - width < 700);
        }
        e.Handled = true;
    }

    private void Splitter_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // The drag is ended before capture is released. If releasing capture raises
        // PointerCaptureLost, the null check in EndSplitterDrag makes that second call do nothing,
        // so the layout is saved once.
        EndSplitterDrag(sender);
        (sender as UIElement)?.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// If capture is lost without a release, the drag still ends and the layout is still saved.
    /// </summary>
    private void Splitter_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => EndSplitterDrag(sender);

    private void EndSplitterDrag(object sender)
    {
        if (_dragSplitter == null) return;
        _dragSplitter = null;
        SplitterLine(sender).Opacity = 0;
        // The layout is saved after every finished drag of either splitter.
        SaveLayout();
    }

    private string LayoutFile => Path.Combine(_cacheDir, "layout.json");

    private void LoadLayout()
    {
        try
        {
            // A missing file, unreadable JSON or any IO error all leave the layout as designed,
            // because the catch swallows the failure. The minimums checked below are the same 150
            // and 180 that the drag clamps use.
            if (!File.Exists(LayoutFile)) return;
            var prefs = JsonSerializer.Deserialize<LayoutPrefs>(File.ReadAllText(LayoutFile));
            if (prefs == null) return;
            // Sizes out of sane range fall back to the designed ones rather than breaking it.
            if (prefs.Lists >= 150)
            {
                ListsRow.Height = new GridLength(prefs.Lists, GridUnitType.Pixel);
                MapRow.Height = new GridLength(1, GridUnitType.Star);
            }
            if (prefs.Types >= 180)
            {
                _typesWidth = prefs.Types;
                TypesColumn.Width = new GridLength(prefs.Types);
            }
        }
        catch { }
    }

    /// <summary>
    /// The cache directory is created first so the write has a folder. Errors are swallowed, so a
    /// failed save never disturbs the drag that triggered it.
    /// </summary>
    private void SaveLayout()
    {
        try
        {
            Directory.CreateDirectory(_cacheDir);
            // Lists is written as 0 when the row is not sized in pixels. LoadLayout's check of 150
            // or more then skips it, so the star layout stays.
            var prefs = new LayoutPrefs
            {
                Lists = ListsRow.Height.IsAbsolute ? ListsRow.Height.Value : 0,
                Types = _typesWidth
            };
            File.WriteAllText(LayoutFile, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }

    #endregion

    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Alt is read from the keyboard state at the moment the key arrives, not from the event
        // arguments.
        var alt = IsDown(VirtualKey.Menu);
        switch (e.Key)
        {
            case VirtualKey.Escape:
                // Escape first leaves full screen. Only when the window is not full screen does it
                // clear the selection.
                if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                else ClearSelection();
                break;
            case VirtualKey.F11: ToggleFullscreen(); break;
            case VirtualKey.Left when alt: GoBack(); break;
            case VirtualKey.Right when alt: GoForward(); break;
            case VirtualKey.Add or (VirtualKey)187: ZoomIn_Click(this, new RoutedEventArgs()); break; // numpad + / main +
            case VirtualKey.Subtract or (VirtualKey)189: ZoomOut_Click(this, new RoutedEventArgs()); break; // numpad - / main -
            // Keys not listed here return without setting Handled, so other handlers still receive
            // them.
            default: return;
        }
        e.Handled = true;
    }

    private void ListCard_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Mouse side buttons, the way a browser does back and forward.
        var props = e.GetCurrentPoint(ListCard).Properties;
        // Only the two side buttons are handled. Every other button press passes through.
        if (props.IsXButton1Pressed) { GoBack(); e.Handled = true; }
        else if (props.IsXButton2Pressed) { GoForward(); e.Handled = true; }
    }

    /// <summary>
    /// The key counts as down when the Down flag bit is set in the key state.
    /// </summary>
    private static bool IsDown(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & global::Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    /// <summary>
    /// The drive buttons are rebuilt from scratch. Both the grid and _driveButtons are cleared,
    /// because LayoutDrives and SetTarget iterate that list.
    /// </summary>
    private void BuildDrives()
    {
        DrivesGrid.Children.Clear();
        _driveButtons.Clear();
        // Open on the folder the last scan ran over so the drive highlight and the
        // target line agree; a fresh install starts on the system drive.
        var last = DiskScanCache.LastTarget(_cacheDir);
        var selected = !string.IsNullOrEmpty(last) && Directory.Exists(last)
            ? last : Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        foreach (var drive in SafeDrives())
        {
            var root = drive.RootDirectory.FullName;
            // If reading the drive properties throws, total stays 0, so the bar shows no fill and
            // the space text is empty. Otherwise used is (total - free) / total clamped to 0–1:
            // 500 GB total with 100 GB free gives 0.8.
            long total = 0, free = -1;
            var label = "";
            try { total = drive.TotalSize; free = drive.AvailableFreeSpace; label = drive.VolumeLabel; } catch { }
            var used = total > 0 ? Math.Clamp((double)(total - free) / total, 0, 1) : 0;

            var grid = new Grid { ColumnSpacing = 9, RowSpacing = 2 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var icon = new FontIcon
            {
                Glyph = drive.DriveType == DriveType.Removable ? "\uE88E" : "\uEDA2",
                FontSize = 17, Foreground = Brush("SwAccHiBrush"), VerticalAlignment = VerticalAlignment.Center
            };
            // The icon spans the name and space rows. The third row holds the bar across both
            // columns.
            Grid.SetRowSpan(icon, 2);
            grid.Children.Add(icon);
            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12.5 };
            name.Inlines.Add(new Run { Text = root.TrimEnd('\\'), FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrWhiteSpace(label))
                name.Inlines.Add(new Run { Text = "  " + label, Foreground = Brush("SwMutedBrush") });
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            var space = new TextBlock
            {
                Text = total > 0 ? T(FormatBytes(free) + " wolne z " + FormatBytes(total), FormatBytes(free) + " free of " + FormatBytes(total)) : "",
                FontSize = 11,
                Foreground = Brush("SwMutedBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(space, 1);
            Grid.SetRow(space, 1);
            grid.Children.Add(space);
            // Kolorowy pasek zajętości: kolor ostrzegawczy gdy dysk jest prawie pełny.
            var bar = new Grid { Height = 4, Margin = new Thickness(0, 4, 0, 0) };
            // The two star columns are weighted by used and by 1 - used. The 0.001 floor keeps a
            // weight above zero on an empty or full drive. With used 0.8 they get 0.8* and 0.2*.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(used, 0.001), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - used, 0.001), GridUnitType.Star) });
            var track = new Border { CornerRadius = new CornerRadius(2), Background = Brush("SwCardHiBrush") };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            // The fill sets no column, so it sits in column 0 and takes the used share, over the
            // track that spans both columns. It switches to the warning brush at 90% full or more.
            bar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = Brush(used >= 0.9 ? "SwWarnBrush" : "SwAccBrush")
            });
            Grid.SetRow(bar, 2);
            Grid.SetColumnSpan(bar, 2);
            grid.Children.Add(bar);

            // Tag holds the root path; Drive_Click and SetTarget read it back.
            var button = new Button
            {
                Tag = root,
                Content = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0
            };
            if (StyleRes("SwBtn2") is Style style) button.Style = style;
            button.Padding = new Thickness(10, 7, 10, 7);
            button.Click += Drive_Click;
            SetTip(button, DriveTip(drive));
            DrivesGrid.Children.Add(button);
            _driveButtons.Add(button);
        }
        // The buttons are laid out at the current width, because Drives_SizeChanged only fires
        // when that width changes.
        LayoutDrives(DrivesScroll.ActualWidth);
        SetTarget(selected, updateButtons: true);
        // If the chosen target ends up empty, the first drive button's root is used instead.
        if (_target.Length == 0 && _driveButtons.Count > 0) SetTarget((string)_driveButtons[0].Tag, true);
    }

    /// <summary>
    /// Deselecting uses ClearValue, so the button falls back to its style's values rather than to
    /// fixed ones.
    /// </summary>
    private void MarkDrive(Button b, bool selected)
    {
        if (selected)
        {
            b.BorderBrush = Brush("SwAccBrush");
            b.BorderThickness = new Thickness(1.5);
            b.Background = Brush("SwAccSoftBrush");
        }
        else
        {
            b.ClearValue(Control.BorderBrushProperty);
            b.ClearValue(Control.BorderThicknessProperty);
            b.ClearValue(Control.BackgroundProperty);
        }
    }

    private void Drives_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutDrives(e.NewSize.Width);

    /// <summary>
    /// Układa dyski w siatkę zależną od szerokości wiersza.
    /// </summary>
    private void LayoutDrives(double width)
    {
        var count = _driveButtons.Count;
        if (count == 0 || width < 10) return;
        const double minWidth = 190;
        const double spacing = 6;
        // The expression reduces to width / 196, truncated and clamped to between 1 and the drive
        // count. At 800 px that gives 4, clamped to 3 when there are three drives. At 150 px it
        // gives 1.
        var columns = Math.Clamp((int)((width - spacing + spacing) / (minWidth + spacing)), 1, Math.Max(1, count));
        // Column definitions are rebuilt only when the column count changes. Rows are rebuilt on
        // every call.
        if (DrivesGrid.ColumnDefinitions.Count != columns)
        {
            DrivesGrid.ColumnDefinitions.Clear();
            for (var i = 0; i < columns; i++)
                DrivesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Rows use ceiling division: 5 drives in 3 columns gives 2 rows. Button i goes to row i /
        // columns and column i % columns, so button 4 lands in row 1, column 1.
        var rows = (count + columns - 1) / columns;
        DrivesGrid.RowDefinitions.Clear();
        for (var i = 0; i < rows; i++)
            DrivesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < count; i++)
        {
            Grid.SetRow(_driveButtons[i], i / columns);
            Grid.SetColumn(_driveButtons[i], i % columns);
        }
    }

    /// <summary>
    /// Only fixed and removable drives that are ready are kept. Each drive has its own try, so one
    /// drive that throws does not drop the others.
    /// </summary>
    private static List<DriveInfo> SafeDrives()
    {
        var result = new List<DriveInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try { if (d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady) result.Add(d); }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Returns -1 when the free space cannot be read.
    /// </summary>
    private static long SafeFree(DriveInfo d) { try { return d.AvailableFreeSpace; } catch { return -1; } }

    private string DriveTip(DriveInfo d)
    {
        try
        {
            // With no volume label the tooltip uses the drive name. Otherwise it uses the label
            // followed by the root in parentheses.
            var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.Name : d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")";
            var total = d.TotalSize;
            var free = d.AvailableFreeSpace;
            return T($"{label}, {d.DriveFormat}\nPojemność {FormatBytes(total)}, wolne {FormatBytes(free)}, zajęte {Pct(total - free, total)}",
                $"{label}, {d.DriveFormat}\nCapacity {FormatBytes(total)}, free {FormatBytes(free)}, used {Pct(total - free, total)}");
        }
        catch { return d.Name; }
    }

    private void Drive_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored during a scan. Clicking the current target again does nothing once a
        // result is loaded, using the same case-insensitive comparison as SetTarget.
        if (_busy || sender is not FrameworkElement el || el.Tag is not string path) return;
        if (string.Equals(path, _target, StringComparison.OrdinalIgnoreCase) && _result != null) return;
        SetTarget(path, true);
        // The open is started without awaiting it, so the click handler returns at once.
        _ = OpenTargetAsync(path);
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The dialog starts in the current target only if that folder still exists. Otherwise it
        // gets null.
        var picked = NativeFileDialog.PickFolder(
            WinRT.Interop.WindowNative.GetWindowHandle(this),
            T("Wybierz folder do skanu", "Pick a folder to scan"),
            Directory.Exists(_target) ? _target : null);
        // A cancelled dialog gives an empty or blank path, which changes nothing.
        if (string.IsNullOrWhiteSpace(picked)) return;
        SetTarget(picked, true);
        _ = OpenTargetAsync(picked);
    }

    private void SetTarget(string path, bool updateButtons)
    {
        _target = path;
        TargetText.Text = path;
        SetTip(TargetText, path);
        // With updateButtons false only the target text changes. A drive is highlighted only on an
        // exact case-insensitive match of its root, so a subfolder target highlights no drive.
        if (!updateButtons) return;
        foreach (var b in _driveButtons)
        {
            var tag = b.Tag as string;
            MarkDrive(b, tag != null && string.Equals(tag, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Od razu po wyborze dysku: wczytuje zapisany skan, a gdy go nie ma, zaraz skanuje sam.</summary>
    private async Task OpenTargetAsync(string target)
    {
        // ScanAsync is started without awaiting it, and only when no cached scan could be loaded.
        if (!await LoadCachedScanAsync(target))
            _ = ScanAsync();
    }

    private void Scan_Click(object sender, RoutedEventArgs e)
    {
        // While busy the same button acts as Stop. It signals _scanCts and shows a stopping status
        // instead of starting a second scan.
        if (_busy) { _scanCts?.Cancel(); ScanStatus.Text = T("Zatrzymuję...", "Stopping..."); return; }
        // The started scan is kept in _scanTask, unlike the scans that OpenTargetAsync starts.
        _scanTask = ScanAsync();
    }

    /// <summary>
    /// Saves the scan cache off the UI thread.
    /// </summary>
    private void SaveCacheInBackground(DiskScanResult result)
    {
        // _cacheDir is copied to a local before the lambda, so the background save uses the value
        // from the time of the call. The dirty flag is cleared before the save starts. The save is
        // passed CancellationToken.None, and its task is kept in _cacheTask.
        var dir = _cacheDir;
        _cacheDirty = false;
        _cacheTask = Task.Run(() => DiskScanCache.Save(dir, result, CancellationToken.None));
    }
}

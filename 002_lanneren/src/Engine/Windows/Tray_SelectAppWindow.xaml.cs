/*
 * Scans installed applications on a background thread and lets the user narrow them by source and
 * by text, then returns the picked entry through SelectedApp and DialogResult. The search box and
 * the source combo box both re-run ApplyFilter, which rebuilds the list from the full scan result.
 * Icons are resolved lazily: when a list row is realized for an app without a ready image file,
 * that app is queued once and resolved one at a time behind a semaphore. The result is then
 * written back to the app on the UI thread. Closing the window cancels pending icon work, and
 * selecting an app resolves its missing icon before the window closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows;

public sealed partial class Tray_SelectAppWindow : AppWindowBase
{
    /// <summary>
    /// Captured in the constructor on the UI thread; icon resolution resumes off that thread after
    /// ConfigureAwait(false), so IconPath updates are posted back through this queue.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcher;
    /// <summary>
    /// Created on first need and shared by every queued icon resolution; the Closed handler cancels
    /// and disposes it, which stops waiting and pending work.
    /// </summary>
    private CancellationTokenSource? _iconCts;
    /// <summary>
    /// "All" sits at index 0, is selected by default and turns off source filtering; every other
    /// entry is compared exactly with an app's SourceType.
    /// </summary>
    private static readonly List<string> AvailableSources = new()
    {
        "All","Steam", "Epic Games", "GOG Galaxy", "UWP Store", "Shell Folder", "Registry"
    };

    public InstalledAppInfo? SelectedApp { get; private set; }
    public bool? DialogResult { get; private set; }

    private List<InstalledAppInfo> _fullAppList = new();
    /// <summary>
    /// Used as a set of apps already queued for icon work, and the byte value is ignored. An entry
    /// is removed only on cancellation, an exception or a failed dispatch, so those apps can be
    /// retried when their row is realized again.
    /// </summary>
    private readonly ConcurrentDictionary<InstalledAppInfo, byte> _iconQueued = new();
    /// <summary>
    /// A count of one means only one icon resolution runs at a time, however many rows scroll into
    /// view.
    /// </summary>
    private readonly SemaphoreSlim _iconGate = new(1);
    public Tray_SelectAppWindow()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        _dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        SetTitleBar(TitleBar);
        SetSize(700, 700);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        SourceComboBox.ItemsSource = AvailableSources;
        SourceComboBox.SelectedIndex = 0;
        AppsListView.ContainerContentChanging += AppsListView_ContainerContentChanging;
        Closed += (_, _) =>
        {
            _iconCts?.Cancel();
            _iconCts?.Dispose();
            _iconCts = null;
        };
        // Starts with an empty filter, so the first ApplyFilter after loading shows every scanned
        // app.
        SearchTextBox.Text = "";
        LoadApplicationsAsync();
    }

    private void SourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter(SearchTextBox.Text);
    }

    /// <summary>
    /// ConfigureAwait(true) returns to the UI thread so the indicator and list can be updated; any
    /// scan exception leaves an empty list instead of failing the window.
    /// </summary>
    private async void LoadApplicationsAsync()
    {
        LoadingIndicator.Visibility = Visibility.Visible;
        try
        {
            _fullAppList = await Task.Run(InstalledAppScanner.GetInstalledApplications).ConfigureAwait(true);
        }
        catch
        {
            _fullAppList = new();
        }
        LoadingIndicator.Visibility = Visibility.Collapsed;
        ApplyFilter(SearchTextBox.Text);
    }

    private void ApplyFilter(string filterText)
    {
        if (_fullAppList == null) return;
        var textFilter = (filterText ?? string.Empty).Trim();
        var selectedSource = SourceComboBox.SelectedItem as string ?? "All";

        IEnumerable<InstalledAppInfo> query = _fullAppList;
        // With blank text and "All" the whole list is shown unfiltered. For example, text "steam"
        // with source "GOG Galaxy" keeps only apps whose name or install location contains
        // "steam", ignoring case, and whose SourceType is "GOG Galaxy".
        if (!string.IsNullOrWhiteSpace(textFilter) || selectedSource != "All")
        {
            query = _fullAppList.Where(app =>
            {
                if (app == null) return false;
                bool textMatch = string.IsNullOrWhiteSpace(textFilter)
                    || (app.DisplayName?.Contains(textFilter, System.StringComparison.OrdinalIgnoreCase) ?? false)
                    || (app.InstallLocation?.Contains(textFilter, System.StringComparison.OrdinalIgnoreCase) ?? false);
                bool sourceMatch = selectedSource == "All" || app.SourceType == selectedSource;
                return textMatch && sourceMatch;
            });
        }
        // ToList materializes the query, so the view gets a new list each time rather than a lazy
        // query over _fullAppList.
        AppsListView.ItemsSource = query.ToList();
    }

    private void SearchTextBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        ApplyFilter(SearchTextBox.Text);
    }

    private void AppsListView_ContainerContentChanging(Microsoft.UI.Xaml.Controls.ListViewBase sender,Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped; only rows being shown start icon work.
        if (args.InRecycleQueue)
            return;
        if (args.Item is not InstalledAppInfo app)
            return;
        if (HasReadyImagePath(app.IconPath))
            return;
        // TryAdd fails for an app already queued, so a row realized repeatedly while scrolling
        // starts only one resolution.
        if (!_iconQueued.TryAdd(app, 0))
            return;
        _iconCts ??= new CancellationTokenSource();
        _ = ResolveIconForListRowAsync(app, _iconCts.Token);
    }

    private async Task ResolveIconForListRowAsync(InstalledAppInfo app, CancellationToken ct)
    {
        try
        {
            // Cancellation while waiting for the gate drops the app from the queue; the gate was
            // not acquired, so it is not released.
            await _iconGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _iconQueued.TryRemove(app, out _);
            return;
        }
        string? iconPath;
        try
        {
            if (ct.IsCancellationRequested)
                return;
            // Checked again after the gate, since the icon may have become ready while this task
            // waited.
            if (HasReadyImagePath(app.IconPath))
                return;
            iconPath = await Task.Run(() => ResolveIconPath(app), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _iconQueued.TryRemove(app, out _);
            return;
        }
        catch
        {
            _iconQueued.TryRemove(app, out _);
            return;
        }
        finally
        {
            // Runs on every path after the gate was acquired, so a failing or cancelled resolution
            // does not block the tasks queued behind it.
            try { _iconGate.Release(); } catch { /* ignore */ }
        }
        if (string.IsNullOrWhiteSpace(iconPath) || ct.IsCancellationRequested)
            return;
        var readyPath = iconPath;
        // If the dispatcher refuses the work, the app is removed from the queue so a later row
        // realization can try again.
        if (!_dispatcher.TryEnqueue(() =>
        {
            if (ct.IsCancellationRequested)
                return;
            // Assigns only when the path differs, ignoring case, to avoid a redundant update.
            if (!string.Equals(app.IconPath, readyPath, System.StringComparison.OrdinalIgnoreCase))
                app.IconPath = readyPath;
        }))
            _iconQueued.TryRemove(app, out _);
    }

    /// <summary>
    /// Tries sources in order: an existing image file, a cached shell icon for the display name,
    /// extraction from an exe, lnk, dll or ico path, the shell icon for shell entries, then the
    /// install location, the package folder and finally the display-name lookup. Any exception
    /// yields null.
    /// </summary>
    private static string? ResolveIconPath(InstalledAppInfo app)
    {
        try
        {
            if (HasReadyImagePath(app.IconPath))
                return app.IconPath;
            if (!string.IsNullOrWhiteSpace(app.DisplayName))
            {
                var expected = TrayIconHelper.GetShellIconCachePath(app.DisplayName);
                if (File.Exists(expected))
                    return expected;
            }
            if (!string.IsNullOrWhiteSpace(app.IconPath)
                && (app.IconPath.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                    || app.IconPath.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase)
                    || app.IconPath.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase)
                    || app.IconPath.EndsWith(".ico", System.StringComparison.OrdinalIgnoreCase)))
            {
                var thumb = TrayShortcutIconHelper.TryCacheIconFromPath(app.IconPath);
                if (!string.IsNullOrWhiteSpace(thumb))
                    return thumb;
            }
            // Shell entries are recognized either by their source or by an install location
            // starting with "SHELL|".
            bool shell = app.SourceType == "Shell Folder"
                || (app.InstallLocation?.StartsWith("SHELL|", System.StringComparison.OrdinalIgnoreCase) ?? false);
            if (shell)
                return TrayIconHelper.GetAppIconPath(app.DisplayName);
            if (!string.IsNullOrWhiteSpace(app.InstallLocation)
                && (File.Exists(app.InstallLocation) || Directory.Exists(app.InstallLocation)))
                return TrayShortcutIconHelper.TryCacheIconFromPath(app.InstallLocation);
            if (!string.IsNullOrWhiteSpace(app.PackageFolder) && Directory.Exists(app.PackageFolder))
                return TrayShortcutIconHelper.TryCacheIconFromPath(app.PackageFolder);
            return TrayIconHelper.GetAppIconPath(app.DisplayName);
        }
        catch
        {
            return null;
        }
    }

    private static bool HasReadyImagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Surrounding whitespace and quotes are stripped, so a quoted path such as "C:\a\icon.PNG"
        // with a trailing space becomes C:\a\icon.PNG; its extension matches without regard to
        // case, and the file must exist.
        var t = path.Trim().Trim('"');
        if (!t.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
            && !t.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase)
            && !t.EndsWith(".jpeg", System.StringComparison.OrdinalIgnoreCase)
            && !t.EndsWith(".bmp", System.StringComparison.OrdinalIgnoreCase)
            && !t.EndsWith(".webp", System.StringComparison.OrdinalIgnoreCase))
            return false;
        return File.Exists(t);
    }

    /// <summary>
    /// Does nothing without a selection. The button is disabled so a second click cannot run while
    /// the icon resolves, and any exception closes the window with DialogResult false.
    /// </summary>
    private async void Select_Click(object sender, RoutedEventArgs e)
    {
        if (AppsListView.SelectedItem is InstalledAppInfo app)
        {
            if (sender is Button b)
                b.IsEnabled = false;
            try
            {
                if (!HasReadyImagePath(app.IconPath))
                {
                    var iconPath = await Task.Run(() => ResolveIconPath(app)).ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(iconPath))
                        app.IconPath = iconPath;
                }
                SelectedApp = app;
                DialogResult = true;
                Close();
            }
            catch
            {
                DialogResult = false;
                Close();
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void AppsListView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (AppsListView.SelectedItem != null)
        {
            // The sender here is the list view, not a Button, so no button is disabled on this
            // path.
            Select_Click(sender, e);
        }
    }
    private void Minimize_func(object sender, RoutedEventArgs e)
    {
        // Has no effect unless the window uses an overlapped presenter.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.Minimize();
        }
    }
    private void Exit_func(object sender, RoutedEventArgs e)
    {
        // Closing from the title bar is treated the same as Cancel and sets DialogResult to false.
        Cancel_Click(sender, e);
    }
}

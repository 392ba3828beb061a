/*
 * Supports a web overlay card with its page menu, settings panel, fast-download rows, start-page
 * search box and scale preview. Settings handlers write directly to OverlayWebPrefs. Mark and
 * folder edits go through ApplyMarksChange, so each prefs change is followed by RefreshAll and a
 * settings repaint. Each fast download is held in a FastJob: the download callback adds to its
 * byte counter and Paint reads that counter for the row. Privacy clearing and the download-folder
 * choice reach the browser profile only when AnyCore returns a core.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace lanneren.Views
{
    public sealed partial class OverlayWebCard : UserControl
    {
        // Rebuilt on every opening: private window, page tools, marks, history, settings.
        private void FillPageMenu(StackPanel panel, Flyout flyout)
        {
            // Clearing first stops entries from earlier openings from piling up in the same panel.
            panel.Children.Clear();
            panel.Children.Add(Act("overlay_web_private_new", flyout, WebBrowserWindow.OpenPrivate));
            // Find and Print rely on the active tab's WebView2 core, so they are offered only once
            // that core exists.
            if (Active()?.View?.CoreWebView2 != null)
            {
                panel.Children.Add(Head("overlay_web_page"));
                panel.Children.Add(Act("overlay_web_find", flyout, OpenFind));
                panel.Children.Add(Act("overlay_web_print", flyout, Print));
            }
            panel.Children.Add(Head("overlay_web_marks"));
            // Only top-level non-folder marks are listed; marks kept inside folders do not appear
            // in this menu.
            foreach (var mark in OverlayWebPrefs.Marks().Where(m => !m.IsFolder))
                panel.Children.Add(Link(mark, flyout));
            panel.Children.Add(Head("overlay_web_history"));
            var history = OverlayWebPrefs.History();
            // An empty history shows a placeholder line, and a long history is cut to its first 40
            // entries.
            if (history.Count == 0)
                panel.Children.Add(new TextBlock { Text = LangExtension.Get("overlay_web_history_empty", null), FontSize = 12, Foreground = Brush("SwDimBrush") });
            foreach (var entry in history.Take(40))
                panel.Children.Add(Link(entry, flyout));
            panel.Children.Add(new Border { Height = 1, Background = Brush("SwLineBrush"), Margin = new Thickness(0, 6, 0, 2) });
            panel.Children.Add(Act("overlay_web_settings", flyout, OpenSettings));
        }

        // ---- Settings: home page, search engine, lock mode ----------------
        private static void SaveHome(TextBox home) => OverlayWebPrefs.Home = home.Text.Trim();

        /// <summary>
        /// With no active tab the home page is saved as an empty string, and unlike SaveHome the
        /// text is not trimmed.
        /// </summary>
        private void UseCurrentAsHome(TextBox home)
        {
            home.Text = Active()?.Url ?? "";
            OverlayWebPrefs.Home = home.Text;
        }

        private static void PickEngine(ComboBox engine)
        {
            // SelectedIndex is -1 when nothing is chosen. Otherwise the index is used directly in
            // Engines, so the combo items must be in the same order.
            if (engine.SelectedIndex >= 0)
                OverlayWebPrefs.Engine = OverlayWebPrefs.Engines[engine.SelectedIndex].Item1;
        }

        private static void PickLockMode(ComboBox lockBox, string[] lockModes)
        {
            // The index maps into lockModes, so that array must match the combo's item order.
            if (lockBox.SelectedIndex >= 0)
                OverlayWebPrefs.LockMode = lockModes[lockBox.SelectedIndex];
        }

        private static void ForgetLockSites(Button forget)
        {
            OverlayWebPrefs.ClearLockSites();
            forget.Content = LangExtension.Get("overlay_web_cleared", "Cleared");
            // The button stays disabled until the settings panel is rebuilt.
            forget.IsEnabled = false;
        }

        private void ShowSettingsCategory(string key)
        {
            _settingsCat = key;
            PaintSettings();
            // Scrolls the settings back to the top without animation, so the new category starts
            // at its beginning.
            _settings.ChangeView(null, 0d, null, true);
        }

        // ---- Settings: marks and folders ----------------------------------
        private static int CountMarks(List<OverlayWebPrefs.Entry> nodes)
        {
            // Counts only marks, descending into folders without counting the folders. For
            // example, [mark, folder{mark, mark}] gives 3.
            int inside = 0;
            foreach (var node in nodes)
            {
                if (node.IsFolder) inside += CountMarks(node.Items);
                else inside++;
            }
            return inside;
        }

        /// <summary>
        /// The prefs change runs first, so the refresh and the settings repaint both read the
        /// updated marks.
        /// </summary>
        private void ApplyMarksChange(Action act)
        {
            act();
            RefreshAll();
            PaintSettings();
        }

        private void MoveFolderTo(string id, int to) => ApplyMarksChange(() => OverlayWebPrefs.MoveFolder(id, to));

        private void AskFolderName(Button rename, OverlayWebPrefs.Entry folder, string id)
            => AskName(rename, "overlay_web_folder_rename", folder.Title,
                name => ApplyMarksChange(() => OverlayWebPrefs.RenameFolder(id, name)));

        private void RemoveFolderRow(string id) => ApplyMarksChange(() => OverlayWebPrefs.RemoveFolder(id));

        private void MoveMarkTo(string url, string folderId) => ApplyMarksChange(() => OverlayWebPrefs.MoveToFolder(url, folderId));

        private void RemoveMarkRow(string url) => ApplyMarksChange(() => OverlayWebPrefs.RemoveMark(url));

        private static void HideThen(Flyout owner, Action act)
        {
            // The flyout is hidden before the action runs.
            owner.Hide();
            act();
        }

        // ---- Settings: privacy ----------------------------------------------
        private static async void ClearBrowsingData(Button button, bool ours, CoreWebView2BrowsingDataKinds kinds)
        {
            // The own history is cleared even when no WebView2 core is available.
            if (ours) OverlayWebPrefs.ClearHistory();
            var core = AnyCore();
            if (core == null)
            {
                // Without a core, only a request for browsing history alone counts as finished,
                // because the own clear covers it; other kinds need a live profile.
                button.Content = ours && kinds == CoreWebView2BrowsingDataKinds.BrowsingHistory
                    ? LangExtension.Get("overlay_web_cleared", "Cleared")
                    : LangExtension.Get("overlay_web_privacy_need_page", "Open any page first, then clear again.");
                return;
            }
            try
            {
                await core.Profile.ClearBrowsingDataAsync(kinds);
                button.Content = LangExtension.Get("overlay_web_cleared", "Cleared");
                CrashProbe.Line("OverlayWeb: cleared " + kinds.ToString());
            }
            catch (Exception e)
            {
                // A failure is shown to the user as the exception message on the button itself.
                button.Content = e.Message;
            }
        }

        private static void PinBrowserShortcuts(TextBlock status)
            => status.Text = ToolShortcut.CreateBrowserShortcuts(LangExtension.Get("overlay_web_window_title", "Browser"))
                ? LangExtension.Get("overlay_web_taskbar_done", "Done. Right-click the browser icon on the taskbar and choose \"Pin to taskbar\".")
                : LangExtension.Get("overlay_web_taskbar_failed", "Could not create the shortcuts.");

        // ---- Fast downloads -------------------------------------------------
        private sealed class FastJob
        {
            /// <summary>
            /// Cancel signals this source, and Run passes its token to the download.
            /// </summary>
            public CancellationTokenSource Cts;
            /// <summary>
            /// Written by the download callback through Interlocked.Add and read in Paint through
            /// Interlocked.Read, so the two sides may run on different threads.
            /// </summary>
            public long Got;
            public Stopwatch Clock;
            public ProgressBar Bar;
            public long Total;
            public TextBlock Text;
            public string Name;
            public Grid Row;
            public OverlayWebFastDownload.Request Request;
            public string Path;

            public void Cancel() => Cts.Cancel();

            public void Paint()
            {
                long got = Interlocked.Read(ref Got);
                // Speed stays 0 for the first 0.3 seconds to avoid wild early readings. Example:
                // 52428800 bytes after 10 s gives 5.0 MB/s.
                double speed = Clock.Elapsed.TotalSeconds > 0.3 ? got / 1048576d / Clock.Elapsed.TotalSeconds : 0d;
                // The bar value is per mille of Total. For example, 250 of 1000 bytes gives 250.
                // An unknown size (Total 0) leaves the bar at 0.
                Bar.Value = Total > 0 ? got * 1000d / Total : 0d;
                // The percentage uses integer division and truncates, and the connection count is
                // always shown as 4.
                Text.Text = string.Format(LangExtension.Get("overlay_web_fast_progress", "{0} - {1}% · {2:0.0} MB/s · {3} connections"),
                    Name, Total > 0 ? got * 100 / Total : 0L, speed, 4);
            }

            public Task<string> Run()
                => OverlayWebFastDownload.DownloadAsync(Request, Path, Total, n => Interlocked.Add(ref Got, n), Cts.Token);
        }

        private void RemoveFastRow(Grid row)
        {
            _fastBar.Children.Remove(row);
            // The fast-download strip collapses once its last row is gone.
            if (_fastBar.Children.Count == 0) _fastBar.Visibility = Visibility.Collapsed;
        }

        private void OpenFastResult(FastJob job, string final)
        {
            // The row is removed once the file has been launched.
            Launch(final);
            RemoveFastRow(job.Row);
        }

        private void ShowFastResult(FastJob job, string final)
        {
            ExplorerFolder.TryOpen(final);
            RemoveFastRow(job.Row);
        }

        // ---- Settings: download folder ------------------------------------
        private static async Task<string> PickDownloadFolder(TextBlock path, string current)
        {
            // A cancelled or blank pick returns the current folder and changes nothing.
            var (ok, picked) = await FolderBrowserDialogHelper.PickFolderAsync(LangExtension.Get("overlay_web_downloads_pick", null), current);
            if (!ok || string.IsNullOrWhiteSpace(picked)) return current;
            OverlayWebPrefs.DownloadFolder = picked;
            var core = AnyCore();
            // Also updates the live profile when a core exists, so new downloads use the folder
            // straight away.
            if (core != null) core.Profile.DefaultDownloadFolderPath = picked;
            path.Text = picked;
            ToolTipService.SetToolTip(path, picked);
            return picked;
        }

        private static void OpenDownloadFolder(Flyout owner, string current)
        {
            owner?.Hide();
            ExplorerFolder.TryOpen(current);
        }

        private void OpenEntry(Flyout owner, OverlayWebPrefs.Entry entry)
        {
            owner?.Hide();
            Navigate(entry.Url);
        }

        // ---- Start page search box ----------------------------------------
        private void SearchKeyDown(TextBox search, KeyRoutedEventArgs e)
        {
            // Only Enter with non-blank text navigates, and only then is the key marked handled.
            if (e.Key != VirtualKey.Enter || search.Text.Trim().Length == 0) return;
            e.Handled = true;
            // The raw text goes to OverlayWebPrefs.Resolve, which turns it into the URL to open.
            Navigate(OverlayWebPrefs.Resolve(search.Text));
        }

        private static void MarkSearchFocus(Border searchBox, bool focused)
            => searchBox.BorderBrush = Brush(focused ? "SwAccBrush" : "SwLineBrush");

        /// <summary>
        /// Queued onto the control's dispatcher, so callers may report install state from a
        /// background thread.
        /// </summary>
        private void PostInstallState(TextBlock state, string text)
            => DispatcherQueue.TryEnqueue(() => state.Text = text);

        // ---- Settings: scale preview ----------------------------------------
        private static void PaintScalePreview(Slider slider, Border fill, ComboBox anchorBox, string[] anchors, TextBlock label)
        {
            // The preview box is 24 px at 100%, placed inside a 13 px pad. For example, a slider
            // at 50 gives a 12 px fill.
            double scale = slider.Value / 100d;
            fill.Width = 24d * scale;
            fill.Height = 24d * scale;
            // With no anchor selected, the first anchor is used.
            string anchor = anchors[Math.Max(0, anchorBox.SelectedIndex)];
            double pad = 13d;
            // "c" centres the fill, an anchor ending in 'r' pushes it right, and anything else
            // stays left. At 50% "c" gives x = 13 + 6 = 19 and a right anchor gives 13 + 24 - 12 =
            // 25.
            double x = anchor == "c" ? pad + (24d - fill.Width) / 2d : anchor.EndsWith('r') ? pad + 24d - fill.Width : pad;
            // Vertical placement follows the same rule, with a leading 'b' pushing the fill to the
            // bottom.
            double y = anchor == "c" ? pad + (24d - fill.Height) / 2d : anchor.StartsWith('b') ? pad + 24d - fill.Height : pad;
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            fill.VerticalAlignment = VerticalAlignment.Top;
            fill.Margin = new Thickness(x, y, 0d, 0d);
            label.Text = ((int)slider.Value).ToString() + "%";
        }

        private void ScaleAnchorChanged(Slider slider, Border fill, ComboBox anchorBox, string[] anchors, TextBlock label)
        {
            // The anchor is saved only when one is selected, but the preview is repainted either
            // way.
            if (anchorBox.SelectedIndex >= 0) OverlayWebPrefs.SetScaleAnchor(_id, anchors[anchorBox.SelectedIndex]);
            PaintScalePreview(slider, fill, anchorBox, anchors, label);
        }

        private void ScaleChanged(Slider slider, Border fill, ComboBox anchorBox, string[] anchors, TextBlock label)
        {
            PaintScalePreview(slider, fill, anchorBox, anchors, label);
            // The slider value is truncated to an int before it is saved for this card's id.
            OverlayWebPrefs.SetScale(_id, (int)slider.Value);
        }

        // A tab counts as having media while it plays or for ten minutes after.
        private static bool HasRecentMedia(Tab t, DateTime now)
            => t.Media != null && (t.Media.Playing || now - t.Media.At < TimeSpan.FromMinutes(10d));
    }
}

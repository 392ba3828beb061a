/*
 * Runs the window's long operations on the disk tree: full scans, rescans of one folder, moves to
 * the recycle bin and map rendering. Each one runs its heavy part on a worker thread through
 * Task.Run and resumes on the UI thread (ConfigureAwait(true)) to update fields and controls.
 * After the worker returns, the code stops if the window has closed, and awaits _cacheTask and
 * _renderTask before changing _result. Tree edits set _cacheDirty and call AfterTreeChange so the
 * views redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows
{
    public sealed partial class DiskUsageWindow : AppWindowBase
    {
        /// <summary>
        /// Rescans one folder and puts the fresh subtree into the result in place of the old one. A
        /// folder without a parent is the root, so a full scan runs instead and is stored in
        /// _scanTask.
        /// </summary>
        async Task RefreshFolderAsync(DiskDir dir)
        {
            if (_busy || _result == null) return;
            if (dir.Parent == null)
            {
                _scanTask = ScanAsync();
                return;
            }
            SetBusy(true);
            ScanStatus.Text = T("Odświeżam folder...", "Refreshing the folder...");
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;
            // The extension table is read on the UI thread before the rescan moves to the worker.
            var exts = _result.ExtTable;
            DiskDir? fresh = null;
            try
            {
                // Cancellation and any other exception both leave fresh null, and the code below
                // handles that.
                fresh = await Task.Run(() => RescanFolder(dir, exts, token), token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            if (_closed) return;
            await _cacheTask.ConfigureAwait(true);
            await _renderTask.ConfigureAwait(true);
            SetBusy(false);
            if (_result == null) return;
            if (fresh == null)
            {
                // A failed rescan of a folder that is gone from disk detaches it and selects its
                // parent. If the folder still exists, the tree stays as it was.
                if (!Directory.Exists(dir.FullPath))
                {
                    var parent = dir.Parent;
                    DiskUsageScanner.Detach(_result, dir);
                    _cacheDirty = true;
                    FixViewsAfterTreeChange(parent ?? _result.Root);
                    _selected = parent;
                    AfterTreeChange();
                    ScanStatus.Text = T("Tego folderu już nie ma.", "This folder no longer exists.");
                }
                return;
            }
            // These checks run before Replace because IsUnder must test against the old node. A
            // list folder or map root that lies inside the rescanned folder moves to the refreshed
            // folder itself, not to a matching subfolder.
            bool folderInside = _folder != null && _folder.IsUnder(dir);
            bool mapInside = _mapRoot != null && _mapRoot.IsUnder(dir);
            long oldSize = dir.Size;
            DiskUsageScanner.Replace(_result, dir, fresh);
            if (folderInside) _folder = fresh;
            if (mapInside) _mapRoot = fresh;
            _selected = fresh;
            _cacheDirty = true;
            AfterTreeChange();
            // Worked example: an old size of 1.5 GB and a new size of 1.2 GB give a negative
            // change, shown as "-" followed by FormatBytes of the absolute value.
            long change = fresh.Size - oldSize;
            ScanStatus.Text = T(
                $"Odświeżono: {fresh.Name} ({FormatBytes(fresh.Size)}, zmiana {(change >= 0 ? "+" : "-")}{FormatBytes(Math.Abs(change))}).",
                $"Refreshed: {fresh.Name} ({FormatBytes(fresh.Size)}, change {(change >= 0 ? "+" : "-")}{FormatBytes(Math.Abs(change))}).");
        }

        async Task RenderMapAsync()
        {
            // A null frame leaves the current image on screen.
            var frame = await RenderFrameAsync(_mapRoot).ConfigureAwait(true);
            if (frame != null) ApplyFrame(frame);
        }

        async Task<Frame?> RenderFrameAsync(DiskDir? root)
        {
            // With no map root, no result or a closed window, the image, labels and selection are
            // cleared. The empty placeholder shows only when the window is not busy.
            if (root == null || _result == null || _closed)
            {
                MapImage.Source = null;
                LabelsCanvas.Children.Clear();
                HideSelection();
                if (!_busy && !_closed) MapEmpty.Visibility = Visibility.Visible;
                return null;
            }
            // The size in pixels is the layout size times the rasterization scale, so 400 wide at
            // scale 1.5 gives 600. Below 8 pixels in either direction, nothing is rendered.
            double scale = MapHost.XamlRoot?.RasterizationScale ?? 1.0;
            int w = (int)(MapHost.ActualWidth * scale), h = (int)(MapHost.ActualHeight * scale);
            if (w < 8 || h < 8) return null;
            // Each render gets a new epoch. The filter mask and extension list are read here, on
            // the UI thread, and passed to BuildFrame.
            int epoch = ++_renderEpoch;
            var keep = _filterMask;
            var exts = _result.Exts;
            try
            {
                return await Task.Run(() => BuildFrame(root, w, h, epoch, keep, exts)).ConfigureAwait(true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// work returns one flag per node, in the same order as nodes. If work throws, every node
        /// counts as failed.
        /// </summary>
        async Task RecycleAsync(List<DiskNode> nodes, Func<List<bool>> work, string busyText, string doneText)
        {
            SetBusy(true);
            ScanStatus.Text = busyText;
            List<bool> moved;
            try { moved = await Task.Run(work).ConfigureAwait(true); }
            catch (Exception) { moved = nodes.Select(_ => false).ToList(); }
            if (_closed) return;
            await _cacheTask;
            await _renderTask;
            SetBusy(false);
            if (_result == null) return;
            long bytes = 0; int done = 0, failed = 0; DiskDir? first = null;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (!moved[i]) { failed++; continue; }
                var f = nodes[i];
                // The parent of the first node that moved becomes the selection and the anchor for
                // the views.
                first ??= f.Parent;
                bytes += f.Size; done++;
                DiskUsageScanner.Detach(_result, f);
            }
            if (done > 0)
            {
                _cacheDirty = true;
                FixViewsAfterTreeChange(first ?? _result.Root);
                _selected = first;
                AfterTreeChange();
            }
            // The two language variants are the same, because the caller supplies doneText.
            var msg = T($"{doneText}: {done} ({FormatBytes(bytes)}).", $"{doneText}: {done} ({FormatBytes(bytes)}).");
            if (failed > 0) msg += " " + T($"Nie udało się: {failed} (plik otwarty w innym programie albo brak uprawnień).",
                $"Failed: {failed} (file open in another program or no permission).");
            ScanStatus.Text = msg;
        }

        async Task ScanAsync()
        {
            // A scan already running, or a denial from DenyWithoutPro, stops this call.
            if (DenyWithoutPro() || _busy) return;
            string target = _target;
            if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
            {
                ScanStatus.Text = T("Ten dysk albo folder nie jest dostępny.", "This drive or folder is not available.");
                return;
            }
            _loadEpoch++;
            SetBusy(true);
            _scanCts = new CancellationTokenSource();
            // Pending cache and render work finishes before ClearResult empties the tree.
            await _cacheTask.ConfigureAwait(true);
            await _renderTask.ConfigureAwait(true);
            ClearResult();
            _progress = new DiskScanProgress();
            _scanClock.Restart();
            MapEmpty.Visibility = Visibility.Collapsed;
            ScanHud.Visibility = Visibility.Visible;
            ScanHudTitle.Text = T("Skanowanie...", "Scanning...");
            ScanHudPath.Text = target;
            ScanHudCount.Text = "";
            ScanBar.IsIndeterminate = true;
            SetBusy(true);
            ShowList();
            ScanStatus.Text = T("Skanuję...", "Scanning...");
            // The progress timer is created on the first scan and reused by later ones.
            if (_progressTimer == null) _progressTimer = NewTimer(200, new EventHandler<object>(ProgressTick));
            _progressTimer.Start();
            DiskScanResult? result = null;
            string? error = null;
            try
            {
                // Copying these to locals makes the worker use this scan's progress and token,
                // even if the fields are replaced later.
                var progress = _progress;
                var token = _scanCts.Token;
                result = await Task.Run(() => ScanTarget(target, progress, token)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // If the scan returns null without throwing, error stays null.
                error = ex.Message;
            }
            _progressTimer.Stop();
            if (_closed) return;
            ScanHud.Visibility = Visibility.Collapsed;
            SetBusy(false);
            if (result == null)
            {
                MapEmpty.Visibility = Visibility.Visible;
                ScanStatus.Text = T("Skan się nie udał: ", "Scan failed: ") + error;
                return;
            }
            ShowResult(result);
            string method = result.Method == "mft"
                ? T("szybki odczyt MFT", "fast MFT read")
                : T("przechodzenie po folderach", "folder walk");
            string msg = result.Cancelled
                ? T("Skan zatrzymany. Wyniki są niepełne.", "Scan stopped. Results are incomplete.")
                : T($"Gotowe w {Seconds(result.Elapsed)} ({method}).", $"Done in {Seconds(result.Elapsed)} ({method}).");
            if (result.UnreadableDirs > 0)
                msg += " " + T($"Bez dostępu: {result.UnreadableDirs:N0} folderów.", $"No access: {result.UnreadableDirs:N0} folders.");
            // The MFT failure tip appears only when a folder walk was used on a drive root.
            // Trimming "C:\" leaves "C:", which has a length of 2.
            if (result.Method != "mft" && NtfsMftReader.LastFailure != null && target.TrimEnd('\\').Length == 2)
                SetTip(ScanStatus, "MFT: " + NtfsMftReader.LastFailure);
            ScanStatus.Text = msg;
            // Only a scan that was not stopped is saved to the cache.
            if (!result.Cancelled) SaveCacheInBackground(result);
        }
    }
}

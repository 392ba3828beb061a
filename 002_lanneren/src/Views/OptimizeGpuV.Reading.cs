#if WINDOWS
#nullable enable
#pragma warning disable CS8602

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace lanneren.Views
{
    public sealed partial class OptimizeGpuV : UserControl
    {
        private async Task ReadAsync()
        {
            // Only one read at a time, and only with pro catalog access.
            if (_readStarted || AppCurrent?.HasProCatalogAccess() != true) return;
            _readStarted = true;
            bool first = !_viewReady;
            if (first && GpuProBody != null) { GpuProBody.Visibility = Visibility.Visible; GpuProBody.IsHitTestVisible = false; }
            if (first && GpuSkeleton != null) GpuSkeleton.Visibility = Visibility.Visible;
            if (first && GpuLoadingPanel != null) GpuLoadingPanel.Visibility = Visibility.Visible;
            if (first && GpuReadyHost != null) GpuReadyHost.Visibility = Visibility.Collapsed;
            if (first) StartSkeleton();
            List<BiosGuideWindowsReads.BiosGpuLive> cards;
            try
            {
                var gpuTask = Task.Run(BiosGuideWindowsReads.ReadGpuCards);
                if (await Task.WhenAny(gpuTask, Task.Delay(ReadTimeoutMs)) != gpuTask) cards = new List<BiosGuideWindowsReads.BiosGpuLive>();
                else cards = await gpuTask;
            }
            catch (Exception ex) { ShowPageError(ex); cards = new List<BiosGuideWindowsReads.BiosGpuLive>(); }
            try
            {
                _cards.Clear();
                if (cards != null) _cards.AddRange(cards);
                if (_cardIndex < 0 || _cardIndex >= _cards.Count) _cardIndex = 0;
                Bind(_cards.Count > 0 ? _cards[_cardIndex] : default);
            }
            catch (Exception ex) { ShowPageError(ex); }
            finally
            {
                StopSkeleton();
                if (GpuLoadingPanel != null) GpuLoadingPanel.Visibility = Visibility.Collapsed;
                if (GpuSkeleton != null) GpuSkeleton.Visibility = Visibility.Collapsed;
                if (GpuProBody != null) { GpuProBody.Visibility = Visibility.Visible; GpuProBody.IsHitTestVisible = true; }
                if (GpuReadyHost != null) GpuReadyHost.Visibility = Visibility.Visible;
                _viewReady = true;
                _readStarted = false;
            }
        }
        private async void RefreshCardLive()
        {
            // One overlapping read at a time; on a slow machine the next tick catches up.
            if (_cardLiveBusy || string.IsNullOrWhiteSpace(_gpuName)) return;
            _cardLiveBusy = true;
            try
            {
                var name = _gpuName;
                var fresh = await Task.Run(() => BiosGuideWindowsReads.ReadGpuCard(name));
                // Discard results that arrived after the user switched to another GPU.
                if (!string.Equals(name, _gpuName, StringComparison.Ordinal)) return;
                if (fresh.Metrics == null) return;
                foreach (var (key, value) in fresh.Metrics)
                    SetLive(key, value);
            }
            catch { }
            finally { _cardLiveBusy = false; }
        }

        private async void OptimizeView_Loaded(object sender, RoutedEventArgs e)
        {
            try { await new Functions().BTNTrial(); } catch { }
            ApplyLicenseGateUi();
            if (_isProLicense) await ReadAsync();
        }
    }
}
#endif

/*
 * Provides the NVIDIA control panel backup restore handler, the app-list processing with
 * icon-download progress, the app-list refresh from the API, and the NVIDIA options refresh from
 * the API. App lists flow from the API into the cache and the app object, then into the view
 * model, and then through RunProcessAppsAsync, which adds items, fills banners and drives the
 * progress display.
 */
using lanneren.SolvoVia.ViewModel;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Each status write checks NvidiaCpStatus for null first, so the restore still runs when
        /// that element is null.
        /// </summary>
        private async void NvidiaCpRestoreBtn_Click(object? sender, RoutedEventArgs? e)
        {
            // On a non-NVIDIA GPU the handler returns without any status message.
            if (!NvidiaControlPanel.IsNvidiaGpu()) return;
            string language = ((App)Application.Current).language;
            NvidiaControlPanel nvcp = new NvidiaControlPanel();
            if (!nvcp.HasBackup())
            {
                if (NvidiaCpStatus != null)
                {
                    // Only the exact language value "pl-PL" gets Polish text; any other value gets
                    // English.
                    NvidiaCpStatus.Text = language == "pl-PL" ? "Brak backupu." : "No backup.";
                    NvidiaCpStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e88"));
                }
                return;
            }
            if (NvidiaCpStatus != null)
            {
                NvidiaCpStatus.Text = language == "pl-PL" ? "Przywracam backup…" : "Restoring backup…";
                NvidiaCpStatus.Foreground = new SolidColorBrush(Colors.White);
            }
            string npiVerForRestore = GetSelectedNvidiaCpNpiVersionString();
            // ConfigureAwait(true) resumes on the captured context, so the status updates that
            // follow run there.
            bool ok = await nvcp.RestoreBackupAsync(npiVerForRestore).ConfigureAwait(true);
            if (NvidiaCpStatus != null)
            {
                NvidiaCpStatus.Text = ok
                    ? (language == "pl-PL" ? "Backup przywrócony." : "Backup restored.")
                    : (language == "pl-PL" ? "Przywracanie nie powiodło się." : "Restore failed.");
                NvidiaCpStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ok ? "#9fd89f" : "#e88"));
            }
        }

        private async Task RunProcessAppsAsync(List<AppData> processedApps, OptimizeAppsVM vm)
        {
            // A null list gives n = 0. Example: 10 apps with 3 hidden by the filter gives n = 7,
            // which becomes the progress total.
            int n = processedApps?.Count(AppNamePassesHideFilter) ?? 0;
            if (n > 0)
                await BeginIconDownloadProgressAsync(n).ConfigureAwait(true);

            // With n = 0 no reporter is created and progress is never begun. Otherwise Progress
            // captures the current synchronization context, so each report is posted back there.
            Progress<(int d, int t)>? iconProgress = n > 0
                ? new Progress<(int d, int t)>(p => UpdateIconDownloadProgress(p.d, p.t))
                : null;

            try
            {
                // Cancellation and all other exceptions are swallowed. Banners are filled only if
                // adding the items completes.
                try
                {
                    await vm.AddItemsAndRefreshAsync(processedApps,
                        CreateAppIconLoader(),
                        CreateAppListDataFactory(),
                        iconProgress,
                        shouldAddToFoundApps: AppNamePassesHideFilter).ConfigureAwait(true);
                    await FillNewlyAddedAppBannersAsync(vm).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // This pairs with the earlier Begin call, so progress ends exactly when it was
                // started, even after an exception.
                if (n > 0)
                    EndIconDownloadProgress();
            }
        }

        private async Task UpdateAppList(Functions functions)
        {
            // The timeout is 12000 ms. A null or empty result leaves the cache, the app list and
            // the view model untouched.
            string[] appsFromApi = await functions.GetAppsWithTimeoutAsync(12000).ConfigureAwait(true);
            if (appsFromApi != null && appsFromApi.Length > 0)
            {
                AppListCache.Save(appsFromApi);
                App app = (App)Application.Current;
                app.appslist = appsFromApi;
                var freshProcessed = ParseAppListEntries(appsFromApi);
                var appDataFactory = CreateAppListDataFactory();
                var imageLoader = CreateAppIconLoader();
                // Items are added on the dispatcher thread before the same parsed list goes
                // through icon processing.
                await Dispatcher.InvokeAsync(() => vm.AddItemsAndRefresh(freshProcessed, imageLoader, appDataFactory));
                await RunProcessAppsAsync(freshProcessed);
            }
        }

        private async Task UpdateNvidiaCpUiFromApiAsync(string? functionsFromApi)
        {
            try
            {
                // A null or empty argument keeps the previous cached value, so options are
                // reapplied from the last non-empty response.
                if (!string.IsNullOrEmpty(functionsFromApi)) _nvidiaCpFunctionsCache = functionsFromApi;
                ApplyNvidiaCpOptionsFromApi(_nvidiaCpFunctionsCache);
                await SyncNvidiaCpNpiComboAsync().ConfigureAwait(true);

                bool backupExists = new NvidiaControlPanel().HasBackup();
                // Restore is enabled only while a backup exists.
                if (NvidiaCpRestoreBtn != null) NvidiaCpRestoreBtn.IsEnabled = backupExists;

                if (NvidiaCpStatus != null)
                {
                    string language = ((App)Application.Current).language;
                    NvidiaCpStatus.Text = backupExists
                        ? (language == "pl-PL" ? "Backup profilu dostępny." : "Profile backup available.")
                        : (language == "pl-PL" ? "Gotowe - opcje z API, możesz zmienić przed Zastosuj." : "Ready - API defaults loaded; tweak before Apply.");
                    NvidiaCpStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9fd89f"));
                }
            }
            catch { }
        }
    }
}

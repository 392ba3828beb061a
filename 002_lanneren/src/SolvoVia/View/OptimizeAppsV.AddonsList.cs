/*
 * Supplies the list-entry model for the apps gallery and the part of the apps view that moves
 * between the gallery list and a single-app preview. Switching pages runs stepped opacity fades
 * and records which page is showing in current_page and donechange. When the preview becomes
 * visible, the app is started once, guarded by a lock flag. Gallery entries are built only after
 * checking that the app is installed or that an NVIDIA GPU is present, with a banner image
 * resolved from local files or a cache. A trial watcher is restarted each time the source updates.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using lanneren.Engine;
using lanneren.Core;
using lanneren.Models;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Plain data for one gallery entry; FunctionToken and Imgroute turn null into an empty string
    /// on both set and get, so callers never read null from them.
    /// </summary>
    public class AppsListDataSimple : INotifyPropertyChanged
    {
        private string _iconPath = string.Empty;

        private string _bannerPath = string.Empty;

        public string Name { get; set; }
        public string Path { get; set; }
        public string APPdef { get; set; }

        public string Id
        {
            get => _id;
            set => _id = value;
        }
        private string _id;

        public string FunctionToken
        {
            get => _functionToken ?? string.Empty;
            set => _functionToken = value ?? string.Empty;
        }
        private string _functionToken = string.Empty;

        public string Imgroute
        {
            get => _imgroute ?? string.Empty;
            set => _imgroute = value ?? string.Empty;
        }
        private string _imgroute = string.Empty;

        public bool small { get; set; }
        public bool mversionEqual { get; set; }

        public Action OnClick { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Acts only when IsVisible turns true, no launch is running and a start command is set.
        /// The lock is taken before the await and released in finally, so visibility toggles during
        /// a launch do not start a second one; launch errors are swallowed.
        /// </summary>
        private async void Preview_Visible_Changed(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is bool shown && shown) || _lockAppStart || string.IsNullOrWhiteSpace(_appStartCommand)) return;
            _lockAppStart = true;
            try
            {
                string name    = Right_name?.Text ?? "";
                string appExe  = APPEXE?.Text ?? "";
                string exePath = _appStartCommand;
                await new Addons().StartApp(name, appExe, exePath,
                    false, null, null, TrayUrlBrowserMode.ReuseTab, null).ConfigureAwait(true);
            }
            catch { }
            finally { _lockAppStart = false; }
        }

        /// <summary>
        /// side true with stage 1 fades the list out and hides it; side true with any other stage
        /// fades the preview in and sets current_page to false; side false fades the preview out,
        /// then shows, scrolls and fades in the list, and sets current_page to true. Each path sets
        /// donechange at the end.
        /// </summary>
        private async Task FillAddons(bool side, int stage)
        {
            if (side)
            {
                if (stage == 1)
                {
                    // Leaving the gallery: fade out and stash items (kept alive so re-entry is instant).
                    for (double i = 1.0; i >= 0.0; i -= 0.25)
                    {
                        await Dispatcher.InvokeAsync(() => listview.Opacity = i);
                        await Task.Delay(1);
                    }
                    await Dispatcher.InvokeAsync(new Action(() =>
                    {
                        // Clearing the selection means that picking the same item again raises
                        // SelectionChanged.
                        listview.SelectedIndex = -1;
                        listview.Visibility = Visibility.Hidden;
                    }));
                }
                else
                {
                    for (double i = 0.0; i <= 1.0; i += 0.25)
                    {
                        await Dispatcher.InvokeAsync(() => preview.Opacity = i);
                        await Task.Delay(1);
                    }
                    current_page = false;
                }
            }
            else
            {
                for (double i = 1.0; i >= 0.0; i -= 0.25)
                {
                    await Dispatcher.InvokeAsync(() => preview.Opacity = i);
                    await Task.Delay(1);
                }
                // Entering the gallery: scroll to top and reveal the list.
                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    listview.Visibility = Visibility.Visible;
                    SetApps.ScrollToVerticalOffset(0);
                }));
                for (double i = 0.0; i <= 1.0; i += 0.25)
                {
                    await Dispatcher.InvokeAsync(() => listview.Opacity = i);
                    await Task.Delay(1);
                }
                current_page = true;
            }
            donechange = true;
        }

        private async Task ReloadNvidiaNpiVersionsAsync()
        {
            if (this.ChooseNvidiaCpNpiVersion != null)
            {
                // The handler is detached while the combo is filled and the saved version is
                // selected, so filling it does not run NvidiaCp_NpiVersion_Changed; it is
                // reattached afterwards.
                this.ChooseNvidiaCpNpiVersion.SelectionChanged -= NvidiaCp_NpiVersion_Changed;
                await lanneren.Engine.NvidiaNpiCatalog.PopulateComboAsync(
                    this.ChooseNvidiaCpNpiVersion,
                    lanneren.Engine.NvidiaNpiCatalog.ReadSavedVersionString(),
                    ((App)System.Windows.Application.Current).LodBias_NPI_Version).ConfigureAwait(true);
                this.ChooseNvidiaCpNpiVersion.SelectionChanged += NvidiaCp_NpiVersion_Changed;
            }
        }

        /// <summary>
        /// Returns null to leave the app out of the gallery: when func carries the NVIDIA token and
        /// no NVIDIA GPU is found, or otherwise when FindApp reports "no".
        /// </summary>
        private async Task<AppFoundData> AddonVenueetToAppFoundData(
            bool small,
            string id,
            string name,
            string exe,
            string imgurl,
            string func,
            string pathneed)
        {
            if (Engine.NvidiaControlPanel.HasNvidiaCpToken(func))
            {
                if (!Engine.NvidiaControlPanel.IsNvidiaGpu())
                    return null;
            }
            else
            {
                optimizeGames optgamesCheck = new optimizeGames();
                string found = await Task.Run(() => optgamesCheck.FindApp(pathneed, exe)).ConfigureAwait(false);
                if (found == "no")
                    return null;
            }

            string bannerPath = string.Empty;
            try
            {
                // Banner lookup: with id "x" and small true, x_small.jpg is used if present,
                // otherwise x.jpg. Errors in this lookup are ignored.
                string bannerDir = System.IO.Path.Combine(((App)Application.Current).mainfolderofapp, "data", "images", "apps", "banners");
                string candSmall = System.IO.Path.Combine(bannerDir, id + "_small.jpg");
                string candFull = System.IO.Path.Combine(bannerDir, id + ".jpg");
                if (small && System.IO.File.Exists(candSmall))
                    bannerPath = candSmall;
                else if (System.IO.File.Exists(candFull))
                    bannerPath = candFull;
            }
            catch
            {
            }

            // When no local banner was found, the image is resolved from imgurl on the thread
            // pool.
            if (string.IsNullOrEmpty(bannerPath) || !System.IO.File.Exists(bannerPath))
                bannerPath = await Task.Run(() => FilesHelper.ResolveCachedPersistentImagePath(imgurl, small)).ConfigureAwait(false);

            return new AppFoundData()
            {
                Id = id,
                Name = name,
                ImageUrl = imgurl,
                ImagePath = bannerPath ?? string.Empty,
                IsComingSoon = Engine.CatalogSoonFlag.Has(func),
                IsNew = Engine.CatalogNewFlag.Has(func),
                OnClick = () => OpenExternalApp(pathneed, exe, name)
            };
        }

        private async void Name_OKArchive_Ln_SourceUpdated(object sender, RoutedEventArgs e)
        {
            // Cancelling and disposing the previous source first leaves only the newest watcher
            // running.
            if (_trialWatcherCts != null) { _trialWatcherCts.Cancel(); _trialWatcherCts.Dispose(); }
            _trialWatcherCts = new CancellationTokenSource();
            var token = _trialWatcherCts.Token;
            new Functions().BTNTrial();
            // OnTrialExpired is marshalled to the UI thread and runs only when the watcher
            // finishes normally; cancellation and any other error skip it.
            try { await Task.Run(async () => await WatchTrialRegistryAsync(token), token); Application.Current.Dispatcher.Invoke(() => OnTrialExpired(sender, e)); }
            catch (OperationCanceledException) { }
            catch { }
        }
    }
}

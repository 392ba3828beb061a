/*
 * Holds the app catalog for one tab in three observable collections: the full list with a search
 * filter, a name-sorted list of found apps, and a derived list of items that carry the new flag.
 * Loaders fill the full list in one of two ways: in UI-sized batches with throttled parallel icon
 * loading, or by merging a server list into the existing items in place. Each load ends by
 * refreshing the filtered view and rebuilding the newly added list from the full list. Work that
 * may run off the UI thread goes through the application dispatcher when one exists, and one
 * shared lock object is registered with WPF for all three collections. ReleaseTabMemory blanks
 * image paths, and LoadFindApps later reloads exactly the entries whose paths are blank.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using lanneren.SolvoVia.View;
using lanneren.Core;
using lanneren.Models;
using lanneren.Engine;

namespace lanneren.SolvoVia.ViewModel
{
    public class OptimizeAppsVM : lanneren.Core.ViewModel, IDisposable, ITabMemoryReleasable
    {
        /// <summary>
        /// One lock shared by all three collections: it is registered with WPF in the constructor
        /// and taken here around most mutations, so bindings and background code serialize on the
        /// same object.
        /// </summary>
        private readonly object _lock = new object();

        //Create the find functionality using the Microsoft recommended CollectionViewSource.
        private ObservableCollection<AppFoundData> _foundAppsCollection = new ObservableCollection<AppFoundData>();
        private System.ComponentModel.ICollectionView _filteredAppsList;
        private Visibility _appsFoundVisibility = Visibility.Collapsed;

        /// <summary>
        /// Backing store for the whole catalog; every entry in _newlyAddedCollection is one of
        /// these same instances, not a copy.
        /// </summary>
        private ObservableCollection<AppsListDataSimple> _appListCollection = new ObservableCollection<AppsListDataSimple>();
        private System.ComponentModel.ICollectionView _foundAppsList;
        
        /// <summary>
        /// Derived list that only RebuildNewlyAdded fills, always by clearing it and refilling from
        /// the catalog.
        /// </summary>
        private ObservableCollection<AppsListDataSimple> _newlyAddedCollection = new ObservableCollection<AppsListDataSimple>();
        private System.ComponentModel.ICollectionView _newlyAddedAppsList;
        private Visibility _newlyAddedVisibility = Visibility.Collapsed;
        
        /// <summary>
        /// Starts empty so the filter lets every item through until a search is entered.
        /// </summary>
        private string _searchText = string.Empty;
        private bool _disposed;

        public OptimizeAppsVM()
        {
            // GetDefaultView returns the single default view WPF keeps per collection, so the
            // filter and sort set here apply to every binding that targets these collections
            // directly. FilteredAppsList wraps the full catalog; FoundAppsList wraps the found
            // apps and is kept sorted by Name, so insertion order there does not matter.
            FilteredAppsList = CollectionViewSource.GetDefaultView(_appListCollection);
            FilteredAppsList.Filter = FilterApps;

            FoundAppsList = CollectionViewSource.GetDefaultView(_foundAppsCollection);
            FoundAppsList.SortDescriptions.Add(new SortDescription(nameof(AppFoundData.Name), ListSortDirection.Ascending));

            NewlyAddedAppsList = CollectionViewSource.GetDefaultView(_newlyAddedCollection);

            // Registering the lock lets WPF accept change notifications raised from non-UI threads
            // for these collections, taking _lock while it reads them.
            BindingOperations.EnableCollectionSynchronization(_foundAppsCollection, _lock);
            BindingOperations.EnableCollectionSynchronization(_appListCollection, _lock);
            BindingOperations.EnableCollectionSynchronization(_newlyAddedCollection, _lock);
        }

        /// <summary>
        /// The finalizer path only marks the instance disposed; the managed collections are left
        /// alone when disposing is false.
        /// </summary>
        ~OptimizeAppsVM()
        {
            Dispose(false);
        }

        public ICollectionView FilteredAppsList
        {
            get => _filteredAppsList;
            set => _filteredAppsList = value;
        }

        public ICollectionView FoundAppsList
        {
            get => _foundAppsList;
            set => _foundAppsList = value;
        }

        public ICollectionView NewlyAddedAppsList
        {
            get => _newlyAddedAppsList;
            set => _newlyAddedAppsList = value;
        }
        
        public Visibility AppsFoundVisibility
        {
            get => _appsFoundVisibility;
            set
            {
                // Only a real change raises PropertyChanged, so the repeated same-value
                // assignments made by ResetState and the load methods notify no bindings.
                if (_appsFoundVisibility == value)
                    return;

                _appsFoundVisibility = value;
                OnPropertyChanged(nameof(AppsFoundVisibility));
            }
        }
        
        public Visibility NewlyAddedVisibility
        {
            get => _newlyAddedVisibility;
            set
            {
                if (_newlyAddedVisibility == value)
                    return;

                _newlyAddedVisibility = value;
                OnPropertyChanged(nameof(NewlyAddedVisibility));
            }
        }
        
        public string SearchText
        {
            get => _searchText;
            set
            {
                // An unchanged value skips the refresh; a changed one re-runs FilterApps over
                // every catalog item.
                if (_searchText == value)
                    return;

                _searchText = value;
                OnPropertyChanged(nameof(SearchText));

                FilteredAppsList?.Refresh();
            }
        }

        public int AppsCount => _appListCollection.Count;

        public int FoundAppsCount => _foundAppsCollection.Count;

        public int NewlyAddedCount => _newlyAddedCollection.Count;

        /// <summary>
        /// Emptying the catalog and then rebuilding leaves the newly added list empty as well,
        /// which collapses its panel through NewlyAddedVisibility.
        /// </summary>
        public void ClearAppsListSource()
        {
            _appListCollection.Clear();
            FilteredAppsList?.Refresh();
            RebuildNewlyAdded();
        }

        public void ClearAppsListFound()
        {
            lock (_lock)
            {
                _foundAppsCollection.Clear();
            }

            FoundAppsList?.Refresh();
        }

        /// <summary>
        /// Picks catalog items whose Function carries the new flag and orders them by name ignoring
        /// case, so "alpha" sorts before "Beta". Matching items also get IsNew set to true; items
        /// without the flag are not reset here. The view refresh and the visibility update run
        /// after the lock is released.
        /// </summary>
        public void RebuildNewlyAdded()
        {
            lock (_lock)
            {
                _newlyAddedCollection.Clear();

                var newApps = _appListCollection
                    .Where(x => CatalogNewFlag.Has(x.Function))
                    .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase);

                foreach (var app in newApps)
                {
                    app.IsNew = true;
                    _newlyAddedCollection.Add(app);
                }
            }

            NewlyAddedAppsList?.Refresh();
            NewlyAddedVisibility = _newlyAddedCollection.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs in three phases. It first builds every item with a blank icon, then adds the items
        /// to the catalog in batches, then loads icons with at most three loaders running at once.
        /// needsNetworkDownload only decides whether an app counts toward download progress; icons
        /// are loaded for all apps either way.
        /// </summary>
        public async Task LoadApps(IEnumerable<AppData> processedApps,
            Func<AppData, AppsListDataSimple> appsDataFactory,
            Func<AppData, Task<string>> imageLoader,
            Func<AppData, bool>? needsNetworkDownload = null,
            IProgress<(int done, int total)>? downloadProgress = null)
        {
            // With 50 apps the loop adds items 0 to 23, then 24 to 47, then 48 and 49, yielding to
            // the dispatcher after each batch.
            const int batchSize = 24;

            var pending = new List<(AppData App, AppsListDataSimple Item, bool NeedsDownload)>();
            foreach (var app in processedApps)
            {
                var item = appsDataFactory(app);
                // Blanking the icon up front means items appear without an image until the icon
                // phase assigns the loaded path.
                item.IconPath = string.Empty;
                var needsDownload = needsNetworkDownload != null && needsNetworkDownload(app);
                pending.Add((app, item, needsDownload));
            }

            // When no Application exists, every step runs inline on the current thread instead of
            // being marshalled.
            var dispatcher = Application.Current?.Dispatcher;

            for (var start = 0; start < pending.Count; start += batchSize)
            {
                var from = start;
                var to = Math.Min(start + batchSize, pending.Count);

                // The local function captures the per-iteration copies from and to, so a batch
                // invoked later on the dispatcher still adds its own range.
                void AddBatch()
                {
                    for (var i = from; i < to; i++)
                        _appListCollection.Add(pending[i].Item);
                }

                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    AddBatch();
                }
                else
                {
                    // ConfigureAwait(false) lets the loop continue on a pool thread, so each later
                    // dispatcher access checks CheckAccess again.
                    await dispatcher.InvokeAsync(AddBatch)
                        .Task
                        .ConfigureAwait(false);
                }

                // Let the UI render the batch before adding the next one.
                if (dispatcher != null)
                {
                    // An empty action queued at Background priority completes only after the
                    // dispatcher has handled higher-priority work, such as rendering and input,
                    // that is already queued.
                    await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background)
                        .Task
                        .ConfigureAwait(false);
                }
                else
                {
                    await Task.Yield();
                }
            }

            if (dispatcher == null || dispatcher.CheckAccess())
            {
                FilteredAppsList?.Refresh();
            }
            else
            {
                await dispatcher.InvokeAsync(() => FilteredAppsList?.Refresh())
                    .Task
                    .ConfigureAwait(false);
            }

            // Progress counts only apps flagged for download. With 10 apps of which 4 are flagged,
            // the first report is (0,4), and each flagged completion then reports a distinct count
            // from 1 to 4.
            var totalDownloads = pending.Count(p => p.NeedsDownload);
            var doneDownloads = 0;

            if (totalDownloads > 0)
                downloadProgress?.Report((0, totalDownloads));

            var semaphore = new SemaphoreSlim(3);

            // Select is lazy, so no loader starts until Task.WhenAll enumerates imageTasks once.
            // All tasks are then created together and wait on the semaphore, which lets three
            // through at a time.
            var imageTasks = pending.Select(async pair =>
            {
                await semaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    // The inner catch absorbs a failing loader or dispatcher call, so one bad
                    // image leaves its item blank without stopping the other loads.
                    try
                    {
                        var imagePath = await imageLoader(pair.App).ConfigureAwait(false);

                        if (dispatcher == null || dispatcher.CheckAccess())
                        {
                            pair.Item.IconPath = imagePath ?? string.Empty;
                        }
                        else
                        {
                            await dispatcher.InvokeAsync(() => pair.Item.IconPath = imagePath ?? string.Empty, DispatcherPriority.Background)
                                .Task
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore image load failures on individual item.
                    }

                    // This sits outside the inner try so a failed load still counts toward
                    // progress and the last report reaches the total.
                    if (pair.NeedsDownload)
                    {
                        // Loads complete on different threads, so the counter is incremented
                        // atomically.
                        var completed = Interlocked.Increment(ref doneDownloads);
                        downloadProgress?.Report((completed, totalDownloads));
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(imageTasks).ConfigureAwait(false);
            // Disposed after WhenAll, when every task has already released its slot.
            semaphore.Dispose();

            // Rebuilt last so the newly added list sees the complete catalog.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                RebuildNewlyAdded();
            }
            else
            {
                await dispatcher.InvokeAsync(RebuildNewlyAdded)
                    .Task
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the collection is
        /// being rebuilt.
        /// </summary>
        public List<AppsListDataSimple> GetNewlyAddedApps()
        {
            lock (_lock)
            {
                return _newlyAddedCollection.ToList();
            }
        }

        /// <summary>
        /// Merges a server app list into the catalog while keeping existing item instances, matched
        /// by Id ignoring case, and loads images one at a time in server name order. A null list
        /// returns with nothing changed, and entries with a blank Id are dropped. No
        /// ConfigureAwait(false) is used, so each await resumes on the caller's context and item
        /// updates happen there.
        /// </summary>
        public async Task LoadAppsProgressive(IEnumerable<AppData>? serverApps,
            Func<AppData, bool>? needsNetworkDownload,
            IProgress<(int done, int total)>? downloadProgress,
            Func<AppData, AppsListDataSimple> appDataFactory,
            Func<AppData, Task<string>> imageLoader)
        {
            if (serverApps == null)
                return;

            var apps = serverApps
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Keys compare ignoring case, so ids "A1" and "a1" name the same app, both here and in
            // the existing map below.
            var serverIds = new HashSet<string>(
                apps.Select(x => x.Id),
                StringComparer.OrdinalIgnoreCase);

            // Snapshot existing UI objects by Id so we can update in-place (avoid item identity churn).
            var existing = _appListCollection
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);

            // Compute planned downloads for progress.
            var done = 0;
            var total = 0;

            // This first pass counts downloads with the same rule the second pass uses to decide
            // whether to load an image: a new app, a changed image URL, or a blank local path. An
            // existing item with the same URL and a non-blank IconPath is neither loaded nor
            // counted.
            foreach (var app in apps)
            {
                if (!existing.TryGetValue(app.Id, out var existingItem) ||
                    !string.Equals(existingItem.LaunchImageUrl, app.ImageUrl, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(existingItem.IconPath))
                {
                    if (needsNetworkDownload?.Invoke(app) == true)
                        total++;
                }
            }

            if (total > 0)
                downloadProgress?.Report((0, total));

            var newCollection = new List<AppsListDataSimple>(apps.Count);
            foreach (var app in apps)
            {
                if (existing.TryGetValue(app.Id, out var item))
                {
                    // Computed before LaunchImageUrl is overwritten below; computed afterwards it
                    // would always be false.
                    var urlChanged = !string.Equals(item.LaunchImageUrl, app.ImageUrl, StringComparison.OrdinalIgnoreCase);
                    
                    // Update mutable fields from server.
                    item.Name = app.Name;
                    item.LaunchImageUrl = app.ImageUrl;
                    item.Exe = app.Exe;
                    item.Function = app.Function;
                    item.PathNeed = app.PathNeed;
                    item.IsComingSoon = CatalogSoonFlag.Has(app.Function);
                    item.IsNew = CatalogNewFlag.Has(app.Function);

                    // A fresh item is built only to take its OnClick handler, so the click action
                    // follows the updated app data; the fresh item itself is discarded.
                    var fresh = appDataFactory(app);
                    item.OnClick = fresh.OnClick;

                    // Only reload image when URL changed or we don't have a stable local path yet.
                    if (urlChanged || string.IsNullOrWhiteSpace(item.IconPath))
                    {
                        var needsDownload = needsNetworkDownload?.Invoke(app) == true;
                        // An exception from the loader is not caught here, so it ends the merge
                        // before the catalog is rebuilt.
                        item.IconPath = await imageLoader(app);

                        if (needsDownload)
                        {
                            done++;
                            downloadProgress?.Report((done, total));
                        }
                    }

                    newCollection.Add(item);
                    continue;
                }

                // New app item
                var newItem = appDataFactory(app);
                var need = needsNetworkDownload?.Invoke(app) == true;
                newItem.IconPath = await imageLoader(app);

                if (need)
                {
                    done++;
                    downloadProgress?.Report((done, total));
                }

                newCollection.Add(newItem);
            }

            // Drop apps no longer on the server and rebuild the collection.
            lock (_lock)
            {
                // Under the shared lock, items with a blank Id or an Id no longer on the server
                // are removed, then the rest are cleared and newCollection is added in server name
                // order, so kept instances reappear in their new positions.
                var staleItems = _appListCollection
                    .Where(x => string.IsNullOrWhiteSpace(x.Id) || !serverIds.Contains(x.Id))
                    .ToList();

                foreach (var stale in staleItems)
                    _appListCollection.Remove(stale);

                _appListCollection.Clear();
                foreach (var item in newCollection)
                    _appListCollection.Add(item);
            }

            // RebuildNewlyAdded takes _lock itself, so it runs after the lock block has been left.
            FilteredAppsList?.Refresh();
            RebuildNewlyAdded();
        }

        /// <summary>
        /// Replaces the found list as a whole. The panel becomes visible even when foundApps is
        /// empty, and input order does not matter because FoundAppsList sorts by Name.
        /// </summary>
        public void SetFoundApps(IEnumerable<AppFoundData> foundApps)
        {
            lock (_lock)
            {
                _foundAppsCollection.Clear();

                foreach (var app in foundApps)
                    _foundAppsCollection.Add(app);
            }

            FoundAppsList?.Refresh();
            AppsFoundVisibility = Visibility.Visible;
        }

        public void AddFoundApp(string id, string name, string imagePath, Action? onClick)
        {
            // Only a null or empty id is ignored; a whitespace-only id is still added, while
            // UpdateFoundAppImage rejects such ids.
            if (string.IsNullOrEmpty(id))
                return;

            var app = new AppFoundData
            {
                Id = id,
                Name = name,
                ImagePath = imagePath,
                OnClick = onClick
            };

            lock (_lock)
            {
                _foundAppsCollection.Add(app);
            }

            FoundAppsList?.Refresh();
            AppsFoundVisibility = Visibility.Visible;
        }

        public void UpdateFoundAppImage(string id, string? imagePath)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;

            lock (_lock)
            {
                // Uses the first entry whose Id matches ignoring case; an unknown id changes
                // nothing, and a null path is stored as empty.
                var app = _foundAppsCollection.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

                if (app != null)
                    app.ImagePath = imagePath ?? string.Empty;
            }
        }

        /// <summary>
        /// Objects that are not catalog items are hidden. The search text is trimmed and matched as
        /// a substring ignoring case, so " ote " matches "Notes", and a blank or whitespace-only
        /// search shows everything.
        /// </summary>
        private bool FilterApps(object o)
        {
            if (o is not AppsListDataSimple item)
                return false;

            var search = SearchText?.Trim();

            if (string.IsNullOrEmpty(search))
                return true;

            return item.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Blanks image paths so that LoadFindApps, which reloads exactly the entries with blank
        /// paths, can restore them later. Newly added items are the same instances as catalog
        /// items, so the first loop already clears their IconPath and the last loop only handles
        /// BannerPath.
        /// </summary>
        public void ReleaseTabMemory()
        {
            foreach (var app in _appListCollection)
            {
                if (!string.IsNullOrWhiteSpace(app.IconPath))
                    app.IconPath = string.Empty;
            }

            lock (_lock)
            {
                foreach (var app in _foundAppsCollection)
                {
                    if (!string.IsNullOrWhiteSpace(app.ImagePath))
                        app.ImagePath = string.Empty;
                }
            }

            foreach (var app in _newlyAddedCollection)
            {
                if (!string.IsNullOrWhiteSpace(app.BannerPath))
                    app.BannerPath = string.Empty;
            }
        }

        /// <summary>
        /// Reloads images for catalog and found entries whose paths are blank, sharing one
        /// semaphore of eight slots across both lists. Without imageLoader nothing runs, even if
        /// foundImageLoader is given; without foundImageLoader only catalog icons load. Loader
        /// exceptions are not caught, so they fault the returned task once the other tasks finish.
        /// </summary>
        public async Task LoadFindApps(Func<AppData, Task<string>>? imageLoader,
            Func<AppFoundData, Task<string>>? foundImageLoader = null)
        {
            if (imageLoader == null)
                return;

            var apps = _appListCollection
                .Where(x => string.IsNullOrWhiteSpace(x.IconPath))
                .ToList();

            List<AppFoundData> foundApps;
            lock (_lock)
            {
                foundApps = _foundAppsCollection
                    .Where(x => string.IsNullOrWhiteSpace(x.ImagePath))
                    .ToList();
            }

            if (apps.Count == 0 && foundApps.Count == 0)
                return;

            var dispatcher = Application.Current?.Dispatcher;
            var semaphore = new SemaphoreSlim(8);

            async Task SetIconAsync(AppsListDataSimple item, string path)
            {
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    item.IconPath = path ?? string.Empty;
                    return;
                }

                await dispatcher.InvokeAsync(() => item.IconPath = path ?? string.Empty)
                    .Task
                    .ConfigureAwait(false);
            }

            async Task SetFoundImageAsync(AppFoundData item, string path)
            {
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    item.ImagePath = path ?? string.Empty;
                    return;
                }

                await dispatcher.InvokeAsync(() => item.ImagePath = path ?? string.Empty)
                    .Task
                    .ConfigureAwait(false);
            }

            var selectedTasks = apps.Select(async item =>
            {
                await semaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    // The loader takes AppData, so one is rebuilt from the item's stored fields,
                    // with LaunchImageUrl passed as ImageUrl.
                    var path = await imageLoader(new AppData
                        {
                            Id = item.Id,
                            Name = item.Name,
                            ImageUrl = item.LaunchImageUrl,
                            Exe = item.Exe,
                            Function = item.Function,
                            PathNeed = item.PathNeed
                        })
                        .ConfigureAwait(false);

                    await SetIconAsync(item, path).ConfigureAwait(false);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            IEnumerable<Task> foundTasks = foundImageLoader != null
                ? foundApps.Select(async item =>
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);

                    try
                    {
                        var path = await foundImageLoader(item).ConfigureAwait(false);
                        await SetFoundImageAsync(item, path).ConfigureAwait(false);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                })
                : Array.Empty<Task>();

            // Concat keeps both sequences lazy; WhenAll enumerates them once, which starts every
            // task.
            await Task.WhenAll(selectedTasks.Concat(foundTasks)).ConfigureAwait(false);

            // The refresh re-applies the search filter after the icon paths have changed.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                FilteredAppsList?.Refresh();
            }
            else
            {
                await dispatcher.InvokeAsync(() => FilteredAppsList?.Refresh())
                    .Task
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Clears both lists and the search. The explicit Collapsed assignments also hide the found
        /// panel, which clearing the list alone leaves visible.
        /// </summary>
        public void ResetState()
        {
            ClearAppsListSource();
            ClearAppsListFound();
            SearchText = string.Empty;
            AppsFoundVisibility = Visibility.Collapsed;
            NewlyAddedVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// _disposed makes repeated calls return early. The collections are cleared only on the
        /// explicit Dispose path, and _newlyAddedCollection is left as it is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _appListCollection.Clear();

                lock (_lock)
                {
                    _foundAppsCollection.Clear();
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize stops the finalizer from running, since cleanup has already been
            // done.
            GC.SuppressFinalize(this);
        }
    }
}

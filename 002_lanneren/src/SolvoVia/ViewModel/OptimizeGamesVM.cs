/*
 * Holds the game lists for an optimize-games tab: found games, all games and newly added games,
 * each kept in an ObservableCollection and exposed through an ICollectionView. Changing the search
 * text refreshes the full-list view, and the two visibility properties notify only when they cross
 * the Visible boundary. ReleaseTabMemory empties the lists and resets the search text and both
 * visibility flags. Dispose only marks the object as disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using lanneren.SolvoVia.View;
using lanneren.Models;
using lanneren.Engine;

namespace lanneren.SolvoVia.ViewModel
{
    public partial class OptimizeGamesVM : Core.ViewModel, IDisposable, Core.ITabMemoryReleasable
    {
        // Thread-safety lock for the game collections
        private readonly object _lock = new object();

        #region Found Games Collection

        private ObservableCollection<GameFoundData> _foundGamesCollection { get; set; } = new ObservableCollection<GameFoundData>();

        public ICollectionView FoundGamesList { get; set; }

        public Visibility GamesFoundVisibility
        {
            get => _gamesFoundVisibility;
            set
            {
                // Only visible-or-not is compared, so setting Collapsed while Hidden returns early
                // and keeps Hidden with no notification; Hidden to Visible stores the value and
                // notifies.
                if (value == Visibility.Visible == (_gamesFoundVisibility == Visibility.Visible)) return;
                _gamesFoundVisibility = value;
                OnPropertyChanged(nameof(GamesFoundVisibility));
            }
        }
        private Visibility _gamesFoundVisibility = Visibility.Hidden;
        #endregion

        #region ALL GamesList Collection

        private ObservableCollection<GameListDataSimple> _gameListCollection { get; set; } = new ObservableCollection<GameListDataSimple>();
        public ICollectionView FilteredGameList { get; set; }

        #endregion

        #region Newly added Games Collection

        private ObservableCollection<GameListDataSimple> _newlyAddedCollection { get; set; } = new ObservableCollection<GameListDataSimple>();
        public ICollectionView NewlyAddedGamesList { get; set; }

        public Visibility NewlyAddedVisibility
        {
            get => _newlyAddedVisibility;
            set
            {
                // Same visible-or-not rule as GamesFoundVisibility.
                if (value == Visibility.Visible == (_newlyAddedVisibility == Visibility.Visible)) return;
                _newlyAddedVisibility = value;
                OnPropertyChanged(nameof(NewlyAddedVisibility));
            }
        }
        private Visibility _newlyAddedVisibility = Visibility.Hidden;

        #endregion

        #region Search Text

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (value == _searchText) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Refresh re-runs the view's filter against the new text; the null check covers
                // the case where no view has been assigned yet.
                FilteredGameList?.Refresh();
            }
        }
        private string _searchText = string.Empty;

        #endregion

        #region Clear Games

        private void ClearGameListSource()
        {
            if (_gameListCollection == null) return;
            _gameListCollection.Clear();
            FilteredGameList?.Refresh();
            // Called after the clear and refresh, so it runs while _gameListCollection is empty.
            RebuildNewlyAdded();
        }

        private void ClearGameListFound()
        {
            // The clear is locked, but the view refresh below runs after the lock is released.
            lock (_lock)
            {
                if (_foundGamesCollection == null) return;
                _foundGamesCollection.Clear();
            }
            FoundGamesList?.Refresh();
        }
        #endregion

        #region On Dispose
        private bool _disposed;
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases heavy collections when this tab is cold.
        /// </summary>
        public void ReleaseTabMemory()
        {
            ClearGameListSource();
            ClearGameListFound();
            // Setting an empty string refreshes FilteredGameList again, unless the text is already
            // empty, in which case the setter returns early.
            SearchText = string.Empty;
            GamesFoundVisibility = Visibility.Hidden;
            NewlyAddedVisibility = Visibility.Hidden;
        }

        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                // Only the flag is set, so later calls, including the finalizer's Dispose(false),
                // do nothing further.
                _disposed = true;
            }
        }

        ~OptimizeGamesVM()
        {
            Dispose(false);
        }
        #endregion
    }
}

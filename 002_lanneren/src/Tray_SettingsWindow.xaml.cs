/*
 * Keeps an editable tree of tray entries in nested observable collections that the window binds to
 * through DataContext. Entries are loaded when the window is built, added at root level by the
 * buttons, reordered or nested by drag and drop, and edited in modal dialogs. Each entry's
 * ParentCollection must be refreshed by SetParentReferences after any insertion or move, because
 * moving and dropping find entries through it. Saving runs through a Debounce wrapper around
 * SaveData, or at once through PersistTrayChangesNow, which first cancels the pending debounced
 * call.
 */
using BlurryControls.Controls;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.Core.Dispose;
using lanneren.Engine.Scale;
using lanneren.Models;
using lanneren.Properties.Langs;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Thumb = System.Windows.Controls.Primitives.Thumb;
namespace lanneren
{
    public partial class TraySettingsWindow : BlurryWindow
    {
        #region Fields

        /// <summary>
        /// Wraps SaveData in a Debounce; PersistTrayChangesNow calls Cancel on it before it saves
        /// directly.
        /// </summary>
        private readonly Debounce _saveDebouncer;
        private ObservableCollection<ITrayItem> _trayItems = new ObservableCollection<ITrayItem>();
        /// <summary>
        /// Entry under the pointer at mouse down. A non-null value lets the move handler start a
        /// drag, and it is set back to null once DoDragDrop returns.
        /// </summary>
        private ITrayItem _draggedItem;
        /// <summary>
        /// Tree view row whose data entry shows the current drop marker; ClearDropIndicators resets
        /// it and _lastDropPosition together.
        /// </summary>
        private TreeViewItem _dropTargetItemUI;
        private DropPosition _lastDropPosition;
        /// <summary>
        /// Pointer position relative to the tree view at mouse down, compared with later move
        /// positions to measure how far the pointer has travelled.
        /// </summary>
        private Point _dragStartPoint;
        #endregion

        public ObservableCollection<ITrayItem> TrayItems => _trayItems;

        public TraySettingsWindow()
        {
            _saveDebouncer = new Debounce(500, () => SaveData());
            InitializeComponent();
            DataContext = this;
            LoadData();
        }

        #region Data Load/Save

        private void LoadData()
        {
            // A null or empty result falls back to LoadSampleData, and no loaded entries are
            // added.
            var loadedItems = TrayConfigManager.LoadConfiguration();
            TrayItems.Clear();
            if (loadedItems == null || loadedItems.Count == 0)
            {
                LoadSampleData();
                return;
            }

            foreach (var item in loadedItems)
            {
                TrayItems.Add(item);
                // Each root entry and its whole subtree get ParentCollection set here, which later
                // moves depend on.
                SetParentReferences(item, TrayItems);
            }
        }
        private void SaveData( )
        {
            TrayConfigManager.SaveConfiguration(TrayItems);
            // Dispatcher.Invoke runs the status update on the UI thread, so it can be called from
            // the debouncer callback.
            Dispatcher.Invoke(() => UpdateSaveStatusUI());
        }
        #endregion
        #region Buttons

        private void btnAdd_Button_Click(object sender, RoutedEventArgs e)
        {
            var shortcut = new TrayShortcut { Name = lang.tray_shortcut_default_name, IconPath = "/img/bell.png"};
          
            TrayItems.Add(shortcut);
            SetParentReferences(shortcut, TrayItems);
            // Background priority runs after layout, so the scroll reaches the row of the entry
            // just added rather than stopping before it.
            TrayItemsTreeView.Dispatcher.InvokeAsync(() => FindScrollViewer(TrayItemsTreeView)?.ScrollToEnd(), DispatcherPriority.Background);
            OnDataChanged();
        }

        private void btnAdd_Delay_Click(object sender, RoutedEventArgs e)
        {
            var delay = new TrayDelay { Name = lang.tray_delay_default_name };
            TrayItems.Add(delay);
            SetParentReferences(delay, TrayItems);
            TrayItemsTreeView.Dispatcher.InvokeAsync(() => FindScrollViewer(TrayItemsTreeView)?.ScrollToEnd(), DispatcherPriority.Background);
            OnDataChanged();
        }
        private void btnAdd_Group_Click(object sender, RoutedEventArgs e)
        {
            var group = new TrayGroup();
            TrayItems.Add(group);
            SetParentReferences(group, TrayItems);
            TrayItemsTreeView.Dispatcher.InvokeAsync(() => FindScrollViewer(TrayItemsTreeView)?.ScrollToEnd(), DispatcherPriority.Background);
            OnDataChanged();
        }
        #endregion

        #region Helpers

        private void SetParentReferences(ITrayItem item, ObservableCollection<ITrayItem> parentCollection)
        {
            // Each entry points at the collection that holds it. For a root group G with child S:
            // G.ParentCollection is TrayItems and S.ParentCollection is G.Children.
            item.ParentCollection = parentCollection;
            if (item is TrayGroup group)
            {
                // Walks a snapshot of the children, so the loop does not enumerate the live
                // collection directly.
                foreach (var child in group.Children.ToList())
                    SetParentReferences(child, group.Children);
            }
        }

        #endregion

        /// <summary>
        /// Used after a dialog is confirmed. It shows the save-start status, drops any pending
        /// debounced save, then writes synchronously.
        /// </summary>
        private void PersistTrayChangesNow()
        {
            Dispatcher.Invoke(() => UpdateSaveStatusUIStart());
            _saveDebouncer.Cancel();
            SaveData();
        }

        /// <summary>
        /// Only entries derived from TrayItemBase get a new Id, and groups pass the reset down to
        /// every nested child.
        /// </summary>
        private void ResetIdsRecursively(ITrayItem item)
        {
            if (item is TrayItemBase baseItem)
            {
                baseItem.ResetId();
            }
            if (item is TrayGroup group)
            {
                foreach (var child in group.Children) ResetIdsRecursively(child);
            }
        }

        /// <summary>
        /// The marker is state on the data entry (DropPositionState), so clearing it means
        /// resetting the entry that is bound to the remembered row.
        /// </summary>
        private void ClearDropIndicators()
        {
            if (_dropTargetItemUI != null)
            {
                if (_dropTargetItemUI.DataContext is TrayItemBase trayItem)
                {
                    trayItem.DropPositionState = DropPosition.None;
                }
                _dropTargetItemUI = null;
            }
            _lastDropPosition = DropPosition.None;
        }

        private void SetDropIndicator(TreeViewItem item, DropPosition position)
        {
            // Moving to a different row clears the old one first, so at most one entry shows a
            // marker.
            if (_dropTargetItemUI != item)
            {
                ClearDropIndicators();
                _dropTargetItemUI = item;
            }
            _lastDropPosition = position;

            if (item.DataContext is TrayItemBase trayItem)
            {
                trayItem.DropPositionState = position;
            }
        }

        /// <summary>
        /// Depth-first search for the group whose Children is the same collection instance as
        /// targetCollection. It returns null for the root list or when nothing matches.
        /// </summary>
        private TrayGroup FindParentGroupRecursively(ObservableCollection<ITrayItem> targetCollection, ObservableCollection<ITrayItem> currentCollection)
        {
            if (currentCollection == null) return null;

            foreach (var item in currentCollection)
            {
                if (item is TrayGroup group)
                {
                    if (group.Children == targetCollection)
                        return group;

                    var found = FindParentGroupRecursively(targetCollection, group.Children);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Within one collection the index is shifted to allow for the removal. For [A,B,C], moving
        /// A to index 3 gives index 2; after removal the list is [B,C], 2 is not below Count 2, so
        /// A is appended and the result is [B,C,A]. An entry not found in its ParentCollection is
        /// left where it is.
        /// </summary>
        private void MoveItemToCollection(ITrayItem item, ObservableCollection<ITrayItem> targetCollection, int targetIndex)
        {
            var parentCollection = item.ParentCollection;
            if (parentCollection == null)
            {
                Debug.WriteLine("Source collection is null, cannot move.");
                return;
            }

            int currentIndex = parentCollection.IndexOf(item);
            if (currentIndex != -1)
            {
                if (parentCollection == targetCollection && currentIndex < targetIndex)
                    targetIndex--;

                parentCollection.Remove(item);
                // A negative or past-end index appends; an Inside drop onto a group passes -1 for
                // this reason.
                if (targetIndex < 0 || targetIndex >= targetCollection.Count)
                    targetCollection.Add(item);
                else
                    targetCollection.Insert(targetIndex, item);
                SetParentReferences(item, targetCollection);
            }
        }

        #region Drag & Drop Handlers

        private void TrayView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // If the pointer is not over a row, _draggedItem becomes null and no drag can start.
            _dragStartPoint = e.GetPosition(TrayItemsTreeView);
            var treeViewItem = GetTreeViewItem(e.OriginalSource as DependencyObject);
            _draggedItem = treeViewItem?.DataContext as ITrayItem;
        }

        private void TrayView_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedItem == null)
                return;

            Vector difference = _dragStartPoint - e.GetPosition(TrayItemsTreeView);
            // A drag begins only after the pointer moves past the system drag distance on either
            // axis, so plain clicks stay clicks.
            if (Math.Abs(difference.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(difference.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var dataObject = new DataObject(DataFormats.Serializable, _draggedItem);

                Debug.WriteLine("Drag started.");
                // DoDragDrop blocks until the drop is done, so the cleanup below runs after
                // TrayView_Drop has already handled it.
                DragDrop.DoDragDrop(sender as DependencyObject, dataObject, DragDropEffects.Move);
                Debug.WriteLine("Drag ended.");

                ClearDropIndicators();
                _draggedItem = null;
            }
        }

        private void TrayView_Drop(object sender, DragEventArgs e)
        {
            bool success = false;
            if (_draggedItem != null && e.Data.GetDataPresent(DataFormats.Serializable))
            {
                var targetTreeViewItem = GetTreeViewItem(e.OriginalSource as DependencyObject);
                var targetItem = targetTreeViewItem?.DataContext as ITrayItem;
                // Rejects a drop onto the dragged entry itself, by Id, or onto one of its
                // descendants, which would move a group into its own subtree.
                if (targetItem != null && targetItem.Id != _draggedItem.Id && !IsAncestorOf(_draggedItem, targetItem))
                {
                    DropPosition position = CalculateDropPosition(targetTreeViewItem, e.GetPosition(targetTreeViewItem));
                    // Only a group accepts Inside; any other position, or Inside over a non-group,
                    // places the dragged entry beside the target.
                    if (position == DropPosition.Inside && targetItem.IsGroup && targetItem is TrayGroup targetGroup)
                    {
                        MoveItemToCollection(_draggedItem, targetGroup.Children, -1);
                        targetTreeViewItem.IsExpanded = true;
                    }
                    else
                    {
                        // Falls back to the root list when the target has no ParentCollection.
                        var targetCollection = targetItem.ParentCollection ?? TrayItems;
                        int targetIndex = targetCollection.IndexOf(targetItem);
                        // A target at index 1 with After gives insertion index 2.
                        if (position == DropPosition.After)
                            targetIndex++;
                        MoveItemToCollection(_draggedItem, targetCollection, targetIndex);
                    }
                    success = true;
                }
            }
            // Markers are cleared whether or not the drop was accepted.
            ClearDropIndicators();

            if (success)
            {
                Debug.WriteLine("Drop successful, saving configuration...");
                OnDataChanged();
            }
        }

        #endregion

        private void RootContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
        private void TrayItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Any left-button release on an entry is reported through OnDataChanged, even if
            // nothing was edited.
            OnDataChanged();
        }

        #region SubWindows

        private void OpenEditGroupWindow(TrayGroup group)
        {
            var innerWindow = new Tray_EditGroupWindow(group);
            innerWindow.Owner = this;
            // Only a true dialog result leads to an immediate save; cancelling the dialog does not
            // save from here.
            if (innerWindow.ShowDialog() == true)
            {
                PersistTrayChangesNow();
            }
        }
        private void OpenEditShortcutWindow(TrayShortcut group)
        {
            var innerWindow = new Tray_EditShortcutWindow(group);
            innerWindow.Owner = this;

            if (innerWindow.ShowDialog() == true)
            {
                PersistTrayChangesNow();
            }
        }

        private void OpenEditDelayWindow(TrayDelay group)
        {
            var innerWindow = new Tray_EditDelayWindow(group);
            innerWindow.Owner = this;
            if (innerWindow.ShowDialog() == true)
            {
                PersistTrayChangesNow();
            }
        }

        #endregion

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

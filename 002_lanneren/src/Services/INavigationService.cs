using System;
using System.Threading;
using System.Windows.Controls;

namespace lanneren.Services
{
    public interface INavigationService
    {
        lanneren.Core.ViewModel CurrentViewModel { get; }
        UserControl CurrentView { get; }
        Type CurrentViewModelType { get; }

        void NavigateTo<T>() where T : lanneren.Core.ViewModel;
        void PreloadView<T>() where T : lanneren.Core.ViewModel;
        void ReleaseAllViewsForTray(CancellationToken cancellationToken = default);
        void RestoreViewAfterTray();
        void RememberCurrentViewForTray();
        void EnsureHomeVisibleForTray();
    }
}

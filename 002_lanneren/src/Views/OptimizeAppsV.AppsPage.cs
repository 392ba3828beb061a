/*
 * When the page loads, it hides the game options panel, then loads the apps catalog with false and
 * resumes on the UI thread via ConfigureAwait(true).
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV
{
        private async void OptimizeAppsV_Loaded(object sender, RoutedEventArgs e)
        {
            this.OptionsOfGame.Visibility = Visibility.Collapsed;
            await LoadAppsCatalogAsync(false).ConfigureAwait(true);
        }
}

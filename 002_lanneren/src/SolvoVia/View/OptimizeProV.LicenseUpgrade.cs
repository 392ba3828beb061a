/*
 * Opens a test window when the upgrade button is clicked, and polls the app's trial flag once a
 * second, up to fifteen times, until it reads true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using WpfAnimatedGif;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeProV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private void upgradeLicensce_click(object sender, RoutedEventArgs e)
        {
            // Show is non-modal, so each click opens another window and the handler returns at
            // once.
            TestWindow testWindow = new TestWindow(); testWindow.Show();
        }

        private async Task LoadEssentialContentWhenIdleAsync(CancellationToken token)
        {
            for (int i = 0; i < 15; i++)
            {
                token.ThrowIfCancellationRequested();
                bool isTrialActive = false;
                // Invoke runs synchronously on the UI thread, so isTrialActive is set before the
                // check below.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    isTrialActive = (Application.Current as App)?.trialbool == true;
                });
                if (isTrialActive) break;
                // Cancelling the token makes this delay or ThrowIfCancellationRequested throw
                // OperationCanceledException.
                await Task.Delay(1000, token);
            }
        }
    }
}

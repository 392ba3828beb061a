/*
 * Runs the temp cleanup picked by three checkboxes, disabling the button and showing progress
 * while the cleaning session runs, then shows a done marker for five seconds.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Views;

public sealed partial class ToolsView : UserControl
{
    async System.Threading.Tasks.Task OnTempClean(object s, RoutedEventArgs e)
    {
        bool ad = ToolsTempAppData.IsChecked == true, win = ToolsTempWindows.IsChecked == true, pf = ToolsTempPrefetch.IsChecked == true;
        // With no box checked nothing runs, and the button and progress state stay as they were.
        if (!ad && !win && !pf) return;
        ToolsTempBtn.IsEnabled = false; ToolsTempProgress.Visibility = Visibility.Visible;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the visibility changes after
            // each await require.
            await lanneren.Services.TempCleanSession.RunAsync(ad, win, pf, App.ResolveMainWindow()).ConfigureAwait(true);
            ToolsTempDone.Visibility = Visibility.Visible;
            await System.Threading.Tasks.Task.Delay(5000).ConfigureAwait(true);
            ToolsTempDone.Visibility = Visibility.Collapsed;
        }
        catch (Exception) { }
        finally
        {
            // Sits in finally so the button comes back after success or failure.
            ToolsTempProgress.Visibility = Visibility.Collapsed; ToolsTempBtn.IsEnabled = true;
        }
    }

    private struct FlagState { public bool Flag; }

    private struct AnimationState
    {
        public CubicEase ease;
        public Storyboard story;
    }
}

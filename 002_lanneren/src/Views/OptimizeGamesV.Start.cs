/*
 * Part of the games view that launches the selected game, loads a hero image, and waits for
 * controls to finish loading. StartSelectedGame uses the shared _lockStart flag so a second click
 * cannot start another launch while one is awaited. A hero image comes from a local file or an
 * absolute URI, with http(s) images resolved through a local cache first. Two helpers wait for
 * loading with bounded timeouts, so callers resume even if an element never loads.
 */
#nullable disable
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : UserControl
{
    private enum McTileKind
    {
        Category = 0,
        Version = 1,
        Loader = 2
    }

    private async void StartSelectedGame()
    {
        // Nothing happens without a selection, while a launch is pending, or when the start
        // command is blank.
        if (_selected == null || _lockStart || string.IsNullOrWhiteSpace(_startCommand))
        {
            return;
        }
        _lockStart = true;
        try
        {
            await new Addons().StartApp(_selected.Name ?? "", _selected.Exe ?? "", _startCommand).ConfigureAwait(continueOnCapturedContext: true);
            // The game is remembered only if StartApp completed without throwing; null name, id or
            // exe fields are stored as empty strings.
            lanneren.Engine.Management.TempDataVault.RememberLastRunGame(_selected.Id ?? "", _selected.Name ?? "", _selected.Exe ?? "", _startCommand);
        }
        finally
        {
            // Clearing the lock in finally means a failed launch still allows the next attempt.
            _lockStart = false;
        }
    }

    private async void ApplyHeroFromPackageAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        if (File.Exists(url))
        {
            // An existing local path skips URI parsing and goes straight to the bitmap path.
            ApplyHeroBitmap(url);
            return;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri hi))
        {
            return;
        }
        try
        {
            if (hi.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // A cached copy is preferred over downloading; if neither yields a path, the
                // original remote URI is used as the image source.
                string resolved = RemoteImageHelper.TryGetCachedPath(url) ?? await RemoteImageHelper.DownloadToCacheAsync(url).ConfigureAwait(continueOnCapturedContext: true);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    hi = new Uri(resolved, UriKind.Absolute);
                }
            }
            ApplyHeroSource(new BitmapImage(hi));
        }
        catch
        {
        }
    }

    /// <summary>
    /// ApplyLicenseGateUi runs even when the trial check throws, so the gated controls are always
    /// refreshed after the toggle.
    /// </summary>
    private async void toggle_automodmgr_Toggled(object sender, RoutedEventArgs e)
    {
        try
        {
            await new Functions().BTNTrial().ConfigureAwait(continueOnCapturedContext: true);
        }
        catch
        {
        }
        ApplyLicenseGateUi();
    }

    private async Task WaitLayoutStableAsync()
    {
        RichEditBox box = CS2_config_file_data;
        if (box == null)
        {
            return;
        }
        await WaitElementLoadedAsync(box).ConfigureAwait(continueOnCapturedContext: true);
        int stable = 0;
        // Polls at most 24 times at 50 ms, about 1.2 seconds, until the box is at least 8 pixels
        // tall; it then returns without error.
        while (stable < 24 && box.ActualHeight < 8.0)
        {
            await Task.Delay(50).ConfigureAwait(continueOnCapturedContext: true);
            stable++;
        }
    }

    private static async Task WaitOnceLoadedAsync(FrameworkElement el)
    {
        if (el == null || el.IsLoaded)
        {
            return;
        }
        // Continuations run asynchronously so awaiting code does not resume inside the Loaded
        // event handler.
        TaskCompletionSource tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RoutedEventHandler h = null;
        h = (object _, RoutedEventArgs __) =>
        {
            tcs.TrySetResult();
            el.Loaded -= h;
        };
        el.Loaded += h;
        Task timeout = Task.Delay(1500);
        await Task.WhenAny(tcs.Task, timeout).ConfigureAwait(continueOnCapturedContext: true);
        // The handler is detached again here because after the 1.5 second timeout it never ran to
        // remove itself.
        el.Loaded -= h;
    }
}

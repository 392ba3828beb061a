/*
 * Fills `_mcLoaderCache` with loader ids for Minecraft versions. It first tries one bulk fetch. If
 * that returns nothing, it prewarms each version separately with at most four running at once.
 * Every cache access goes through `_mcLoaderCacheLock`, and any exception, including cancellation,
 * is swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Windows.UI.Text;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Services.Optimize;
using lanneren.Properties.Langs;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : Microsoft.UI.Xaml.Controls.UserControl
{
    private async Task PrewarmMcLoaderCacheAsync(List<string> versions, CancellationToken token)
    {
        try
        {
            // `ConfigureAwait(false)` lets the rest of the method run off the UI thread, so all
            // cache writes take the lock.
            Dictionary<string, McLoaderIds> bulk = await new Minecraft().TryGetVersionsLoadersBulkAsync().ConfigureAwait(false);
            if (token.IsCancellationRequested) return;

            // A null or empty bulk result falls through to the per-version path.
            if (bulk != null && bulk.Count > 0)
            {
                lock (_mcLoaderCacheLock)
                {
                    foreach (var pair in bulk)
                        _mcLoaderCache[pair.Key] = pair.Value;
                }
                return;
            }

            // Caps concurrency at four. For example, with 10 versions no more than four prewarm
            // calls run at the same time.
            using (var gate = new SemaphoreSlim(4))
            {
                await Task.WhenAll(versions.Select(async version =>
                {
                    // Cancellation here throws before the slot is taken, so `Release` is not
                    // reached. `Task.WhenAll` then rethrows, and the outer catch absorbs it.
                    await gate.WaitAsync(token);
                    try
                    {
                        // Versions that are already cached skip the network call.
                        lock (_mcLoaderCacheLock)
                        {
                            if (_mcLoaderCache.TryGetValue(version, out McLoaderIds value)) return value;
                        }

                        await new Minecraft().Prewarm_MinecraftLoaders_IDsAsync(version);

                        lock (_mcLoaderCacheLock)
                        {
                            // The cache is read again after the prewarm call. If the entry is
                            // still missing, the lambda returns null.
                            if (_mcLoaderCache.TryGetValue(version, out McLoaderIds value)) return value;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return null;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    finally
                    {
                        gate.Release();
                    }

                    return null;
                })).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }
}

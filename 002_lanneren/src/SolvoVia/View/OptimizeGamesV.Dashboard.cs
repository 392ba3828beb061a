/*
 * Handles switching between the dashboard and one game's detail page. HandleDashboard returns the
 * view to the dashboard and starts a background task. That task reloads the saved options, four
 * JSON lists and, when needed, the tweak list from a text file. LaunchPath opens a game: it
 * cancels any earlier launch, fetches the icon, last update date and banner in parallel, and
 * applies them to the controls through the Dispatcher. Both methods share beforeid, current_page,
 * donechange and the per-game feature flags. HandleDashboard sets beforeid to "dashboard", so
 * LaunchPath's same-id check lets the game shown before be opened again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.Elements;
using lanneren.Engine;
using WpfAnimatedGif;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Contains no await, so it runs synchronously and returns as soon as the background load
        /// is queued.
        /// </summary>
        private async void HandleDashboard()
        {
            if (lockBool)
            {
                return;
            }

            // No game id equals "dashboard", so the next LaunchPath call gets past its
            // early-return check for any game.
            beforeid = "dashboard";
            lockBool = true;
            // When current_page is already true, only beforeid changes and nothing is reloaded.
            if (!current_page)
            {
                ShowHideDashBoard(false, 1);
                // Started without awaiting. Any exception, such as malformed JSON or a short tweak
                // line, lands in the empty catch and ends the load at that point. Collections
                // assigned before then are kept.
                _ = Task.Run(async delegate
                {
                    try
                    {
                        if (File.Exists(file_options))
                        {
                            string text = File.ReadAllText(file_options);
                            // Settings and disk revision are replaced only when the first item of
                            // the returned pair is non-null. An unreadable cache leaves the
                            // in-memory values as they were.
                            var loadedTpl = TryDeserializeCachedDashboardOptimize(text);
                            if (loadedTpl.Item1 != null)
                            {
                                optimize_settings = loadedTpl.Item1;
                                DashboardOptimizeDiskRevision = loadedTpl.Item2;
                            }
                        }

                        await EnsureOptimizeDashboardSettingsLoadedAsync();
                        await DifferentPath();

                        eta_file_tweaks = Path.Combine(((App)Application.Current).mainfolderofapp, "data", "cfg", "optimize_games", "eta_file.etf");
                        // Each .etf file holds one JSON collection. A missing file gives an empty
                        // collection, so later code can use Count and Add without a null check.
                        ltweak = ((!File.Exists(eta_file_tweaks)) ? new ObservableCollection<eta_tweak>() : JsonConvert.DeserializeObject<ObservableCollection<eta_tweak>>(File.ReadAllText(eta_file_tweaks)));

                        eta_file_settings = Path.Combine(((App)Application.Current).mainfolderofapp, "data", "cfg", "optimize_games", "eta_file_settings.etf");
                        lsettings = ((!File.Exists(eta_file_settings)) ? new ObservableCollection<eta_settings>() : JsonConvert.DeserializeObject<ObservableCollection<eta_settings>>(File.ReadAllText(eta_file_settings)));

                        eta_file_disabled = Path.Combine(((App)Application.Current).mainfolderofapp, "data", "cfg", "optimize_games", "disabled_processes.etf");
                        ldisabled = ((!File.Exists(eta_file_disabled)) ? new ObservableCollection<eta_disabled>() : JsonConvert.DeserializeObject<ObservableCollection<eta_disabled>>(File.ReadAllText(eta_file_disabled)));

                        eta_file_bgapps = Path.Combine(((App)Application.Current).mainfolderofapp, "data", "cfg", "optimize_games", "bg_processes.etf");
                        lbgapps = ((!File.Exists(eta_file_bgapps)) ? new ObservableCollection<eta_bg_process>() : JsonConvert.DeserializeObject<ObservableCollection<eta_bg_process>>(File.ReadAllText(eta_file_bgapps)));

                        // When the saved path no longer points to a file, defaults are restored on
                        // the UI thread. The inner check repeats the test there, so the reset only
                        // happens if the path is still missing when the callback runs.
                        if (!File.Exists(optimize_settings.path))
                        {
                            await Dispatcher.InvokeAsync(delegate
                            {
                                if (!File.Exists(optimize_settings.path))
                                {
                                    optimize_settings.path = path_etaprime;
                                    optimize_settings.admin = false;

                                    // resources can be null here; its Enabled value is stored as
                                    // the string "True", not a bool.
                                    if (resources != null)
                                    {
                                        resources.Enabled = "True";
                                    }

                                    if (updateswitch)
                                    {
                                        optimize_settings.update = true;
                                    }

                                    // The text box is updated only when temp is set. The caret
                                    // goes to the end so the file name, the tail of the path,
                                    // stays visible.
                                    if (temp)
                                    {
                                        PathOfRepository.Text = path_etaprime;
                                        PathOfRepository.CaretIndex = PathOfRepository.Text.Length;
                                        OptimizeSettingstbx.Text = "Path of ETA Prime";
                                        OptimizeSettingstbx.Background = new SolidColorBrush((Color)converter.ConvertFrom("#000000"));
                                        OptimizeSettingstbx.Foreground = new SolidColorBrush((Color)converter.ConvertFrom("#FFFFFF"));
                                    }
                                }
                            });
                        }

                        // The text file only seeds the tweak list when eta_file.etf was missing or
                        // held no entries. Otherwise the saved list is used as is.
                        if (ltweak.Count > 0)
                        {
                            return;
                        }

                        path_tweaks = Path.Combine(((App)Application.Current).mainfolderofapp, "data", "cfg", "global_tweaks.txt");
                        if (!File.Exists(path_tweaks))
                        {
                            return;
                        }

                        // Each line needs eight comma-separated fields in this order, so no field
                        // can contain a comma. A line with fewer fields throws and stops the load,
                        // keeping the lines added before it. In fields five and eight, a literal
                        // backslash-n becomes a newline: "Close apps\nthen restart" becomes two
                        // lines.
                        File.ReadLines(path_tweaks).ToList().ForEach(delegate (string line)
                        {
                            string[] array = line.Split(',');
                            eta_tweak item = new eta_tweak
                            {
                                Enabled = array[0],
                                Tweak_Name = array[1],
                                Tweak_Desc = array[2],
                                Tweak_Path = array[3],
                                Tweak_Not = array[4].Replace("\\n", "\n"),
                                Tweak_Opti = array[5],
                                Tweak_Optimization = array[6],
                                Tweak_NotSetted = array[7].Replace("\\n", "\n")
                            };
                            ltweak.Add(item);
                        });
                    }
                    catch
                    {
                    }
                });
            }

            lockBool = false;
        }

        /// <summary>
        /// Opens the detail page for one game. A new call for another game cancels the one before
        /// it through _cancellationTokenSource, so only the latest selection finishes its UI
        /// updates. Selecting the game already shown or loading returns early.
        /// </summary>
        private async Task LaunchPath(string name, string id, string exe, string imgurl, string func, string pathneed, string pathneed_steam, string cfg_counter_versions)
        {
            // The check runs before cancellation. beforeid is set before the first await, so
            // clicking the same game during its load leaves that load running untouched.
            if (beforeid == id)
                return;
            // The earlier run stops at its next ThrowIfCancellationRequested or token-aware
            // Task.Delay and exits through the catch at the end. Dispatcher work it already queued
            // still runs.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;
            try
            {
                token.ThrowIfCancellationRequested();
                beforeid = id;
                await Dispatcher.InvokeAsync(delegate
                {
                    // A non-zero nvida opacity marks the detail controls as showing. They fade out
                    // while the background cover's blur grows from 0 to 15 over 0.25 s.
                    if (nvida.Opacity > 0)
                    {
                        DoubleAnimation animation3 = new DoubleAnimation
                        {
                            From = 1,
                            To = 0,
                            Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                        };
                        DoubleAnimation animation5 = new DoubleAnimation
                        {
                            From = 1,
                            To = 0,
                            Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                        };
                        BlurEffect blurEffect = new BlurEffect
                        {
                            Radius = 0.0
                        };
                        DoubleAnimation animation6 = new DoubleAnimation
                        {
                            From = 0,
                            To = 15,
                            Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                        };
                        nvida.BeginAnimation(UIElement.OpacityProperty, animation3);
                        nvida.Visibility = Visibility.Hidden;
                        PathOfRepository_temp.BeginAnimation(UIElement.OpacityProperty, animation5);
                        PathOfRepository_temp.Visibility = Visibility.Hidden;
                        blurEffect.BeginAnimation(BlurEffect.RadiusProperty, animation6);
                        changeBackgroundCover.Effect = blurEffect;
                    }
                    changeBackgroundCover.Visibility = Visibility.Visible;
                    changeBackgroundCover.Opacity = 0;
                    // The cover fades to about 0.8 opacity rather than 1, so the banner behind it
                    // stays dimly visible.
                    DoubleAnimation animation7 = new DoubleAnimation
                    {
                        From = 0,
                        To = 0.7999999523162842,
                        Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                    };
                    changeBackgroundCover.BeginAnimation(UIElement.OpacityProperty, animation7);
                    displaygame.Visibility = Visibility.Visible;
                    displaygame.Opacity = 0;
                    DoubleAnimation animation8 = new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                    };
                    displaygame.BeginAnimation(UIElement.OpacityProperty, animation8);
                    // Fant is WPF's highest-quality bitmap resampling, used for the scaled game
                    // icon.
                    RenderOptions.SetBitmapScalingMode(PanelImage, BitmapScalingMode.Fant);
                    smooth_process.Visibility = Visibility.Hidden;
                    smooth_process.Opacity = 0;
                    gpu_panel.Visibility = Visibility.Hidden;
                    gpu_panel.Opacity = 0;
                    nvida.Visibility = Visibility.Hidden;
                    nvida.Opacity = 0;
                    // These are substring tests on the raw func string, unlike the exact-entry
                    // tests on funcinfo further down. The addon panel also needs openfolder to be
                    // enabled.
                    if (func.Contains("lsfg") && openfolder.IsEnabled)
                    {
                        addonoptions_load_settings(id);
                        if (func.Contains("deploy_addon"))
                        {
                            process_settings_addon.Visibility = Visibility.Visible;
                            process_settings_addon.Opacity = 1;
                            extraAddonBtn.Visibility = Visibility.Visible;
                            extraAddonBtn.Opacity = 1;
                        }
                    }
                    // These feature flags are reset here and again after funcinfo is parsed, where
                    // startcommands and gamemods_bool are then set from its entries.
                    gamemods_bool = false;
                    addonoptions_monitor = false;
                    closesteamvr = false;
                    startcommands = false;
                    lodbias = false;
                    cs2func = false;
                    resetvars.Visibility = Visibility.Hidden;
                    resetvars.Opacity = 0;
                    autoopt.Visibility = Visibility.Hidden;
                    autoopt.Opacity = 0;
                    mods.Visibility = Visibility.Hidden;
                    mods.Opacity = 0;
                    mods_unavailable_hint.Visibility = Visibility.Collapsed;
                    mods_unavailable_hint.Text = string.Empty;
                    mods_unavailable_hint.Opacity = 0;
                });

                imagebanner = string.Empty;
                // Captured before current_page is cleared, it picks the ending below. True fades
                // the detail controls in; false collapses the panel.
                bool wasOnPage = current_page;
                if (current_page)
                {
                    donechange = false;
                    // donechange is cleared before ShowHideDashBoard so the polling loop below
                    // waits for it to become true again.
                    ShowHideDashBoard(true, 1);
                }
                current_page = false;
                token.ThrowIfCancellationRequested();
                functions = new Functions();

                string appfolderimages = Path.Combine(((App)Application.Current).mainfolderofapp, "data", "images");
                if (!Directory.Exists(appfolderimages))
                    Directory.CreateDirectory(appfolderimages);
                string imagePath = Path.Combine(appfolderimages, id + ".png");

                // The three lookups are independent and run in parallel on pool threads, so the
                // slowest one sets the delay. An exception from any of them is rethrown by the
                // await. Only OperationCanceledException is caught below.
                Task<RemoteImageDownloadResult> iconFetchTask = Task.Run(() => EnsureGameIconCachedOrDownloaded(id, imgurl, imagePath));
                Task<string> lastUpdateTask = Task.Run(() => GetLastOptimizeUpdateDate(id));
                Task<string> bannerUrlTask = Task.Run(() => GetBannerUrl(id, name));

                // ConfigureAwait(false) moves the rest of the method off the UI thread. From here
                // on, every control access goes through Dispatcher.InvokeAsync.
                await Task.WhenAll(iconFetchTask, lastUpdateTask, bannerUrlTask).ConfigureAwait(continueOnCapturedContext: false);
                token.ThrowIfCancellationRequested();

                var iconResult = iconFetchTask.Result;
                // A non-empty LocalPath from the helper replaces the default data/images/<id>.png
                // path.
                if (!string.IsNullOrEmpty(iconResult.LocalPath))
                    imagePath = iconResult.LocalPath;

                lastOptimizeUpdateDate = lastUpdateTask.Result;
                imagebanner = bannerUrlTask.Result;

                await Dispatcher.InvokeAsync(delegate
                {
                    // Clears the previous game's mod selection and preview before this game's mods
                    // are loaded.
                    currentModEntry = null;
                    displaymod.Source = null;
                });

                // The icon is shown only when the download reports success and the file passes
                // validation. Otherwise it is cleared and counted with Interlocked, so increments
                // from concurrent runs are not lost.
                if (iconResult.Success && lanneren.Core.RemoteImageHelper.IsValidImageFile(imagePath))
                    await Dispatcher.InvokeAsync(delegate
                    {
                        lanneren.Core.RemoteImageHelper.SafeLoadBitmapImage(PanelImage, imagePath);
                    });
                else
                {
                    Interlocked.Increment(ref _gameImageHardFailures);
                    await Dispatcher.InvokeAsync(delegate
                    {
                        PanelImage.Source = null;
                    });
                }

                token.ThrowIfCancellationRequested();

                // An empty or whitespace banner URL counts as a failure and clears the source. The
                // SafeLoadBitmapImage call below runs in both cases with the same string.
                if (string.IsNullOrWhiteSpace(imagebanner))
                {
                    Interlocked.Increment(ref _gameImageHardFailures);
                    await Dispatcher.InvokeAsync(delegate
                    {
                        changeBackgroundSource.Source = null;
                    });
                }
                token.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(delegate
                {
                    lanneren.Core.RemoteImageHelper.SafeLoadBitmapImage(changeBackgroundSource, imagebanner);
                });
                // For func "lsfg;mods;startupcommands", funcinfo has three entries and both
                // gamemods_bool and startcommands become true. These need exact entries: "modsx"
                // would not set gamemods_bool.
                funcinfo = func.Split(';');
                gamemods_bool = funcinfo.Contains("mods");
                addonoptions_monitor = false;
                closesteamvr = false;
                startcommands = funcinfo.Contains("startupcommands");
                lodbias = false;
                cs2func = false;
                await Dispatcher.InvokeAsync(delegate
                {
                    resetvars.Visibility = Visibility.Hidden;
                    resetvars.Opacity = 0;
                    autoopt.Visibility = Visibility.Hidden;
                    autoopt.Opacity = 0;
                    mods.Visibility = Visibility.Hidden;
                    mods.Opacity = 0;
                    mods_unavailable_hint.Visibility = Visibility.Collapsed;
                    mods_unavailable_hint.Text = string.Empty;
                    mods_unavailable_hint.Opacity = 0;
                });

                // Started without awaiting, so these keep running even if this launch is cancelled
                // later.
                _ = Task.Run(() => runLibrary(id, name));

                if (startcommands)
                    _ = Task.Run(() => runStartCommands(id));

                if (gamemods_bool && func.Contains("mods"))
                {
                    // The mod list is built on the current pool thread. Only the card visibility
                    // update is sent to the UI thread.
                    List<ModLibrary> modlist = new optimizeGames().GetModList(id, name);
                    await Dispatcher.InvokeAsync(delegate
                    {
                        ApplyModCardVisibility(modlist, id);
                    });
                }

                _ = Task.Run(() => functions.ReloadCachesIfNeeded(name));
                token.ThrowIfCancellationRequested();
                // A delay with the token throws OperationCanceledException at once when a newer
                // launch cancels this one.
                await Task.Delay(1, token);
                // Polls donechange every 10 ms. timeout counts only the nominal delays, so after
                // 200 passes (about 2 s, longer if delays overrun) it moves on even if donechange
                // never became true.
                int timeout = 0;
                while (!donechange && timeout < 2000)
                {
                    token.ThrowIfCancellationRequested();

                    await Task.Delay(10, token);
                    timeout += 10;
                }

                if (wasOnPage)
                {
                    // The lambda is async, so this await finishes once the lambda reaches its
                    // first pending await. The method then returns without waiting for the dialog
                    // to close.
                    await Dispatcher.InvokeAsync(async delegate
                    {
                        nvida.Visibility = Visibility.Visible;
                        nvida.Opacity = 0;
                        DoubleAnimation startAnimation = new DoubleAnimation
                        {
                            From = 0,
                            To = 1,
                            Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                        };
                        nvida.BeginAnimation(UIElement.OpacityProperty, startAnimation);
                        // When the log file at logDecky_real is missing, an information dialog
                        // with localized text is shown.
                        if (!File.Exists(logDecky_real))
                        {
                            await Dispatcher.Invoke(async delegate
                            {
                                await AppDialog.InformationAsync(
                                    await AppServices.FormatUiAsync("ui.launch.deckyLogMissing"),
                                    await AppServices.GetUiTextAsync("ui.launch.decky"));
                            });
                        }
                    });
                    return;
                }
                // A cancellable 250 ms pause before the panel collapses.
                await Task.Delay(250, token);
                await Dispatcher.InvokeAsync(delegate
                {
                    display_settings_page.Visibility = Visibility.Hidden;
                    donechange = true;
                    objects.Visibility = Visibility.Visible;
                    // Example: displaygame 600 high and add_it_btn 50 high. bottom_edges and
                    // process_settings animate from 600 to 90, and top_edges from 430 (600 − 50 −
                    // 120) to 90. Each runs over 0.5 s after a 0.25 s start delay, matching the
                    // delay on the displaygame fade.
                    DoubleAnimation animation32 = new DoubleAnimation
                    {
                        From = displaygame.ActualHeight,
                        To = add_it_btn.ActualHeight + 40.0,
                        Duration = new Duration(TimeSpan.FromSeconds(0.5)),
                        BeginTime = TimeSpan.FromSeconds(0.25),
                        EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
                    };
                    bottom_edges.BeginAnimation(FrameworkElement.HeightProperty, animation32);
                    DoubleAnimation animation33 = new DoubleAnimation
                    {
                        From = displaygame.ActualHeight - add_it_btn.ActualHeight - 120.0,
                        To = add_it_btn.ActualHeight + 40.0,
                        Duration = new Duration(TimeSpan.FromSeconds(0.5)),
                        BeginTime = TimeSpan.FromSeconds(0.25),
                        EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
                    };
                    top_edges.BeginAnimation(FrameworkElement.HeightProperty, animation33);
                    DoubleAnimation animation34 = new DoubleAnimation
                    {
                        From = displaygame.ActualHeight,
                        To = add_it_btn.ActualHeight + 40.0,
                        Duration = new Duration(TimeSpan.FromSeconds(0.5)),
                        BeginTime = TimeSpan.FromSeconds(0.25),
                        EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
                    };
                    process_settings.BeginAnimation(FrameworkElement.HeightProperty, animation34);
                    PanelImage.Source = null;
                    DoubleAnimation animation35 = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = new Duration(TimeSpan.FromSeconds(0.25)),
                        BeginTime = TimeSpan.FromSeconds(0.25),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                    };
                    displaygame.BeginAnimation(UIElement.OpacityProperty, animation35);
                    displaygame.Visibility = Visibility.Hidden;
                    display_settings_page.Visibility = Visibility.Hidden;
                    donechange = false;
                    set = true;
                    // Also clears the shared optimize_settings result and sets isenabled to false,
                    // after marking set as true.
                    optimize_settings.result = "";
                    optimize_settings.isenabled = false;
                });
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

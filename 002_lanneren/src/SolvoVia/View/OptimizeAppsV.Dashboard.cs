/*
 * Drives the animated dashboard pane of the apps view: ResolveAppInfo fills the pane with an app's
 * icon, banner, description and filter panels, and small helper tasks animate control widths and
 * opacities by stepping a counter with a short delay per step. All UI changes go through the
 * Dispatcher, so the helpers can run from thread-pool tasks as well as from the UI thread.
 * ResolveAppInfo and ShowHideDashBoard share beforeid, donechange and current_page, and a
 * CancellationTokenSource lets each new request stop the one before it. Icons and banners are
 * cached on disk under the app's main folder and downloaded only when missing or invalid.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BlurryControls;
using Hardcodet.Wpf.TaskbarNotification.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.Engine;
using static lanneren.Engine.Functions;
using static lanneren.Engine.processNecessaryFunctionsOfApps;
using Application = System.Windows.Application;
using lanneren.SharedData;
using ComboBox = System.Windows.Controls.ComboBox;
using DisplayConfiguration = lanneren.Engine.DisplayConfiguration;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Task = System.Threading.Tasks.Task;
using lanneren.SolvoVia.View;
using lanneren.Settings.View;
using WpfAnimatedGif;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Lógica de interacción para OptimizeAppsV.xaml
    /// </summary>
    public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Fades the dashboard in: i runs from 0 to 20, so Opacity rises by 0.1 twenty-one times.
        /// Dispatcher.Invoke is needed because ShowHideDashBoard starts this through Task.Run, off
        /// the UI thread.
        /// </summary>
        private async Task ftj()
        {
            int i = 0;
            while (i <= 20)
            {
                Dispatcher.Invoke(() =>
                {
                    dashboard.Opacity += 0.1;
                });
                await Task.Delay(1);
                i++;
            }
        }
        /// <summary>
        /// Narrows the dashboard by 20 per step over 21 steps, 420 units in all, with no lower
        /// bound on Width.
        /// </summary>
        private async Task ctj()
        {
            double i = 0;
            while (i <= 20)
            {
                Dispatcher.Invoke(() => { dashboard.Width -= 20; });
                await Task.Delay(1);
                i++;
            }
        }
        /// <summary>
        /// Runs 140 steps (i from 139 down to 0), and each step selects the first lineup tab and
        /// sets mainLine.Width to 5.
        /// </summary>
        private async Task ctj2()
        {
            double i = 139;
            while (i >= 0)
            {
                Dispatcher.Invoke(() => { lineup.SelectedIndex = 0;mainLine.Width = 5; });
                await Task.Delay(1);
                i--;
            }
        }
        /// <summary>
        /// Same 140 steps as ctj2 but counting upward from 0 to 139, with the same UI values set on
        /// each step.
        /// </summary>
        private async Task ctj3()
        {
            double i = 0;
            while (i <= 139)
            {
                Dispatcher.Invoke(() => { lineup.SelectedIndex = 0;mainLine.Width = 5; });
                await Task.Delay(1);
                i++;
            }
        }
        /// <summary>
        /// Animates filterline between widths 139 and 172 one unit per step, 34 steps: side true
        /// shrinks from 172 to 139, false grows from 139 to 172. The lambda reads the current i,
        /// which is consistent because Invoke runs synchronously before i changes.
        /// </summary>
        private async Task s1(bool side)
        {
            double min = 139;
            double max = 172;
            if (side)
            {
                double i = max;
                while (i >= min)
                {
                    Dispatcher.Invoke(() =>
                    {
                        filterline.Width = i;
                    });
                    await Task.Delay(1);
                    i--;
                }
            }
            else
            {
                double i = min;
                while (i <= max)
                {
                    Dispatcher.Invoke(() =>
                    {
                        filterline.Width = i;
                    });
                    await Task.Delay(1);
                    i++;
                }
            }
        }
        /// <summary>
        /// Same pattern as s1 over the range 145 to 180, which gives 36 steps in either direction.
        /// </summary>
        private async Task s2(bool side)
        {
            double min = 145;
            double max = 180;
            if (side)
            {
                double i = max;
                while (i >= min)
                {
                    Dispatcher.Invoke(() =>
                    {
                        filterline.Width = i;
                    });
                    await Task.Delay(1);
                    i--;
                }
            }
            else
            {
                double i = min;
                while (i <= max)
                {
                    Dispatcher.Invoke(() =>
                    {
                        filterline.Width = i;
                    });
                    await Task.Delay(1);
                    i++;
                }
            }
        }
        /// <summary>
        /// Grows filterline from 10 by 20 per step: 10, 30, and so on up to 330, which is 17 steps.
        /// </summary>
        private async Task s3()
        {
            double i = 10;
            double k = 330;
            while (i <= k)
            {
                Dispatcher.Invoke(() =>
                {
                    filterline.Width = i;
                });
                await Task.Delay(1);
                i += 20;
            }
        }

        /// <summary>
        /// Flag that ResolveAppInfo polls for up to 2000 ms before playing its closing animation;
        /// it is reset to false at the start of each pass.
        /// </summary>
        private bool donechange = false;
        /// <summary>
        /// Id of the last request; a repeated call with the same id returns at once, and
        /// ShowHideDashBoard sets it to "dashboard" so the next app id always counts as new.
        /// </summary>
        private string beforeid = String.Empty;
        /// <summary>
        /// Loads one app into the dashboard in order: icon, banner, name and description, filter
        /// panels, start command, then the closing animation. Cancellation checks sit between the
        /// stages, so a newer call stops this one at the next check.
        /// </summary>
        public async Task ResolveAppInfo(string imgurl, string name, string id, string exe, string pathneed, string func)
        {
            if (beforeid == id)
                return;
            // Cancels the run still in progress before starting this one; its
            // OperationCanceledException is swallowed below.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (beforeid == id)
                    return;
                beforeid = id;
                var imagebanner = string.Empty;
                // Snapshot taken before the field is cleared, so the final branch still knows
                // whether this call began from the dashboard page.
                bool current_page = this.current_page;
                if (this.current_page)
                {
                    donechange = false;
                    ShowHideDashBoard(true, 1);
                }
                else
                {
                    await Dispatcher.InvokeAsync(() => { lineup.SelectedIndex = 0; mainLine.Width = 5; });
                }

                this.current_page = false;
                cancellationToken.ThrowIfCancellationRequested();
                Functions dg = new Functions();
                var imagesFolder = System.IO.Path.Combine(((App)Application.Current).mainfolderofapp, "data", "images",
                    "apps");
                if (!System.IO.Directory.Exists(imagesFolder))
                    System.IO.Directory.CreateDirectory(imagesFolder);
                var imagePath = System.IO.Path.Combine(imagesFolder, $"{id}.png");
                var usePackIcon = !string.IsNullOrEmpty(imgurl) &&
                                  imgurl.StartsWith("pack://", StringComparison.OrdinalIgnoreCase);
                if (!usePackIcon)
                {
                    // A failed download is ignored here; the check after it decides whether to
                    // fall back to the pack icon instead of a broken image.
                    if (!System.IO.File.Exists(imagePath) || !IsValidImage(imagePath))
                        try
                        {
                            dg.DownloadImage(imgurl, imagePath);
                        }
                        catch
                        {

                        }
                    if (!System.IO.File.Exists(imagePath) || !IsValidImage(imagePath))
                        if (NvidiaControlPanel.HasNvidiaCpToken(func))
                            usePackIcon = true;
                }

                cancellationToken.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowMainImageInDashBoard(imagePath, usePackIcon);
                });

                var bannersFolder = System.IO.Path.Combine(((App)Application.Current).mainfolderofapp, "data",
                    "images", "apps", "banners");
                if (!System.IO.Directory.Exists(bannersFolder))
                    System.IO.Directory.CreateDirectory(bannersFolder);
                imagebanner = System.IO.Path.Combine(bannersFolder, $"{id}.jpg");
                // Banner lookup: a cached, valid {id}.jpg is reused; otherwise GetBannerUrl is
                // asked, and "none" selects a shared template.jpg that is downloaded only the
                // first time. Download failures in this block are not caught locally and reach the
                // general handler.
                if (!System.IO.File.Exists(imagebanner) || !IsValidImage(imagebanner))
                {
                    var bannerUrl = new optimizeGames().GetBannerUrl(id, "app");
                    if (bannerUrl == "none")
                    {
                        var templatePath = System.IO.Path.Combine(bannersFolder, "template.jpg");
                        if (!System.IO.File.Exists(templatePath))
                        {
                            dg.DownloadImage(
                                "https://media.example/wp-content/uploads/2024/07/template.jpg",
                                templatePath);
                            imagebanner = templatePath;
                        }
                        else
                        {
                            imagebanner = templatePath;
                        }
                    }
                    else
                    {
                        dg.DownloadImage(bannerUrl, imagebanner);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() =>
                {
                    BannerBackground.Background = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri(imagebanner)),
                        Stretch = Stretch.UniformToFill
                    };
                });
                cancellationToken.ThrowIfCancellationRequested();
                // func is a ';'-separated list of settings. The description is the text after the
                // "$app_description_change: " marker in the first matching segment, e.g.
                // "x;$app_description_change: Fast app" gives "Fast app"; with no such segment the
                // fallback "Fresh and smooth!" is shown.
                var funcinfo = func.Split(';');
                bool hasNvidiaCp = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    textname.Content = name;
                    appDescriptionText.Text = funcinfo.FirstOrDefault(x => x.Contains("$app_description_change: ")) == null ? "Fresh and smooth!" : funcinfo.FirstOrDefault(x => x.Contains("$app_description_change: ")) == null ? null : funcinfo.FirstOrDefault(x => x.Contains("$app_description_change: ")).Split(new string[] { "$app_description_change: " },
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    // The same token test picks between the normal icon and the nvidiaropeimgicon
                    // image, so exactly one of them is visible.
                    if (NvidiaControlPanel.HasNvidiaCpToken(func))
                    {
                        iconimg.Visibility = Visibility.Hidden;
                        nvidiaropeimgicon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        iconimg.Visibility = Visibility.Visible;
                        nvidiaropeimgicon.Visibility = Visibility.Hidden;
                    }
                });
                if (NvidiaControlPanel.HasNvidiaCpToken(func))
                {
                    await Dispatcher.InvokeAsync(() => { ShowNvidiaCPMoreInfo(); });
                }
                else
                {
                    // These two are started on the thread pool and not awaited, so loading goes on
                    // while they run.
                    Task.Run(() => CleanInternalGameMoreFilters());
                    Task.Run(() => NormalInternalGameMoreFilters());
                }

                // ConfigureAwait(true) resumes on the captured context, so the following code runs
                // where it started.
                await ResolveAppStartCommandAsync(
                    name,
                    exe,
                    func,
                    cancellationToken).ConfigureAwait(true);

                await Task.Delay(1, cancellationToken);
                int segundos = 0;
                // Waits for donechange at most 2000 ms, polling every 10 ms; with the flag never
                // set, the loop ends after 200 polls and the method goes on anyway.
                while (!donechange && segundos < 2000)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(10, cancellationToken);
                    segundos += 10;
                }

                if (current_page)
                {
                    // InvokeAsync<Task> yields the inner async lambda's Task; the first await gets
                    // that Task and the second waits for it to finish. s1(true) is started without
                    // being awaited, so the filterline shrinks while the banner fades.
                    await await Dispatcher.InvokeAsync<Task>(async () =>
                    {
                        donechange = false;
                        Task task = s1(true);
                        await HideBannerBackground(true);
                    });

                    // Fades the banner back in with opacity steps 0, 0.25, 0.5, 0.75 and 1.
                    double i = 0;
                    while (i <= 1)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await Dispatcher.InvokeAsync(() => BannerBackground.Opacity = i);
                        await Task.Delay(1, cancellationToken);
                        i += 0.25;
                    }
                }
                else
                {
                    // Coming from another page, the pause lets the earlier UI updates settle
                    // before the second lineup tab is selected and mainLine is collapsed.
                    await Task.Delay(250, cancellationToken);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        mainLine.Width = 0;
                        lineup.SelectedIndex = 1;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Operación cancelada, no hacer nada
            }
            catch (Exception ex)
            {
                // Any other error is passed to ExceptionManager on the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {

                    ExceptionManager me = new ExceptionManager(ex, "ResolveAppInfo");

                });
            }
        }
        /// <summary>
        /// Re-entry guard: while the body below runs it is true, so any call into this method
        /// during that time returns without doing anything.
        /// </summary>
        public bool lockBool;
        /// <summary>
        /// Switches back to the dashboard: beforeid is reset so the next ResolveAppInfo call is not
        /// skipped as a repeat, and when not already on the dashboard page the other overload is
        /// called and ftj fades the pane in on a thread-pool task.
        /// </summary>
        public async void ShowHideDashBoard(
                (string nameapp, string imgurl, Action onClick, string id, string app, string idapp,
                    bool allowbackground) Info)
        {
            donechange = false;
            if (!lockBool)
            {
                beforeid = "dashboard";
                lockBool = true;
                if (!current_page)
                {
                    ShowHideDashBoard(false, 1);
                    Task.Run(ftj);
                }

                lockBool = false;
            }
        }

        /// <summary>
        /// Hide Banner Background (Or Show).
        /// </summary>
        /// <param name="side"></param>
        public async Task HideBannerBackground(bool side)
        {
            // Each branch counts 21 steps and lowers BannerBackground.Opacity by 0.1 per step;
            // only the counting direction differs.
            if (side)
            {
                double i = 0;
                while (i <= 20)
                {
                    Dispatcher.Invoke(() => { BannerBackground.Opacity -= 0.1; });
                    await Task.Delay(1);
                    i++;
                }
            }
            else
            {
                double i = 20;
                while (i >= 0)
                {
                    Dispatcher.Invoke(() => { BannerBackground.Opacity -= 0.1; });
                    await Task.Delay(1);
                    i--;
                }
            }
        }
    }
}

/*
 * A WinUI user control that shows the installed app version from the executing assembly, plus the
 * latest version and changelog text fetched through Engine.Functions, with buttons that open the
 * changelog and EULA pages in a browser. On Loaded it fills in the installed version, starts a
 * 60-second timer, fetches the remote info and plays a one-time entrance animation. Becoming
 * visible, the refresh handler, restoring from the tray and each timer tick all call
 * LoadRemoteInfo, which an interlocked flag limits to one fetch at a time. Each fetch writes
 * VERSIONVALUE, and UpdateStatus then compares that text with the assembly version to build the
 * header line. Unloading or disposing stops the timer and clears the fetched texts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Services;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace lanneren.Views
{
    public sealed partial class AboutApp : UserControl, IDisposable, ITrayRestorable
    {
        /// <summary>
        /// Set once by Dispose; the visibility callback and tray restore check it so they do not
        /// start fetches afterwards.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Keeps the entrance animation to one run per instance, even if Loaded fires again.
        /// </summary>
        private bool _entered;
        /// <summary>
        /// 0 when idle and 1 while a fetch is running; it is only swapped with
        /// Interlocked.Exchange.
        /// </summary>
        private int _aboutBusy;
        /// <summary>
        /// Created by EnsureAboutTimer and set to null on unload, so the next Loaded creates a
        /// fresh timer.
        /// </summary>
        private Microsoft.UI.Xaml.DispatcherTimer? _aboutTimer;
        private Storyboard? _enterStoryboard;

        public AboutApp()
        {
            InitializeComponent();
            Loaded += AboutApp_Loaded;
            Unloaded += TAB_Unloaded;
            RegisterPropertyChangedCallback(VisibilityProperty, OnAboutVisibility);
            SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
            // Runs after InitializeComponent because it writes to the named XAML elements.
            ApplyTexts();
        }

        private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

        private void ApplyTexts()
        {
            AboutSectionLabel.Text = L("AboutApp", "O aplikacji").ToUpperInvariant();
            VersionSectionLabel.Text = L("about_section_build", "Wersja").ToUpperInvariant();
            LASTUPDATE.Text = L("about_section_whats_new", "Co nowego").ToUpperInvariant();
            LinksSectionLabel.Text = L("about_section_links", "Linki").ToUpperInvariant();
            LicensesSectionLabel.Text = L("about_section_licenses", "Licencje").ToUpperInvariant();
            // Trimming and then dropping a trailing colon turns a translation such as "Autor: "
            // into "Autor", since the layout supplies its own label column.
            InstalledLabel.Text = L("About_4", "Wersja zainstalowana").Trim().TrimEnd(':');
            LatestLabel.Text = L("About_3", "Aktualna wersja").Trim().TrimEnd(':');
            AUTHOR.Text = L("Author", "Autor").Trim().TrimEnd(':');
            // External is called once per button because each button needs its own panel instance.
            var external = L("acct2_open", "Otwórz");
            ChangeLogs.Content = External(external);
            Eula.Content = External(external);
            // VERSIONVALUE is still empty here, so the header shows only the installed version.
            UpdateStatus();
        }

        private static StackPanel External(string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(new FontIcon
            {
                Glyph = "\uE8A7",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.8
            });
            ToolTipService.SetToolTip(panel, L("acct2_opens_browser", "Otwiera się w przeglądarce"));
            return panel;
        }

        private void UpdateStatus()
        {
            // Falls back to "-" when the assembly has no version; that text then fails the
            // TryParse below.
            var local = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "-";
            var remote = (VERSIONVALUE?.Text ?? "").Trim();
            var text = string.Format(L("about_status_version", "Wersja {0}"), local);
            if (Version.TryParse(remote, out var remoteVersion) && Version.TryParse(local, out var localVersion))
                text += " · " + (remoteVersion > localVersion ? string.Format(L("about_status_update", "dostępna nowsza: {0}"), remote) : L("about_status_current", "masz najnowszą wersję"));
            HeaderStatus.Text = text;
        }

        private void ApplyLayout(double width)
        {
            // Widths below 620 px shrink every label column to 120 px, otherwise they use 190 px;
            // a width of 600 gives 120.
            var trackWidth = new GridLength(width < 620 ? 120 : 190);
            foreach (var column in new[] { LabelCol1, LabelCol2, LabelCol3, LabelCol4, LabelCol5 })
                column.Width = trackWidth;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Reuses the unload cleanup; the null event args are never read there.
            TAB_Unloaded(this, null!);
        }

        private void TAB_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping the timer prevents ticks after unload, and nulling it lets EnsureAboutTimer
            // build a new one.
            if (_aboutTimer != null) { _aboutTimer.Stop(); _aboutTimer = null; }
            VERSIONVALUE.Text = null;
            VERSIONVALUE_cur.Text = null;
            LASTUPDATEVALUE.Text = null;
        }

        public void PauseForTray()
        {
        }

        public void PrepareVisibleAfterTray()
        {
            if (_disposed) return;
            // keepOnFail is true here, so a failed fetch after a tray restore keeps the earlier
            // values.
            VERSIONVALUE_cur.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            LoadRemoteInfo(true);
        }

        private void Eula_click(object sender, RoutedEventArgs e)
        {
            // Falls back to "en-GB" when the current application is not App or has no language
            // set.
            string lang = (Application.Current as App)?.language ?? "en-GB";
            OpenUrl(TrialUpsellService.GetEulaWebUrl(lang));
        }

        private void ChangeLogs_URL(object sender, RoutedEventArgs e)
        {
            string lang = (Application.Current as App)?.language ?? "en-GB";
            OpenUrl(TrialUpsellService.GetChangelogsWebUrl(lang));
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // If this helper throws, the URL goes to the shell instead, and a second failure
                // is swallowed so a click never throws.
                new Functions().OpenBrowserSafe(url, TrayUrlBrowserMode.ReuseTab);
            }
            catch
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { /* ignore */ }
            }
        }

        private void AboutApp_Loaded(object sender, RoutedEventArgs e)
        {
            VERSIONVALUE_cur.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            EnsureAboutTimer();
            // On first load a failed fetch shows "-" rather than leaving the fields blank.
            LoadRemoteInfo(keepOnFail: false);
            PlayEnter();
        }

        private void Refresh_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
            => LoadRemoteInfo(keepOnFail: true);

        private void OnAboutVisibility(
            Microsoft.UI.Xaml.DependencyObject sender,
            Microsoft.UI.Xaml.DependencyProperty dp)
        {
            // The callback fires on every Visibility change, but only a change to Visible triggers
            // a refresh.
            if (_disposed || Visibility != Microsoft.UI.Xaml.Visibility.Visible) return;
            VERSIONVALUE_cur.Text =
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            LoadRemoteInfo(keepOnFail: true);
        }

        private void EnsureAboutTimer()
        {
            if (_aboutTimer != null) return;
            _aboutTimer = new Microsoft.UI.Xaml.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            _aboutTimer.Tick += (_, _) =>
            {
                // Ticks while the control is hidden are skipped, but the timer keeps running.
                if (Visibility != Microsoft.UI.Xaml.Visibility.Visible) return;
                LoadRemoteInfo(keepOnFail: true);
            };
            _aboutTimer.Start();
        }

        private void PlayEnter()
        {
            // Returns quietly if the named animation targets are missing.
            if (_entered || about_content_root is null || ContentShift is null)
                return;

            _entered = true;

            // The content fades in over 420 ms while the slide below moves ContentShift.Y from 18
            // to 0 over 460 ms, both easing out.
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, about_content_root);
            Storyboard.SetTargetProperty(fade, "Opacity");

            var slide = new DoubleAnimation
            {
                From = 18,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(460)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slide, ContentShift);
            Storyboard.SetTargetProperty(slide, "Y");

            _enterStoryboard = new Storyboard();
            _enterStoryboard.Children.Add(fade);
            _enterStoryboard.Children.Add(slide);
            _enterStoryboard.Begin();
        }

        // keepOnFail=true — nie czyścimy wartości, gdy pobranie się
        // nie powiodło; zostaje poprzedni odczyt zamiast "-".
        private async void LoadRemoteInfo(bool keepOnFail)
        {
            // Exchange returns the previous value; a 1 means another call is still awaiting, so
            // this one leaves without touching the button or the flag.
            if (Interlocked.Exchange(ref _aboutBusy, 1) == 1)
                return;

            if (AboutRefreshBtn is not null)
                AboutRefreshBtn.IsEnabled = false;

            try
            {
                var functions = new Engine.Functions();
                // The two requests run one after the other, so a slow version check delays the
                // changelog.
                string version = await functions.CheckVersionAsync();
                string changedates = await functions.GetLastestChangeLogAsync();

                // An empty result or the literal "Error" counts as a failure and is handled by the
                // keepOnFail rule.
                if (!string.IsNullOrWhiteSpace(version) && version != "Error")
                    VERSIONVALUE.Text = version;
                else if (!keepOnFail)
                    VERSIONVALUE.Text = "-";
                // Called right after the version is written so the header reflects the new remote
                // value.
                UpdateStatus();

                if (!string.IsNullOrWhiteSpace(changedates))
                    LASTUPDATEVALUE.Text = changedates.Replace("`", string.Empty).Trim();
                else if (!keepOnFail)
                    LASTUPDATEVALUE.Text = "-";
            }
            catch
            {
                // Exceptions from either call end here, because an async void method would
                // otherwise let them escape to the dispatcher.
                if (!keepOnFail)
                {
                    VERSIONVALUE.Text = "-";
                    LASTUPDATEVALUE.Text = "-";
                }
            }
            finally
            {
                // The reset sits in finally so a failed fetch never leaves later refreshes
                // blocked.
                Interlocked.Exchange(ref _aboutBusy, 0);

                if (AboutRefreshBtn is not null)
                    AboutRefreshBtn.IsEnabled = true;
            }
        }
    }
}

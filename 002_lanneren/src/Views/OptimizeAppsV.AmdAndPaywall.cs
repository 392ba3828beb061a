/*
 * Drives two parts of the apps view: the AMD driver options panel and the license-gated catalog
 * with its paywall list of detected apps. For AMD, a functions string is parsed into options and
 * each option gets a checkbox. GPU detection and the driver version arrive in the background, and
 * CollectAmdCpOptionsFromUi turns the ticked boxes back into options. ApplyLicenseGateUi is the
 * central switch. It runs on load, on license events, after a trial starts and on return from the
 * tray. It toggles the Pro and basic panels, loads the catalog or clears it on a license change,
 * and fills the paywall list for basic users. Loaded, Unloaded and the app-wide license event are
 * hooked in the constructor, and Dispose removes them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.WinUI.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI;
using lanneren.Engine;
using lanneren.Services;
using Langs = lanneren.Properties.Langs;
using lanneren.Core;

namespace lanneren.Views
{
    public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
    {
        /// <summary>
        /// Chooses Polish when the app language is "pl-PL" (case-insensitive) and English
        /// otherwise. The language is checked on every call, so panels built later follow the
        /// current setting.
        /// </summary>
        private static string AmdText(string pl, string en) => IsPl() ? pl : en;

        /// <summary>
        /// Each label states the value the option will be set to, not just the option's name. A key
        /// with no entry here is shown as the raw key, so an option without a label still gets a
        /// checkbox.
        /// </summary>
        private static string AmdOptionLabel(string key) => key switch
        {
            "antilag" => AmdText("Radeon Anti-Lag: włączony", "Radeon Anti-Lag: on"),
            "rsr" => AmdText("Radeon Super Resolution: wył.", "Radeon Super Resolution: off"),
            "sharpen" => AmdText("Radeon Image Sharpening: wł.", "Radeon Image Sharpening: on"),
            "chill" => AmdText("Radeon Chill: wyłączony", "Radeon Chill: off"),
            "boost" => AmdText("Radeon Boost: wyłączony", "Radeon Boost: off"),
            "frtc" => AmdText("Limit FPS (FRTC): wyłączony", "Frame Rate Target Control: off"),
            "esync" => AmdText("Enhanced Sync: wyłączony", "Enhanced Sync: off"),
            "vsync" => AmdText("VSync: zawsze wyłączony", "VSync: always off"),
            "mlaa" => AmdText("Morfologiczny AA: wyłączony", "Morphological AA: off"),
            "tess" => AmdText("Teselacja: maks. 8x", "Tessellation: max 8x"),
            "aniso" => AmdText("Filtr. anizotropowe: aplikacja", "Anisotropic filtering: app"),
            "afmf" => AmdText("AMD Fluid Motion Frames: wył.", "AMD Fluid Motion Frames: off"),
            _ => key
        };

        /// <summary>
        /// Maps option key to its checkbox, ignoring case, so CollectAmdCpOptionsFromUi finds the
        /// box whatever casing the key has. It is rebuilt each time ShowAmdCpPanel runs.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _amdChecks =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the options parsed last. Their order sets both the order of the checkboxes and the
        /// order of the list that CollectAmdCpOptionsFromUi returns.
        /// </summary>
        private List<AmdSoftwarePanel.Option> _amdOptions = new();

        /// <summary>
        /// Does nothing when func_amdcp is null. Otherwise it sets the texts, builds one checkbox
        /// per parsed option, ticked according to the option's Enabled flag, and then starts the
        /// GPU status refresh without waiting for it.
        /// </summary>
        private void ShowAmdCpPanel(string functions)
        {
            if (func_amdcp == null) return;
            func_amdcp.Visibility = Visibility.Visible;
            AmdCpTitle.Text = "AMD Software (Radeon)";
            AmdCpAbout.Text = AmdText(
                "Ustawia globalne opcje sterownika AMD pod gry (jak w AMD Software → Gry → Grafika). " +
                "Zaznaczone opcje zostaną ustawione, niezaznaczonych nie ruszamy. Przed pierwszą zmianą robimy kopię ustawień.",
                "Sets the AMD driver's global options for games (as in AMD Software → Gaming → Graphics). " +
                "Ticked options are applied, unticked ones are left alone. Your settings are backed up before the first change.");
            if (AmdCpApplyBtn != null) AmdCpApplyBtn.Content = AmdText("Zastosuj", "Apply");
            AmdCpBackupText.Text = AmdText("Kopia ustawień", "Backup");
            AmdCpRestoreText.Text = AmdText("Przywróć", "Restore");
            // The option list, the key map and the panel's children are replaced together so they
            // stay in step. Without clearing the children, a second call would stack a second set
            // of checkboxes.
            _amdOptions = AmdSoftwarePanel.ParseOptionsFromFunctions(functions);
            _amdChecks.Clear();
            AmdCpOptions.Children.Clear();
            foreach (var o in _amdOptions)
            {
                var cb = new CheckBox
                {
                    Content = AmdOptionLabel(o.Key),
                    IsChecked = o.Enabled,
                    Margin = new Thickness(0, 0, 12, 7),
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"]
                };
                // Assigning through the indexer means a duplicate key keeps only the last checkbox
                // in the map, even though every checkbox is added to the panel.
                _amdChecks[o.Key] = cb;
                AmdCpOptions.Children.Add(cb);
            }
            // Restore is only offered once a backup exists.
            AmdCpRestoreBtn.IsEnabled = AmdSoftwarePanel.HasBackup();
            AmdCpBetaChip.Visibility = Visibility.Collapsed;
            AmdCpStatus.Text = AmdText("Sprawdzanie karty AMD…", "Checking the AMD GPU…");
            // Not awaited. The "checking" text stays in place until detection and the version read
            // have both finished.
            _ = RefreshAmdCpStatusAsync();
        }

        /// <summary>
        /// Detection and the driver version read run one after the other. The results are written
        /// to the controls through DispatcherQueue so the update runs on the view's thread.
        /// </summary>
        private async Task RefreshAmdCpStatusAsync()
        {
            bool detected = await AmdSoftwarePanel.DetectAsync();
            string drv = await AmdSoftwarePanel.ReadDriverVersionAsync();
            DispatcherQueue.TryEnqueue(() =>
            {
                // An empty driver version adds nothing. Any other version is appended after a
                // middle dot.
                AmdCpStatus.Text = detected
                    ? (AmdText("Wykryta karta AMD", "AMD GPU detected") + (drv != "" ? $" · {drv}" : ""))
                    : AmdText("Nie wykryto karty AMD — ustawienia pozostaną zapisane po jej podłączeniu",
                              "No AMD GPU detected — choices stay saved until one is installed");
                // The backup state is read again at this point rather than reused from
                // ShowAmdCpPanel.
                AmdCpRestoreBtn.IsEnabled = AmdSoftwarePanel.HasBackup();
            });
        }

        /// <summary>
        /// Collects into one case-insensitive set the property names of each GPU's "features"
        /// object in the "gpus" array and of the "system" object. For example, gpus [{features {a,
        /// b}}] plus system {b, c} gives {a, b, c}, with the duplicate b collapsed. A missing
        /// section adds nothing, but a "gpus" value that is not an array makes EnumerateArray
        /// throw.
        /// </summary>
        private static HashSet<string> SupportedKeys(System.Text.Json.JsonElement root)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("gpus", out var gpus))
                foreach (var g in gpus.EnumerateArray())
                    if (g.TryGetProperty("features", out var f)) Add(f);
            if (root.TryGetProperty("system", out var sys)) Add(sys);
            return set;

            // A local function that writes into the enclosing set, so every source adds to the
            // same collection.
            void Add(System.Text.Json.JsonElement f)
            {
                foreach (var p in f.EnumerateObject()) set.Add(p.Name);
            }
        }

        /// <summary>
        /// Each parsed option becomes a new Option that keeps its Key and Value. Enabled is true
        /// only when a checkbox exists for the key, is enabled and is ticked; a null IsChecked
        /// counts as unticked. An option with no checkbox therefore comes back disabled.
        /// </summary>
        private List<AmdSoftwarePanel.Option> CollectAmdCpOptionsFromUi() =>
            _amdOptions.Select(o => new AmdSoftwarePanel.Option
            {
                Key = o.Key,
                Value = o.Value,
                Enabled = _amdChecks.TryGetValue(o.Key, out var cb) && cb.IsEnabled && cb.IsChecked == true
            }).ToList();

        /// <summary>
        /// These three collections are bound to lists in the constructor, so changing them updates
        /// the UI directly.
        /// </summary>
        private readonly ObservableCollection<AppsListDataSimple> _apps = new();
        private readonly ObservableCollection<AppsListDataSimple> _newlyAdded = new();
        private readonly ObservableCollection<AppFoundData> _foundOnPc = new();
        private readonly ObservableCollection<PaywallMatchedApp> _paywallMatchedApps = new();
        /// <summary>
        /// A plain list that is not bound to any control. ClearProAppsCatalog empties it together
        /// with the bound lists.
        /// </summary>
        private readonly List<AppsListDataSimple> _allApps = new();
        private readonly optimizeGames _games = new();
        private readonly NvidiaControlPanel _nvcp = new NvidiaControlPanel();
        private string _nvidiaCpFunctionsCache = "";
        private readonly LicenseUiStamp _licenseStamp = new();
        private String _appStartCommand = "";
        private bool current_page = true;
        /// <summary>
        /// InitializeComponent has to come first, because everything after it touches named
        /// controls. Clearing the widths lets layout size the search boxes. The app-wide license
        /// subscription keeps this view reachable from App until Dispose removes it.
        /// </summary>
        public OptimizeAppsV()
        {
            InitializeComponent();
            InitAppDrops();
            BorderTextBox?.ClearValue(FrameworkElement.WidthProperty);
            SearchGame?.ClearValue(FrameworkElement.WidthProperty);

            ListOfApps.ItemsSource = _apps;
            NewlyAddedAppsList.ItemsSource = _newlyAdded;
            FoundOnPCList.ItemsSource = _foundOnPc;
            PaywallMatchedAppsList.ItemsSource = _paywallMatchedApps;
            this.Loaded += OnPaywallAppsLoaded;
            Unloaded += OptimizeAppsV_Unloaded;
            if (Microsoft.UI.Xaml.Application.Current is App appNode)
                appNode.LicenseUiChanged += OnAppLicenseUiChanged;
        }

        /// <summary>
        /// Recomputes the hero layout from the new width on every resize.
        /// </summary>
        private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e)
            => PaywallHeroLayout.Apply(PaywallHeroGrid, PaywallHeroActions, e.NewSize.Width);

        private static App? AppCurrent => Microsoft.UI.Xaml.Application.Current as App;

        private static bool IsPl()
            => string.Equals(AppCurrent?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The priority list has three items and no tags. The LLM mode list is tagged "0", "1" and
        /// "2" in display order. Both lists start on their first item.
        /// </summary>
        private void InitAppDrops()
        {
            if (ChoosePriority is not null)
            {
                ChoosePriority.ClearItems();
                ChoosePriority.AddItem(Langs.lang.Normal, null);
                ChoosePriority.AddItem(Langs.lang.AboveNormal, null);
                ChoosePriority.AddItem(Langs.lang.High, null);
                ChoosePriority.SetSelectedIndex(0, false);
            }
            if (NvidiaCp_LlmMode is not null)
            {
                NvidiaCp_LlmMode.ClearItems();
                NvidiaCp_LlmMode.AddItem(Langs.lang.NvidiaCpLlmOff, "0");
                NvidiaCp_LlmMode.AddItem(Langs.lang.NvidiaCpLlmOn, "1");
                NvidiaCp_LlmMode.AddItem(Langs.lang.NvidiaCpLlmUltra, "2");
                NvidiaCp_LlmMode.SetSelectedIndex(0, false);
            }

            FillSteamChoices();
        }

        private void FillSteamChoices()
        {
            FillSteamChoice(Steam_OptOverlay);
            FillSteamChoice(Steam_OptGpu);
            FillSteamChoice(Steam_OptH264);
            FillSteamChoice(Steam_OptShader);
            FillSteamChoice(Steam_OptDownloads);
        }

        /// <summary>
        /// Skips a list that already has items, so repeated calls do not duplicate entries. Index 0
        /// must be "Off" with tag "0" and index 1 "On" with tag "1", because SetSteamChoice selects
        /// by index and SteamChoiceIsOff reads the tag.
        /// </summary>
        private static void FillSteamChoice(GameDropList? list)
        {
            if (list is null || list.ItemCount > 0) return;
            list.AddItem(LangExtension.Get("steam_choice_off", "Off (recommended)"), "0");
            list.AddItem(LangExtension.Get("steam_choice_on", "On"), "1");
        }

        private static void SetSteamChoice(GameDropList? list, bool off)
            => list?.SetSelectedIndex(off ? 0 : 1, false);

        /// <summary>
        /// Only tag "1" counts as on. A null list, no selection or any other tag is treated as off.
        /// </summary>
        private static bool SteamChoiceIsOff(GameDropList? list)
            => list is null || !string.Equals(list.SelectedTag as string, "1", StringComparison.Ordinal);

        /// <summary>
        /// Makes sure the lists are filled, then stores and paints a state with Installed set and
        /// all five options off. This is what the Off items at index 0 stand for.
        /// </summary>
        private void Steam_Recommended_Click(object sender, RoutedEventArgs e)
        {
            _steamChoiceSerial++;
            FillSteamChoices();
            var rec = new SteamClientSettings.State
            {
                Installed = true,
                OverlayOff = true,
                GpuWebOff = true,
                H264Off = true,
                ShaderBackgroundOff = true,
                DownloadsWhilePlayingOff = true,
            };
            _steamChoiceState = rec;
            PaintSteamChoices(rec);
        }

        /// <summary>
        /// Runs on every Loaded event, but ??= builds the spinner storyboard only once, so a
        /// reloaded view reuses it.
        /// </summary>
        private void OnPaywallAppsLoaded(object sender, RoutedEventArgs e)
        {
            if (PaywallMatchedAppsDock is not null)
                PaywallViewportScrollHelper.Attach(PaywallMatchedAppsDock, PaywallAppsScroll, "AppContentScroll");
            _paywallSpinnerStoryboard ??= BuildPaywallSpinnerStoryboard();
        }

        /// <summary>
        /// Spins PaywallAppsSpinnerRotate from 0 to 360 degrees every 1.2 seconds, repeating until
        /// Stop is called.
        /// </summary>
        private Storyboard BuildPaywallSpinnerStoryboard()
        {
            var rotate = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(1.2))
            };
            Storyboard.SetTarget(rotate, PaywallAppsSpinnerRotate);
            Storyboard.SetTargetProperty(rotate, "Angle");
            var storyboard = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            storyboard.Children.Add(rotate);
            return storyboard;
        }

        /// <summary>
        /// Stops the spinner so it does not keep running while the view is detached.
        /// </summary>
        private void OptimizeAppsV_Unloaded(object sender, RoutedEventArgs e) => _paywallSpinnerStoryboard?.Stop();
        /// <summary>
        /// Guarded by _disposed, so a second call does nothing. It undoes the three subscriptions
        /// made in the constructor.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Loaded -= OnPaywallAppsLoaded;
            Unloaded -= OptimizeAppsV_Unloaded;
            if (Microsoft.UI.Xaml.Application.Current is App appNode)
                appNode.LicenseUiChanged -= OnAppLicenseUiChanged;
        }

        /// <summary>
        /// Checks _disposed both before posting and inside the posted work, because Dispose can run
        /// between the two. The gate UI is rebuilt only when the license stamp reports a change.
        /// </summary>
        private void OnAppLicenseUiChanged(object? sender, EventArgs e)
        {
            if (_disposed) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_disposed) return;
                if (!_licenseStamp.Changed(AppCurrent)) return;
                ApplyLicenseGateUi();
            });
        }

        /// <summary>
        /// Only stops the spinner. The next ApplyLicenseGateUi, run from PrepareVisibleAfterTray,
        /// can start it again through the paywall refresh.
        /// </summary>
        public void PauseForTray()
        {
            if (_disposed) return;
            _paywallSpinnerStoryboard?.Stop();
        }

        public void PrepareVisibleAfterTray()
        {
            if (_disposed) return;
            ApplyLicenseGateUi();
        }

        private void upgradeLicensce_click(object sender, RoutedEventArgs e)
            => TrialUpsellService.OpenPurchase("apps_view", true);

        /// <summary>
        /// Does nothing without a current App. The callback runs only when the trial is allowed; it
        /// reports the feature use and reapplies the gate so the Pro view appears.
        /// </summary>
        private async void test_pro_click(object sender, RoutedEventArgs e)
        {
            if (AppCurrent == null) return;
            await TrialUiHelper.StartOrShowReminderAsync(this, AppCurrent, NotInLicense_AppsTrial, source: "apps_view", onAllowed: () =>
            {
                _ = MetricCollectorService.TrackFeature("OPTIMIZE_APPS");
                ApplyLicenseGateUi();
            });
        }
        /// <summary>
        /// Applies the gate before the entry animation, so the animation plays on the correct
        /// panel.
        /// </summary>
        private void CheckLicenseType_load(object sender, RoutedEventArgs e)
        {
            ApplyLicenseGateUi();
            PlayEnter();
        }

        /// <summary>
        /// Plays only once per view instance, guarded by _entered, and only if both targets exist.
        /// The panel fades from 0 to 1 over 420 ms while ContentShift rises from 18 to 0 over 460
        /// ms, both easing out.
        /// </summary>
        private void PlayEnter()
        {
            if (_entered || Dock_main_panel == null || ContentShift == null) return;
            _entered = true;
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, Dock_main_panel);
            Storyboard.SetTargetProperty(fade, "Opacity");
            var rise = new DoubleAnimation
            {
                From = 18,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(460)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(rise, ContentShift);
            Storyboard.SetTargetProperty(rise, "Y");
            _enterStoryboard = new Storyboard();
            _enterStoryboard.Children.Add(fade);
            _enterStoryboard.Children.Add(rise);
            _enterStoryboard.Begin();
        }

        /// <summary>
        /// Does nothing after Dispose.
        /// </summary>
        private void ApplyLicenseGateUi()
        {
            if (_disposed) return;
            // The result is ignored here, unlike in OnAppLicenseUiChanged, where the same call
            // decides whether to refresh.
            _licenseStamp.Changed(AppCurrent);
            // The previous flag makes the catalog work happen only on a change: a load on the
            // switch to Pro and a clear on the switch away from it. Staying Pro does nothing
            // further, while staying basic rescans the paywall list on every call.
            bool wasPro = _isProLicense;
            _isProLicense = AppCurrent?.HasProCatalogAccess() ?? false;

            if (_isProLicense)
            {
                LicensePro.Visibility = Visibility.Visible;
                NotInLicenseBasic.Visibility = Visibility.Collapsed;
            }
            else
            {
                LicensePro.Visibility = Visibility.Collapsed;
                NotInLicenseBasic.Visibility = Visibility.Visible;
            }

            // A trial counts as active when either trial flag is true. The suggestion list is
            // shown only to Pro users who are not on a trial; trial users see the purchase variant
            // instead.
            bool trialActive = AppCurrent is { trialbool: true } or { trialPartner: true };
            if (ShowSuggestionList_trial is not null)
                ShowSuggestionList_trial.Visibility = trialActive ? Visibility.Visible : Visibility.Collapsed;
            if (ShowSuggestionList is not null)
                ShowSuggestionList.Visibility = _isProLicense && !trialActive ? Visibility.Visible : Visibility.Collapsed;
            if (test_pro is not null)
                test_pro.Visibility = TrialUiHelper.CanOfferTrial(AppCurrent) ? Visibility.Visible : Visibility.Collapsed;

            if (_isProLicense)
            {
                if (!wasPro) _ = LoadAppsCatalogAsync(false);
            }
            else
            {
                if (wasPro) ClearProAppsCatalog();
                RefreshPaywallDetectedAppsAsync();
            }
        }

        /// <summary>
        /// Bumps the catalog generation, empties the full and bound lists and the selection, hides
        /// the options pane, and resets the app's apps list to an empty array.
        /// </summary>
        private void ClearProAppsCatalog()
        {
            _appsCatalogGen++;
            _allApps.Clear();
            _apps.Clear();
            _newlyAdded.Clear();
            _foundOnPc.Clear();
            _selected = null;
            if (OptionsOfGame != null) OptionsOfGame.Visibility = Visibility.Collapsed;
            if (AppCurrent is not null)
                AppCurrent.appslist = Array.Empty<string>();
        }

        private void ShowSuggestionListTrial_Click(object sender, RoutedEventArgs e)
            => TrialUpsellService.OpenPurchase("app_vote", true);

        private void ShowSuggestionList_Click(object sender, RoutedEventArgs e)
            => lanneren.Engine.Windows.RequestsWindow.Open("app");

        /// <summary>
        /// When the paywall does not apply, it hides the skeleton, the list and the empty state and
        /// returns. Otherwise it shows the skeleton and spinner while the cached results load, then
        /// shows either the list with its count or the empty state.
        /// </summary>
        private async Task RefreshPaywallDetectedAppsAsync()
        {
            if (!await PaywallAppsScanService.IsWorldwidePaywallAsync())
            {
                PaywallMatchedAppsSkeletonPanel.Visibility = Visibility.Collapsed;
                PaywallMatchedAppsPanel.Visibility = Visibility.Collapsed;
                PaywallMatchedAppsEmpty.Visibility = Visibility.Collapsed;
                return;
            }

            PaywallMatchedAppsSkeletonPanel.Visibility = Visibility.Visible;
            _paywallSpinnerStoryboard?.Begin();
            PaywallMatchedAppsPanel.Visibility = Visibility.Collapsed;
            PaywallMatchedAppsEmpty.Visibility = Visibility.Collapsed;
            LocalizePaywallAppsToggleHints();

            try
            {
                var results = await PaywallAppsScanService.GetCachedResultsAsync();
                // Clears the list before refilling, so a repeated scan replaces the results
                // instead of adding to them.
                _paywallMatchedApps.Clear();
                foreach (var app in results)
                    _paywallMatchedApps.Add(app);

                bool hasApps = _paywallMatchedApps.Count > 0;
                PaywallMatchedAppsCountText.Text = hasApps
                    ? PaywallAppsScanService.FormatMatchedCount(_paywallMatchedApps.Count)
                    : Langs.lang.paywall_apps_detected_none;
                PaywallMatchedAppsSkeletonPanel.Visibility = Visibility.Collapsed;
                _paywallSpinnerStoryboard?.Stop();
                PaywallMatchedAppsPanel.Visibility = hasApps ? Visibility.Visible : Visibility.Collapsed;
                PaywallMatchedAppsEmpty.Visibility = hasApps ? Visibility.Collapsed : Visibility.Visible;
                UpdatePaywallAppsDockChrome();
            }
            catch
            {
                _paywallMatchedApps.Clear();
                PaywallMatchedAppsCountText.Text = Langs.lang.paywall_apps_detected_none;
                PaywallMatchedAppsSkeletonPanel.Visibility = Visibility.Collapsed;
                _paywallSpinnerStoryboard?.Stop();
                PaywallMatchedAppsPanel.Visibility = Visibility.Collapsed;
                PaywallMatchedAppsEmpty.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// MouseWheelDelta is positive when the wheel moves away from the user, so subtracting it
        /// scrolls up. One standard notch of 120 moves the offset up by 120 pixels. Marking the
        /// event handled stops an outer scroller from scrolling as well.
        /// </summary>
        private void PaywallAppsList_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (PaywallAppsScroll is null) return;
            int delta = e.GetCurrentPoint((UIElement)sender).Properties.MouseWheelDelta;
            PaywallAppsScroll.ChangeView(null, PaywallAppsScroll.VerticalOffset - delta, null);
            e.Handled = true;
        }

        private void PaywallAppButton_Click(object sender, RoutedEventArgs e)
        {
            // Reacts only when the clicked element's DataContext is a matched app; any other
            // element is ignored.
            if (sender is FrameworkElement element && element.DataContext is PaywallMatchedApp app)
                ShowPaywallAppUpsell(app);
        }

        /// <summary>
        /// The dialog's buttons call the existing purchase and trial handlers with null arguments.
        /// The trial button depends on whether a trial can currently be offered.
        /// </summary>
        private void ShowPaywallAppUpsell(PaywallMatchedApp? app)
        {
            if (app is null) return;
            bool hasTrialOffer = AppCurrent is App a && TrialUiHelper.CanOfferTrial(a);
            lanneren.Engine.Windows.PaywallCatalogUpsellDialog.Show(
                XamlRoot,
                string.Format(Langs.lang.paywall_app_upsell_title, app.Name),
                Langs.lang.paywall_app_upsell_body,
                () => upgradeLicensce_click(null, null),
                () => test_pro_click(null, null),
                hasTrialOffer);
        }

        /// <summary>
        /// The placeholder is shown only while the text is empty. The filter and the search UI are
        /// refreshed on every edit.
        /// </summary>
        private void SearchGame_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchGamePlaceholder.Visibility = string.IsNullOrEmpty(SearchGame.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyCatalogFilter(SearchGame.Text);
            UpdateCatalogSearchUi();
        }

        /// <summary>
        /// Switching browse mode on clears any search text first. Setting Text also raises
        /// SearchGame_TextChanged, which filters as well; the filter then runs once more here with
        /// the final text.
        /// </summary>
        private void ShowCatalogBtn_Click(object sender, RoutedEventArgs e)
        {
            _catalogBrowse = !_catalogBrowse;
            if (_catalogBrowse && SearchGame is not null && !string.IsNullOrWhiteSpace(SearchGame.Text))
            {
                SearchGame.Text = "";
            }
            ApplyCatalogFilter(SearchGame?.Text);
            UpdateCatalogSearchUi();
        }
    }
}

/*
 * Drives the overlay settings page. Tab buttons switch between scrollable panes by tag, and each
 * pane fades and slides in as it appears. A combo box reads and writes the in-game notification
 * mode, and a Pro preview is built lazily from static module tables. Any code can ask for a
 * preview tab through a static event, and the view then re-dispatches that request to its own UI
 * thread. The `_syncing` and `_notifyModeSyncing` flags wrap programmatic control updates so that
 * change handlers skip them, and `_overlayPane` remembers the open tab so it can be restored when
 * the page becomes visible again.
 */
using System;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Services;
using WinRT.Interop;

namespace lanneren.Views
{
    public sealed partial class OverlayView : UserControl
    {
        /// <summary>
        /// Tag of the last shown pane; `OnPageVisibility` reopens it through `ShowOverlayTab`,
        /// starting from the "set" pane.
        /// </summary>
        private string _overlayPane = "set";
        private string _xhCode = "";
        private void OverlayAdvToggle_Loaded(object sender, RoutedEventArgs e) =>
            CollapsibleSection.Attach(OverlayAdvToggle, OverlayAdvBody, OverlayAdvTitle, OverlayAdvChevron,
                "overlay_adv_show", "overlay_adv_hide");

        // Zakładka (tag) → jej panel.
        private ScrollViewer? PaneOf(string tag) => tag switch
        {
            "set" => OverlayPaneSet,
            "perf" => OverlayPanePerf,
            "xh" => OverlayPaneXh,
            "seek" => OverlayPaneSeek,
            "music" => OverlayPaneMusic,
            "input" => OverlayPaneInput,
            "pad" => OverlayPanePad,
            "thermal" => OverlayPaneThermal,
            "friends" => OverlayPaneFriends,
            "mpro" => OverlayPaneManualPro,
            "prostatus" => OverlayPaneProStatus,
            "pins" => OverlayPanePins,
            "sens" => OverlayPaneSens,
            "mixer" => OverlayPaneMixer,
            "oc" => OverlayPaneOc,
            "stream" => OverlayPaneStream,
            _ => null,
        };

        // Efekt przejścia między zakładkami − pojawienie się i lekkie wsunięcie od dołu.
        private static void AnimatePaneIn(FrameworkElement? pane)
        {
            if (pane is null) return;
            // An existing `TranslateTransform` is reused; any other transform type is replaced by
            // a new `TranslateTransform` so that the slide has a `Y` to animate.
            var tr = pane.RenderTransform as TranslateTransform;
            if (tr is null) pane.RenderTransform = tr = new TranslateTransform();
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var op = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(160), EasingFunction = ease };
            // Opacity rises from 0 to 1 in 160 ms while the pane moves up from 10 px to 0 over 200
            // ms, so the fade ends slightly before the slide.
            var slide = new DoubleAnimation { From = 10, To = 0, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = ease };
            Storyboard.SetTarget(op, pane); Storyboard.SetTargetProperty(op, "Opacity");
            // The slide targets the transform object rather than the pane, because `Y` is a
            // property of `TranslateTransform`.
            Storyboard.SetTarget(slide, tr); Storyboard.SetTargetProperty(slide, "Y");
            var sb = new Storyboard();
            sb.Children.Add(op); sb.Children.Add(slide);
            sb.Begin();
        }

        // Powiadomienia w grze (licznik / nakładka / mini toast) − NotifyPrefs.InGame.
        private void OverlayNotifyMode_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting `SelectedIndex` below raises `OverlayNotifyMode_Changed`; the flag makes
            // that handler skip writing the same value back, and `finally` clears the flag even if
            // population throws.
            _notifyModeSyncing = true;
            try
            {
                // Items are added only on the first Loaded; later loads only resync the selection.
                // Their order defines the stored value: 0 badge, 1 overlay, 2 mini toast.
                if (OverlayNotifyMode.Items.Count == 0)
                {
                    OverlayNotifyMode.Items.Add(new ComboBoxItem
                    {
                        Content = LangExtension.Get("notify_ingame_badge", "Tylko licznik"),
                    });
                    OverlayNotifyMode.Items.Add(new ComboBoxItem
                    {
                        Content = LangExtension.Get("notify_ingame_overlay", "Pokaż w nakładce (PRO)"),
                    });
                    OverlayNotifyMode.Items.Add(new ComboBoxItem
                    {
                        Content = LangExtension.Get("notify_ingame_mini", "Mini toast"),
                    });
                }
                OverlayNotifyMode.SelectedIndex = NotifyPrefs.InGame;
            }
            finally { _notifyModeSyncing = false; }
        }

        private void OverlayNotifyMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 means no selection (for example, while the list is cleared), so nothing is
            // saved in that case.
            if (_notifyModeSyncing || OverlayNotifyMode.SelectedIndex < 0) return;
            NotifyPrefs.InGame = OverlayNotifyMode.SelectedIndex;
        }

        private void OverlayNotifySettings_Click(object sender, RoutedEventArgs e)
            => NotificationsBell.RequestOpen("Menu_Settings", "SetCat_Notify");

        // Podgląd Pro − zakładkę można zażądać z zewnątrz.
        private static event Action? PayTabRequested;
        /// <summary>
        /// The tab is parked in static `NextPayTab` and consumed by `FillPayModules`; subscribers
        /// are invoked on the caller's thread.
        /// </summary>
        internal static void RequestPayTab(string tab) { NextPayTab = tab; PayTabRequested?.Invoke(); }
        private void OnPayTabRequested()
            => DispatcherQueue.TryEnqueue(ShowPayPreview);
        private string _profile = "";
        private string _payTab = "set";
        private string _payShape = "cross";
        private string _paySkin = "onyx";
        private void FillPayModules()
        {
            // Subskrypcja tylko raz; odpięcie przy Unloaded.
            if (!_payHooked)
            {
                // The flag keeps the static event from getting a second handler; the Unloaded
                // lambda detaches it and clears the flag so the next fill subscribes again.
                _payHooked = true;
                PayTabRequested += OnPayTabRequested;
                Unloaded += (_, _) => { PayTabRequested -= OnPayTabRequested; _payHooked = false; };
            }
            // A pending external request overrides the current preview tab once, and is then
            // cleared so later fills keep the user's choice.
            if (NextPayTab.Length > 0) { _payTab = NextPayTab; NextPayTab = ""; }
            if (PayPreviewWebPanel != null)
            {
                // The web panel is shown, and its shape highlighted, only when the preview tab is
                // "web".
                PayPreviewWebPanel.Visibility = _payTab == "web" ? Visibility.Visible : Visibility.Collapsed;
                HighlightShape(PayPreviewWeb, _payTab == "web");
                // Built only while empty, so repeated fills never duplicate the hint and feature
                // rows.
                if (PayPreviewWebPanel.Children.Count == 0)
                {
                    PayPreviewWebPanel.Children.Add(new TextBlock
                    {
                        Text = LangExtension.Get("overlay_web_module_hint"),
                        Style = Application.Current.Resources["SwSetRowHint"] as Style,
                        TextWrapping = TextWrapping.Wrap,
                    });
                    foreach (var (glyph, row, hint) in PayWebFeatures)
                        PayPreviewWebPanel.Children.Add(PayRow(glyph, LangExtension.Get(row), LangExtension.Get(hint), false));
                }
            }
            // The module list is also filled once; if it already has children, the method returns.
            if (PayModList == null || PayModList.Children.Count > 0) return;
            foreach (var (glyph, rowKey, kind, hintKey) in PayModules)
                PayModList.Children.Add(PayRow(glyph,
                    rowKey.Length == 0 ? kind : LangExtension.Get(rowKey, kind),
                    LangExtension.Get(hintKey, ""), true, rowKey == "overlay_tab_web"));
        }

        /// <summary>
        /// Lays out a three-column row: an auto-width icon, a star-width text stack with title and
        /// optional hint, and an optional auto-width switch.
        /// </summary>
        private static Grid PayRow(string glyph, string title, string hint, bool withSwitch, bool isNew = false)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Bez przełącznika ikona wyrównana do GÓRY obok tytułu − nie do środka przy dwóch liniach hint.
            grid.Children.Add(new FontIcon
            {
                Glyph = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = Application.Current.Resources["SwAccBrush"] as Brush,
                VerticalAlignment = withSwitch ? VerticalAlignment.Center : VerticalAlignment.Top,
                Margin = withSwitch ? new Thickness(0) : new Thickness(0, 2, 0, 0),
            });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            titleRow.Children.Add(new TextBlock
            {
                Text = title,
                Style = Application.Current.Resources["SwSetRowTitle"] as Style,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (isNew)
                titleRow.Children.Add(new Border
                {
                    Style = Application.Current.Resources["SwNavNewMini"] as Style,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = LangExtension.Get("nav_badge_new", "NEW"),
                        Style = Application.Current.Resources["SwNavNewText"] as Style,
                    },
                });
            text.Children.Add(titleRow);
            // A hint line is added only when the text is non-empty, so a row with an empty hint
            // shows the title alone.
            if (hint.Length > 0)
                text.Children.Add(new TextBlock
                {
                    Text = hint,
                    Style = Application.Current.Resources["SwSetRowHint"] as Style,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 12, 0),
                });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            if (withSwitch)
            {
                // This switch is decorative: it is always on, and hit-testing is off so clicks
                // cannot change it.
                var toggle = new ToggleSwitch
                {
                    IsOn = true,
                    IsHitTestVisible = false,
                    OnContent = "",
                    OffContent = "",
                    Style = Application.Current.Resources["ToggleSwitchStyle"] as Style,
                };
                Grid.SetColumn(toggle, 2);
                grid.Children.Add(toggle);
            }
            return grid;
        }

        public OverlayView()
        {
            // The flag is raised before `InitializeComponent`, so change handlers fired while XAML
            // applies initial values can see that a sync is in progress.
            _syncing = true;
            InitializeComponent();
            // The page is kept alive rather than reloaded, so becoming visible is the signal to
            // refresh it.
            RegisterPropertyChangedCallback(VisibilityProperty, OnPageVisibility);
        }

        // Po ponownym pokazaniu strony odtwarza ostatnio otwartą zakładkę.
        private void OnPageVisibility(DependencyObject sender, DependencyProperty dp)
        {
            // Hiding the page needs no work; only a change to Visible triggers the rebind.
            if (Visibility != Visibility.Visible) return;
            // Loaded runs once for this kept page; what the tray, Home or the in-game menu changed meanwhile is read again.
            Bind();
            // `Bind` runs before the tab is restored, so the restored pane shows freshly read
            // values.
            ShowOverlayTab(_overlayPane);
        }

        // Tryb Seek − tylko z dostępem Pro.
        private void SeekOpen_Click(object sender, RoutedEventArgs e)
        {
            // Without Pro catalog access, the click does nothing.
            if (Application.Current is not App app || !app.HasProCatalogAccess()) return;
            OverlayHudService.OpenSeek();
            // OpenSeek switches the overlay on when it is off; the switch and chip follow, as in ShowNow_Click.
            _syncing = true;
            EnableSwitch.IsOn = app.OverlayHudEnabled;
            _syncing = false;
            PaintEnableChip();
        }

        // Otwiera folder historii Seek.
        private void SeekHistFolder_Click(object sender, RoutedEventArgs e)
        {
            // Any failure to create or open the folder is swallowed, so the click simply has no
            // effect.
            try
            {
                var dir = SeekHistory.Folder();
                // `CreateDirectory` does nothing if the folder exists, and it ensures the shell
                // has a real path to open.
                System.IO.Directory.CreateDirectory(dir);
                // `UseShellExecute` hands the folder path to the shell, which opens it in the
                // default file browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
            }
            catch { }
        }

        private void OverlayTab_Click(object sender, RoutedEventArgs e)
        {
            // Each tab button carries its pane tag in `Tag`; a sender without a string tag is
            // ignored.
            if (sender is FrameworkElement el && el.Tag is string tag)
                ShowOverlayTab(tag);
        }
    }
}

/*
 * Shows and edits the settings for serving the overlay to browser sources. The card holds the
 * module-wide switch, the port, the whole-overlay URL, one row per module with its URL, copy and
 * open buttons and two toggles, and a LAN section with an access key. On every Loaded, Bind sets
 * all texts, rebuilds the module rows into _rows and calls Sync, which copies the current
 * OverlayBrowserPrefs and OverlayBrowserLan state into the controls. User edits flow back through
 * the toggle and commit handlers, and the _syncing flag stops Sync's own control writes from being
 * echoed back as edits. Changes raised by OverlayBrowserPrefs.Changed or
 * OverlayBrowserServer.StatusChanged are moved onto the UI thread and re-run Sync while the card
 * is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using lanneren.Core;
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace lanneren.Views;

public sealed partial class OverlayBrowserCard : UserControl
{
    /// <summary>
    /// True while Sync or SyncLan writes control values, so Toggled handlers that fire then return
    /// without writing the programmatic IsOn back to the prefs.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Flat is read only in Bind, so a change made after the card has loaded takes effect at the
    /// next Loaded.
    /// </summary>
    public bool Flat { get; set; }

    // klucz modułu -> pole adresu, przełącznik "Źródło" i przełącznik "Tylko w OBS"
    private readonly Dictionary<string, (TextBlock Url, ToggleSwitch Source, ToggleSwitch Only)> _rows = new(System.StringComparer.Ordinal);

    public OverlayBrowserCard()
    {
        InitializeComponent();
        // Loaded can fire more than once, for example when the card is re-added to the tree.
        // Removing each handler before adding it keeps one subscription per event, so
        // OnOutsideChange does not run twice per change.
        Loaded += (_, _) =>
        {
            // zmiana spoza karty odbija się tu
            OverlayBrowserPrefs.Changed -= OnOutsideChange;
            OverlayBrowserPrefs.Changed += OnOutsideChange;
            OverlayBrowserServer.StatusChanged -= OnOutsideChange;
            OverlayBrowserServer.StatusChanged += OnOutsideChange;
            // Because Bind runs on every Loaded, texts, module rows and control state are all
            // rebuilt each time the card enters the tree.
            Bind();
        };
        // The events are reached through the type rather than an instance, so unsubscribing here
        // stops them from holding on to this card and from refreshing it while it is off screen.
        Unloaded += (_, _) =>
        {
            OverlayBrowserPrefs.Changed -= OnOutsideChange;
            OverlayBrowserServer.StatusChanged -= OnOutsideChange;
        };
    }

    private void Bind()
    {
        // The language is picked once per Bind, and the texts stay in that language until the next
        // Bind.
        bool pl = OverlayBrowserUi.Pl;

        // Most texts come from a keyed .Get call whose argument is the fallback, with pl choosing
        // a Polish or English fallback.
        Audience.Text = "overlay_browser_for_streamers".Get(pl ? "Dla streamerów" : "For streamers");
        Hint.Text = "overlay_browser_module_hint".Get(pl
            ? "Jeden wyłącznik całości. Wyłączony: żadne źródło OBS się nie serwuje, serwer lokalny stoi i nie rusza FPS. Włączony od razu podnosi serwer na 127.0.0.1, ale nie włącza źródeł."
            : "One switch for the whole module. Off: no OBS source is served, the local server is stopped and it does not affect FPS. On brings the server up right away on 127.0.0.1 and does not turn the sources on.");
        AutomationProperties.SetName(EnabledSwitch, "overlay_browser_module_title".Get(pl ? "Moduł dla streamerów" : "Streamer module"));

        PortTitle.Text = "Port";
        AllTitle.Text = pl ? "Cała nakładka" : "Whole overlay";
        AllHint.Text = pl
            ? "Gdy przechwytujesz grę w OBS: źródło Przeglądarka z tym adresem, rozmiar jak rozdzielczość gry. Moduły leżą tam, gdzie w grze."
            : "When you capture the game in OBS: a Browser source with this URL, sized to the game resolution. Modules sit where they are in game.";
        ModTitle.Text = pl ? "Pojedyncze moduły" : "Single modules";
        ModHint.Text = pl
            ? "Każdy moduł ma własny adres, więc możesz go ustawić w scenie OBS gdzie chcesz. „Tylko w OBS” chowa moduł w grze."
            : "Each module has its own URL, so you can place it anywhere in your OBS scene. “OBS only” hides the module in game.";
        ParamsHint.Text = pl
            ? "Parametry adresu: ?scale=1.5 powiększa, /overlay?fit=0 wyłącza dopasowanie do rozmiaru źródła."
            : "URL options: ?scale=1.5 enlarges, /overlay?fit=0 turns off fitting to the source size.";
        ToolTipService.SetToolTip(AllCopyBtn, pl ? "Kopiuj adres" : "Copy URL");

        // nakładka z drugiego PC
        LanTitle.Text = "overlay_browser_lan_title".Get("Second PC (local network)");
        // The LAN texts carry only an English fallback, unlike the texts above.
        LanHint.Text = "overlay_browser_lan_hint".Get(
            "The overlay also listens on your LAN IP address, so another PC on the same network can use it. Security: without a key, anyone who can reach the overlay page can read lanneren's live stats in that page. With an access key set, every overlay endpoint and module needs it, the Browser card only ever shows the loopback addresses, and an OBS source on the same PC keeps working.");
        LanKeyTitle.Text = "overlay_browser_lan_key".Get("Access key");
        LanKeyBox.PlaceholderText = "overlay_browser_lan_key_ph".Get("optional, min. 4 characters");
        LanNote.Text = "overlay_browser_lan_note".Get(
            "The secured URL below goes into the Browser source on the second PC instead of the 127.0.0.1 address. It works within this network profile: if your second PC uses a different Wi-Fi or Ethernet connection than this one, the private profile check drops it and the page does not load.");
        ToolTipService.SetToolTip(LanCopyBtn, "overlay_browser_lan_copy".Get("Copy URL with the key"));
        // Sets the key box mode, icon and tooltip from the current _revealKey, which keeps its
        // value across reloads because it is an instance field.
        PaintReveal();

        // The accessible names are copied from the titles set above, so these lines must come
        // after those texts are assigned.
        AutomationProperties.SetName(LanSwitch, LanTitle.Text);
        AutomationProperties.SetName(LanKeyBox, LanKeyTitle.Text);
        ToolTipService.SetToolTip(AllOpenBtn, pl ? "Otwórz w przeglądarce" : "Open in browser");

        BuildModules(pl);

        if (Flat)
        {
            CardTitle.FontSize = 13.5;
            // Flatten receives the module row Borders, which exist only after BuildModules, so
            // this step must follow it.
            OverlayBrowserUi.Flatten(null, ModuleList.Children.OfType<Border>().Append(AllUrlBox), Hint, StatusText, AllHint, ModHint, ParamsHint);
        }

        // Sync runs last so the freshly built rows receive their values.
        Sync();
    }

    /// <summary>Lista modułów. Każdy wiersz: adres, kopiuj, otwórz, „Tylko w OBS",
    /// „Źródło". Przełączniki bez podpisu, nazwa dostępności to nazwa modułu
    /// i etykieta przełącznika.</summary>
    private void BuildModules(bool pl)
    {
        // Clearing both the panel and _rows lets repeated Bind calls replace the rows instead of
        // adding duplicates.
        ModuleList.Children.Clear();
        _rows.Clear();

        var res = Application.Current.Resources;

        // One row is built per entry in Modules. If two entries share a key, both rows are shown,
        // but _rows keeps only the last one, so only that row is synced.
        foreach (var m in OverlayBrowserPrefs.Modules)
        {
            // Copying the key into a local lets each row's toggle lambdas capture their own module
            // key.
            string key = m.Key;

            // The text column takes the remaining width, and the copy, open and "OBS only" columns
            // size to their content.
            var grid = new Grid { ColumnSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Text = pl ? m.Pl : m.En,
                FontFamily = (FontFamily)res["SwFontSemiBold"],
                FontSize = 13,
                Foreground = (Brush)res["SwFgBrush"]
            };
            // Starts empty and is filled by Sync. It is selectable so the address can be copied by
            // hand, and it is trimmed with an ellipsis when too long.
            var url = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                Foreground = (Brush)res["SwMutedBrush"],
                IsTextSelectionEnabled = true,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(name);
            text.Children.Add(url);
            grid.Children.Add(text);

            var copyIcon = new FontIcon { Glyph = "\uE8C8", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13 };
            var copy = SmallButton(copyIcon, res);
            // Copy and open read url.Text at click time, so they act on whatever Sync last wrote.
            copy.Click += (_, _) => OverlayBrowserUi.Copy(url.Text, copyIcon);
            ToolTipService.SetToolTip(copy, pl ? "Kopiuj adres" : "Copy URL");
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);

            var open = SmallButton(new FontIcon { Glyph = "\uE8A7", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13 }, res);
            open.Click += (_, _) => OverlayBrowserUi.Open(url.Text);
            ToolTipService.SetToolTip(open, pl ? "Otwórz w przeglądarce" : "Open in browser");
            Grid.SetColumn(open, 2);
            grid.Children.Add(open);

            var onlyLabel = new TextBlock
            {
                Text = pl ? "Tylko w OBS" : "OBS only",
                FontSize = 12,
                Foreground = (Brush)res["SwMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center
            };
            var only = new ToggleSwitch
            {
                Style = (Style)res["ToggleSwitchStyle"],
                OnContent = "",
                OffContent = "",
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The switch shows no On or Off text, so its accessible name joins the module name and
            // the label, for example "Name - OBS only".
            AutomationProperties.SetName(only, (pl ? m.Pl : m.En) + " - " + onlyLabel.Text);
            // The _syncing guard keeps Sync's IsOn writes from calling SetBrowserOnly.
            only.Toggled += (_, _) => { if (!_syncing) OverlayBrowserPrefs.SetBrowserOnly(key, only.IsOn); };
            var onlyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(10, 0, 0, 0)
            };
            onlyPanel.Children.Add(onlyLabel);
            onlyPanel.Children.Add(only);
            Grid.SetColumn(onlyPanel, 3);
            grid.Children.Add(onlyPanel);

            var sourceLabel = new TextBlock
            {
                Text = "overlay_browser_source_label".Get(pl ? "Źródło" : "Source"),
                FontSize = 12,
                Foreground = (Brush)res["SwMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center
            };
            var source = new ToggleSwitch
            {
                Style = (Style)res["ToggleSwitchStyle"],
                OnContent = "",
                OffContent = "",
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(source, (pl ? m.Pl : m.En) + " - " + sourceLabel.Text);
            // The same guard keeps Sync's IsOn writes from calling SetSourceOn.
            source.Toggled += (_, _) => { if (!_syncing) OverlayBrowserPrefs.SetSourceOn(key, source.IsOn); };
            var sourcePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };
            sourcePanel.Children.Add(sourceLabel);
            sourcePanel.Children.Add(source);

            var rowContent = new StackPanel();
            rowContent.Children.Add(grid);
            rowContent.Children.Add(sourcePanel);

            ModuleList.Children.Add(new Border
            {
                Background = (Brush)res["SwBgBrush"],
                BorderBrush = (Brush)res["SwTileBorderBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)res["SwRadiusS"],
                Padding = new Thickness(12, 8, 8, 8),
                Child = rowContent
            });

            // The tuple order (Url, Source, Only) must match the deconstruction in Sync.
            _rows[key] = (url, source, only);
        }
    }

    /// <summary>
    /// A fixed 34 by 34 icon button. Its zero padding and zero minimum sizes keep the style from
    /// enlarging it.
    /// </summary>
    private static Button SmallButton(FontIcon icon, ResourceDictionary res) => new()
    {
        Width = 34,
        Height = 34,
        MinWidth = 0,
        MinHeight = 0,
        Padding = new Thickness(0),
        Style = (Style)res["SwGhostButton"],
        VerticalAlignment = VerticalAlignment.Center,
        Content = icon
    };

    private void Sync()
    {
        bool on = OverlayBrowserPrefs.Enabled;

        // Every control write below happens under the flag, which is cleared again once the rows
        // are done.
        _syncing = true;
        EnabledSwitch.IsOn = on;
        // The port text is only replaced while the box is unfocused, so an outside change cannot
        // overwrite a number the user is typing.
        if (PortBox.FocusState == FocusState.Unfocused)
            PortBox.Text = OverlayBrowserPrefs.Port.ToString();
        foreach (var (key, (url, srcSwitch, onlySwitch)) in _rows)
        {
            url.Text = OverlayBrowserPrefs.Url(key);
            srcSwitch.IsOn = OverlayBrowserPrefs.SourceOn(key);
            onlySwitch.IsOn = OverlayBrowserPrefs.BrowserOnly(key);
        }
        _syncing = false;

        // When the module is off, the options are dimmed to half opacity and stop taking input,
        // but their switches keep their values.
        OptionsPanel.Opacity = on ? 1 : 0.5;
        OptionsPanel.IsHitTestVisible = on;

        // The whole-overlay URL comes from Url() with no module key, while each row uses Url(key).
        AllUrl.Text = OverlayBrowserPrefs.Url();
        StatusText.Text = OverlayBrowserUi.Status();

        // SyncLan runs after the flag is cleared because it saves and sets the flag itself.
        SyncLan();
    }

    /// <summary>Stan nakładki w sieci lokalnej. Adres do skopiowania zawsze
    /// z jawnym kluczem, adres na ekranie zależy od podglądu klucza.</summary>
    private void SyncLan()
    {
        // The previous value is restored rather than cleared, so this works both when called from
        // Sync and when called alone from Lan_Toggled or CommitLanKey.
        bool wasSyncing = _syncing;
        _syncing = true;
        LanSwitch.IsOn = OverlayBrowserLan.Enabled;
        _syncing = wasSyncing;

        LanPanel.Visibility = OverlayBrowserLan.Enabled ? Visibility.Visible : Visibility.Collapsed;

        // The stored key is only written into the box when the box is unfocused and the values
        // differ, so text being typed is not replaced.
        if (LanKeyBox.FocusState == FocusState.Unfocused && LanKeyBox.Password != OverlayBrowserLan.Key)
            LanKeyBox.Password = OverlayBrowserLan.Key;

        bool hasKey = OverlayBrowserLan.HasKey;
        bool hasIp = OverlayBrowserLan.Addresses().Count > 0;
        // With no LAN IP the no_ip message wins whatever the key; with an IP, a key gives the ok
        // text and no key gives the warning. The accent brush is used only when both a key and an
        // IP are present.
        LanKeyStatus.Text = !hasIp
            ? "overlay_browser_lan_no_ip".Get("No LAN IP address found, the secured LAN URL is not available.")
            : hasKey
                ? "overlay_browser_lan_key_ok".Get("The second PC must load the key-secured URL below, not the plain one.")
                : "overlay_browser_lan_no_key".Get("Without a key the overlay pages stay reachable in your whole LAN, which is not recommended.");
        LanKeyStatus.Foreground = (Brush)Application.Current.Resources[hasKey && hasIp ? "SwAccHiBrush" : "SwWarnBrush"];
        LanUrlBox.Opacity = hasIp ? 1 : 0.5;

        // podglądu bez klucza nie ma po co pokazywać
        LanRevealBtn.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        // This passes !_revealKey, so the displayed URL gets true while the key is hidden. The
        // copy handler always passes false.
        LanUrl.Text = OverlayBrowserLan.Url(null, !_revealKey);
    }

    // czy pole klucza i adres na ekranie pokazują klucz jawnie; wyłącznie lokalny
    // stan UI, nie zapisywany
    private bool _revealKey;

    private void LanReveal_Click(object sender, RoutedEventArgs e)
    {
        // Flips the flag, repaints the reveal controls and refreshes only the displayed URL,
        // without a full SyncLan.
        _revealKey = !_revealKey;
        PaintReveal();
        LanUrl.Text = OverlayBrowserLan.Url(null, !_revealKey);
    }

    private void PaintReveal()
    {
        LanKeyBox.PasswordRevealMode = _revealKey ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
        LanRevealIcon.Glyph = _revealKey ? "\uED1A" : "\uE7B3";
        string tip = (_revealKey ? "overlay_browser_lan_hide" : "overlay_browser_lan_show").Get(_revealKey ? "Hide key" : "Show key");
        ToolTipService.SetToolTip(LanRevealBtn, tip);
        AutomationProperties.SetName(LanRevealBtn, tip);
    }

    private void Lan_Toggled(object sender, RoutedEventArgs e)
    {
        // Returns while SyncLan is writing LanSwitch.IsOn, so that write is not saved back as
        // Enabled.
        if (_syncing) return;
        OverlayBrowserLan.Enabled = LanSwitch.IsOn;
        // Re-runs SyncLan directly so the panel visibility, status and URL follow the new state.
        SyncLan();
    }

    private void LanKey_LostFocus(object sender, RoutedEventArgs e) => CommitLanKey();

    private void LanKey_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter) CommitLanKey();
    }

    private void CommitLanKey()
    {
        // The key is trimmed first. An empty key clears the stored key, and a non-empty key is
        // saved only when IsValidKey accepts it.
        string key = LanKeyBox.Password.Trim();
        // za krótki klucz się nie zapisuje
        if (key.Length == 0 || OverlayBrowserLan.IsValidKey(key))
            OverlayBrowserLan.Key = key;
        // SyncLan must run before the bad-key text is set, because it overwrites LanKeyStatus; in
        // the other order the warning would be lost.
        SyncLan();
        if (key.Length > 0 && !OverlayBrowserLan.IsValidKey(key))
        {
            LanKeyStatus.Text = "overlay_browser_lan_key_bad".Get("The key must be at least 4 characters long, nothing was saved.");
            LanKeyStatus.Foreground = (Brush)Application.Current.Resources["SwWarnBrush"];
        }
    }

    /// <summary>
    /// The copied URL always uses false as its second argument, unlike the displayed one.
    /// </summary>
    private void LanCopy_Click(object sender, RoutedEventArgs e) => OverlayBrowserUi.Copy(OverlayBrowserLan.Url(null, false), LanCopyIcon);

    private void OnOutsideChange()
    {
        // With no dispatcher queue the card cannot touch its controls, so the change is dropped.
        if (DispatcherQueue is null) return;
        if (!DispatcherQueue.HasThreadAccess)
        {
            // Events may arrive on another thread, so the same method is queued on the UI thread.
            // There HasThreadAccess is true and Sync runs. The result of TryEnqueue is not
            // checked.
            DispatcherQueue.TryEnqueue(OnOutsideChange);
            return;
        }
        Sync();
    }

    private void Enabled_Toggled(object sender, RoutedEventArgs e)
    {
        // Returns while Sync sets EnabledSwitch.IsOn. No Sync follows here, so the card refreshes
        // only through OnOutsideChange or the next Bind.
        if (_syncing) return;
        OverlayBrowserPrefs.Enabled = EnabledSwitch.IsOn;
    }

    private void Port_LostFocus(object sender, RoutedEventArgs e) => CommitPort();

    private void Port_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter) CommitPort();
    }

    private void CommitPort()
    {
        // Accepts 1024 to 65535 inclusive. For example, "8080" is saved, while "80", "70000" or
        // "abc" leave the stored port unchanged.
        if (int.TryParse(PortBox.Text.Trim(), out int port) && port >= 1024 && port <= 65535)
            OverlayBrowserPrefs.Port = port;
        // The box is reset to the stored port, so rejected input visibly reverts, and the
        // following Sync re-reads every URL.
        PortBox.Text = OverlayBrowserPrefs.Port.ToString();
        Sync();
    }

    /// <summary>
    /// Copies the whole-overlay URL exactly as Sync last displayed it.
    /// </summary>
    private void AllCopy_Click(object sender, RoutedEventArgs e) => OverlayBrowserUi.Copy(AllUrl.Text, AllCopyIcon);

    private void AllOpen_Click(object sender, RoutedEventArgs e) => OverlayBrowserUi.Open(AllUrl.Text);
}

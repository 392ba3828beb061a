/*
 * Builds the BIOS tuning settings page entirely in code. Reload reads the settings from
 * BiosTuneStore, clears Root and rebuilds cards for the tuning path, the tests, the optional FCLK
 * stage, privacy and the restart note. Most controls write straight into the shared _settings
 * field and save the whole object at once, so there is no separate save step. The upload consent
 * switch works differently: it goes through BiosTuneStore.SetLogUpload, and when it is switched
 * off it waits for the server withdrawal before any state changes. The constructor does not call
 * Reload, so Root stays empty until Reload is called.
 */
using System;
using lanneren.Core;
using lanneren.Services.BiosTune;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;

namespace lanneren.Views;

// Ustawienia automatycznego strojenia BIOS-u: tor docelowy, zakres testów,
// opcjonalne etapy na koniec i zgoda na wysyłanie przebiegu sesji na serwer.

public sealed partial class BiosTuneSettingsView : UserControl
{
    /// <summary>
    /// The object every control callback writes into. It is replaced on each Reload and after a
    /// consent change. Setter lambdas read this field when they run rather than holding on to one
    /// instance, so later edits land in the current object.
    /// </summary>
    BiosTuneSettings _settings = new BiosTuneSettings();

    public BiosTuneSettingsView() => InitializeComponent();

    /// <summary>
    /// Looks up localized text by key and uses the given Polish text when no translation is
    /// available.
    /// </summary>
    static string T(string key, string fallback) => LangExtension.Get(key, fallback);

    public void Reload()
    {
        // Reading the settings again and clearing Root lets Reload run any number of times, for
        // example after a data delete, without duplicating cards. Handlers on the old controls are
        // dropped along with those controls.
        _settings = BiosTuneStore.LoadSettings();
        Root.Children.Clear();

        // Tor docelowy
        var path = new StackPanel { Spacing = 8 };
        path.Children.Add(H(T("bt_s_path", "Ścieżka strojenia")));
        path.Children.Add(Note(T("bt_s_path_d", "Zbalansowanie to domyślny wybór. Maksimum wymaga znanych napięć modułów i die; bez nich konfigurator zostanie przy Zbalansowaniu.")));
        var segPanel = new StackPanel { Orientation = Orientation.Horizontal };
        var segBar = new Border
        {
            Style = (Style)Application.Current.Resources["SwSegBar"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = segPanel
        };
        var desc = new TextBlock { FontSize = 12, Foreground = Res("SwMutedBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap };
        // Each key is compared with _settings.Path. If Path matches none of them, no button is
        // checked and the description stays empty.
        foreach (var (key, label, d) in new[]
        {
            ("safe", T("bt_s_safe", "Bezpiecznie"), T("bt_s_safe_d", "EXPO, łagodne drugorzędne, tREFI według chłodzenia. Bez zmian napięć.")),
            ("balanced", T("bt_s_bal", "Zbalansowanie"), T("bt_s_bal_d", "Pełna kolejność kroków, napięcia w zakresie „typowo”.")),
            ("max", T("bt_s_max", "Maksimum"), T("bt_s_max_d", "Cele z dolnej granicy tabel, napięcia do sufitu aplikacji, długie testy obowiązkowe.")),
        })
        {
            // IsChecked is set here, before the Checked handler is attached below, so building the
            // page does not save anything. That is also why the description is filled in by hand a
            // few lines down.
            var rb = new RadioButton
            {
                GroupName = "BtPath",
                IsChecked = _settings.Path == key,
                Content = label.ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                Style = (Style)Application.Current.Resources["SwSeg"]
            };
            // Produces ids such as "BtPath_max".
            AutomationProperties.SetAutomationId(rb, "BtPath_" + key);
            // GroupName makes the buttons exclusive. Only the newly checked button fires Checked,
            // which stores its key, updates the description and saves the whole settings object.
            rb.Checked += (_, _) => { _settings.Path = key; desc.Text = d; BiosTuneStore.SaveSettings(_settings); };
            if (_settings.Path == key) desc.Text = d;
            segPanel.Children.Add(rb);
        }
        path.Children.Add(segBar);
        path.Children.Add(desc);
        Root.Children.Add(Card(path));

        // Zakres testów
        var tests = new StackPanel { Spacing = 8 };
        tests.Children.Add(H(T("bt_s_tests", "Testy")));
        // The setter only changes the field. Toggle saves after calling it.
        tests.Children.Add(Toggle(T("bt_s_long", "Dłuższa walidacja na koniec (2-6 h zamiast 45 min)"), _settings.LongTests, v => _settings.LongTests = v, "BtSetLong"));
        tests.Children.Add(Toggle(T("bt_s_bench", "Szybki benchmark 30 s po każdym zdanym teście"), _settings.QuickBench, v => _settings.QuickBench = v, "BtSetBench"));
        tests.Children.Add(Note(T("bt_s_tests_d2", "Czasy: 20 min baza i GDM/PDM, 5-10 min po zmianie, dłużej na koniec etapu, godzina przy głównych i tREFI. Etapy procesora: test CPU z fazą „1 rdzeń na raz”. W każdym teście mierzę moc i temperaturę procesora, zegar, temperaturę modułów i WHEA.")));
        Root.Children.Add(Card(tests));

        // Opcjonalne etapy na koniec
        var extra = new StackPanel { Spacing = 8 };
        extra.Children.Add(H(T("bt_s_extra", "Na sam koniec (opcjonalnie)")));
        extra.Children.Add(Toggle(T("bt_s_fclk", "Etap 11: podkręcanie FCLK (2033 → 2067 → 2100, z kontrolą WHEA)"), _settings.TryFclk, v => _settings.TryFclk = v, "BtSetFclk"));
        extra.Children.Add(Note(T("bt_s_fclk_d", "Domyślnie wyłączone: FCLK zostaje na Auto, w proporcji do pamięci. Zysk w grach jest mały, a niestabilny FCLK daje trzaski dźwięku i błędy WHEA.")));
        Root.Children.Add(Card(extra));

        // Prywatność i beta
        var privacy = new StackPanel { Spacing = 8 };
        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        badgeRow.Children.Add(H(T("bt_s_privacy", "Prywatność i beta")));
        badgeRow.Children.Add(new Border
        {
            Background = Res("SwWarnSoftBrush", Colors.DarkOrange),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "BETA", FontSize = 10.5, FontFamily = Font("SwFontBold"), Foreground = Res("SwWarnBrush", Colors.Orange) }
        });
        privacy.Children.Add(badgeRow);
        privacy.Children.Add(Lead(T("bt_s_log2", "Przebieg sesji (odczyty przed i po krokach, podane wartości, wyniki testów i pomiary, decyzje) zapisuję na tym komputerze. Na serwer LanneRen wysyłam go tylko za Twoją zgodą, żeby sprawdzać, czy konfigurator dobrze podpowiada. Konfigurator działa tak samo bez tej zgody.")));

        // Kept apart from Toggle because consent is stored through SetLogUpload, not SaveSettings.
        privacy.Children.Add(LogConsentToggle());
        privacy.Children.Add(Note(T("bt_s_log_off", "Zgodę możesz wycofać w każdej chwili tym przełącznikiem. Wycofanie usuwa też przebiegi wysłane wcześniej.")));

        privacy.Children.Add(Note(T("bt_s_log_not", "Nie zapisujemy: plików, nazwy komputera, nazwy użytkownika Windows, adresów sieciowych, numerów seryjnych (tylko skrót HWID). Szyfrowanie: TLS w drodze, AES-256-GCM na serwerze.")));
        privacy.Children.Add(Toggle(T("bt_s_photo", "Odczyt zdjęć ekranu BIOS-u przez AI (zdjęcie jest wysyłane na serwer, wartości zatwierdzasz przed zapisem)"), _settings.PhotoAi, v => _settings.PhotoAi = v, "BtSetPhoto"));
        // Folder z danymi lokalnymi i usunięcie tych danych.
        var dataRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var openBtn = new Button { Content = T("bt_s_open", "Pokaż folder z danymi"), Style = (Style)Application.Current.Resources["SwGhostButton"], MinHeight = 32 };
        AutomationProperties.SetAutomationId(openBtn, "BtSetOpen");
        openBtn.Click += (_, _) =>
        {
            try
            {
                // Creating the folder first means explorer opens it even before any data exists or
                // after the data was deleted. The quotes keep a path with spaces as one argument.
                // Any exception is ignored, so a failure leaves no visible message.
                System.IO.Directory.CreateDirectory(BiosTuneStore.Folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + BiosTuneStore.Folder + "\"") { UseShellExecute = true });
            }
            catch (Exception) { }
        };
        var deleteBtn = new Button { Content = T("bt_s_delete", "Usuń moje dane"), Style = (Style)Application.Current.Resources["SwGhostButton"], MinHeight = 32 };
        AutomationProperties.SetAutomationId(deleteBtn, "BtSetDelete");
        deleteBtn.Click += async (_, _) =>
        {
            // Only an explicit Yes goes on to the delete. Any other result returns and changes
            // nothing.
            var choice = await Engine.Windows.OptimizeConfirmWindow.ShowYesNoAsync(
                T("bt_s_delete_q", "Usunąć dane konfiguratora?"),
                T("bt_s_delete_qb", "Usunę podane wartości i historię przebiegów z tego komputera. Ustawienia zostają. Nie da się tego cofnąć."));
            if (choice != Engine.Windows.OptimizePromptChoice.Yes) return;
            BiosTuneStore.DeleteLocalData();
            // Rebuilds the page from the store after the delete, so every control shows the
            // settings as they now stand.
            Reload();
        };
        dataRow.Children.Add(openBtn);
        dataRow.Children.Add(deleteBtn);
        privacy.Children.Add(dataRow);

        Root.Children.Add(Card(privacy));

        // Uwaga o restarcie
        var reset = new StackPanel { Spacing = 6 };
        reset.Children.Add(H(T("bt_s_restart", "Po restarcie komputera")));
        reset.Children.Add(Lead(T("bt_s_restart_d", "Dopóki sesja trwa, konfigurator wraca do zapisanego kroku przy każdym starcie i od razu sprawdza, co weszło do BIOS-u. Przestaje dopiero po „Dokończ później” albo „Przerwij optymalizację”.")));
        Root.Children.Add(Card(reset));
    }

    // Zgoda na wysyłkę: wyłączenie usuwa przebiegi na serwerze (wymaga połączenia),
    // a stan zmienia się dopiero po potwierdzeniu wycofania.
    FrameworkElement LogConsentToggle()
    {
        var wrap = new StackPanel { Spacing = 4 };
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = T("bt_s_log_toggle", "Zgadzam się na wysyłkę przebiegu sesji na serwer (zaszyfrowanego)"),
            FontSize = 13,
            Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // IsOn is set before Toggled is attached, so the initial value does not start a consent
        // change.
        var ts = new ToggleSwitch
        {
            IsOn = _settings.LogUpload,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            Style = (Style)Application.Current.Resources["ToggleSwitchStyle"]
        };
        AutomationProperties.SetAutomationId(ts, "BtSetLogUpload");
        Grid.SetColumn(ts, 1);
        row.Children.Add(ts);
        var status = new TextBlock
        {
            FontSize = 11.5,
            Foreground = Res("SwWarnBrush", Colors.Orange),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        // One flag per built switch, captured by the handler. It blocks a second run while the
        // withdrawal is still pending.
        var busy = false;
        ts.Toggled += async (_, _) =>
        {
            // Ignores Toggled events where the switch already matches the stored state. This
            // covers the revert below: setting IsOn back to true fires Toggled again while
            // LogUpload is still true, so the handler returns at once.
            if (busy || ts.IsOn == _settings.LogUpload) return; // odzwierciedlenie stanu z kodu
            status.Visibility = Visibility.Collapsed;
            if (ts.IsOn)
            {
                // Włączenie nie wymaga sieci.
                BiosTuneStore.SetLogUpload(true);
                // Reloads so that _settings reflects the value SetLogUpload stored. The other
                // toggles then write into this new object.
                _settings = BiosTuneStore.LoadSettings();
                return;
            }
            // Wyłączenie: najpierw serwer, dopiero potem zmienia się stan.
            busy = true;
            // Disabling the switch during the network call stops the user from flipping it while
            // the result is pending.
            ts.IsEnabled = false;
            // ConfigureAwait(true) resumes on the UI thread, which the following lines need
            // because they change controls.
            var withdrawn = await BiosTuneLogUpload.WithdrawAsync().ConfigureAwait(true);
            if (withdrawn)
            {
                BiosTuneStore.SetLogUpload(false);
                _settings = BiosTuneStore.LoadSettings();
            }
            else
            {
                // When the withdrawal fails, the switch goes back to on and consent stays stored
                // as on. The Toggled event this raises is absorbed by the guard at the top.
                ts.IsOn = true;
                status.Text = T("bt_s_log_withdraw_fail", "Nie udało się połączyć z serwerem, żeby usunąć wysłane przebiegi. Zgoda zostaje włączona; spróbuj ponownie, gdy będzie internet.");
                status.Visibility = Visibility.Visible;
            }
            // Re-enabled on both outcomes, so the user can try again.
            ts.IsEnabled = true;
            busy = false;
        };
        wrap.Children.Add(row);
        wrap.Children.Add(status);
        return wrap;
    }

    // Wiersz z opisem i przełącznikiem; każda zmiana od razu zapisuje ustawienia.
    FrameworkElement Toggle(string text, bool value, Action<bool> set, string id)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var ts = new ToggleSwitch
        {
            IsOn = value,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            Style = (Style)Application.Current.Resources["ToggleSwitchStyle"]
        };
        AutomationProperties.SetAutomationId(ts, id);
        // Saves the whole shared settings object, not only the field that changed.
        ts.Toggled += (_, _) => { set(ts.IsOn); BiosTuneStore.SaveSettings(_settings); };
        Grid.SetColumn(ts, 1);
        row.Children.Add(ts);
        return row;
    }

    /// <summary>
    /// Shared frame for every section, using theme brushes with fixed fallback colors.
    /// </summary>
    static Border Card(UIElement child) => new Border
    {
        Background = Res("SwCardBrush", Colors.Black),
        BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(18, 14, 18, 14),
        Child = child
    };

    /// <summary>
    /// Section heading in the semibold theme font.
    /// </summary>
    static TextBlock H(string text) => new TextBlock
    {
        Text = text,
        FontSize = 15,
        FontFamily = Font("SwFontSemiBold"),
        Foreground = Res("SwFgBrush", Colors.White)
    };

    /// <summary>
    /// Longer explanatory paragraph, one step larger and brighter than Note.
    /// </summary>
    static TextBlock Lead(string text) => new TextBlock
    {
        Text = text,
        FontSize = 12.5,
        Foreground = Res("SwMutedBrush", Colors.Gray),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 19
    };

    /// <summary>
    /// Small dimmed hint text placed under a control.
    /// </summary>
    static TextBlock Note(string text) => new TextBlock
    {
        Text = text,
        FontSize = 11.5,
        Foreground = Res("SwDimBrush", Colors.Gray),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 17
    };

    /// <summary>
    /// Uses the resource only when the key exists and holds a Brush. Otherwise it creates a solid
    /// brush from the fallback color, so a missing theme key still gives a usable color.
    /// </summary>
    static Brush Res(string key, Color fallback)
        => Application.Current.Resources.TryGetValue(key, out var v) && v is Brush b ? b : new SolidColorBrush(fallback);

    /// <summary>
    /// Unlike Res, this has no fallback and casts whatever the resource dictionary returns.
    /// </summary>
    static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];
}

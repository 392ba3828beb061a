/*
 * Builds, on the first Reload, a panel of cards where the user reads a hardware register dump,
 * adds reference timings by hand or from screenshots, previews the exact payload and uploads it,
 * then sees and deletes earlier uploads. Data flows from HwDumpCollector.Collect into _result.
 * RefreshPreview then edits _result.Json in place through HwDumpFormat.SetReference before it is
 * previewed, saved or uploaded. The handlers share _busy, _consent, _config, _result and _images,
 * and UpdateSendState recomputes the button states from them after each change. SetPlatform and
 * SetConfig may arrive before or after Reload, so each widget update first checks that the widget
 * exists.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using WinRT.Interop;
using lanneren.Services;
using lanneren.Services.BiosTune;
using lanneren.Services.BiosTune.HwDump;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace lanneren.Views;

/// <summary>
/// Pomóż rozwinąć optymalizację: odczyt rejestrów + wartości referencyjne i wysyłka na serwer.
/// </summary>
public sealed partial class BiosTuneHelpView : UserControl
{
    /// <summary>
    /// Target of the privacy-policy hyperlink in the consent card; it is parsed into a Uri when
    /// Reload builds that card.
    /// </summary>
    private static readonly string PolicyUrl = "https://vendor.example/pl/polityka-prywatnosci/#optymalizacja-bios";

    /// <summary>
    /// Target of the terms hyperlink shown next to the privacy link, parsed the same way.
    /// </summary>
    private static readonly string TermsUrl = "https://vendor.example/pl/regulaminy/#optymalizacja-bios";

    /// <summary>
    /// Looks up a localized string by key and falls back to the literal given at the call site, so
    /// a missing translation still shows readable text.
    /// </summary>
    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);

    // Pola wymagane do kodu zniżki (Regulamin konta, pkt J).
    private static readonly string[] RewardKeys = { "mt", "cl", "trcd", "trp" };

    // Pola, które muszą być liczbami.
    private static readonly HashSet<string> NumericKeys = new(StringComparer.Ordinal)
    {
        "mt", "cl", "trcd", "trp", "tras", "trc", "trfc", "trefi", "gear", "fclk",
    };

    /// <summary>
    /// Latest dump from Read_Click. It is null until a read succeeds and again after a successful
    /// upload, and null disables both send and save.
    /// </summary>
    private HwDumpResult? _result;
    /// <summary>
    /// Placeholder until SetConfig runs; UpdateSendState reads its Wanted flag and ConsentVer.
    /// </summary>
    private HwDumpConfig _config = new(false, false, "");
    /// <summary>
    /// Replaced in Reload by the stored consent and rewritten on each toggle;
    /// HwDumpClient.ConsentValid checks it against _config.ConsentVer.
    /// </summary>
    private HwDumpConsent _consent = new();
    /// <summary>
    /// _busy stops read, AI fill and send from overlapping; _built makes Reload construct the
    /// widgets only once.
    /// </summary>
    private bool _busy, _built;
    /// <summary>
    /// Comes from SetPlatform or, if that never ran, from the first successful read.
    /// </summary>
    private (string Key, bool Laptop, HwCpuId Cpu)? _platform;

    // Widżety tworzone w Reload.
    private ToggleSwitch? _consentSwitch;
    /// <summary>
    /// Hidden for laptops, and Read_Click then skips module data even though the box stays checked.
    /// </summary>
    private CheckBox? _spd;
    /// <summary>
    /// Normalized screenshot bytes with their file names. AddImage_Click and UpdateSendState cap
    /// the list at three, and it is sent both with the upload and to the AI reader.
    /// </summary>
    private readonly List<(string Name, byte[] Bytes)> _images = new();
    private Button? _read, _addImage, _aiFill;
    private StackPanel? _sections, _imageList, _sentList;
    private TextBlock? _status, _sendStatus, _platformText, _wantedText, _refHint;
    private TextBox? _preview;
    private Button? _saveCopy;
    private Button? _send;
    /// <summary>
    /// Set while code flips the consent switch back on, so Consent_Toggled ignores the Toggled
    /// event that this raises.
    /// </summary>
    private bool _revertingSwitch;
    /// <summary>
    /// True only after the sent list loaded successfully and was empty.
    /// </summary>
    private bool _sentKnownEmpty;
    /// <summary>
    /// Reference text boxes keyed by field name from HwDumpFormat.ReferenceFields; their text is
    /// copied into the dump on every preview refresh.
    /// </summary>
    private readonly Dictionary<string, TextBox> _ref = new();
    private string _refSource = "manual"; // "ai" po autowypełnieniu z obrazu

    /// <summary>
    /// The markup supplies the Root panel; all content is added later by Reload.
    /// </summary>
    public BiosTuneHelpView() => InitializeComponent();

    /// <summary>Platforma wykryta przez konfigurator.</summary>
    internal void SetPlatform((string Key, bool Laptop, HwCpuId Cpu) platform)
    {
        // Stored even before Reload, so the platform line and SPD visibility can use it when the
        // panel is built.
        _platform = platform;
        if (_platformText is not null) _platformText.Text = PlatformLine(platform);
        // Laptops hide the module option; Read_Click independently skips modules for them.
        if (_spd is not null) _spd.Visibility = platform.Laptop ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Flaga „zbieracie dalej”; widok działa niezależnie, ale przycisk wysyłki jest wtedy wyłączony.</summary>
    internal void SetConfig(HwDumpConfig config)
    {
        // Both updates below null-check their widgets, so a call before Reload only stores the
        // config.
        _config = config;
        UpdateWanted();
        UpdateSendState();
    }

    /// <summary>
    /// Otwarcie widoku. Pierwszy raz buduje panel, następne tylko odświeża listę, żeby
    /// nie gubić właśnie wypełnionych pól.
    /// </summary>
    public void Reload()
    {
        // Later opens only refresh the sent list, which keeps the current dump, typed values and
        // images intact.
        if (_built) { _ = LoadSentAsync(); return; }
        _built = true;
        // Consent is read once here, before the switch is created with that state.
        _consent = HwDumpClient.LoadConsent();
        // Clears Root so the cards appended below, in on-screen order, are its only children.
        Root.Children.Clear();

        // 1. Czym to jest i co właściwie robi.
        var c = new StackPanel { Spacing = 8 };
        var topRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        topRow.Children.Add(H(T("bt_hd_title", "Pomóż nam rozwinąć Optymalizację BIOS")));
        topRow.Children.Add(Chip("BETA"));
        c.Children.Add(topRow);
        c.Children.Add(Lead(T("bt_hd_lead",
            "Konfigurator prowadzi dziś tylko część platform. Jeśli Twojej jeszcze nie obsługuje albo obsługuje bez sprawdzenia na prawdziwym sprzęcie, jednorazowy odczyt rejestrów pamięci i procesora pomoże nam to zmienić. Gdy Twoja platforma wejdzie do konfiguratora, damy Ci znać."
        )));
        // Shows the platform line at once if SetPlatform already ran; otherwise shows a waiting
        // text that SetPlatform or Read_Click replaces.
        _platformText = new TextBlock { FontSize = 13, Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap,
            Text = _platform is { } p ? PlatformLine(p) : T("bt_hd_platform_wait", "Rozpoznaję platformę…") };
        c.Children.Add(_platformText);
        // Left empty here; UpdateWanted fills it at the end of Reload.
        _wantedText = Note("");
        c.Children.Add(_wantedText);
        Root.Children.Add(Card(c));

        // 2. Zgoda przed tym, co po niej następuje.
        var s = new StackPanel { Spacing = 8 };
        s.Children.Add(H(T("bt_hd_consent_h", "Zgoda na wysyłanie zrzutów")));
        s.Children.Add(Lead(T("bt_hd_consent",
            "Po włączeniu możesz wysłać nam zrzut sprzętu: odczyt rejestrów kontrolera pamięci i procesora oraz opis sprzętu (bez numerów seryjnych, nazwy komputera i użytkownika). Przed wysłaniem zobaczysz cały zrzut. Zrzutów używamy wyłącznie do rozwoju Optymalizacji BIOS, także w płatnej wersji Pro. Administrator: Example Studio Jan Kowalski, contact@vendor.example. Zrzut przypisujemy do Twojego Konta i przechowujemy zaszyfrowany najwyżej 24 miesiące. Jeśli wypełnisz wartości z obrazu przez AI, obraz trafi do OpenAI (USA), które może go przechować do 30 dni. Wycofanie zgody usuwa wszystkie wysłane zrzuty. Odmowa albo wycofanie zgody nic nie zmienia w Pro ani w konfiguratorze. Za zrzut spełniający kryteria z Regulaminu konta (pkt J) przyznajemy kod zniżki; żeby go dostać, trzeba wysłać zrzut."
        )));
        var consentRow = new Grid { ColumnSpacing = 12 };
        consentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        consentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        consentRow.Children.Add(new TextBlock { Text = T("bt_hd_consent_sw",
            "Mam ukończone 18 lat i zgadzam się na wykorzystanie wysłanych przeze mnie zrzutów sprzętu do rozwoju Optymalizacji BIOS"),
            FontSize = 13, Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center });
        // IsOn is set in the initializer before Toggled is hooked, so building the switch does not
        // run Consent_Toggled.
        _consentSwitch = new ToggleSwitch
        {
            IsOn = _consent.On,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ToggleSwitchStyle"],
        };
        // Automation ids give UI automation stable handles; the same pattern repeats for the other
        // interactive controls.
        AutomationProperties.SetAutomationId(_consentSwitch, "BtHdConsent");
        _consentSwitch.Toggled += Consent_Toggled;
        // The switch sits in the Auto column to the right of the star-sized label.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_consentSwitch, 1);
        consentRow.Children.Add(_consentSwitch);
        s.Children.Add(consentRow);
        var privacy = new HyperlinkButton { Content = T("bt_hd_policy", "Polityka prywatności, sekcja 5G"), NavigateUri = new Uri(PolicyUrl), Padding = new Thickness(0) };
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        links.Children.Add(privacy);
        links.Children.Add(new HyperlinkButton { Content = T("bt_hd_terms", "Regulamin konta, pkt J"), NavigateUri = new Uri(TermsUrl), Padding = new Thickness(0) });
        s.Children.Add(links);
        Root.Children.Add(Card(s));

        // 3. Tylko odczyt.
        var safe = new StackPanel { Spacing = 6 };
        safe.Children.Add(H(T("bt_hd_safe_h", "Tylko odczyt")));
        safe.Children.Add(Lead(T("bt_hd_safe",
            "Aplikacja niczego nie zapisuje do BIOS-u ani do ustawień sprzętu. Czyta tylko znane, opisane w dokumentacji AMD i Intela zakresy rejestrów, tablicę zasilania procesora AMD i opis sprzętu z Windows. Odczyt trwa kilka sekund i działa tylko poza grą.")));
        safe.Children.Add(Note(T("bt_hd_never",
            "Nie odczytujemy: nazwy komputera i użytkownika, plików, adresów MAC i IP, numerów seryjnych płyty, BIOS-u, modułów RAM i dysków, UUID komputera ani numeru PPIN procesora.")));
        Root.Children.Add(Card(safe));

        // 4. Odczyt.
        var r = new StackPanel { Spacing = 10 };
        r.Children.Add(H(T("bt_hd_read_h", "1. Odczyt")));
        // Checked by default; visibility follows the laptop flag when the platform is already
        // known and is updated later by SetPlatform.
        _spd = new CheckBox { Content = T("bt_hd_spd", "Dołącz opis modułów RAM (producent kości, die, profile XMP / EXPO z wcześniejszego odczytu SPD)"),
            IsChecked = true, Visibility = _platform is { Laptop: true } ? Visibility.Collapsed : Visibility.Visible };
        AutomationProperties.SetAutomationId(_spd, "BtHdSpd");
        r.Children.Add(_spd);
        var readRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _read = new Button { Content = T("bt_hd_read", "Odczytaj"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwAccentButton"], MinHeight = 34 };
        AutomationProperties.SetAutomationId(_read, "BtHdRead");
        _read.Click += Read_Click;
        readRow.Children.Add(_read);
        _status = new TextBlock { FontSize = 12.5, Foreground = Res("SwMutedBrush", Colors.Gray), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        readRow.Children.Add(_status);
        r.Children.Add(readRow);
        _sections = new StackPanel { Spacing = 4 };
        r.Children.Add(_sections);
        Root.Children.Add(Card(r));

        // 5. Wartości referencyjne.
        var rf = new StackPanel { Spacing = 8 };
        rf.Children.Add(H(T("bt_hd_ref_h", "2. Wartości z ZenTimings / HWiNFO / BIOS-u (opcjonalnie)")));
        rf.Children.Add(Lead(T("bt_hd_ref", "Przepisz, co pokazuje ZenTimings (AMD), zakładka Memory w HWiNFO albo CPU-Z, albo ekran BIOS-u, albo dodaj zrzut ekranu. Dzięki temu dopasujemy surowe rejestry do wartości. Puste pola nie przeszkadzają.")));
        var wrap = new lanneren.Core.Compat.WrapPanel { Orientation = Orientation.Horizontal };
        // One box per reference field. Each edit rebuilds the preview, so the dump always carries
        // the values currently typed.
        foreach (var (key, label) in HwDumpFormat.ReferenceFields)
        {
            var header = new TextBlock { Text = label, TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2 };
            // MaxLength keeps each typed value to 24 characters; the initial width is later
            // overwritten by the SizeChanged handler.
            var box = new TextBox { Header = header, Width = 140, MaxLength = 24, Margin = new Thickness(0, 0, 10, 10),
                VerticalAlignment = VerticalAlignment.Bottom };
            AutomationProperties.SetName(box, label);
            AutomationProperties.SetAutomationId(box, "BtHdRef_" + key);
            box.TextChanged += (_, _) => RefreshPreview();
            _ref[key] = box;
            wrap.Children.Add(box);
        }
        rf.Children.Add(wrap);
        // Szerokość pól dopasowana do liczby kolumn mieszczących się w wierszu.
        rf.SizeChanged += (_, e) =>
        {
            // Fits as many 140-pixel columns as the width allows and shares the width between
            // them. For example, 600 gives 4 columns and boxes of floor(150) - 10 = 140; 100 gives
            // 1 column and a box of 90.
            double w = e.NewSize.Width;
            int columns = Math.Max(1, (int)(w / 140d));
            double width = Math.Floor(w / columns) - 10;
            foreach (var box in _ref.Values) box.Width = width;
        };
        _refHint = Note("");
        AutomationProperties.SetAutomationId(_refHint, "BtHdRefHint");
        rf.Children.Add(_refHint);
        // Runs once now, so the missing reward fields are listed before anything is typed.
        UpdateRefHint();
        rf.Children.Add(Note(T("bt_hd_img_note", "Zrzuty ekranu (do 3): aplikacja zmniejsza je i usuwa metadane (EXIF, w tym lokalizację GPS). Przed dodaniem sprawdź, czy nie widać na nich Twoich danych ani innych okien.")));
        var imgRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _addImage = new Button { Content = T("bt_hd_img_add", "Dodaj zrzut ekranu"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"], MinHeight = 32 };
        AutomationProperties.SetAutomationId(_addImage, "BtHdImgAdd");
        _addImage.Click += AddImage_Click;
        imgRow.Children.Add(_addImage);
        // Starts disabled; UpdateSendState enables it once at least one image exists and nothing
        // is busy.
        _aiFill = new Button { Content = T("bt_hd_photo", "Wypełnij z obrazu (AI)"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"], IsEnabled = false, MinHeight = 32 };
        AutomationProperties.SetAutomationId(_aiFill, "BtHdAiFill");
        ToolTipService.SetToolTip(_aiFill, T("bt_hd_photo_ai", "Zrzuty ekranu trafią przez nasz serwer do OpenAI (USA), które odczyta z nich wartości i może przechować obraz do 30 dni. Sprawdzisz wartości przed wysłaniem. Liczy się do dziennego limitu AI."));
        _aiFill.Click += AiFill_Click;
        imgRow.Children.Add(_aiFill);
        rf.Children.Add(imgRow);
        _imageList = new StackPanel { Spacing = 4 };
        rf.Children.Add(_imageList);
        Root.Children.Add(Card(rf));

        // 6. Podgląd i wysłanie.
        var pv = new StackPanel { Spacing = 8 };
        pv.Children.Add(H(T("bt_hd_prev_h", "3. Podgląd i wysyłka")));
        pv.Children.Add(Lead(T("bt_hd_prev", "To jest dokładnie to, co wyślemy (plus dodane zrzuty ekranu). Wysyłka idzie bezpośrednio do serwera LanneRen, szyfrowanym połączeniem.")));
        // Read-only monospace view of the exact text that will be uploaded; it stays empty,
        // showing the placeholder, until a read succeeds.
        _preview = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
            Height = 360, PlaceholderText = T("bt_hd_prev_empty", "Najpierw kliknij „Odczytaj”.") };
        ScrollViewer.SetHorizontalScrollBarVisibility(_preview, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(_preview, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(_preview, "BtHdPreview");
        pv.Children.Add(_preview);
        var sendRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Starts disabled; only UpdateSendState turns it on, once all its conditions hold.
        _send = new Button { Content = T("bt_hd_send", "Wyślij do LanneRen"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwAccentButton"], MinHeight = 34, IsEnabled = false };
        AutomationProperties.SetAutomationId(_send, "BtHdSend");
        _send.Click += Send_Click;
        _saveCopy = new Button { Content = T("bt_hd_save", "Zapisz kopię dla siebie"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"], MinHeight = 32, IsEnabled = false };
        AutomationProperties.SetAutomationId(_saveCopy, "BtHdSaveCopy");
        // Save copy ignores busy state and only needs a dump without identifier-like keys.
        _saveCopy.Click += (_, _) => SaveCopy();
        sendRow.Children.Add(_send);
        sendRow.Children.Add(_saveCopy);
        pv.Children.Add(sendRow);
        _sendStatus = new TextBlock { FontSize = 12.5, Foreground = Res("SwMutedBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap };
        pv.Children.Add(_sendStatus);
        Root.Children.Add(Card(pv));

        // 7. Moje zrzuty (status rozpatrzenia + usuwanie).
        var my = new StackPanel { Spacing = 8 };
        var myHead = new Microsoft.UI.Xaml.Controls.Grid();
        myHead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        myHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        myHead.Children.Add(H(T("bt_hd_sent_h", "Moje wysłane zrzuty")));
        var delAll = new Button
        {
            Content = T("bt_hd_del_all", "Usuń wszystkie"),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
            MinHeight = 30,
        };
        AutomationProperties.SetAutomationId(delAll, "BtHdDeleteAll");
        // The delete-all button passes id 0, while each list row passes its own id; both go
        // through DeleteAsync, which reloads the list afterwards.
        delAll.Click += async (_, _) => await DeleteAsync(0).ConfigureAwait(true);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(delAll, 1);
        myHead.Children.Add(delAll);
        my.Children.Add(myHead);
        _sentList = new StackPanel { Spacing = 4 };
        my.Children.Add(_sentList);
        Root.Children.Add(Card(my));

        // Sets the initial note and button states, then fetches the sent list without awaiting, so
        // the panel appears before the server answers.
        UpdateWanted();
        UpdateSendState();
        _ = LoadSentAsync();
    }

    /// <summary>
    /// Chooses one of four statuses by key prefix, checked in order: the Zen4 or Zen5 DDR5 prefixes
    /// count as supported, Zen2 or Zen3 DDR4 as supported but unverified, desktop adl or rpl Intel
    /// keys as preliminary, and anything else as unsupported. For example, an intel-rpl key on a
    /// laptop falls through to unsupported, because the Intel branch requires !Laptop.
    /// </summary>
    private static string PlatformLine((string Key, bool Laptop, HwCpuId Cpu) p)
    {
        string status =
            p.Key.StartsWith("amd-zen4-ddr5", StringComparison.Ordinal) || p.Key.StartsWith("amd-zen5-ddr5", StringComparison.Ordinal)
                ? T("bt_hd_st_ok", "obsługiwana; zrzut pomoże sprawdzić nowe wersje BIOS-u i tablicy SMU")
                : p.Key.StartsWith("amd-zen2-ddr4", StringComparison.Ordinal) || p.Key.StartsWith("amd-zen3-ddr4", StringComparison.Ordinal)
                    ? T("bt_hd_st_unverified", "obsługiwana, ale odczyt nie był jeszcze sprawdzony na prawdziwym sprzęcie")
                    : !p.Laptop && (p.Key.StartsWith("intel-adl", StringComparison.Ordinal) || p.Key.StartsWith("intel-rpl", StringComparison.Ordinal))
                        ? T("bt_hd_st_intel", "konfigurator już podpowiada (wersja wstępna, jeszcze niesprawdzona na żywym sprzęcie); Twój zrzut pomoże ją sprawdzić")
                        : T("bt_hd_st_none", "konfigurator jeszcze jej nie obsługuje");

        return T("bt_hd_platform", "Twoja platforma") + ": " + p.Key + (p.Laptop ? " (" + T("bt_hd_laptop", "laptop") + ")" : "") + " · " + status;
    }

    private void UpdateWanted()
    {
        // Called from SetConfig before Reload too, hence the null check.
        if (_wantedText is null) return;
        _wantedText.Text = _config.Wanted
            ? T("bt_hd_wanted", "Zrzuty z tej platformy są nam teraz potrzebne.")
            : T("bt_hd_enough", "Dziękujemy: mamy już wystarczająco danych z tej platformy. Możesz zrobić odczyt i podgląd, ale wysyłka jest teraz wyłączona.");
    }

    private void UpdateSendState()
    {
        if (_send is null) return;
        // Serwer odrzuciłby zrzut z polem wyglądającym na identyfikator, więc wyłącz wysyłkę zawczasu.
        bool clean = _result is not null && !HwDumpFormat.HasIdentifierKeys(_result.Json);
        bool consent = HwDumpClient.ConsentValid(_consent, _config.ConsentVer);
        // Bez PawnIO zrzut nie ma ustawień pamięci, więc wysyłka jest wtedy wyłączona.
        bool hasPawnIo = _result?.PawnIo == true;
        // Sending needs five things at once: not busy, a dump without identifier-like keys, valid
        // consent, a dump read with the PawnIo flag, and a platform the server still wants.
        _send.IsEnabled = !_busy && clean && consent && hasPawnIo && _config.Wanted;
        if (_saveCopy is not null) _saveCopy.IsEnabled = clean;
        // A Tag of "result" marks a send, delete or withdrawal message that must stay visible.
        // Read_Click clears the tag, so these hints return after the next read.
        if (_sendStatus is not null && !_busy && (_sendStatus.Tag as string) != "result")
            _sendStatus.Text = !consent ? T("bt_hd_need_consent", "Aby wysłać, włącz zgodę powyżej.")
                : _result is null ? T("bt_hd_need_read", "Najpierw zrób odczyt.")
                : !hasPawnIo ? T("bt_hd_need_pawn", "Aby wysłać, zainstaluj sterownik PawnIO w zakładce BIOS i zrób odczyt ponownie. Bez niego zrzut nie ma ustawień pamięci, więc nie przyda się do Optymalizacji BIOS.")
                : "";
        // Adding stays possible while fewer than three images exist, even when busy.
        if (_addImage is not null) _addImage.IsEnabled = _images.Count < 3;
        if (_aiFill is not null) _aiFill.IsEnabled = !_busy && _images.Count > 0;
    }

    private async void Consent_Toggled(object sender, RoutedEventArgs e)
    {
        // Also returns during code-driven reverts, so those do not save consent or open the dialog
        // again.
        if (_consentSwitch is null || _revertingSwitch) return;
        if (_consentSwitch.IsOn)
        {
            // Turning consent on records the current consent version and UTC time and saves it
            // locally, without a server call.
            _consent = new HwDumpConsent { On = true, Ver = _config.ConsentVer, Utc = DateTime.UtcNow };
            HwDumpClient.SaveConsent(_consent);
            UpdateSendState();
            return;
        }
        // Wycofanie zgody usuwa wysłane zrzuty z serwera, więc najpierw pytamy.
        if (!_sentKnownEmpty)
        {
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = T("bt_hd_withdraw_h", "Wycofać zgodę?"),
                Content = T("bt_hd_withdraw", "Wycofanie zgody usunie z naszego serwera wszystkie zrzuty, które wysłałeś, razem ze zrzutami ekranu. Już przyznany kod zniżki zostaje."),
                PrimaryButtonText = T("bt_hd_withdraw_yes", "Wycofaj i usuń"),
                CloseButtonText = T("bt_hd_withdraw_no", "Anuluj"),
                DefaultButton = ContentDialogButton.Close,
            };
            ContentDialogResult res;
            // If the dialog cannot be shown, the choice counts as a cancel.
            try { res = await dlg.ShowAsync(); }
            catch (Exception) { res = ContentDialogResult.None; }
            // Cancelling flips the switch back on under _revertingSwitch and leaves the stored
            // consent unchanged.
            if (res != ContentDialogResult.Primary) { _revertingSwitch = true; _consentSwitch.IsOn = true; _revertingSwitch = false; return; }
            // Passes id 0 and true, unlike the per-item and delete-all buttons, which pass false.
            bool ok = await HwDumpClient.DeleteAsync(0, true).ConfigureAwait(true);
            // Bez potwierdzenia serwera zgoda zostaje włączona: inaczej zrzuty zostałyby na serwerze
            // bez aktywnej zgody, a zniknęłaby możliwość przyszłego usunięcia.
            if (!ok)
            {
                _revertingSwitch = true;
                _consentSwitch.IsOn = true;
                _revertingSwitch = false;
                if (_sendStatus is not null)
                {
                    _sendStatus.Tag = "result";
                    _sendStatus.Text = T("bt_hd_withdraw_fail", "Nie udało się połączyć z serwerem, więc zgoda zostaje włączona. Spróbuj ponownie za chwilę.");
                }
                return;
            }
            // Reloads the list after a confirmed deletion, so _sentKnownEmpty matches the server
            // again.
            await LoadSentAsync();
        }
        // Saved as off with an empty version; UpdateSendState then disables sending.
        _consent = new HwDumpConsent { On = false, Ver = "", Utc = DateTime.UtcNow };
        HwDumpClient.SaveConsent(_consent);
        UpdateSendState();
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        // Busy also covers an AI fill or send in progress, so reads never overlap them.
        if (_busy || _read is null || _status is null) return;
        // Refuses to read while a game is detected and shows why, without touching _busy.
        if (NotifyCenter.InGame())
        {
            _status.Text = T("bt_hd_ingame", "Zamknij grę: odczyt działa tylko poza grą.");
            return;
        }
        _busy = true;
        _read.IsEnabled = false;
        _status.Text = T("bt_hd_reading", "Odczytuję…");
        // Modules are read only when the box is checked and the platform is not known to be a
        // laptop; an unknown platform is treated as a desktop.
        var doModules = _spd?.IsChecked == true && _platform is not { Laptop: true };
        try
        {
            // Collection runs on a worker thread; ConfigureAwait(true) resumes on the UI thread,
            // so the widgets below can be updated.
            var result = await Task.Run(() => HwDumpCollector.Collect(doModules)).ConfigureAwait(true);
            _result = result;
            // The detected platform is stored only if SetPlatform never supplied one.
            var platform = _platform ?? (_result.PlatformKey, _result.Laptop, _result.Cpu);
            _platform ??= platform;
            // The visible line always reflects this read's detection, even when _platform came
            // from SetPlatform.
            if (_platformText is not null) _platformText.Text = PlatformLine((_result.PlatformKey, _result.Laptop, _result.Cpu));
            ShowSections(_result);
            _status.Text = _result.PawnIo
                ? T("bt_hd_done", "Gotowe. Sprawdź podgląd poniżej.")
                : T("bt_hd_done_nopawn", "Gotowe, ale bez sterownika PawnIO zrzut ma tylko opis sprzętu. Zainstaluj PawnIO w zakładce BIOS, żeby odczytać rejestry.");
            // Clearing the tag lets UpdateSendState replace an old send or delete message with
            // current hints.
            if (_sendStatus is not null) _sendStatus.Tag = null;
            // Merges the current reference boxes into the new dump before showing it.
            RefreshPreview();
        }
        catch (Exception)
        {
            // _result is assigned only after Collect returns, so a failed read keeps any earlier
            // dump.
            _status.Text = T("bt_hd_fail", "Odczyt się nie udał. Spróbuj ponownie za chwilę.");
        }
        finally
        {
            // Runs on success and failure alike, so the read button and the other controls are
            // always unlocked.
            _busy = false;
            _read.IsEnabled = true;
            UpdateSendState();
        }
    }

    private void ShowSections(HwDumpResult r)
    {
        if (_sections is null) return;
        _sections.Children.Clear();
        foreach (var s in r.Sections)
        {
            // Any status other than ok, skipped or no_driver shows "!".
            string glyph = s.Status switch { "ok" => "✓", "skipped" => "-", "no_driver" => "○", _ => "!" };
            // Unknown section names are shown as they are.
            string name = s.Name switch
            {
                "umc" => T("bt_hd_s_umc", "Kontroler pamięci AMD (UMC)"),
                "msr" => T("bt_hd_s_msr", "Rejestry procesora (MSR, tylko odczyt)"),
                "pci" => T("bt_hd_s_pci", "Identyfikatory chipsetu"),
                "mchbar" => T("bt_hd_s_mchbar", "Kontroler pamięci Intel (MCHBAR)"),
                "pm_table" => T("bt_hd_s_pm", "Tablica SMU (zegary, napięcia)"),
                "smbios" => T("bt_hd_s_smbios", "Tabela pamięci SMBIOS"),
                "spd" => T("bt_hd_s_spd", "Opis modułów RAM"),
                "sensors" => T("bt_hd_s_sensors", "Czujniki"),
                _ => s.Name
            };
            // Combines the value count and note. For example, Count 12 with note "x" gives "(12
            // wartości · x)"; a zero count with no note adds no parentheses.
            string detail = (s.Count > 0 ? s.Count + " " + T("bt_hd_values", "wartości") : "");
            if (!string.IsNullOrEmpty(s.Note)) detail = detail.Length > 0 ? detail + " · " + s.Note : s.Note;
            // Only sections with status "ok" use the normal foreground; the others are muted.
            _sections.Children.Add(new TextBlock
            {
                Text = glyph + "  " + name + (detail.Length > 0 ? "  (" + detail + ")" : ""),
                FontSize = 12.5,
                Foreground = s.Status == "ok" ? Res("SwFgBrush", Colors.White) : Res("SwMutedBrush", Colors.Gray),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    /// <summary>Pierwsza liczba na początku tekstu („3800 CL16” → 3800); null, gdy tekst nie zaczyna się liczbą.</summary>
    internal static double? LeadingNumber(string? text)
    {
        // After optional whitespace, takes digits with one optional dot- or comma-separated
        // fraction. The comma becomes a dot and parsing uses the invariant culture, so "3,5" gives
        // 3.5 in any locale, while "CL16" gives null because it starts with letters.
        var m = Regex.Match(text ?? "", @"^\s*(\d+(?:[.,]\d+)?)");
        return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : null;
    }

    /// <summary>MT/s odczytane z rejestrów; 0, gdy go brak.</summary>
    private double DecodedMt()
        => (_result?.Json["decoded"]?["mt"] as JsonValue)?.TryGetValue<double>(out double v) == true ? v : 0;

    /// <summary>MCLK omyłkowo wpisany jako MT/s: połowa wartości z zrzutu (±3%).</summary>
    internal static bool LooksLikeMclk(double entered, double decodedMt)
        => decodedMt > 0 && Math.Abs(entered * 2 - decodedMt) <= decodedMt * 0.03;

    /// <summary>Pod polami na żywo: co jest źle i czego brakuje.</summary>
    private void UpdateRefHint()
    {
        if (_refHint is null) return;
        var lines = new List<string>();
        // Lists numeric fields whose non-blank text does not start with a number; blank fields are
        // not reported here.
        var bad = NumericKeys.Where(k => _ref.TryGetValue(k, out var b) && !string.IsNullOrWhiteSpace(b.Text) && LeadingNumber(b.Text) is null).ToList();
        if (bad.Count > 0)
            lines.Add(T("bt_hd_ref_num", "Te pola przyjmują tylko liczby:") + " " + string.Join(", ", bad.Select(Label)));
        double decodedMt = DecodedMt();
        // Example: if the registers decode to 6000 and the user types 3000, then 6000 - 6000 = 0 ≤
        // 180 and the hint suggests 6000. Typing 3100 gives 200 > 180, so no hint. Without a
        // decoded value the check never triggers.
        if (_ref.TryGetValue("mt", out var mt) && LeadingNumber(mt.Text) is double v && LooksLikeMclk(v, decodedMt))
            lines.Add(string.Format(CultureInfo.CurrentCulture, T("bt_hd_ref_mclk", "MT/s: {0} wygląda na zegar pamięci w MHz. MT/s to dwa razy więcej, czyli około {1}."), v, Math.Round(v * 2)));
        // A reward field counts as missing when it is absent, blank or not numeric.
        var missing = RewardKeys.Where(k => !(_ref.TryGetValue(k, out var b) && LeadingNumber(b.Text) is not null)).ToList();
        // A final line is always added, so the hint is never empty once built.
        lines.Add(missing.Count > 0
            ? T("bt_hd_ref_missing", "Do kodu zniżki potrzebne są MT/s, CL, tRCD i tRP (Regulamin konta, pkt J). Brakuje:") + " " + string.Join(", ", missing.Select(Label))
            : T("bt_hd_ref_ready", "Wartości potrzebne do kodu zniżki są wpisane."));
        _refHint.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Falls back to the key itself when no field label is found.
    /// </summary>
    private static string Label(string key) => HwDumpFormat.ReferenceFields.FirstOrDefault(f => f.Field == key).Label ?? key;

    private void RefreshPreview()
    {
        // Runs before the dump check, so the hint updates even before any read.
        UpdateRefHint();
        if (_result is null || _preview is null) return;
        var refs = _ref.ToDictionary(kv => kv.Key, kv => kv.Value.Text);
        // Writes the typed values and their source tag into the dump's Json in place, so save and
        // upload use the current boxes without a separate step.
        HwDumpFormat.SetReference(_result.Json, refs, _refSource);
        // Checked after the merge, so typed reference text is covered by the identifier test too.
        bool clean = !HwDumpFormat.HasIdentifierKeys(_result.Json);
        string txt = clean
            ? HwDumpFormat.ToText(_result.Json)
            : T("bt_hd_blocked", "Zrzut zawiera pole, które wygląda na identyfikator. Nie wyślemy go; zgłoś to nam.");
        // Image sizes use integer division, so 150000 bytes shows as 146 KB.
        if (clean && _images.Count > 0)
            txt = "IMAGES: " + _images.Count + " JPEG (" + string.Join(", ", _images.Select(i => (i.Bytes.Length / 1024) + " KB")) + ", bez EXIF)\n" + txt;
        _preview.Text = txt;
        UpdateSendState();
    }

    private async void AddImage_Click(object sender, RoutedEventArgs e)
    {
        // Enforces the three-image cap even if the button was enabled.
        if (_images.Count >= 3 || _addImage is null) return;
        var window = App.ResolveMainWindow();
        // A zero handle is passed when no main window is found.
        var hwnd = window is null ? IntPtr.Zero : WindowNative.GetWindowHandle(window);
        // The filter uses the native dialog's format of null-separated description and pattern
        // pairs, ended by a double null.
        string path = NativeFileDialog.Open(hwnd, T("bt_hd_img_add", "Dodaj zrzut ekranu"),
            "Obrazy (*.png;*.jpg;*.jpeg;*.webp;*.bmp)\0*.png;*.jpg;*.jpeg;*.webp;*.bmp\0\0", "png");
        if (string.IsNullOrWhiteSpace(path)) return;
        // Disabled while normalizing; UpdateSendState below re-enables it if fewer than three
        // images exist.
        _addImage.IsEnabled = false;
        // A null result means the image could not be loaded; the status explains this and nothing
        // is added.
        byte[]? bytes = await HwDumpClient.NormalizeImageAsync(path).ConfigureAwait(true);
        if (bytes is null) { if (_status is not null) _status.Text = T("bt_hd_img_fail", "Nie udało się wczytać obrazu (PNG, JPG, WEBP albo BMP)."); }
        else _images.Add((System.IO.Path.GetFileName(path), bytes));
        ShowImages();
        RefreshPreview();
        UpdateSendState();
    }

    private void ShowImages()
    {
        if (_imageList is null) return;
        _imageList.Children.Clear();
        for (int i = 0; i < _images.Count; i++)
        {
            // Copies the loop variable so each remove handler keeps its own index.
            int index = i;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new TextBlock { Text = _images[i].Name + "  (" + (_images[i].Bytes.Length / 1024) + " KB)", FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Res("SwFgBrush", Colors.White) });
            var remove = new HyperlinkButton { Content = T("bt_hd_img_rm", "Usuń"), Padding = new Thickness(0) };
            // Removes the image, then rebuilds the list so the remaining rows get fresh indexes,
            // and refreshes the preview header and button states.
            remove.Click += (_, _) => { _images.RemoveAt(index); ShowImages(); RefreshPreview(); UpdateSendState(); };
            row.Children.Add(remove);
            _imageList.Children.Add(row);
        }
    }

    private async void AiFill_Click(object sender, RoutedEventArgs e)
    {
        // Needs at least one image and shares _busy with reading and sending.
        if (_busy || _images.Count == 0 || _aiFill is null || _status is null) return;
        _busy = true;
        _aiFill.IsEnabled = false;
        _status.Text = T("bt_hd_ai_reading", "AI czyta zrzuty ekranu…");
        try
        {
            // Asks the reader for every reference field, not only the reward fields.
            var keys = HwDumpFormat.ReferenceFields.Select(f => f.Field).ToList();
            var result = await BiosPhotoReader.ReadJpegsAsync(_images.Select(i => i.Bytes).ToList(), keys).ConfigureAwait(true);
            int filled = 0;
            foreach (var v in result.Values)
            {
                if (!_ref.TryGetValue(v.Key, out var box) || !string.IsNullOrWhiteSpace(box.Text)) continue; // nie nadpisuj tego, co wpisał użytkownik
                string txt = v.Value;
                // Numeric answers are reduced to their leading number. For example, "560 clk"
                // becomes "560", and "3000" for MT/s with 6000 decoded becomes "6000"; the "0.##"
                // format keeps at most two decimals.
                if (NumericKeys.Contains(v.Key) && LeadingNumber(txt) is double n)
                {
                    // Ewidentny MCLK zamiast MT/s: dwa razy więcej, bo MT/s to dwa transfery na takt.
                    if (v.Key == "mt" && LooksLikeMclk(n, DecodedMt())) n *= 2;
                    txt = n.ToString("0.##", CultureInfo.InvariantCulture);
                }
                box.Text = txt;
                filled++;
            }
            if (filled > 0) _refSource = "ai"; // źródłem wartości był obraz
            // The reader's own message is always shown, after the fill count when any box was
            // filled.
            _status.Text = filled > 0
                ? string.Format(CultureInfo.CurrentCulture, T("bt_hd_ai_done", "AI wypełniło {0} pól. Sprawdź każdą wartość z ekranem przed wysłaniem."), filled) + " " + result.Message
                : result.Message;
            // Updates the preview with the filled values and the new source tag.
            RefreshPreview();
        }
        catch (Exception)
        {
            // Reuses the generic read-failure text.
            _status.Text = T("bt_hd_fail", "Odczyt się nie udał. Spróbuj ponownie za chwilę.");
        }
        finally
        {
            // UpdateSendState re-enables the AI button when images remain.
            _busy = false;
            UpdateSendState();
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the consent and identifier checks that gate the button and returns silently if
        // either fails.
        if (_busy || _result is null || _send is null || _sendStatus is null) return;
        if (!HwDumpClient.ConsentValid(_consent, _config.ConsentVer) || HwDumpFormat.HasIdentifierKeys(_result.Json)) return;
        if (NotifyCenter.InGame())
        {
            // Uploading is refused while a game is detected, with the same message used for
            // reading.
            _sendStatus.Text = T("bt_hd_ingame", "Zamknij grę: odczyt działa tylko poza grą.");
            return;
        }
        _busy = true;
        _send.IsEnabled = false;
        // Marks the status as a result message, so UpdateSendState does not overwrite it during or
        // after the upload.
        _sendStatus.Tag = "result";
        _sendStatus.Text = T("bt_hd_sending", "Wysyłam…");
        try
        {
            // Uploads the format from ToUpload, which is separate from the preview text and the
            // saved copy.
            string json = HwDumpFormat.ToUpload(_result.Json);
            var imgs = _images.Select(i => i.Bytes).ToList();
            // Sends the stored consent version so the server can compare it with its current text.
            var res = await HwDumpClient.SendAsync(json, _consent.Ver, imgs).ConfigureAwait(true);
            if (res.Ok)
            {
                // Reports when fewer images reached the server than were attached.
                _sendStatus.Text = T("bt_hd_sent", "Wysłane, dziękujemy! Zrzut jest na liście poniżej.") +
                    (res.ImagesSent < imgs.Count ? " " + T("bt_hd_sent_img", "Części zrzutów ekranu nie udało się wysłać.") : "");
                // Clearing _result blocks sending the same dump again until a new read and empties
                // the preview.
                _result = null;
                if (_preview is not null) _preview.Text = "";
                await LoadSentAsync();
            }
            else _sendStatus.Text = ErrorText(res.Error);
        }
        catch (Exception)
        {
            // Any exception is reported as the network error, since "unavailable" falls to the
            // default message.
            _sendStatus.Text = ErrorText("unavailable");
        }
        finally
        {
            _busy = false;
            UpdateSendState();
        }
    }

    /// <summary>
    /// Maps server error codes to messages; unknown or null codes fall to the connection message.
    /// </summary>
    private static string ErrorText(string? code) => code switch
    {
        "need_pro" => T("bt_hd_e_pro", "Wysyłka jest dostępna w Pro."),
        "disabled" => T("bt_hd_e_disabled", "Zbieranie zrzutów jest teraz wyłączone."),
        "not_wanted" => T("bt_hd_e_enough", "Mamy już wystarczająco danych z tej platformy. Dziękujemy!"),
        "identifier" => T("bt_hd_e_identifier", "Serwer odrzucił zrzut, bo wygląda na to, że zawiera identyfikator. Zgłoś to nam."),
        "limit" => T("bt_hd_e_limit", "Limit: jeden zrzut na dobę z jednego komputera. Spróbuj jutro."),
        "terms" => T("bt_hd_e_terms", "Najpierw zaakceptuj nowe zasady Optymalizacji BIOS (okno w zakładce BIOS) albo poczekaj do 30.11.2026."),
        "consent" => T("bt_hd_e_consent", "Tekst zgody się zmienił: włącz zgodę ponownie."),
        "too_big" => T("bt_hd_e_big", "Zrzut jest za duży."),
        "duplicate" => T("bt_hd_e_dup", "Ten sam odczyt już do nas trafił. Zmień coś w BIOS-ie albo wpisz wartości referencyjne."),
        "auth" or "limit_auth" => T("bt_hd_e_auth", "Zaloguj się ponownie do Konta."),
        "not_deployed" => T("bt_hd_e_old", "Serwer jeszcze nie przyjmuje zrzutów."),
        _ => T("bt_hd_e_net", "Nie udało się połączyć z serwerem. Spróbuj za chwilę."),
    };

    private async Task LoadSentAsync()
    {
        if (_sentList is null) return;
        // Reset before the request, so while a load is pending or after it fails, withdrawal still
        // asks and contacts the server.
        _sentKnownEmpty = false;
        var (ok, items) = await HwDumpClient.ListAsync().ConfigureAwait(true);
        _sentList.Children.Clear();
        // On failure the list shows only an error note and _sentKnownEmpty stays false.
        if (!ok) { _sentList.Children.Add(Note(T("bt_hd_sent_fail", "Nie udało się pobrać listy."))); return; }
        // Only a successful, empty answer sets _sentKnownEmpty, which lets Consent_Toggled skip
        // the dialog.
        if (items.Count == 0) { _sentKnownEmpty = true; _sentList.Children.Add(Note(T("bt_hd_sent_none", "Nie wysłałeś jeszcze żadnego zrzutu."))); return; }
        foreach (var item in items)
        {
            // Jeden wiersz: dane zrzutu, a na końcu Usuń.
            var line = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Upload time is shown in local time with the current culture's short date and time
            // format.
            string text = item.Utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + " · "
                + item.Platform + " · " + StatusText(item.Status);
            if (!string.IsNullOrEmpty(item.RewardCode))
            {
                // Przyznany kod zniżki na jeden miesiąc Pro.
                text += " · " + T("bt_hd_reward", "Dziękujemy! Kod") + " " + item.RewardCode + " "
                    + T("bt_hd_reward2", "(-40% na jeden miesiąc Pro, jednorazowy, tylko na Twoim Koncie) wpisz w Sklepie");
                // The expiry date is added only when the server sent one.
                if (item.RewardUntil is DateTime until)
                    text += " " + T("bt_hd_reward_until", "do") + " " + until.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
            }
            // The reason and the re-review note appear only for rejected items that have a reason.
            if (item.Status == "rejected" && !string.IsNullOrWhiteSpace(item.Reason))
                text += " · " + T("bt_hd_reason", "Powód:") + " " + item.Reason
                    + " " + T("bt_hd_rereview", "(możesz poprosić o ponowną ocenę w ciągu 14 dni: contact@vendor.example)");
            line.Children.Add(new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = Res("SwFgBrush", Colors.White), IsTextSelectionEnabled = true });
            var del = new HyperlinkButton { Content = T("bt_hd_del", "Usuń"), Padding = new Thickness(0) };
            // Copies the id so each row's delete handler targets its own item.
            long id = item.Id;
            del.Click += async (_, _) => await DeleteAsync(id).ConfigureAwait(true);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(del, 1);
            line.Children.Add(del);
            _sentList.Children.Add(line);
        }
    }

    /// <summary>
    /// Unknown statuses are shown as they are.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "new" => T("bt_hd_s_new", "czeka na przegląd"),
        "reviewed" => T("bt_hd_s_reviewed", "przejrzany"),
        "useful" => T("bt_hd_s_useful", "pomógł, dziękujemy"),
        "supported" => T("bt_hd_s_supported", "platforma obsługiwana"),
        "rejected" => T("bt_hd_s_rejected", "nie do wykorzystania"),
        _ => status
    };

    /// <summary>
    /// Deletes one upload by id, or uses id 0 from the delete-all button. It shows the outcome as a
    /// result message and reloads the list whether or not the delete succeeded.
    /// </summary>
    private async Task DeleteAsync(long id)
    {
        bool ok = await HwDumpClient.DeleteAsync(id, false).ConfigureAwait(true);
        if (_sendStatus is not null)
        {
            _sendStatus.Tag = "result";
            _sendStatus.Text = ok ? T("bt_hd_deleted", "Usunięte.") : T("bt_hd_del_fail", "Nie udało się usunąć. Spróbuj za chwilę.");
        }
        await LoadSentAsync();
    }

    private void SaveCopy()
    {
        // Same gate as the save button: a dump must exist and have no identifier-like keys.
        if (_result is null || HwDumpFormat.HasIdentifierKeys(_result.Json)) return;
        try
        {
            var window = App.ResolveMainWindow();
            var hwnd = window is null ? IntPtr.Zero : WindowNative.GetWindowHandle(window);
            // The default name joins the platform key with a local yyyyMMdd-HHmm stamp.
            string name = "lanneren-hwdump-" + _result.PlatformKey + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".json";
            string path = NativeFileDialog.Save(hwnd, T("bt_hd_save", "Zapisz kopię dla siebie"), "JSON (*.json)\0*.json\0\0", "json", name);
            if (string.IsNullOrWhiteSpace(path)) return;
            // Writes ToJson output, not the preview text or the upload format, as UTF-8 without a
            // byte order mark.
            System.IO.File.WriteAllText(path, HwDumpFormat.ToJson(_result.Json), new System.Text.UTF8Encoding(false));
            if (_status is not null) _status.Text = T("bt_hd_saved", "Zapisano kopię:") + " " + System.IO.Path.GetFileName(path);
        }
        catch (Exception)
        {
            // Errors from the dialog or the write are reported in the read status line.
            if (_status is not null) _status.Text = T("bt_hd_save_fail", "Nie udało się zapisać pliku.");
        }
    }

    // Drobne pomocnicze budujące główne elementy.

    private static Border Card(UIElement child) => new()
    {
        Background = Res("SwCardBrush", Colors.Black),
        BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(18, 14, 18, 14),
        Child = child
    };

    /// <summary>
    /// Small pill label with a translucent fill; its colours are fixed and do not come from theme
    /// resources.
    /// </summary>
    private static Border Chip(string text) => new()
    {
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 170, 140, 255)),
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(7, 2, 7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10.5, FontFamily = Font("SwFontSemiBold"),
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 196, 176, 255)) }
    };

    /// <summary>
    /// Heading, lead paragraph and note styles differ only in size, brush and line height; all
    /// three wrap.
    /// </summary>
    private static TextBlock H(string text) => new()
    {
        Text = text, FontSize = 15, FontFamily = Font("SwFontSemiBold"), Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock Lead(string text) => new()
    {
        Text = text, FontSize = 12.5, Foreground = Res("SwMutedBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap, LineHeight = 19
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = Res("SwDimBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap, LineHeight = 17
    };

    /// <summary>
    /// Returns the theme brush, or a solid brush of the fallback colour when the key is missing or
    /// does not hold a Brush.
    /// </summary>
    private static Brush Res(string key, Windows.UI.Color fallback)
        => Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var v) && v is Brush b ? b : new SolidColorBrush(fallback);

    /// <summary>
    /// Unlike Res, this has no fallback, so the key must exist in the application resources.
    /// </summary>
    private static FontFamily Font(string key)
        => (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[key];
}

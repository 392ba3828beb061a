/*
 * Shows the BIOS tuning tab: a terms gate in front of sub-pages for state, guide, history,
 * settings and help, chosen by a string tag. On load the panel fetches the terms state from
 * BiosNotice. Until the state says Unlocked, ApplyTermsLock hides every sub-page and shows a card
 * in NoticeHost. Accepting on that card or in the dialog goes through AcceptTermsAsync, which
 * unlocks the panel and opens the tag that BlockedByTerms remembered. At the same time a quick
 * platform probe and a server config decide whether the help button exists. Bind fills the tiles,
 * plan and state list from a BiosTuneDiagnosis and keeps it in _diag for the guide, reset and
 * questions windows.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services.BiosTune;
using lanneren.Services.BiosTune.HwDump;
using System;
using System.Diagnostics; using System.IO;
using System.Globalization;
using System.Threading.Tasks;

namespace lanneren.Views
{
    // Optymalizacja BIOS: blokada zasad, odczyt platformy, plan krokow i podstrony sekcji.
    public sealed partial class BiosTunePanel : UserControl
    {
        // Blokada zasad: sekcje stoja za akceptacja, do tego czasu widac tylko karte zasad.
        private bool _termsLocked = true;
        /// <summary>
        /// Guards the Loaded handler, so the terms check and the platform probe run only on the
        /// first load and not on every re-attach to the visual tree.
        /// </summary>
        private bool _helpChecked;
        /// <summary>
        /// Set when the dialog opens and never cleared, so the dialog appears at most once for the
        /// life of the panel, even after the user picks "not now".
        /// </summary>
        private bool _termsDialogShown;
        /// <summary>
        /// The section last requested while the panel was locked; Unlock opens it. Starts as
        /// "state", so unlocking with no earlier request shows the state page.
        /// </summary>
        private string _termsPendingTag = "state";
        /// <summary>
        /// Stays null until BiosNotice.GetAsync returns. BlockedByTerms reads null as "still
        /// waiting" and keeps the card in checking mode.
        /// </summary>
        private BiosNoticeState? _termsState;
        /// <summary>
        /// Runs from the constructor. It locks the panel at once, then on the first Loaded starts
        /// the terms check and the help-page probe.
        /// </summary>
        private void InitHelpSub()
        {
            SubHelp.Content = T("bt_sub_help", "Pomóż nam");
            ApplyTermsLock(true); // start: dopoki zasady nie znane, nie ma plansz zakazanych tresci
            Loaded += async (_, _) =>
            {
                if (_helpChecked) return; _helpChecked = true;
                // The returned task is not awaited, so the platform probe below starts while the
                // terms request is still pending.
                CheckTermsAsync(); // zasady: ack + data z serwera, zanim BIOS zostanie odpuszczony
                try
                {
                    // QuickPlatform runs on a thread-pool thread through Task.Run; its Item1 is
                    // what the config request receives.
                    var platform = await Task.Run(HwDumpCollector.QuickPlatform);
                    HelpView.SetPlatform(platform);
                    // flaga serwera: gdy wylaczona strona nie istnieje i przycisk znika
                    var cfg = await HwDumpClient.GetConfigAsync(platform.Item1, false);
                    HelpView.SetConfig(cfg);
                    // Any exception in the probe or the config request lands in the catch below,
                    // which hides the help button too.
                    SubHelp.Visibility = cfg.Enabled ? Visibility.Visible : Visibility.Collapsed;
                    // If the server turns help off while its button is checked, fall back to
                    // state. This goes through ShowSub, so while locked it only records "state" as
                    // pending.
                    if (!cfg.Enabled && SubHelp.IsChecked == true) ShowSub("state");
                }
                catch { SubHelp.Visibility = Visibility.Collapsed; }
            };
        }
        /// <summary>
        /// Called from ShowSub for every tag. Help counts as shown only when its button is visible,
        /// and HelpView reloads each time it opens.
        /// </summary>
        private void ShowHelpSub(string tag)
        {
            bool on = tag == "help" && SubHelp.Visibility == Visibility.Visible;
            SubHelp.IsChecked = on;
            HelpView.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on) { RootGrid.Visibility = Visibility.Collapsed; HelpView.Reload(); }
        }

        // Pusty tag = potraktuj jak State; sekcja otworzy sie po odblokowaniu.
        private bool BlockedByTerms(string tag)
        {
            // Once unlocked, the gate returns at once and costs nothing.
            if (!_termsLocked) return false;
            // An empty or null tag is stored as "state". Example: Sub_Click on a button without a
            // Tag arrives here as "state" and opens the state page after unlocking.
            _termsPendingTag = string.IsNullOrEmpty(tag) ? "state" : tag;
            // dopoki brak odpowiedzi serwera: karta sprawdzania
            ApplyTermsLock(_termsState == null);
            // The dialog opens only after the server answered OK. Later clicks after "not now"
            // show the card only, because _termsDialogShown stays set.
            if (_termsState is { ServerOk: true } && !_termsDialogShown) ShowTermsDialogAsync();
            return true;
        }
        /// <summary>
        /// The only place _termsState is fetched. Both the first Loaded and the retry button on the
        /// offline card call it.
        /// </summary>
        private async Task CheckTermsAsync()
        {
            try
            {
                _termsState = await BiosNotice.GetAsync();
                // If the server already reports the terms as unlocked, no card or dialog is shown
                // and Unlock opens the pending section.
                if (_termsState.Unlocked) { Unlock(); return; }
                // The card is rebuilt in non-checking mode: an accept button when ServerOk, a
                // retry button with an error text otherwise.
                _termsLocked = true; ApplyTermsLock(false);
                // When GetAsync throws, the catch below leaves the card as it was, for example
                // still in checking mode.
                if (_termsState.ServerOk) await ShowTermsDialogAsync();
            }
            catch { }
        }
        /// <summary>
        /// Restores the section bar and removes the card. It switches sections only on the first
        /// locked-to-unlocked change, so a second call does not change the current section.
        /// </summary>
        private void Unlock()
        {
            bool wasLocked = _termsLocked;
            _termsLocked = false;
            NoticeHost.Visibility = Visibility.Collapsed;
            NoticeHost.Child = null;
            SubBar.Visibility = Visibility.Visible;
            // The flag is cleared before ShowSub. In the reverse order BlockedByTerms would catch
            // the call and lock the panel again.
            if (wasLocked) ShowSub(_termsPendingTag);
        }
        // Ekran akceptacji: bez paska sekcji, ukrywa plansze wszystkich sekcji.
        private void ApplyTermsLock(bool checking)
        {
            GuideView.Pause();
            SubBar.Visibility = Visibility.Collapsed;
            RootGrid.Visibility = Visibility.Collapsed;
            GuideView.Visibility = Visibility.Collapsed;
            HistoryView.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            HelpView.Visibility = Visibility.Collapsed;
            NoticeHost.Child = TermsCard(checking);
            NoticeHost.Visibility = Visibility.Visible;
        }
        // Karta zasad: status zalezy od odpowiedzi serwera.
        private Border TermsCard(bool checking)
        {
            // Uses the server's effective date, or BiosNotice's fallback when the state is missing
            // or has no date.
            DateTime eff = _termsState?.Effective ?? BiosNotice.EffectiveFallback;
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { Text = T("bt_terms_title", "Optymalizacja BIOS: nowe zasady"),
                                              FontSize = 15,
                                              FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"],
                                              Foreground = Res("SwFgBrush", Colors.White) });
            // Chooses one of three texts: waiting, the notice plus the date it takes effect (when
            // the server answered OK), or the offline text.
            body.Children.Add(new TextBlock { Text = checking ? T("bt_terms_checking",
                                                  "Sprawdzam, czy nowe zasady Optymalizacji BIOS obowiązują już na Twoim Koncie…")
                                              : (_termsState?.ServerOk == true
                                                  ? BiosNotice.Text(eff) + " " + string.Format(CultureInfo.CurrentCulture,
                                                      T("bt_terms_locked", "Do tego czasu Optymalizacja BIOS jest dostępna od {0} albo po akceptacji."), eff.ToString("d", CultureInfo.CurrentCulture))
                                                  : T("bt_terms_offline_text", "Nie udało się sprawdzić na serwerze, czy Optymalizacja BIOS jest już dla Ciebie dostępna. Pozostałe funkcje zakładki BIOS działają normalnie.")),
                                              FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 19,
                                              Foreground = Res("SwMutedBrush", Colors.Gray) });
            if (!checking)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
                var status = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                             Foreground = Res("SwMutedBrush", Colors.Gray),
                                             TextWrapping = TextWrapping.Wrap };
                if (_termsState?.ServerOk == true)
                {
                    var accept = new Button { Content = T("bt_notice_accept", "Akceptuję nowe zasady"),
                                              Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwAccentButton"], MinHeight = 32 };
                    AutomationProperties.SetAutomationId(accept, "BtTermsAccept");
                    // The button is disabled during the request so it cannot be sent twice. On
                    // success Unlock replaces the card. On failure the button is enabled again and
                    // the status line explains why.
                    accept.Click += async (_, _) =>
                    {
                        accept.IsEnabled = false;
                        if (!await AcceptTermsAsync())
                        {
                            accept.IsEnabled = true;
                            status.Text = T("bt_notice_fail", "Nie udało się zapisać akceptacji. Spróbuj ponownie za chwilę.");
                        }
                    };
                    row.Children.Add(accept);
                }
                else
                {
                    var retry = new Button { Content = T("bt_terms_retry", "Sprawdź ponownie"),
                                             Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"], MinHeight = 32 };
                    // Retry goes back to the checking card and fetches the state again. A new
                    // result rebuilds the card.
                    retry.Click += (_, _) => { ApplyTermsLock(true); CheckTermsAsync(); };
                    row.Children.Add(retry);
                    // Maps server error codes to messages. Empty or "unavailable" gives the plain
                    // offline text; an unknown code is appended in brackets, so "timeout" shows as
                    // the offline text followed by " (timeout)".
                    string err = _termsState?.Err ?? "";
                    string offline = T("bt_terms_offline", "Brak połączenia z serwerem. Sprawdź połączenie i spróbuj ponownie.");
                    status.Text = err switch
                    {
                        "auth" => T("friends_err_auth", "Zaloguj się ponownie w aplikacji."),
                        "limit" => T("bt_terms_err_limit", "Za dużo nieudanych logowań z tego komputera. Spróbuj ponownie za kilka minut."),
                        "" or "unavailable" => offline,
                        _ => offline + " (" + err + ")"
                    };
                }
                // Linki do pelnej tresci zasad.
                row.Children.Add(new HyperlinkButton { Content = T("bt_hd_terms", "Regulamin konta, pkt J"),
                                   NavigateUri = new Uri("https://tuner.example/pl/regulaminy/#optymalizacja-bios"),
                                   Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new HyperlinkButton { Content = T("bt_hd_policy", "Polityka prywatności, sekcja 5G"),
                                   NavigateUri = new Uri("https://tuner.example/pl/polityka-prywatnosci/#optymalizacja-bios"),
                                   Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(status);
                body.Children.Add(row);
            }
            // The background uses the same color value as InfoBg; the border has the same RGB with
            // a different alpha.
            return new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x22, 0x7e, 0xcb, 0xff)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x55, 0x7e, 0xcb, 0xff)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12), Child = body,
            };
        }
        // Akceptacja: zapis na serwerze, po sukcesie odblokowanie sekcji.
        private async Task<bool> AcceptTermsAsync()
        {
            // Sends the server's terms version when it is non-empty, otherwise a built-in version
            // string.
            var ok = await BiosNotice.AcceptAsync(_termsState?.Ver is { Length: > 0 } v ? v : "2026-11-15");
            // After a successful save the local state is replaced with an unlocked copy through
            // `with`. A null state stays null. Unlock then opens the pending section.
            if (ok) { _termsState = _termsState is { } s ? s with { Show = false, Unlocked = true, Acked = true } : null; Unlock(); }
            return ok;
        }
        /// <summary>
        /// Returns early unless this is the first call, the panel has a XamlRoot (it is in a visual
        /// tree) and the panel is still locked.
        /// </summary>
        private async Task ShowTermsDialogAsync()
        {
            if (_termsDialogShown || XamlRoot == null || !_termsLocked) return;
            // The flag is set before any await, so a second call made while the dialog is open
            // returns early and does not stack dialogs.
            _termsDialogShown = true;
            DateTime eff = _termsState?.Effective ?? BiosNotice.EffectiveFallback;
            var body = new StackPanel { Spacing = 8, MaxWidth = 520 };
            body.Children.Add(new TextBlock { Text = BiosNotice.Text(eff), TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
            body.Children.Add(new HyperlinkButton { Content = T("bt_hd_terms", "Regulamin konta, pkt J"),
                NavigateUri = new Uri("https://tuner.example/pl/regulaminy/#optymalizacja-bios"), Padding = new Thickness(0) });
            body.Children.Add(new HyperlinkButton { Content = T("bt_hd_policy", "Polityka prywatności, sekcja 5G"),
                NavigateUri = new Uri("https://tuner.example/pl/polityka-prywatnosci/#optymalizacja-bios"), Padding = new Thickness(0) });
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = T("bt_terms_title", "Optymalizacja BIOS: nowe zasady"),
                Content = body,
                PrimaryButtonText = T("bt_notice_accept", "Akceptuję nowe zasady"),
                CloseButtonText = string.Format(CultureInfo.CurrentCulture, T("bt_terms_later", "Nie teraz (dostępne od {0})"), eff.ToString("d", CultureInfo.CurrentCulture)),
                DefaultButton = ContentDialogButton.Close,
            };
            // If the user accepts but the save fails, the card is rebuilt in non-checking mode so
            // the accept button is there again. "Not now" leaves the card as it is, and exceptions
            // from ShowAsync are swallowed.
            try { if (await dlg.ShowAsync() == ContentDialogResult.Primary && !await AcceptTermsAsync()) ApplyTermsLock(false); }
            catch { }
        }
        /// <summary>
        /// Forwards the guide's restart and reread events as this panel's own events and sends its
        /// ask event to Ask_Click. InitHelpSub runs last, after the badges and legend are built.
        /// </summary>
        public BiosTunePanel()
        {
            InitializeComponent();
            GuideView.RestartToUefiRequested += (_, _) =>
                RestartToUefiRequested?.Invoke(this, EventArgs.Empty);
            GuideView.RereadRequested += (_, _) =>
                RereadRequested?.Invoke(this, EventArgs.Empty);
            GuideView.AskRequested += (_, _) => Ask_Click(this, new RoutedEventArgs());
            BuildBadges();
            BuildLegend();
            InitHelpSub();
        }

        // Jedno zrodlo tlumaczen. Klucze prefiksowane bt_, zeby nie kolidowaly z reszta nakladki.
        private static string T(string key, string fallback) => LangExtension.Get(key, fallback);
        /// <summary>
        /// Looks up a theme brush. If the key is missing or is not a Brush, it returns a new
        /// SolidColorBrush of the fallback color.
        /// </summary>
        private static Brush Res(string key, Windows.UI.Color fallback)
            => Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var v) && v is Brush b
               ? b : new SolidColorBrush(fallback);
        /// <summary>
        /// Unlike Res there is no fallback here, so the font key must exist in the application
        /// resources.
        /// </summary>
        private static FontFamily Font(string key)
            => (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[key];
        //===============================================================================================
        // Uklad: na waskim oknie boczna kolumna schodzi pod glowna.
        //===============================================================================================
        #region uklad
        private const double StackBelow = 820; // ponizej: boczna kolumna pod glowna, nie obok
        /// <summary>
        /// Corner radius shared by every chip built in Chip.
        /// </summary>
        private const double ChipRadius = 5;   // zaokraglenie odznak
        /// <summary>
        /// The layout applied last. It lets the size handler do nothing until the width crosses
        /// StackBelow.
        /// </summary>
        private bool _stacked;
        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Example: at width 800 the side column stacks below; at exactly 820 it stays beside
            // the main column.
            bool stack = e.NewSize.Width < StackBelow;
            if (stack == _stacked) return;
            _stacked = stack;
            // Stacking sets the side column to zero width and moves SideStack to column 0, row 1,
            // under the main content.
            SideCol.Width = stack ? new GridLength(0) : new GridLength(300);
            RootGrid.ColumnSpacing = stack ? 0 : 12; // gdy boczna kolumna chowa sie, nie zostawiaj luki
            Grid.SetColumn(SideStack, stack ? 0 : 1);
            Grid.SetRow(SideStack, stack ? 1 : 0);
        }
        #endregion
        //===============================================================================================
        #region akcje
        public event EventHandler RestartToUefiRequested;
        public event EventHandler RereadRequested;
        private BiosTuneDiagnosis _diag; // diagnoza z odczytu
        /// <summary>
        /// Before any diagnosis exists, the reset window gets an empty board name.
        /// </summary>
        private void ResetToggle_Click(object sender, RoutedEventArgs e)
            => BiosResetWindow.ShowFor(_diag?.Board ?? "", null);
        private void Guide_Click(object sender, RoutedEventArgs e) => ShowSub("guide");
        // Pytania o brakujace dane; po odpowiedziach odczyt jest powtarzany.
        private async void Ask_Click(object sender, RoutedEventArgs e)
        {
            // The diagnosis is read again only when the questions window returns true.
            if (await BiosTuneQuestionsWindow.ShowAsync(_diag))
                RereadRequested?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Each section radio button carries its section in Tag. A missing or non-string Tag falls
        /// back to "state".
        /// </summary>
        private void Sub_Click(object sender, RoutedEventArgs e)
            => ShowSub((sender as RadioButton)?.Tag as string ?? "state");

        /// <summary>
        /// Public entry point, also called from Unlock and from the help probe, so it must pass the
        /// terms gate first.
        /// </summary>
        public void ShowSub(string tag)
        {
            // Bramka zasad: zadna sekcja nie otwiera sie przed akceptacja.
            if (BlockedByTerms(tag)) return;
            // The radio states are set explicitly so that calls from code, not only clicks, keep
            // the section bar in sync.
            SubState.IsChecked   = tag == "state";
            SubGuide.IsChecked   = tag == "guide";
            SubHistory.IsChecked = tag == "history";
            SubSettings.IsChecked = tag == "settings";
            RootGrid.Visibility     = tag == "state"   ? Visibility.Visible : Visibility.Collapsed;
            GuideView.Visibility    = tag == "guide"   ? Visibility.Visible : Visibility.Collapsed;
            HistoryView.Visibility  = tag == "history" ? Visibility.Visible : Visibility.Collapsed;
            SettingsView.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;

            // Help is handled apart from the others because it is shown only while its button is
            // visible.
            ShowHelpSub(tag);
            // History and settings are reloaded on every entry, not only the first one.
            if (tag == "history") HistoryView.Reload();
            // wejscie do ustawien odswieza je
            if (tag == "settings") SettingsView.Reload();

            // The guide gets the current diagnosis each time it opens; switching to any other
            // section pauses its animation.
            if (tag == "guide") GuideView.Enter(_diag); else GuideView.Pause();
        }
        // Zakladka opuszczona: zatrzymaj animacje przewodnika.
        public void StopMotion() { GuideView?.Pause(); }
        // Zakladka wrocila: wznow animacje, gdy Przewodnik jest na wierzchu.
        public void ResumeMotion()
        {
            // While the panel is locked the guide is collapsed, so nothing resumes.
            if (GuideView?.Visibility == Visibility.Visible) GuideView.Enter(_diag);
        }
        #endregion

        /// <summary>
        /// Clearing first makes a rebuild replace the badges instead of adding to them. Both risk
        /// badges use the fixed RiskBg/RiskFg pair.
        /// </summary>
        private void BuildBadges()
        {
            BadgeRow.Children.Clear();
            BadgeRow.Children.Add(Chip(T("bt_badge_preview", "BETA PREVIEW"),
                Res("SwWarnSoftBrush", Windows.UI.Color.FromArgb(0x24, 0xd9, 0xa0, 0x21)),
                Res("SwWarnBrush", Colors.Orange), bold: true));
            BadgeRow.Children.Add(Chip(T("bt_badge_advanced", "ADVANCED"),
                new SolidColorBrush(RiskBg), new SolidColorBrush(RiskFg), bold: true));
            BadgeRow.Children.Add(Chip(T("bt_badge_risk", "NA WŁASNE RYZYKO"),
                new SolidColorBrush(RiskBg), new SolidColorBrush(RiskFg), bold: true));
        }
        /// <summary>
        /// Builds the legend in the fixed order Read, Module, Declared, Assumed, each entry an icon
        /// plus a name, matching the icons on tiles and rows.
        /// </summary>
        private void BuildLegend()
        {
            LegendRow.Children.Clear();
            BiosTuneSource[] all = { BiosTuneSource.Read, BiosTuneSource.Module,
                                      BiosTuneSource.Declared, BiosTuneSource.Assumed };
            foreach (var src in all)
            {
                var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                pair.Children.Add(SourceIcon(src));
                pair.Children.Add(new TextBlock { Text = SourceName(src), FontSize = 11,
                                                  Foreground = Res("SwMutedBrush", Colors.Gray),
                                                  VerticalAlignment = VerticalAlignment.Center });
                LegendRow.Children.Add(pair);
            }
        }

        // Wypelnia kafelki, chip platformy, plan i liste stanu z diagnozy odczytu.
        internal void Bind(BiosTuneDiagnosis d)
        {
            // A null diagnosis is ignored and the previous one stays in _diag.
            if (d == null) return;
            SetTile(TileCpuKey, TileCpuVal, TileCpuSub, BiosTuneSource.Read,
                    T("bt_tile_cpu", "Procesor"), d.Cpu, d.CpuMeta);
            SetTile(TileBoardKey, TileBoardVal, TileBoardSub, BiosTuneSource.Read,
                    T("bt_tile_board", "Płyta"), d.Board, d.BoardMeta);
            // Only the RAM tile takes its source from the diagnosis; CPU, board and clock are
            // always marked as read.
            SetTile(TileRamKey, TileRamVal, TileRamSub, d.RamSource,
                    T("bt_tile_ram", "Pamięć"), d.Ram, d.RamMeta);
            SetTile(TileClockKey, TileClockVal, TileClockSub, BiosTuneSource.Read,
                    T("bt_tile_clock", "Zegary"), d.Clock, d.ClockMeta);
            // A platform not listed here sets the host's child to null, which removes the chip.
            PlatformChipHost.Child = d.Platform switch
            {
                BiosTunePlatform.Am5Ddr5 => Chip("AM5 + DDR5", new SolidColorBrush(InfoBg), new SolidColorBrush(InfoFg), bold: true),
                BiosTunePlatform.Am4Ddr4 => Chip("AM4 + DDR4", Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray), bold: true),
                BiosTunePlatform.Intel => Chip("Intel", Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray), bold: true),
                BiosTunePlatform.Laptop => Chip(T("bt_plat_chip_laptop", "LAPTOP"), Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray), bold: true),
                _ => null
            };
            _diag = d;
            GuideView.Bind(d);
            PlatformText.Text = d.PlatformText;
            PlatformDetail.Text = d.PlatformDetail;
            PlatformDetail.Visibility = string.IsNullOrWhiteSpace(d.PlatformDetail)
                ? Visibility.Collapsed : Visibility.Visible;
            BindPlan(d);
            StateList.Children.Clear();
            // An empty item list hides the whole state card. The last row below gets no bottom
            // border.
            StateCard.Visibility = d.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            for (int i = 0; i < d.Items.Count; i++)
                StateList.Children.Add(StateRow(d.Items[i], i == d.Items.Count - 1));
        }

        private void BindPlan(BiosTuneDiagnosis d)
        {
            // With no steps the plan card is hidden, and nothing below runs.
            PlanCard.Visibility = d.Steps.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (d.Steps.Count == 0) return;

            // Confidence 2 or more gives a green "high" chip, 1 gives "medium", and 0 or a
            // negative value gives "low" in risk colors.
            ConfChipHost.Child = d.Confidence switch
            {
                >= 2 => LevelChip(BiosTuneLevel.Ok, T("bt_conf_high", "wysoka")),
                1    => LevelChip(BiosTuneLevel.Fix, T("bt_conf_mid", "średnia")),
                _    => Chip(T("bt_conf_low", "niska"), new SolidColorBrush(RiskBg), new SolidColorBrush(RiskFg))
            };
            MissingText.Text = d.Missing.Length == 0 ? "" : string.Format(CultureInfo.CurrentCulture, T("bt_plan_missing",
                "Brakuje: {0}. Podasz je przed krokami, które ich potrzebują."), string.Join(", ", d.Missing));
            MissingText.Visibility = d.Missing.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            StepList.Children.Clear();
            int todo = 0, minutes = 0;
            foreach (var s in d.Steps)
            {
                if (s.State != BiosTuneStepState.Done)
                {
                    todo += s.State == BiosTuneStepState.Todo ? 1 : 0;
                    minutes += s.TestMinutes;
                }
                StepList.Children.Add(StepRow(s));
            }
            EstimateText.Text = string.Format(CultureInfo.CurrentCulture, T("bt_plan_est_val",
                "{0} restartów · ok. {1} testów"), todo, Duration(minutes));
        }
        // Od godziny w gore: w polgodzinach, a nie w minutach.
        private static string Duration(int minutes)
        {
            if (minutes < 60) return minutes.ToString(CultureInfo.CurrentCulture) + " min";
            double hours = Math.Round(minutes / 60.0 * 2, MidpointRounding.AwayFromZero) / 2;
            return hours.ToString("0.#", CultureInfo.CurrentCulture) + " h";
        }
        private FrameworkElement StepRow(BiosTuneStep step)
        {
            var g = new Grid { ColumnSpacing = 10 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            bool done = step.State != BiosTuneStepState.Todo;
            var badge = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Background = done ? Res("SwAccSoftBrush", Colors.DarkGreen) : Res("SwRowBrush", Colors.DimGray),
                BorderBrush = done ? null : Res("SwTileBorderBrush", Colors.DimGray),
                BorderThickness = new Thickness(done ? 0 : 1), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = done ? "✓" : step.Number.ToString(CultureInfo.InvariantCulture),
                    FontSize = 11, FontFamily = Font("SwFontBold"),
                    Foreground = done ? Res("SwAccHiBrush", Colors.LightGreen) : Res("SwMutedBrush", Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
            };
            g.Children.Add(badge);

            var title = new TextBlock
            {
                Text = step.Title, FontSize = 12.5, FontFamily = Font("SwFontMedium"),
                Foreground = Res("SwFgBrush", Colors.White), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2,
            };
            Grid.SetColumn(title, 1);
            g.Children.Add(title);

            var note = new TextBlock
            {
                Text = step.Note, FontSize = 11, Foreground = Res("SwDimBrush", Colors.Gray),
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
                MaxWidth = 150, TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2,
            };
            Grid.SetColumn(note, 2);
            g.Children.Add(note);
            return g;
        }

        /// <summary>
        /// Rebuilds the tile key from the source icon plus a label styled by the panel's own
        /// TuneTileKey resource. A null value or meta shows as empty, and a blank meta hides the
        /// sub line.
        /// </summary>
        private void SetTile(StackPanel key, TextBlock val, TextBlock sub,
                             BiosTuneSource src, string label, string value, string meta)
        {
            key.Children.Clear();
            key.Children.Add(SourceIcon(src));
            key.Children.Add(new TextBlock { Text = label, Style = (Style)Resources["TuneTileKey"] });
            val.Text = value ?? "";
            sub.Text = meta ?? "";
            sub.Visibility = string.IsNullOrWhiteSpace(meta) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Four columns: source icon, title with an optional detail, value and level chip. Only the
        /// last row skips the bottom divider.
        /// </summary>
        private FrameworkElement StateRow(BiosTuneItem item, bool last)
        {
            var g = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10),
                               BorderBrush = Res("SwLineBrush", Colors.DimGray) };
            g.BorderThickness = last ? new Thickness(0) : new Thickness(0, 0, 0, 1);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = SourceIcon(item.Source);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 0, 0);
            g.Children.Add(icon);

            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(new TextBlock { Text = item.Title, FontSize = 13, FontFamily = Font("SwFontMedium"),
                                              Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(item.Detail))
                left.Children.Add(new TextBlock { Text = item.Detail, FontSize = 11.5,
                                                  Foreground = Res("SwDimBrush", Colors.Gray),
                                                  TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(left, 1);
            g.Children.Add(left);

            var val = new TextBlock { Text = item.Value ?? "", FontSize = 12.5, FontFamily = Font("SwFontMedium"),
                                      Foreground = Res("SwMutedBrush", Colors.Gray),
                                      VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
                                      MaxWidth = 220, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(val, 2);
            g.Children.Add(val);

            var lvl = LevelChip(item.Level, LevelName(item.Level));
            lvl.VerticalAlignment = VerticalAlignment.Center;
            // The minimum width keeps the level chips in the different rows the same width.
            lvl.MinWidth = 92;
            Grid.SetColumn(lvl, 3);
            g.Children.Add(lvl);
            return g;
        }
        #region legendy
        /// <summary>
        /// Fixed color pairs used where no theme resource is looked up. Info is used for the Check
        /// level, the Module source and the AM5 chip; Risk for badges and low confidence; Decl for
        /// the Declared source.
        /// </summary>
        private static readonly Windows.UI.Color InfoBg = Windows.UI.Color.FromArgb(0x22, 0x7e, 0xcb, 0xff);
        private static readonly Windows.UI.Color InfoFg = Windows.UI.Color.FromArgb(0xff, 0xb8, 0xdc, 0xff);
        private static readonly Windows.UI.Color RiskBg = Windows.UI.Color.FromArgb(0x26, 0xe0, 0x55, 0x4b);
        private static readonly Windows.UI.Color RiskFg = Windows.UI.Color.FromArgb(0xff, 0xff, 0x8a, 0x80);
        private static readonly Windows.UI.Color DeclBg = Windows.UI.Color.FromArgb(0x24, 0xaa, 0x8c, 0xff);
        private static readonly Windows.UI.Color DeclFg = Windows.UI.Color.FromArgb(0xff, 0xc4, 0xb0, 0xff);
        #endregion

        /// <summary>
        /// Builds a new Border on every call, because an element can have only one parent. bold
        /// selects SwFontBold, otherwise SwFontSemiBold.
        /// </summary>
        private static Border Chip(string text, Brush bg, Brush fg, bool bold = false) => new Border
        {
            Background = bg, CornerRadius = new CornerRadius(ChipRadius),
            Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text, FontSize = 10.5,
                FontFamily = Font(bold ? "SwFontBold" : "SwFontSemiBold"),
                Foreground = fg, HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        /// <summary>
        /// Only Ok gets a check-mark prefix. Later, unread and any other level fall to the gray
        /// default.
        /// </summary>
        private static Border LevelChip(BiosTuneLevel level, string text) => level switch
        {
            BiosTuneLevel.Ok    => Chip("✓ " + text, Res("SwAccSoftBrush", Colors.DarkGreen), Res("SwAccHiBrush", Colors.LightGreen)),
            BiosTuneLevel.Fix   => Chip(text, Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange)),
            BiosTuneLevel.Check => Chip(text, new SolidColorBrush(InfoBg), new SolidColorBrush(InfoFg)),
            _                   => Chip(text, Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray))
        };
        /// <summary>
        /// Any level not listed, including unread, gets the "no reading" label.
        /// </summary>
        private static string LevelName(BiosTuneLevel level) => level switch
        {
            BiosTuneLevel.Ok     => T("bt_lvl_ok", "OK"),
            BiosTuneLevel.Fix    => T("bt_lvl_fix", "do poprawy"),
            BiosTuneLevel.Check  => T("bt_lvl_check", "do sprawdzenia"),
            BiosTuneLevel.Later  => T("bt_lvl_later", "później"),
            _                    => T("bt_lvl_unread", "brak odczytu"),
        };
        /// <summary>
        /// Assumed and any value not listed share the last branch.
        /// </summary>
        private static string SourceName(BiosTuneSource src) => src switch
        {
            BiosTuneSource.Read     => T("bt_src_read", "odczytane"),
            BiosTuneSource.Module   => T("bt_src_module", "z modułu"),
            BiosTuneSource.Declared => T("bt_src_declared", "podane przez Ciebie"),
            _                       => T("bt_src_assumed", "założone"),
        };
        /// <summary>
        /// A 16-pixel square with one localized letter per source and the full source name as a
        /// tooltip. Assumed and any unknown source use warning colors.
        /// </summary>
        private static Border SourceIcon(BiosTuneSource src)
        {
            var (bg, fg, letter) = src switch
            {
                BiosTuneSource.Read     => (Res("SwAccSoftBrush", Colors.DarkGreen), Res("SwAccHiBrush", Colors.LightGreen), T("bt_src_read_l", "O")),
                BiosTuneSource.Module   => (new SolidColorBrush(InfoBg), new SolidColorBrush(InfoFg), T("bt_src_module_l", "M")),
                BiosTuneSource.Declared => (new SolidColorBrush(DeclBg), new SolidColorBrush(DeclFg), T("bt_src_declared_l", "D")),
                _                       => (Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange), T("bt_src_assumed_l", "Z")),
            };
            var b = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(4),
                Background = bg, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = letter, FontSize = 9.5, FontFamily = Font("SwFontBold"), Foreground = fg,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            ToolTipService.SetToolTip(b, SourceName(src));
            return b;
        }
    }
}

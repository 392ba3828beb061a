/*
 * Builds and runs the account page: a WinUI user control that shows login state, licence plan,
 * trial status, device details, payment links, help links and an editable profile with nick and
 * avatar. The constructor sets the fixed texts and inserts an icon column into every row tagged
 * "row". LoadAccountAsync then fills the rows from App state right away and finishes the remote
 * parts (next payment date, trial start) in the background. Reloads come from the App licence
 * event (filtered through a stamp), the login window closing, the refresh and trial buttons, and
 * the load_func handler; friends events refresh only the header and profile. Each load gets a
 * generation number and a cancellation token, and async results are dropped once a newer load has
 * started or the control has unloaded. Profile actions share the _profileBusy flag and two lazily
 * created dispatcher timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Shell;

namespace lanneren.Views;

public sealed partial class AccountV : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>Minimalny odstęp między ręcznymi sprawdzeniami statusu zdjęcia.</summary>
    static readonly TimeSpan AvatarCheckCooldown = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Starts at MinValue so the first press of the check button is never held back by the
    /// cooldown. AvatarCheckBtn_Click sets it and UpdateAvatarCheckBtn reads it.
    /// </summary>
    DateTime _avatarCheckedUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the last licence state the page rendered. LoadAccountAsync refreshes it on every load,
    /// and OnAppLicenseUiChanged reloads only when Changed reports a difference.
    /// </summary>
    readonly LicenseUiStamp _licenseStamp = new();
    /// <summary>
    /// While set, ApplyProfileSection leaves the nick box and the avatar status text alone, and the
    /// nick and avatar save paths refuse to start a second request.
    /// </summary>
    bool _profileBusy;
    /// <summary>
    /// Repeats every 60 s while an uploaded avatar waits for review. It is created on first need
    /// and stopped when nothing is pending or the control unloads.
    /// </summary>
    DispatcherQueueTimer _avatarPoll;
    /// <summary>
    /// One-second timer that redraws the countdown on the avatar check button. It stops itself once
    /// the cooldown has run out.
    /// </summary>
    DispatcherQueueTimer _avatarCooldownTick;
    /// <summary>
    /// Token source of the newest load only. CancelLoad cancels and disposes it before a new one
    /// replaces it.
    /// </summary>
    CancellationTokenSource _loadCts;
    // Każde ładowanie (reload/odświeżenie) dostaje numer; odpowiedź spóźnionego
    // ładowania nie nadpisze nowszych danych.
    int _loadGeneration;
    /// <summary>
    /// Makes PlayEnter run its animation once per control instance, even if the loaded handler
    /// fires again.
    /// </summary>
    bool _entered;
    /// <summary>
    /// Kept so Unloaded can stop an animation that is still running.
    /// </summary>
    Storyboard _enterStoryboard;

    // Ostatnio składany avatar; host przebudowywany tylko przy zmianie.
    string _avatarKey;

    // P0: responsywne rozmieszczenie — wiersze w dwie kolumny od 1060 px.
    bool? _twoCol;
    /// <summary>
    /// Starts at 0, a value no breakpoint produces, so the first ApplyLayout always sets the label
    /// columns and padding.
    /// </summary>
    double _labelWidth;

    /// <summary>Ikona wiersza. 'png:&lt;plik&gt;' idzie z EmbeddedAssets, reszta to glyph.</summary>
    static readonly Dictionary<string, string> RowIcons = new(StringComparer.Ordinal)
    {
        ["NickRowLabel"] = "png:account/icon-profile.png",
        ["AvatarRowLabel"] = "\uE722",
        ["PlanRowLabel"] = "png:account/icon-upgrade.png",
        ["PlanValidityLabel"] = "\uE787",
        ["PartnerLabel"] = "\uE716",
        ["TrialCardTitle"] = "png:account/icon-trial.png",
        ["SubRowLabel"] = "png:account/icon-subscriptions.png",
        ["DeviceNameLabel"] = "\uE977",
        ["DetailHwidLabel"] = "\uE8D7",
        ["ConnectionLabel"] = "\uE774",
        ["SubsLabel"] = "\uE8C7",
        ["DiscountLabel"] = "png:account/icon-discount.png",
        ["PayAccountLabel"] = "png:account/icon-manage.png",
        ["DevicesLabel"] = "\uE7F8",
        ["HelpSupportTitle"] = "\uE897",
        ["HelpRequestsTitle"] = "\uE82F",
        ["HelpChangelogTitle"] = "\uE81C",
        ["HelpEulaTitle"] = "\uE8A5",
    };

    /// <summary>
    /// Order matters: InitializeComponent must run first because every later call touches named
    /// XAML elements.
    /// </summary>
    public AccountV()
    {
        InitializeComponent();

        Unloaded += AccountV_Unloaded;

        Loaded += AccountV_Loaded;

        ApplyStaticTexts();
        ApplyProfileTexts();
        // Must run only once per instance. Each run inserts another leading column and shifts the
        // children again, and ApplyLayout assumes the label sits in column 1.
        DecorateRows();
    }

    /// <summary>Każdy wiersz dostaje ikonę: nowa kolumna na początku, dotychczasowe dzieci przesunięte o jedną.</summary>
    void DecorateRows()
    {
        // AllRows yields only Borders tagged "row" from the six section panels.
        foreach (var row in AllRows())
        {
            // A row whose child is not a Grid keeps its layout and gets no tile.
            if (row.Child is not Grid g)
            {
                continue;
            }

            // The label is the TextBlock in column 0 before the shift, and its x:Name is the key
            // into RowIcons. For example a row labelled PlanRowLabel gets its "png:" asset, while
            // an unnamed or unlisted label leaves icon null and produces an empty tile.
            var label = g.Children.OfType<TextBlock>().FirstOrDefault(t => Grid.GetColumn(t) == 0);
            RowIcons.TryGetValue(label?.Name ?? string.Empty, out var icon);

            // Every existing FrameworkElement moves one column right to make room for the tile.
            // Column spans are left as they were.
            foreach (var child in g.Children.OfType<FrameworkElement>())
            {
                Grid.SetColumn(child, Grid.GetColumn(child) + 1);
            }

            // The new Auto column goes in at index 0, so the original label column becomes index
            // 1. ApplyLayout later resizes that column.
            g.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
            // The tile gets no Grid.SetColumn call, so it takes the default column 0, the one just
            // inserted.
            g.Children.Add(IconTile(icon));
        }
    }

    /// <summary>Kafelek ikony; bez ikony pusty kwadrat.</summary>
    static Border IconTile(string icon)
    {
        // The size, corner radius and margin are fixed. The background comes from the
        // application-wide resource dictionary, not the control's own.
        var tile = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwCardHiBrush"],
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };

        // A null icon still returns the empty square, so rows without an icon stay aligned with
        // the others.
        if (icon == null)
        {
            return tile;
        }

        // icon[4..] drops the four-character "png:" prefix. For example
        // "png:account/icon-trial.png" becomes "account/icon-trial.png", which is passed to
        // EmbeddedAssets.GetBitmap.
        if (icon.StartsWith("png:", StringComparison.Ordinal))
        {
            tile.Child = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = EmbeddedAssets.GetBitmap(icon[4..]),
                Width = 18,
                Height = 18,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
        }
        else
        {
            // Any value without the prefix is used directly as a font glyph.
            tile.Child = new FontIcon
            {
                Glyph = icon,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwAccHiBrush"],
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
        }

        return tile;
    }

    /// <param name="width">Szerokość treści (szerokość strony minus poziome paddingi).</param>
    void ApplyLayout(double width)
    {
        // Label width by content width: below 560 it is 104; 560 to 759 it is 140; 760 to 1059 it
        // is 180; from 1060 it is 172 with two columns. For example 900 gives one column at 180,
        // and 1100 gives two columns at 172.
        bool twoCol = width >= 1060;
        double labelWidth = width < 560 ? 104 : twoCol ? 172 : width < 760 ? 140 : 180;

        // _twoCol starts null, so the first call always sets the grid. After that the grid is
        // touched only when the width crosses 1060.
        if (_twoCol != twoCol)
        {
            _twoCol = twoCol;
            // Wąsko: prawa kolumna wraca pod lewą.
            SectionsGrid.ColumnDefinitions[1].Width = twoCol ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            SectionsGrid.ColumnSpacing = twoCol ? 22 : 0;
            Grid.SetRow(RightCol, twoCol ? 0 : 1);
            Grid.SetColumn(RightCol, twoCol ? 1 : 0);
        }
        // Padding is also set only inside this branch. That still tracks every padding change,
        // because crossing 560 always changes labelWidth too (104 versus 140, 172 or 180).
        if (labelWidth != _labelWidth)
        {
            _labelWidth = labelWidth;
            foreach (var row in AllRows())
            {
                // Rows that are not Grids, or that have no column after the inserted icon column,
                // are skipped.
                if (row.Child is Grid rowGrid && rowGrid.ColumnDefinitions.Count > 1)
                {
                    rowGrid.ColumnDefinitions[1].Width = new GridLength(labelWidth);
                }
                row.Padding = width < 560 ? new Thickness(12, 10, 12, 10) : new Thickness(18, 11, 18, 11);
            }
        }
        // Unlike the column and label changes, the headline size is reapplied on every call.
        YourAccount.FontSize = width < 560 ? 19 : 22;
    }

    /// <summary>
    /// Detaching before attaching keeps repeated Loaded events from leaving duplicate handlers.
    /// Loaded itself does not start a data load.
    /// </summary>
    void AccountV_Loaded(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            app.LicenseUiChanged -= OnAppLicenseUiChanged;
            app.LicenseUiChanged += OnAppLicenseUiChanged;
        }

        FriendsSync.Changed -= OnFriendsChanged;
        FriendsSync.Changed += OnFriendsChanged;
        FriendsProfiles.Changed -= OnFriendsChanged;
        FriendsProfiles.Changed += OnFriendsChanged;
    }

    /// <summary>
    /// FriendsSync and FriendsProfiles are static, so their handlers would keep a reference to this
    /// instance if not removed here.
    /// </summary>
    void AccountV_Unloaded(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            app.LicenseUiChanged -= OnAppLicenseUiChanged;
        }

        FriendsSync.Changed -= OnFriendsChanged;
        FriendsProfiles.Changed -= OnFriendsChanged;
        // Timers and the entrance animation stop. Cancelling the load makes any pending
        // continuations drop their results.
        StopAvatarTimers();

        _enterStoryboard?.Stop();
        CancelLoad();
    }

    void CancelLoad()
    {
        // Cancel comes before Dispose so running tasks see the request. Any failure from either
        // call is swallowed, and the field is nulled so a second call does nothing.
        try { _loadCts?.Cancel(); } catch { }
        try { _loadCts?.Dispose(); } catch { }
        _loadCts = null;
    }

    /// <summary>
    /// The work is queued to the control's dispatcher because it reads App state and updates the
    /// page.
    /// </summary>
    void OnAppLicenseUiChanged(object sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app)
        {
            return;
        }

        // When the stamp matches what the last load recorded, the page already shows this state
        // and no reload is made.
        if (!_licenseStamp.Changed(app, AccountStampExtra(app)))
        {
            return;
        }

        _ = LoadAccountAsync();
    });

    /// <summary>
    /// Joins the fields not covered by the stamp with "|". For example an offline, non-admin user
    /// without a partner licence gives "&lt;nextPayment&gt;|off||&lt;tb&gt;|", with an empty
    /// segment for the admin flag.
    /// </summary>
    static string AccountStampExtra(App app) =>
        string.Join("|", app.nextPayment, app.IsOfflineLimitedUi ? "off" : "on", app.license_admin ? "adm" : "", app.tb, App.PartnerLic?.EndDate ?? "");

    /// <summary>
    /// Refreshes only the header and the profile section; plan and device rows wait for the next
    /// full load. DispatcherQueue may be null, in which case nothing is queued.
    /// </summary>
    void OnFriendsChanged() => DispatcherQueue?.TryEnqueue(() =>
    {
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            ApplyHeader(app);
            ApplyProfileSection(app);
        }
    });

    void load_func(object sender, RoutedEventArgs e)
    {
        // Not awaited. The load guards itself through the generation number and the token.
        _ = LoadAccountAsync();
    }

    void account_loaded(object sender, RoutedEventArgs e) => PlayEnter();

    /// <summary>P0: przeliczenie kolumn — w dwie kolumny od 1060 px szerokości strony.</summary>
    void AccountPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A non-positive width is skipped so an unmeasured page does not switch to the narrow
        // layout. 48 is subtracted before ApplyLayout; for example a page width of 1108 gives 1060
        // and two columns.
        if (e.NewSize.Width > 0)
        {
            ApplyLayout(e.NewSize.Width - 48);
        }
    }

    /// <summary>
    /// Returns the localised text for the key through LangExtension.Get, with the given fallback.
    /// </summary>
    static string L(string key, string fallback) => LangExtension.Get(key, fallback);

    /// <summary>Akcja zewnętrzna na końcu wiersza: tekst z ikoną i podpowiedzią, że otwiera przeglądarkę.</summary>
    static StackPanel External(string text)
    {
        // Each call builds new elements because an element can have only one parent. That is why
        // the shared openLabel string is wrapped separately for every button.
        var panel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 7 };
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE8A7",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Opacity = 0.8,
        });
        ToolTipService.SetToolTip(panel, L("acct2_opens_browser", "Otwiera się w przeglądarce"));
        return panel;
    }

    /// <summary>Teksty statyczne &#8212; raz w konstruktorze, nie na każde ładowanie.</summary>
    void ApplyStaticTexts()
    {
        // ToUpperInvariant uppercases section headers by invariant rules, the same way for every
        // UI language.
        PlanSectionLabel.Text = L("acct2_section_plan", "Licencja i plan").ToUpperInvariant();
        DeviceSectionLabel.Text = L("acct2_section_device", "To urządzenie").ToUpperInvariant();
        PaymentsSectionLabel.Text = L("acct2_section_payments", "Płatności").ToUpperInvariant();
        SessionSectionLabel.Text = L("acct2_section_security", "Bezpieczeństwo").ToUpperInvariant();
        HelpSectionLabel.Text = L("acct2_section_help", "Pomoc").ToUpperInvariant();
        ProfileFriendsLink.Content = L("acct2_profile_friends_link", "Nick i zdjęcie zmienisz w Znajomych");

        PlanRowLabel.Text = L("acct2_plan_label", "Plan");
        ToolTipService.SetToolTip(PlanRefreshBtn, lanneren.Properties.Langs.lang.Refresh);
        PartnerLabel.Text = lanneren.Properties.Langs.lang.account_label_partner;
        SubRowLabel.Text = L("acct2_sub_label", "Subskrypcja");
        TrialCardTitle.Text = L("acct2_trial_title", "Test PRO 7 dni");
        TrialCardBtn.Content = L("acct2_trial_start", "Uruchom test");

        DeviceNameLabel.Text = L("acct2_device_name", "Nazwa komputera");
        // The machine name is read once at construction and never refreshed.
        DetailDeviceValue.Text = Environment.MachineName;
        DetailHwidLabel.Text = L("acct2_hwid", "Identyfikator (HWID)");
        ToolTipService.SetToolTip(HwidCopyBtn, L("acct2_copy", "Kopiuj"));
        ConnectionLabel.Text = L("acct2_connection", "Połączenie");

        // Buttons that open a browser page get the External panel. Support and requests stay
        // inside the app, so they get plain text.
        var openLabel = L("acct2_open", "Otwórz");
        SubsLabel.Text = lanneren.Properties.Langs.lang.account_subscriptions_pay;
        SubsValue.Text = lanneren.Properties.Langs.lang.account_action_subscriptions_desc;
        subscriptions_pay_btn.Content = External(openLabel);
        DiscountLabel.Text = lanneren.Properties.Langs.lang.account_claim_discount;
        DiscountValue.Text = lanneren.Properties.Langs.lang.account_action_discount_desc;
        DiscountBtn.Content = L("acct2_claim", "Odbierz");

        PayAccountLabel.Text = L("acct2_pay_account", "Konto Pay");
        DevicesLabel.Text = L("account_devices_title", "Urządzenia");
        devices_btn.Content = External(L("account_devices_manage", "Zarządzaj"));
        manage_pay_btn.Content = External(openLabel);

        HelpSupportTitle.Text = L("acct2_help_support", "Support");
        HelpSupportDesc.Text = L("acct2_help_support_desc", "Zgłoszenia i odpowiedzi zespołu w aplikacji");
        HelpRequestsTitle.Text = L("acct2_help_requests", "Pomysły i błędy");
        HelpRequestsDesc.Text = L("acct2_help_requests_desc", "Zgłoś pomysł albo błąd i głosuj na inne");
        HelpChangelogTitle.Text = L("acct2_help_changelog", "Lista zmian");
        HelpChangelogDesc.Text = L("acct2_help_changelog_desc", "Co nowego w kolejnych wersjach");
        HelpEulaTitle.Text = L("acct2_help_eula", "Regulamin i prywatność");
        HelpEulaDesc.Text = L("acct2_help_eula_desc", "Zasady licencji LanneRen");

        // Matches the handlers: support navigates the shell and requests opens a window, while
        // changelog and EULA call OpenUrl.
        help_support_btn.Content = openLabel;
        help_requests_btn.Content = openLabel;
        help_changelog_btn.Content = External(openLabel);
        help_eula_btn.Content = External(openLabel);
    }

    /// <summary>
    /// Fills every row synchronously from App state first, then starts the trial card. It awaits
    /// remote data only for a paid replacement licence or a cached finished-trial file.
    /// </summary>
    async Task LoadAccountAsync(bool refreshPayment = false)
    {
        // Nowe ładowanie unieważnia poprzednie (Unloaded/Loaded, odśwież).
        var current = Microsoft.UI.Xaml.Application.Current;
        if (current is not App app) return;
        // Records the stamp before the first await, so a LicenseUiChanged check queued by the
        // state this load shows finds nothing new.
        _licenseStamp.Changed(app, AccountStampExtra(app));
        // Cancel, new token and generation bump happen before any await. Every earlier load
        // therefore sees a changed generation when it resumes.
        CancelLoad();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        int generation = ++_loadGeneration;
        var token = cts.Token;

        bool isLoggedIn = app.IsLoggedIn;
        bool paidTrial = app.trialbool;
        bool isPartner = app.trialPartner;
        // A partner counts as paid PRO even when logged out. A logged-in user with a PRO licence
        // type counts as well, even when trialbool is also set.
        bool paidPro = isPartner || (isLoggedIn && App.IsProLicenseType(app.license_type));
        // Only a paid PRO licence that is neither a trial nor a partner licence counts. For
        // example a trial user whose licence type is PRO has paidPro true but hasReplacement
        // false.
        bool hasReplacement = paidPro && !paidTrial && !isPartner;

        ApplyHeader(app);
        ApplyProfileSection(app);
        if (isLoggedIn)
        {
            _ = FriendsProfiles.RefreshAsync(TimeSpan.FromMinutes(2)); // cache 2 min
        }
        // Plan name priority: partner, then trial, then paid PRO, then Basic.
        PlanWord.Text = isPartner
            ? "PRO · " + lanneren.Properties.Langs.lang.account_label_partner
            : paidTrial ? "PRO · " + L("acct2_plan_trial", "test") : paidPro ? "PRO" : "Basic";

        ApplyPartnerRow(app);
        var func = new Functions();

        // Shows the cached validity at once. The remote next payment date may replace it further
        // down.
        ApplyPlanValidityImmediate(app, func, paidPro);
        // Same priority as the plan name, except that an admin on paid PRO gets the no-payment
        // text before the ordinary renewal text.
        SubRowValue.Text = isPartner
            ? L("acct2_sub_partner", "Licencja partnerska, bez płatności")
            : paidTrial ? L("acct2_sub_trial", "Po teście wracasz do Basic")
            : paidPro && app.license_admin ? L("acct2_sub_admin", "Bez płatności, dostęp administracyjny")
            : paidPro ? L("acct2_sub_active", "Odnawiana i rozliczana na Pay")
            : L("acct2_sub_none", "Brak. PRO odblokowuje pełny zestaw narzędzi");
        // Replacement and partner licences get the manage text, trial users the trial-buy key, and
        // everyone else the buy-PRO key.
        PlanManageBtn.Content = External(hasReplacement || isPartner
            ? lanneren.Properties.Langs.lang.account_manage_sub
            : paidTrial ? LangExtension.Get("account_trial_buy")
            : LangExtension.Get("account_buy_pro"));
        // The accent style goes only to logged-in users without a replacement or partner licence.
        SetNamedStyle(PlanManageBtn, (!isLoggedIn || hasReplacement || isPartner) ? "AcctAction" : "AcctAccent");

        // Obcięty, pełny HWID w podpowiedzi.
        DetailHwidValue.Text = ShortHwid(app.hwid);
        // With an empty HWID the tooltip is removed rather than left empty.
        ToolTipService.SetToolTip(DetailHwidValue, string.IsNullOrWhiteSpace(app.hwid) ? null : app.hwid);
        DetailConnectionValue.Text = app.IsOfflineLimitedUi ? lanneren.Properties.Langs.lang.account_offline_cached : lanneren.Properties.Langs.lang.account_online;
        claim_discount_btn.Visibility = FreeUserDiscountService.IsEligible(app) ? Visibility.Visible : Visibility.Collapsed;

        // Gościowi atrybuty konta nie przychodzą: zamiast "-" pokazujemy, co zrobić.
        var requiresLogin = L("acct2_requires_login", "Wymaga zalogowania");
        PayAccountValue.Text = isLoggedIn ? L("acct2_pay_account_desc", "Hasło, e-mail i faktury") : requiresLogin;
        DevicesValue.Text = isLoggedIn ? L("acct2_devices_desc", "Komputery przypisane do licencji") : requiresLogin;

        manage_pay_btn.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        devices_btn.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;

        // Sets app.trial_timer_status to "1" only for a trial with tb "tr" and no paid
        // replacement.
        if (!hasReplacement && paidTrial && app.tb == "tr")
        {
            app.trial_timer_status = "1";
        }

        // Row visibilities changed above (partner row, validity panel, discount button), so the
        // last-row separators are recomputed.
        FixSeparators();

        // Not awaited. hasReplacement is passed as the card's paidPro argument, so trial users
        // still get a card.
        _ = UpdateTrialCardAsync(app, hasReplacement, generation, token);

        // The finished-trial file is consulted only when there is no paid replacement.
        bool cachedTrialFinished = !hasReplacement && func.CheckTrialFinishedFile();
        // Without a replacement licence and without the finished file, nothing remote is needed
        // and the load ends here.
        if (!hasReplacement && !cachedTrialFinished)
        {
            return;
        }

        var nextPaymentTask = hasReplacement
            ? func.GetNextPaymentDateAsync(refreshPayment, token)
            : Task.FromResult(string.Empty);
        // The token only stops the pool task from starting if cancellation has already happened.
        // CheckTrialDataStart itself is not interrupted.
        var trialRemainingTask = cachedTrialFinished
            ? Task.Run(() => func.CheckTrialDataStart(), token)
            : Task.FromResult(string.Empty);

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the controls below can be updated
            // directly.
            await Task.WhenAll(nextPaymentTask, trialRemainingTask).ConfigureAwait(true);
            // A newer load or an unload invalidates this one, and its results are discarded.
            if (generation != _loadGeneration || token.IsCancellationRequested)
            {
                return;
            }

            if (hasReplacement)
            {
                // Both tasks have already completed, so these awaits only read their results.
                SetPlanValidityValue(LicenseValidityText.Format(await nextPaymentTask.ConfigureAwait(true)));
            }

            if (cachedTrialFinished)
            {
                var apiStart = await trialRemainingTask.ConfigureAwait(true);
                // When the API start value does not count as a consumed seven-day trial,
                // WriteTestIni("1") is called despite the local file.
                if (!func.IsSevenDayTrialConsumedOnApi(apiStart ?? ""))
                {
                    UserDataVault.WriteTestIni("1");
                }
            }
        }
        catch (OperationCanceledException) { /* następne ładowanie unieważniło to */ }
        catch
        {
            // A failure is shown as the error text only for a current load that was fetching the
            // payment date. Trial-file failures stay silent.
            if (generation == _loadGeneration && !token.IsCancellationRequested && hasReplacement)
            {
                SetPlanValidityValue(lanneren.Properties.Langs.lang.account_error);
            }
        }

    }

    /// <summary>
    /// paidPro receives the caller's hasReplacement. Any exception ends the method silently and
    /// leaves the card as it was.
    /// </summary>
    async Task UpdateTrialCardAsync(App app, bool paidPro, int generation, CancellationToken token)
    {
        try
        {
            // Paid replacement and partner licences never show the trial card.
            if (paidPro || app.trialPartner)
            {
                TrialStatusCard.Visibility = Visibility.Collapsed;
                return;
            }

            var func = new Functions();
            var apiStart = string.Empty;
            try
            {
                // A failure other than cancellation leaves apiStart empty, and ComputeTrialCard
                // then falls back to local checks.
                apiStart = await Task.Run(() => func.CheckTrialDataStart(), token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
            }

            // Stale checks follow each await, because both awaits give a newer load time to begin.
            if (generation != _loadGeneration || token.IsCancellationRequested)
            {
                return;
            }

            // Runs on a pool thread and reads App fields and files; only the resulting model comes
            // back to the UI thread.
            var model = await Task.Run(() => ComputeTrialCard(app, func, apiStart), token).ConfigureAwait(true);
            if (generation != _loadGeneration || token.IsCancellationRequested)
            {
                return;
            }

            ApplyTrialCard(app, model);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Decides in this order: an API start date that both parsers accept, the literal "0", a
    /// locally running trial, the local finished file, and finally whether a trial can be offered.
    /// </summary>
    static TrialCardModel ComputeTrialCard(App app, Functions func, string apiStart)
    {
        bool canOffer = TrialUiHelper.CanOfferTrial(app);
        var start = (apiStart ?? string.Empty).Trim();

        if (func.HasParseableTrialStart(start) && LicenseOfflineGuard.TryParseServerDate(start, out var startUtc))
        {
            var endUtc = startUtc + TrialUpsellService.TotalTrialDuration;
            // "Now" comes from the server date, then the trusted UTC source, then the local clock.
            // With a seven-day duration and a start five days before now, the card shows Running
            // with two days left; eight days after the start it shows Used.
            if (!LicenseOfflineGuard.TryParseServerDate(func.GetCurretnServerDate(), out var nowUtc) && !LicenseOfflineGuard.TryGetTrustedUtc(out nowUtc))
            {
                nowUtc = DateTime.UtcNow;
            }

            var startLocal = startUtc.ToLocalTime();
            var endLocal = endUtc.ToLocalTime();
            if (nowUtc >= endUtc)
            {
                return new TrialCardModel(TrialCardState.Used, startLocal, endLocal, null, false);
            }

            // The start button shows during a running trial only when an offer is allowed and App
            // is not already on the trial.
            return new TrialCardModel(TrialCardState.Running, startLocal, endLocal, endUtc - nowUtc, canOffer && !app.trialbool);
        }

        // A start of exactly "0" leads only to Available or Hidden, depending on whether a trial
        // can be offered.
        if (start == "0")
        {
            return canOffer
                ? new TrialCardModel(TrialCardState.Available, null, null, null, true)
                : new TrialCardModel(TrialCardState.Hidden, null, null, null, false);
        }

        if (app.trialbool && app.tb == "tr")
        {
            // When the remaining time is unknown, Remaining stays null and the card shows the bare
            // "Active" text without a progress bar.
            TimeSpan? remaining = func.TryGetTrialRemaining(out var left, false) ? left : null;
            return new TrialCardModel(TrialCardState.Running, null, null, remaining, false);
        }

        if (func.CheckTrialFinishedFile())
        {
            return new TrialCardModel(TrialCardState.Used, null, null, null, false);
        }

        return canOffer
            ? new TrialCardModel(TrialCardState.Available, null, null, null, true)
            : new TrialCardModel(TrialCardState.Hidden, null, null, null, false);
    }

    void ApplyTrialCard(App app, TrialCardModel model)
    {
        // Hidden collapses the card and recomputes separators, because the card's visibility
        // affects which row is last.
        if (model.State == TrialCardState.Hidden)
        {
            TrialStatusCard.Visibility = Visibility.Collapsed;
            FixSeparators();
            return;
        }

        bool polish = AppLanguage.IsPolish(app.language);
        // Dates use pl-PL for Polish and en-GB for every other language.
        var culture = CultureInfo.GetCultureInfo(polish ? "pl-PL" : "en-GB");
        // The bar is hidden by default and shown again only for Running with a known remaining
        // time.
        TrialCardProgress.Visibility = Visibility.Collapsed;

        switch (model.State)
        {
            case TrialCardState.Available:
                TrialCardLine1.Text = polish ? "Dostępny, raz na urządzenie" : "Available, once per device";
                break;

            case TrialCardState.Running:
                TrialCardLine1.Text = model.Remaining is TimeSpan left
                    ? (polish ? "Trwa, pozostało " : "Active, ") + TrialUpsellService.FormatRemaining(left) + (polish ? "" : " left")
                    : (polish ? "Trwa" : "Active");
                if (model.Remaining is TimeSpan remaining)
                {
                    // Fraction of the trial already used. For example 2 days left of 7 gives 1 -
                    // 2/7 ≈ 0.714, shown as 71.4. The clamp holds values where remaining exceeds
                    // the total or goes negative.
                    double done = 1 - remaining.TotalSeconds / TrialUpsellService.TotalTrialDuration.TotalSeconds;
                    TrialCardProgress.Value = Math.Clamp(done * 100, 0, 100);
                    TrialCardProgress.Visibility = Visibility.Visible;
                }
                break;

            case TrialCardState.Used:
                // The date range appears only when both dates are known, which happens only on the
                // API path. The local-file path shows the generic text.
                TrialCardLine1.Text = model.StartLocal is DateTime startLocal && model.EndLocal is DateTime endLocal
                    ? (polish ? "Wykorzystany " : "Used ") + FormatDate(startLocal) + " – " + FormatDate(endLocal)
                    : (polish ? "Wykorzystany na tym urządzeniu" : "Used on this device");
                break;
        }

        TrialCardBtn.Visibility = model.ShowButton ? Visibility.Visible : Visibility.Collapsed;
        TrialStatusCard.Visibility = Visibility.Visible;
        FixSeparators();

        // Local function that formats a date like "3 Mar 2025" in the chosen culture.
        string FormatDate(DateTime date) => date.ToString("d MMM yyyy", culture);
    }

    void ApplyHeader(App app)
    {
        var guest = !app.IsLoggedIn;
        var username = (app.username ?? "").Trim();
        // Logged-in users with no FriendsSync snapshot or no nick get an empty nick, so the
        // headline falls back to the login name.
        var nick = guest ? "" : (FriendsSync.Current?.Me.Nick?.Trim() ?? "");
        var headline = guest ? lanneren.Properties.Langs.lang.Footer_Guest : (nick.Length > 0 ? nick : username);
        YourAccount.Text = headline;
        FriendBadges.SetBadges(YourAccountBadge,
            !guest && FriendsSync.Current?.Me.Verified == true,
            !guest && FriendsSync.Current?.Me.Og == true, 20);

        // Unlike LoadAccountAsync, this counts trialbool directly, so trial users always see PRO
        // in the status line.
        bool pro = app.trialPartner || app.trialbool || (app.IsLoggedIn && App.IsProLicenseType(app.license_type));
        string plan = pro ? "PRO" : "Basic";
        if (guest)
        {
            // Example: a nick "Ala" with username "ala" matches ignoring case, so the status is
            // just the plan. A different nick puts the login before the plan.
            HeaderStatus.Text = L("acct2_status_guest", "Niezalogowany") + " · " + plan;
        }
        else if (nick.Length > 0 && !string.Equals(nick, username, StringComparison.OrdinalIgnoreCase))
        {
            // Pod nickiem profilowym login i plan.
            HeaderStatus.Text = username + " · " + plan;
        }
        else
        {
            HeaderStatus.Text = plan;
        }

        // The friends link is always collapsed here, even though ApplyStaticTexts sets its text.
        ProfileFriendsLink.Visibility = Visibility.Collapsed;
        PrimaryActionBtn.Content = guest ? lanneren.Properties.Langs.lang.Login : lanneren.Properties.Langs.lang.Logout;
        SetNamedStyle(PrimaryActionBtn, guest ? "AcctAccent" : "AcctAction");

        // Avatar składany tylko gdy zmieni się nazwa albo zdjęcie.
        string rememberedAvatar = guest ? null : FriendsProfiles.Me.AvatarPending ?? FriendsProfiles.Me.Avatar;
        // A guest key is "-|" with an empty avatar part. A user key is headline, "|", and avatar,
        // so the host is rebuilt only when the name or the image reference changes.
        string avatarKey = (guest ? "-" : headline) + "|" + rememberedAvatar;
        if (!string.Equals(avatarKey, _avatarKey, StringComparison.Ordinal))
        {
            _avatarKey = avatarKey;

            ProfileAvatarHost.Children.Clear();
            var silverBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[guest ? "SwTileBorderBrush" : "SwAccBrush"];
            // The guest avatar uses "?" and the tile border brush instead of the accent brush.
            // Size 64 and the id "me" are passed to FriendAvatar.Build.
            ProfileAvatarHost.Children.Add(FriendAvatar.Build(guest ? "?" : headline, silverBrush, 64, "me", rememberedAvatar));
        }
    }

    void ApplyPartnerRow(App app)
    {
        var partnerLic = App.PartnerLic;
        // Shown only when both the partner flag and the partner licence object are present.
        if (app.trialPartner && partnerLic != null)
        {
            PartnerRow.Visibility = Visibility.Visible;
            var whoLabel = partnerLic.Who ?? "";
            var exp = partnerLic.EndDate ?? "";
            // Without an end date the row shows only the holder; otherwise "holder · end date".
            DetailPartnerValue.Text = string.IsNullOrWhiteSpace(exp) ? whoLabel : (whoLabel + " · " + exp);
        }
        else
        {
            PartnerRow.Visibility = Visibility.Collapsed;
        }
    }

    void ApplyPlanValidityImmediate(App app, Functions func, bool pro)
    {
        // Validity priority: partner end date, trial remaining time, paid PRO next payment (or the
        // checking text while none is stored), otherwise hidden.
        if (app.trialPartner && App.PartnerLic != null && !string.IsNullOrWhiteSpace(App.PartnerLic.EndDate))
        {
            ShowValidity(L("acct2_valid_until", "Ważna do"), App.PartnerLic.EndDate);
        }
        else if (app.trialbool)
        {
            // Checked before pro, so a trial with a PRO licence type shows remaining time rather
            // than a payment date.
            ShowValidity(lanneren.Properties.Langs.lang.account_trial_remaining,
                func.TryGetTrialRemaining(out var left) ? TrialUpsellService.FormatRemaining(left) : "-");
        }
        else if (pro)
        {
            var exp = app.nextPayment;
            if (LicenseValidityText.HasDisplayValue(exp))
            {
                ShowValidity(L("acct2_valid_until", "Ważna do"), LicenseValidityText.Format(exp));
            }
            else
            {
                ShowValidity(L("acct2_valid_until", "Ważna do"), lanneren.Properties.Langs.lang.account_checking);
            }
        }
        else
        {
            PlanValidityPanel.Visibility = Visibility.Collapsed;
        }
    }

    void ShowValidity(string label, string value)
    {
        PlanValidityPanel.Visibility = Visibility.Visible;
        // Trims, then drops trailing colons. For example "Valid until: " becomes "Valid until:"
        // and then "Valid until". A null value shows as an empty string.
        PlanValidityLabel.Text = label.Trim().TrimEnd(':');
        PlanValidityValue.Text = value ?? "";
    }

    void SetPlanValidityValue(string value)
    {
        // Used by the async completion, always under the "valid until" label; the separators are
        // recomputed afterwards.
        ShowValidity(L("acct2_valid_until", "Ważna do"), value);
        FixSeparators();
    }

    /// <summary>
    /// Builds a new array on every access, in on-screen section order.
    /// </summary>
    StackPanel[] Sections => new[] { ProfileRows, PlanRows, DeviceRows, PaymentRows, SecurityRows, HelpRows };

    /// <summary>
    /// "row".Equals(b.Tag) is also false for a null Tag, so untagged Borders are skipped.
    /// </summary>
    IEnumerable<Border> AllRows() => Sections.SelectMany(p => p.Children.OfType<Border>()).Where(b => "row".Equals(b.Tag));

    /// <summary>Ostatni widoczny wiersz sekcji nie ma dolnego separatora.</summary>
    void FixSeparators()
    {
        foreach (var panel in Sections)
        {
            // Unlike AllRows, this counts every visible Border child, tagged or not.
            var visible = panel.Children.OfType<Border>().Where(b => b.Visibility == Visibility.Visible).ToList();

            for (int i = 0; i < visible.Count; i++)
            {
                // For example three visible rows get bottom borders 1, 1 and 0. A section with no
                // visible Borders is left unchanged.
                visible[i].BorderThickness = new Thickness(0, 0, 0, i == visible.Count - 1 ? 0 : 1);
            }
        }
    }

    static string ShortHwid(string hwid)
    {
        var value = (hwid ?? "").Trim();
        // Longer than 14 characters keeps the first 8 and last 4 around an ellipsis, so
        // "ABCDEFGHIJKLMNOPQRST" becomes "ABCDEFGH…QRST". Exactly 14 characters stay whole, and an
        // empty value shows "-".
        return value.Length == 0 ? "-" : value.Length > 14 ? $"{value[..8]}…{value[^4..]}" : value;
    }

    void SetNamedStyle(Button button, string key)
    {
        // Looks only in this control's own Resources. A missing key or a non-Style value leaves
        // the button unchanged.
        if (!Resources.TryGetValue(key, out var found))
        {
            return;
        }

        Style target = found as Style;
        // The style is assigned only when it is a different object, so repeated loads do not
        // reassign the same style.
        if (target != null && !ReferenceEquals(button.Style, target))
        {
            button.Style = target;
        }
    }

    static SolidColorBrush BrushFromHex(string hex)
    {
        // Eight digits put alpha first; otherwise alpha stays 255. For example "#80FF0000" gives
        // alpha 128 and red 255. Fewer than six digits make Substring throw.
        hex = hex.TrimStart('#');
        byte alpha = 255;
        if (hex.Length == 8)
        {
            alpha = Convert.ToByte(hex[..2], 16);
            hex = hex[2..];
        }

        return new SolidColorBrush(global::Windows.UI.Color.FromArgb(alpha,
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16)));
    }

    // --- AKCJE ---

    async void RefreshLicense_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app)
        {
            return;
        }

        // A guest pressing refresh gets the login window instead of a licence check.
        if (!app.IsLoggedIn)
        {
            await OpenLoginWindowAsync();
            return;
        }

        var func = new Functions();
        // Passing true asks CheckLicenseTypeAsync for a fresh licence type, which is stored on App
        // before the branch below reads it.
        app.license_type = await func.CheckLicenseTypeAsync(true).ConfigureAwait(true);

        if (App.IsProLicenseType(app.license_type) && !app.trialbool && !app.trialPartner)
        {
            try
            {
                // Fetch errors are swallowed; the load below still runs and shows whatever state
                // App holds.
                await func.GetNextPaymentDateAsync(true, default).ConfigureAwait(true);
            }
            catch
            {
            }
        }
        else
        {
            // A non-replacement licence clears any stale payment date so the validity row does not
            // show it.
            app.nextPayment = "";
        }

        // The dispatcher callback queued by this event runs only after LoadAccountAsync's
        // synchronous part has recorded the stamp, so it does not start a second load.
        app.NotifyLicenseUiChanged();
        await LoadAccountAsync().ConfigureAwait(true);
    }

    void PlanManage_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app)
        {
            return;
        }

        // Same condition as hasReplacement or isPartner in LoadAccountAsync, so the button action
        // matches its label.
        if ((app.IsLoggedIn && App.IsProLicenseType(app.license_type) && !app.trialbool && !app.trialPartner) || app.trialPartner)
        {
            subscriptions_pay_click(sender, e);
        }
        else
        {
            upgrade_pay_click(sender, e);
        }
    }

    void www_profile_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App { } app)
        {
            return;
        }

        OpenUrl(TrialUpsellService.GetMyAccountUrl(app.language));
    }

    void subscriptions_pay_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App { } app)
        {
            return;
        }

        // Guests are sent to registration instead of subscriptions.
        OpenUrl(app.IsLoggedIn
            ? TrialUpsellService.GetSubscriptionsUrl(app.language)
            : TrialUpsellService.GetRegisterUrl(app.language));
    }

    void upgrade_pay_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App { } app)
        {
            return;
        }

        // Always opens subscriptions, whether or not the user is logged in.
        OpenUrl(TrialUpsellService.GetSubscriptionsUrl(app.language));
    }

    async void login_window_click(object sender, RoutedEventArgs e)
    {
        // Same button as PrimaryActionBtn: logged in means log out; a guest gets the login window.
        if (Microsoft.UI.Xaml.Application.Current is App app && app.IsLoggedIn)
        {
            await AppLogoutService.ApplyGuestLogoutAsync().ConfigureAwait(true);
            return;
        }

        await OpenLoginWindowAsync();
    }

    async Task OpenLoginWindowAsync()
    {
        // The warning dialog can cancel, and then no window opens.
        if (!await LoginTrialWarnDialog.ConfirmIfNeededAsync().ConfigureAwait(true))
        {
            return;
        }

        var window = new LoginWindow();
        window.Closed += OnLoginWindowClosed;
        window.ActivatePainted();
    }

    void OnLoginWindowClosed(object sender, WindowEventArgs args)
    {
        if (sender is Window closed)
        {
            // The handler detaches itself so the closed window keeps no reference to this page;
            // the page is then reloaded.
            closed.Closed -= OnLoginWindowClosed;
        }

        _ = LoadAccountAsync();
    }

    void claim_discount_click(object sender, RoutedEventArgs e)
    {
        new FreeUser_Alert(true).ActivatePainted();
    }

    async void test_pro_click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures from the trial flow are swallowed, and the page reloads either way.
            await new Functions().BTNTrial(openPlans: true).ConfigureAwait(true);
        }
        catch
        {
        }

        _ = LoadAccountAsync();
    }

    void ManageDevices_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App { } app)
        {
            return;
        }

        OpenUrl(TrialUpsellService.GetDevicesUrl(app.language));
    }

    /// <summary>
    /// Null when there is no main window or shell, and the navigation handlers then do nothing.
    /// </summary>
    static AppShell ShellHost => App.ResolveMainWindow()?.AppShell;

    void ProfileFriends_click(object sender, RoutedEventArgs e)
    {
        ShellHost?.NavigateToFriends();
    }

    void HelpSupport_click(object sender, RoutedEventArgs e)
    {
        ShellHost?.NavigateToSupport();
    }

    void HelpRequests_click(object sender, RoutedEventArgs e) => RequestsWindow.Open();

    void HelpChangelog_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App { } app)
        {
            return;
        }

        OpenUrl(TrialUpsellService.GetChangelogsWebUrl(app.language));
    }

    void HelpEula_click(object sender, RoutedEventArgs e)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App { } app)
        {
            return;
        }

        OpenUrl(TrialUpsellService.GetEulaWebUrl(app.language));
    }

    static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for the system to open a URL in the default browser.
            // Any failure is swallowed.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    async void HwidCopy_click(object sender, RoutedEventArgs e)
    {
        // The guard passes when App is missing or the HWID is blank, and then nothing is copied.
        if (Microsoft.UI.Xaml.Application.Current is not App app || string.IsNullOrWhiteSpace(app.hwid))
        {
            return;
        }

        try
        {
            var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(app.hwid);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);

            // Potwierdzenie: chwilowa "fajka" zamiast ikony kopiowania.
            HwidCopyIcon.Glyph = "\uE73E";
            await System.Threading.Tasks.Task.Delay(1600).ConfigureAwait(true);
        }
        catch
        {
        }

        // Runs after the catch too, so the copy icon returns even when the clipboard call fails.
        HwidCopyIcon.Glyph = "\uE8C8";
    }

    // --- POST: NICK NA KONCIE ---

    void ApplyProfileTexts()
    {
        ProfileSectionLabel.Text = L("acct2_section_profile", "Profil").ToUpperInvariant();
        NickRowLabel.Text = L("friends_nick", "Nick");
        AcctNickSave.Content = L("friends_nick_save", "Zapisz");
        AvatarRowLabel.Text = L("acct2_avatar", "Zdjęcie profilowe");
        AvatarBtn.Content = L("acct2_avatar_change", "Zmień");
    }

    void ApplyProfileSection(App app)
    {
        // Guests get the whole profile section hidden and nothing else in it updated.
        bool guest = !app.IsLoggedIn;
        var visibility = guest ? Visibility.Collapsed : Visibility.Visible;
        ProfileSectionLabel.Visibility = visibility;
        ProfileSection.Visibility = visibility;
        if (guest)
        {
            return;
        }

        var me = FriendsSync.Current?.Me;
        // Keeps the user's typing: the box is refilled only when unfocused and no save is running.
        if (AcctNickBox.FocusState == FocusState.Unfocused && !_profileBusy)
        {
            AcctNickBox.Text = me?.Nick ?? string.Empty;
        }

        // Hint priority: no snapshot gives empty text; a missing nick gives the rules; otherwise
        // the cooldown text from FriendsView, or the can-change-now text when that returns null.
        AcctNickHint.Text = me == null
            ? string.Empty
            : me.NeedsNick
                ? L("friends_nick_hint", "3-24 znaki: litery, cyfry, _ . - Zmiana raz na 30 dni.")
                : FriendsView.NickCooldownText(me.NickNextAt) ?? L("friends_nick_can_change", "Możesz zmienić nick teraz. Po zmianie kolejna będzie możliwa za 30 dni.");
        // Both stay disabled until FriendsSync has a snapshot to edit.
        AcctNickBox.IsEnabled = me != null;
        AcctNickSave.IsEnabled = me != null;

        var mine = FriendsProfiles.Me;
        var decision = FriendsProfiles.RecentAvatarDecision;
        if (!_profileBusy)
        {
            // Status priority: pending review, then the recent approval or rejection, then an
            // avatar set, then none.
            AvatarRowValue.Text = mine.AvatarPending != null
                ? L("friendswin_avatar_pending", "Nowe zdjęcie czeka na sprawdzenie. Znajomi widzą na razie poprzednie.")
                : decision is { Approved: true }
                    ? L("acct2_avatar_approved", "Zdjęcie zaakceptowane. Widzą je już znajomi.")
                    : decision is { Approved: false }
                        ? L("acct2_avatar_rejected", "Zdjęcie odrzucone przy sprawdzeniu. Wybierz inne albo avatar z galerii.")
                        : mine.Avatar != null
                            ? L("acct2_avatar_set", "Ustawione. Widzą je znajomi i inni w Zgłoszeniach.")
                            : L("acct2_avatar_none", "Brak zdjęcia, pokazujemy pierwszą literę nicku.");
        }

        AvatarCheckBtn.Visibility = mine.AvatarPending != null ? Visibility.Visible : Visibility.Collapsed;
        UpdateAvatarCheckBtn();
        // Polling follows the pending state on every profile refresh, so approval or rejection
        // stops it.
        SyncAvatarPoll(mine.AvatarPending != null);
    }

    void SyncAvatarPoll(bool pending)
    {
        // Also stops when the control is not loaded, so an unloaded page never polls.
        if (!pending || !IsLoaded)
        {
            _avatarPoll?.Stop();
            return;
        }

        if (_avatarPoll == null)
        {
            _avatarPoll = DispatcherQueue.CreateTimer();
            _avatarPoll.Interval = TimeSpan.FromSeconds(60);
            _avatarPoll.IsRepeating = true;
            // The tick stops the timer once the page unloads or nothing is pending. It refreshes
            // only while the host is visible, with a 30 s cache.
            _avatarPoll.Tick += (_, _) =>
            {
                if (!IsLoaded || FriendsProfiles.Me.AvatarPending == null)
                {
                    _avatarPoll?.Stop();
                    return;
                }

                if (XamlRoot?.IsHostVisible ?? false)
                {
                    _ = FriendsProfiles.RefreshAsync(TimeSpan.FromSeconds(30));
                }
            };
        }

        if (!_avatarPoll.IsRunning)
        {
            _avatarPoll.Start();
        }
    }

    void UpdateAvatarCheckBtn()
    {
        // Example: a check made 6.2 s ago leaves 8.8 s, shown as 9 through Math.Ceiling. With
        // _avatarCheckedUtc at MinValue the result is negative, so there is no wait.
        var left = AvatarCheckCooldown - (DateTime.UtcNow - _avatarCheckedUtc);
        bool waiting = left > TimeSpan.Zero;
        AvatarCheckBtn.IsEnabled = !waiting;
        AvatarCheckBtn.Content = waiting
            ? string.Format(L("acct2_avatar_check_wait", "Sprawdź ponownie za {0} s"), (int)Math.Ceiling(left.TotalSeconds))
            : L("acct2_avatar_check", "Sprawdź teraz");

        if (!waiting)
        {
            // The countdown timer stops once the cooldown is over; each tick calls back here until
            // then.
            _avatarCooldownTick?.Stop();
            return;
        }

        if (_avatarCooldownTick == null)
        {
            _avatarCooldownTick = DispatcherQueue.CreateTimer();
            _avatarCooldownTick.Interval = TimeSpan.FromSeconds(1);
            _avatarCooldownTick.IsRepeating = true;
            _avatarCooldownTick.Tick += OnAvatarCooldownTick;
        }

        if (!_avatarCooldownTick.IsRunning)
        {
            _avatarCooldownTick.Start();
        }
    }

    void OnAvatarCooldownTick(DispatcherQueueTimer sender, object args) => UpdateAvatarCheckBtn();

    async void AvatarCheckBtn_Click(object sender, RoutedEventArgs e)
    {
        // Guards the click on its own too, not only through IsEnabled.
        if (DateTime.UtcNow - _avatarCheckedUtc < AvatarCheckCooldown)
        {
            return;
        }

        // The time is stamped before the await, so a second click during the refresh is already
        // blocked.
        _avatarCheckedUtc = DateTime.UtcNow;
        UpdateAvatarCheckBtn();
        await FriendsProfiles.RefreshAsync(null);

        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            // The section is reapplied after the refresh so the status text and the check button
            // follow the new state.
            ApplyProfileSection(app);
        }
    }

    void StopAvatarTimers()
    {
        _avatarPoll?.Stop();
        _avatarCooldownTick?.Stop();
    }

    async void AcctNickSave_Click(object sender, RoutedEventArgs e)
    {
        var nick = (AcctNickBox.Text ?? "").Trim();
        // Whitespace-only input and clicks during another save are ignored.
        if (nick.Length == 0 || _profileBusy) return;

        _profileBusy = true;
        try
        {
            var res = await FriendsApi.CallAsync("friends_set_nick", new Dictionary<string, string> { ["nick"] = nick }).ConfigureAwait(true);
            AcctNickHint.Text = res.Ok
                ? L("friends_nick_saved", "Nick zapisany.")
                : NickError(res.Error);
            // P1: karta i panel odświeżone natychmiast (nie przy następnym pollu).
            FriendsSync.RequestNow();
        }
        finally
        {
            // Clears the flag even when the call throws.
            _profileBusy = false;
        }
    }

    /// <summary>
    /// Any code not listed, null included, maps to the generic server error.
    /// </summary>
    static string NickError(string code) => code switch
    {
        "nick_taken" => L("friends_err_nick_taken", "Ten nick jest zajęty."),
        "nick_invalid" => L("friends_err_nick_invalid", "Ten nick jest niedozwolony (3-24 znaki: litery, cyfry, _ . -)."),
        "nick_cooldown" => L("friends_err_nick_cooldown", "Nick można zmienić raz na 30 dni."),
        "limit" => L("friends_err_limit", "Dzienny limit wyczerpany. Spróbuj jutro."),
        "auth" => L("friends_err_auth", "Zaloguj się ponownie w aplikacji."),
        "unavailable" => L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę."),
        _ => L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie."),
    };

    // --- POST: AVATAR NA KONCIE ---

    void AvatarBtn_Click(object sender, RoutedEventArgs e)
    {
        // The menu gets the upload, preset and remove actions as callbacks.
        AvatarMenu.Show(AvatarBtn, new AvatarMenu.Actions(PickAvatarAsync, SetPresetAsync, RemoveAvatarAsync));
    }

    async Task RemoveAvatarAsync()
    {
        // Unlike the other avatar actions, removal does not check or set _profileBusy.
        var res = await FriendsApi.CallAsync("friends_avatar_remove", null);
        if (res.Ok)
        {
            // On success both the approved and the pending avatar are cleared locally through a
            // record copy.
            FriendsProfiles.SetMine(FriendsProfiles.Me with { Avatar = null, AvatarPending = null });
        }
        else
        {
            AvatarRowValue.Text = FriendsListWindow.AvatarErrorText(res.Error, FriendsSnapshot.Str(res.Root, "reason"));
        }
    }

    void ShowAvatarGallery() =>
        AvatarGallery.Show(AvatarBtn, FriendsProfiles.Me.Avatar, SetPresetAsync);

    async Task SetPresetAsync(string id)
    {
        if (_profileBusy)
        {
            AvatarRowValue.Text = L("friendswin_avatar_busy", "Poczekaj chwilę, poprzednia zmiana jeszcze się zapisuje.");
            return;
        }

        _profileBusy = true;
        AvatarRowValue.Text = L("friendswin_avatar_saving", "Zapisuję avatar…");

        try
        {
            // Example: preset id "7" is stored as the server's "av" value, or as "preset:7" when
            // the response has none.
            var res = await FriendsApi.CallAsync("friends_avatar_set",
                new Dictionary<string, string> { ["preset"] = id }).ConfigureAwait(true);

            if (res.Ok)
            {
                FriendsProfiles.SetMine(FriendsProfiles.Me with
                {
                    Avatar = FriendsSnapshot.NullableStr(res.Root, "av") ?? ("preset:" + id),
                    AvatarPending = null,
                });
                AvatarRowValue.Text = L("friendswin_avatar_preset_ok",
                    "Avatar ustawiony. Znajomi zobaczą go przy najbliższym odświeżeniu listy.");
            }
            else
            {
                AvatarRowValue.Text = FriendsListWindow.AvatarErrorText(res.Error, FriendsSnapshot.Str(res.Root, "reason"));
            }
        }
        finally
        {
            _profileBusy = false;
        }
    }

    async Task PickAvatarAsync()
    {
        // A busy profile makes the upload return silently, with no message.
        if (_profileBusy)
        {
            return;
        }

        if (App.ResolveMainWindow() is not MainWindow window)
        {
            return;
        }

        var (data, failed) = await AvatarCropWindow.PickAndCropAsync(window).ConfigureAwait(true);

        // failed means the file could not be read. Null data without failure means the pick was
        // cancelled and is ignored quietly.
        if (failed)
        {
            AvatarRowValue.Text = L("friendswin_avatar_bad",
                "Nie da się wczytać tego pliku. Wybierz PNG, JPG lub WEBP.");
            return;
        }
        if (data == null)
        {
            return;
        }

        _profileBusy = true;
        AvatarRowValue.Text = L("friendswin_avatar_uploading", "Wysyłam i sprawdzam zdjęcie…");

        try
        {
            var res = await FriendsApi.CallAsync("friends_avatar_set",
                new Dictionary<string, string> { ["img"] = data }).ConfigureAwait(true);

            if (!res.Ok)
            {
                AvatarRowValue.Text = FriendsListWindow.AvatarErrorText(res.Error, FriendsSnapshot.Str(res.Root, "reason"));
                return;
            }

            var pending = FriendsSnapshot.NullableStr(res.Root, "pending");
            // A pending value of "0" is treated as nothing pending.
            if (pending == "0")
            {
                pending = null;
            }

            // The flag is cleared before SetMine so any profile refresh it triggers may update the
            // avatar text; finally clears it again on the early-return path.
            _profileBusy = false;
            FriendsProfiles.SetMine(FriendsProfiles.Me with
            {
                Avatar = FriendsSnapshot.NullableStr(res.Root, "av"),
                AvatarPending = pending,
            });
            // With nothing pending, the row text is left for ApplyProfileSection to set.
            if (pending != null)
            {
                AvatarRowValue.Text = L("friendswin_avatar_review",
                    "Zdjęcie wysłane. Pokażemy je znajomym, gdy przejdzie sprawdzenie.");
            }
        }
        finally
        {
            _profileBusy = false;
        }
    }

    void PlayEnter()
    {
        // Runs once per instance even across unload and reload.
        if (_entered)
        {
            return;
        }

        _entered = true;

        // Opacity fades from 0 to 1 over 380 ms while ContentShift.Y slides from 18 to 0 over 420
        // ms with an ease-out.
        var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(380)) };
        Storyboard.SetTarget(fade, account_content_root);
        Storyboard.SetTargetProperty(fade, "Opacity");

        var slide = new DoubleAnimation { From = 18, To = 0, Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(420)), EasingFunction = new QuadraticEase { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut } };
        Storyboard.SetTarget(slide, ContentShift);
        Storyboard.SetTargetProperty(slide, "Y");

        _enterStoryboard = new Storyboard();
        _enterStoryboard.Children.Add(fade);
        _enterStoryboard.Children.Add(slide);
        _enterStoryboard.Begin();
    }

    /// <summary>
    /// Dates are set only on the API path. Remaining is null when unknown, and ShowButton drives
    /// the start button's visibility.
    /// </summary>
    sealed record TrialCardModel(TrialCardState State, DateTime? StartLocal, DateTime? EndLocal, TimeSpan? Remaining, bool ShowButton);

    enum TrialCardState
    {
        Hidden = 0,
        Available = 1,
        Running = 2,
        Used = 3,
    }
}

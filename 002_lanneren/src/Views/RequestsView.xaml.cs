/*
 * Drives a request board control. The constructor binds the lists to observable collections and
 * shares one code-built card template between the request and similar-request lists. It hooks the
 * right-tap and vote handlers onto each card container as the list realizes it, and sets up
 * debounce timers for search and suggestions. On the first Loaded, Window_Loaded builds the menus,
 * tabs and compose buttons once, picks the starting category and loads the list. A deep-link id
 * from ShowTarget waits in _pendingOpenId until that setup has run, and TryOpenPending then opens
 * it exactly once. Category tabs, the status filter and compose-category buttons each change their
 * part of the filter state and then trigger a reload or a suggestion refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace lanneren.Views
{
    public sealed partial class RequestsView : UserControl
    {
        /// <summary>
        /// Opens the deep-linked request only after first-time setup has run; an id of zero or less
        /// means nothing is waiting.
        /// </summary>
        private void TryOpenPending()
        {
            if (!_ready || _pendingOpenId <= 0) return;
            // The id is cleared before opening, so the later of the calls from ShowTarget and
            // Window_Loaded finds nothing and cannot open the request twice.
            int id = _pendingOpenId; _pendingOpenId = 0;
            OpenByIdAsync(id);
        }

        // ── Dane / stan ──────────────────────────────────────────────
        private readonly ObservableCollection<RequestCard> _items = new();
        private readonly ObservableCollection<RequestCard> _similar = new();
        private readonly ObservableCollection<CatalogGameEntry> _catalogMatches = new();
        private readonly ObservableCollection<RequestComment> _comments = new();
        private readonly List<CatalogGameEntry> _catalog = new();
        /// <summary>
        /// Current board filters: category, sort, status and trimmed search text. The search timer
        /// compares against _q so an unchanged query causes no reload.
        /// </summary>
        private string _cat = "all", _sort = "hot", _status = "open", _q = "";
        private bool _following; private int _offset; private bool _more, _loading;
        private ScrollViewer? _listScroll; private int _loadSeq;
        private int _similarSeq; // wersjonowanie wyników panelu podpowiedzi
        private bool _ready, _admin; private string _user = "";
        private int _left;
        private string _meNick = "", _meDisplay = "";
        private bool _meAnon = true, _hasPro;
        private bool _refreshProfileOnActivate;
        /// <summary>
        /// Set by ShowTarget and consumed by TryOpenPending.
        /// </summary>
        private int _pendingOpenId;

        // szczegół
        private RequestCard? _detail;
        private string _detailProbe = "";   // diagnostyka przypięta do zgłoszenia
        private bool _detailHidden, _busy;
        private string _composeCat = "feature";
        /// <summary>
        /// Each keystroke is meant to restart this timer, so the search runs 350 ms after typing
        /// pauses.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
        private readonly DispatcherTimer _similarDebounce = new() { Interval = TimeSpan.FromMilliseconds(400) };

        public RequestsView()
        {
            this.InitializeComponent();
            RequestsList.ItemsSource = _items;
            SimilarList.ItemsSource = _similar;
            // Both lists get the same template, so cards look identical in the main list and in
            // the similar-requests panel.
            RequestsList.ItemTemplate = SimilarList.ItemTemplate = CreateCardTemplate();
            // The template cannot name a handler, so each card row carries its request for the right-tap menu.
            RequestsList.ContainerContentChanging += (_, a) =>
            {
                // The card data goes on the container so the right-tap handler can tell which
                // request was clicked.
                a.ItemContainer.Tag = a.Item;
                // Containers are recycled and this event fires again on reuse, so removing first
                // keeps exactly one handler per container.
                a.ItemContainer.RightTapped -= Card_RightTapped;
                a.ItemContainer.RightTapped += Card_RightTapped;
            };
            // Nor can it name the vote handlers: a realized card's arrow buttons (Tag = its card) get them here.
            void WireVotes(ListViewBase _, ContainerContentChangingEventArgs a)
            {
                // Nothing to wire until the template root exists as a FrameworkElement.
                if (a.ItemContainer.ContentTemplateRoot is not FrameworkElement root) return;
                if (root.FindName("VoteUpBtn") is Button up) { up.Click -= VoteUp_Click; up.Click += VoteUp_Click; }
                if (root.FindName("VoteDownBtn") is Button down) { down.Click -= VoteDown_Click; down.Click += VoteDown_Click; }
            }
            RequestsList.ContainerContentChanging += WireVotes;
            SimilarList.ContainerContentChanging += WireVotes;
            CatalogList.ItemsSource = _catalogMatches;
            CommentsList.ItemsSource = _comments;
            _searchDebounce.Tick += (_, _) =>
            {
                // Stopping makes the timer one-shot per pause. For example, text "ab " trims to
                // "ab", and if _q is already "ab" nothing reloads.
                _searchDebounce.Stop();
                var v = (SearchBox.Text ?? "").Trim();
                if (v == _q) return;
                _q = v;
                LoadAsync();
            };
            _similarDebounce.Tick += (_, _) =>
            {
                _similarDebounce.Stop();
                RefreshSimilarAsync();
            };
            RootBorder.KeyDown += RootBorder_KeyDown;
            Loaded += (_, _) =>
            {
                // Loaded can fire more than once as the control re-enters the tree, so
                // unsubscribing first prevents a double subscription. Unloaded removes it again.
                AdminView.Changed -= OnAdminViewChanged;
                AdminView.Changed += OnAdminViewChanged;
                // Only the first call does any work because Window_Loaded checks _ready.
                Window_Loaded();
            };
            Unloaded += (_, _) => AdminView.Changed -= OnAdminViewChanged;
            // Zakładka wraca po zmianie w karcie Konto → odśwież profil, żeby
            // pozycje w kolejce odzwierciedliły świeży grant (bez wymaganego
            // restartu / kliknięcia w listę).
            RegisterPropertyChangedCallback(VisibilityProperty, (_, _) =>
            {
                // Hiding the tab, or showing it before first-time setup, does nothing.
                if (Visibility != Visibility.Visible || !_ready) return;
                SeenNew.Mark("requests");
                // The profile is refreshed once per flagged activation, and the flag is reset
                // before the call.
                if (_refreshProfileOnActivate)
                {
                    _refreshProfileOnActivate = false;
                    RefreshProfileAsync();
                }
            });
        }

        /// <summary>Deep-link z Aktualności: wybór kategorii + natychmiastowe otwarcie zgłoszenia.</summary>
        public void ShowTarget(string? category, int requestId)
        {
            // The id is stored even before setup, so it survives until Window_Loaded calls
            // TryOpenPending.
            if (requestId > 0) _pendingOpenId = requestId;
            // Before setup only the category is stored, and Window_Loaded applies it.
            if (!_ready) { _initialCategory = category; return; }
            if (!string.IsNullOrEmpty(category)) SelectCategory(category);
            TryOpenPending();
        }
        private string? _initialCategory;

        // ═══ Helpery ═════════════════════════════════════════════════
        private static string L(string key, string fallback) => LangExtension.Get(key, fallback);
        /// <summary>
        /// Formats a localized string. If the translated pattern fails to format, it retries with
        /// the built-in fallback pattern and the invariant culture.
        /// </summary>
        private static string Lf(string key, string fallback, params object[] args)
        {
            try { return string.Format(CultureInfo.CurrentCulture, L(key, fallback), args); }
            catch { return string.Format(CultureInfo.InvariantCulture, fallback, args); }
        }
        /// <summary>
        /// Any category not listed, including unknown ones, gets the "other" label.
        /// </summary>
        private static string TabLabel(string cat) => cat switch
        {
            "all" => L("req_tab_all", "Wszystkie"),
            "game" => L("req_tab_game", "Gry"),
            "app" => L("req_tab_app", "Aplikacje"),
            "feature" => L("req_tab_feature", "Funkcje"),
            "bug" => L("req_tab_bug", "Błędy"),
            _ => L("req_tab_other", "Inne")
        };
        /// <summary>
        /// "all" and "open" are filter-only values; every other status reuses the status label.
        /// </summary>
        private static string FilterLabel(string status) => status switch
        {
            "all" => L("req_filter_all", "Wszystkie statusy"),
            "open" => L("req_filter_open", "Otwarte"),
            _ => StatusLabel(status)
        };
        private static string CatLabel(string cat) => RequestsWindow.CatLabel(cat);
        private static string StatusLabel(string status) => RequestsWindow.StatusLabel(status);
        private static bool IsLegacyCat(string cat) => cat is "game" or "app";

        /// <summary>Jednorazowa inicjalizacja przy pierwszym wejściu w zakładkę.</summary>
        private void Window_Loaded(string? category = null)
        {
            // _ready makes this one-shot, even though Loaded may repeat.
            if (_ready) return;
            _ready = true;
            // Patrz WalletView: tryb trial niesie tier Pro i omijał paywall.
            var app = App.Current;
            bool trialActive = app is { trialbool: true } || (app?.trialPartner ?? false);
            // Pro access counts only when catalog access is present and neither trial flag is set,
            // so a trial carrying a Pro tier is not treated as Pro.
            _hasPro = (app?.HasProCatalogAccess() ?? false) && !trialActive;
            BuildStatusFilterMenu();
            BuildComposeCategories();
            BuildAdminStatusTabs();
            RebuildCatalog();
            UpdateTabLabels();
            StatusFilterText.Text = FilterLabel(_status);
            // An explicit argument wins over the category stored by ShowTarget, and the stored one
            // is cleared either way.
            category ??= _initialCategory; _initialCategory = null;
            // Only a recognized board category is selected; otherwise the list loads with the
            // current _cat.
            if (!string.IsNullOrEmpty(category) && Array.IndexOf(RequestsApi.BoardCategories, category) >= 0)
                SelectCategory(category);
            else LoadAsync();
            // The pending id is handled after the list load has started.
            TryOpenPending();
        }

        /// <summary>
        /// The work is queued on the view's dispatcher, and ignored before setup.
        /// </summary>
        private void OnAdminViewChanged() => DispatcherQueue.TryEnqueue(() =>
        {
            if (!_ready) return;
            LoadAsync();
            // The open detail is reloaded only while its overlay is visible, so a hidden stale
            // _detail is left alone.
            if (_detail != null && DetailOverlay.Visibility == Visibility.Visible)
                ReloadDetailAsync(_detail.Id);
        });

        // ═══ Nawigacja ═══════════════════════════════════════════════

        private void SelectCategory(string category)
        {
            // An empty or unknown category falls back to "all".
            string cat = string.IsNullOrEmpty(category) || Array.IndexOf(RequestsApi.BoardCategories, category) < 0
                ? "all" : category;
            CloseOverlays();
            var tab = CatTabs.Children.OfType<RadioButton>().FirstOrDefault(b => (b.Tag as string) == cat);
            if (tab != null)
            {
                // Checking an unchecked tab leaves the load to the tab's Checked handler, which
                // avoids a double load. An already-checked tab only updates _cat and reloads here.
                if (tab.IsChecked != true) { tab.IsChecked = true; return; } // Cat_Checked załaduje
                _cat = cat;
            }
            else _cat = cat;
            LoadAsync();
        }

        /// <summary>
        /// With no counts object the tabs show bare labels. Otherwise each tab appends its count
        /// when above zero; for example, a bug count of 2 gives "Błędy  2". The "all" tab shows the
        /// sum over every board category.
        /// </summary>
        private void UpdateTabLabels(System.Text.Json.JsonElement? counts = null)
        {
            foreach (var btn in CatTabs.Children.OfType<RadioButton>())
            {
                string cat = btn.Tag as string ?? "all";
                string label = TabLabel(cat);
                if (counts is { ValueKind: System.Text.Json.JsonValueKind.Object } c)
                {
                    int n = cat == "all"
                        ? RequestsApi.BoardCategories.Sum(k => RequestsApi.Int(c, k))
                        : RequestsApi.Int(c, cat);
                    if (n > 0) label += "  " + n.ToString(CultureInfo.InvariantCulture);
                }
                btn.Content = label;
            }
        }

        private void BuildStatusFilterMenu()
        {
            StatusFilterMenu.Items.Clear();
            var flyoutStyle = Application.Current.Resources["SwFlyoutItem"] as Style;
            // The order here is the menu order. "all" and "open" use filter labels, the rest use
            // status labels.
            string[] statuses = ["all", "open", "new", "planned", "progress", "done", "rejected"];
            foreach (string s in statuses)
            {
                var item = new MenuFlyoutItem { Text = FilterLabel(s), Tag = s };
                if (flyoutStyle != null) item.Style = flyoutStyle;
                item.Click += (_, _) =>
                {
                    // Each choice sets the status, relabels the button, then reloads the list.
                    _status = s; StatusFilterText.Text = FilterLabel(s); OffsetSync(); LoadAsync();
                };
                StatusFilterMenu.Items.Add(item);
            }
        }

        private static RadioButton Seg(string group, string tag, string text)
        {
            var b = new RadioButton { GroupName = group, Tag = tag, Content = text };
            // The segment style is applied only if the app resources define it.
            if (Application.Current.Resources["SwSeg"] is Style st) b.Style = st;
            return b;
        }

        private void BuildComposeCategories()
        {
            ComposeCats.Children.Clear();
            foreach (string c in RequestsApi.BoardCategories)
            {
                string cat = c;
                var btn = Seg("ReqComposeCat", cat, CatLabel(cat));
                btn.Checked += (_, _) =>
                {
                    // Checked also fires when the same category is checked again; the guard skips
                    // the rebuild in that case.
                    if (cat == _composeCat) return; _composeCat = cat;
                    // Changing category rebuilds the catalog matches, re-checks the compose guard
                    // and refreshes the suggestions for the new category.
                    RebuildCatalog(); RefreshComposeGuard(); RefreshSimilarAsync();
                };
                ComposeCats.Children.Add(btn);
            }
        }
    }
}

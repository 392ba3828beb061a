/*
 * A support panel that shows one of three panes (chat, tickets or capabilities), depending on
 * which mode button is checked. While visible it stretches to fill the viewport of the nearest
 * ancestor ScrollViewer and turns off that viewer's vertical scrolling. Hiding the panel clears
 * the height and gives scrolling back. Becoming visible triggers at most one data refresh per
 * showing. A toggle strip mirrors the app-wide MCP server flag, and a syncing flag stops the
 * strip's own updates from starting or stopping the server again. Smaller helpers fill in the
 * account line, the daily-limit text from a JSON reply, and the offline banner.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using lanneren.Services.Mcp;

namespace lanneren.Views;

public sealed partial class SupportV : UserControl
{
    // Ustawiane przez hosta, gdy czat jest osadzony bez dopasowania do
    // viewportu strony i bez odswiezania ticketow.
    public bool ChatOnly { get; set; }

    // Pasek przelacznika serwera MCP w czacie.
    bool _mcpStripHooked, _mcpStripSyncing;

    void ChatMcpStrip_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control re-enters the tree, so the flag keeps
        // StateChanged from collecting duplicate handlers.
        if (!_mcpStripHooked)
        {
            _mcpStripHooked = true;
            // The sync is queued on this control's dispatcher because it writes to UI elements.
            McpHttpServer.StateChanged += () =>
                DispatcherQueue.TryEnqueue(SyncChatMcpStrip);
        }
        SyncChatMcpStrip();
    }

    void ChatMcpSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // While SyncChatMcpStrip sets IsOn, this handler returns early, so a programmatic update
        // cannot start or stop the server.
        if (_mcpStripSyncing || App.Current is not App app) return;
        bool on = ChatMcpSwitch.IsOn;
        app.McpServerEnabled = on;
        // Stores the choice as a setting as well as in the in-memory flag.
        app.SettingUse("McpServerEnabled", on);
        if (on) McpHttpServer.Start(); else McpHttpServer.Stop();
        // Re-reads the app flag so the hint text and icon colour match the new state.
        SyncChatMcpStrip();
    }

    void SyncChatMcpStrip()
    {
        // The named elements can be null if this runs before the XAML has created them.
        if (ChatMcpSwitch == null || ChatMcpHint == null) return;
        bool on = App.Current?.McpServerEnabled ?? false;
        _mcpStripSyncing = true;
        // The finally block clears the flag even if the IsOn assignment throws; otherwise every
        // later toggle would be ignored.
        try { ChatMcpSwitch.IsOn = on; } finally { _mcpStripSyncing = false; }
        string hint = LangExtension.Get(on ? "support_mcp_on" : "support_mcp_off");
        ChatMcpHint.Text = hint;
        ToolTipService.SetToolTip(ChatMcpStrip, hint);
        ChatMcpIcon.Foreground = (Brush)Application.Current.Resources[
            on ? "SwAccHiBrush" : "SwMutedBrush"];
    }

    bool _busy, _ticketClosed;
    bool _supportShown;          // wejscie 1 raz per pokazanie karty, nie per render
    int _ticketBusy;

    Border _guideCard;
    UIElement _thinkingRow, _quickRow;
    TextBlock _thinkLabel;
    Storyboard _dotsStory;
    DispatcherTimer _thinkTimer;
    int _thinkStep;
    CancellationTokenSource _sendPhase;

    ScrollViewer _hostScroll;
    bool _hostHooked;
    bool _pageScrollLocked;

    DispatcherTimer _replyWaitTimer;
    double _replyTotalMs;

    readonly SwApiClient _api = new();

    readonly Dictionary<string, Button> _ticketCards = new(StringComparer.Ordinal);
    string _openTicketId = "";

    string _threadStamp = "";
    string _guideStamp = "";

    string _captchaToken = "";

    DateTimeOffset _replyReadyUtc = DateTimeOffset.MinValue;

    readonly List<(bool user, string text)> _chatRows = new();

    public SupportV()
    {
        InitializeComponent();
        PaintCaps();
        // The host shows and hides the panel through Visibility rather than unloading it, so this
        // callback handles both cases.
        RegisterPropertyChangedCallback(
            UIElement.VisibilityProperty, (_, _) => OnSupportVisibility());
        // The first refresh comes from Loaded; OnSupportVisibility skips its refresh until
        // IsLoaded is true.
        Loaded += async (_, _) => await RefreshTicketsAndThreadAsync();
    }

    void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent, before the panes exist.
        if (ChatPane == null || TicketPane == null) return;
        bool tickets = ModeTicket?.IsChecked == true;
        bool caps = ModeCaps?.IsChecked == true;
        if (TicketPane != null) TicketPane.Visibility = tickets ? Visibility.Visible : Visibility.Collapsed;
        // Chat is the fallback pane whenever neither tickets nor caps is checked.
        if (ChatPane != null) ChatPane.Visibility = (!tickets && !caps) ? Visibility.Visible : Visibility.Collapsed;
        if (CapsPane != null) CapsPane.Visibility = caps ? Visibility.Visible : Visibility.Collapsed;
        ScheduleViewport();
        if (!tickets && !caps) ScrollChat();
    }

    // Ukrycie karty zwalnia wysokosc i przewijanie strony; pokazanie
    // dopasowuje viewport i raz odswieza tickety.
    void OnSupportVisibility()
    {
        if (Visibility != Visibility.Visible)
        {
            _supportShown = false;
            // Clearing the local value, rather than setting a number, lets layout size the control
            // again; Height reads as NaN afterwards.
            ClearValue(FrameworkElement.HeightProperty);
            ReleasePageScroll();
            return;
        }
        ScheduleViewport();
        // ChatOnly hosts never get the refresh; _supportShown is reset on hide, so each new
        // showing refreshes once.
        if (_supportShown || !IsLoaded || ChatOnly) return;
        _supportShown = true;
        _ = RefreshTicketsAndThreadAsync();
    }

    void ScheduleViewport()
    {
        // With a dispatcher, the viewport work waits for the queue so the layout change that
        // triggered it can finish first.
        if (DispatcherQueue == null) { ApplyViewport(); return; }
        DispatcherQueue.TryEnqueue(ApplyViewport);
    }

    void EnsureHostHook()
    {
        if (_hostHooked) return;
        ScrollViewer sv = FindHostScroll();
        if (sv == null) return;
        _hostHooked = true;
        _hostScroll = sv;
        // Keeps the panel's height in step with the host when the window resizes, but only while
        // the panel is visible.
        sv.SizeChanged += (_, _) =>
        {
            if (Visibility == Visibility.Visible) ApplyViewport();
        };
    }

    ScrollViewer FindHostScroll()
    {
        // The walk starts at the control itself and climbs the visual tree, returning the first
        // ScrollViewer found.
        for (DependencyObject d = this; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is ScrollViewer sv) return sv;
        return null;
    }

    // Karta wypelnia viewport strony-hosta, a przewijanie strony jest na
    // ten czas wylaczone.
    void ApplyViewport()
    {
        if (Visibility != Visibility.Visible || ChatOnly) return;
        EnsureHostHook();
        ScrollViewer sv = _hostScroll ?? FindHostScroll();
        if (sv == null) return;
        double vh = sv.ViewportHeight;
        // ViewportHeight can be zero before measurement; a value of 1 or less from both sources
        // means layout has not run yet.
        if (vh <= 1) vh = sv.ActualHeight;
        if (vh <= 1) return;
        // Example: a viewport of 800 with top margin 12 and bottom margin 8 gives a target of 780.
        double target = Math.Floor(vh - Margin.Top - Margin.Bottom);
        if (target < 0) target = 0;
        // The 0.5 tolerance skips sub-pixel rewrites that would only trigger another layout pass;
        // NaN means no height has been set yet.
        if (double.IsNaN(Height) || Math.Abs(Height - target) > 0.5)
            Height = target;
        // Przewijanie strony wraca dopiero po ukryciu karty (ReleasePageScroll).
        sv.VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled;
        sv.VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled;
        _pageScrollLocked = true;
    }

    void ReleasePageScroll()
    {
        // Only a lock placed by ApplyViewport is undone, so the host's scroll settings stay
        // untouched otherwise.
        if (!_pageScrollLocked) return;
        _pageScrollLocked = false;
        ScrollViewer sv = _hostScroll ?? FindHostScroll();
        if (sv == null) return;
        sv.VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled;
        sv.VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto;
    }

    void Discord_Click(object sender, RoutedEventArgs e) =>
        new Functions().OpenBrowserSafe("https://community.helpdesk.example",
            lanneren.Models.TrayUrlBrowserMode.ReuseTab, null);

    void CopyMail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dp = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            dp.SetText("contact@helpdesk.example");
            Clipboard.SetContent(dp);
            // Flush keeps the text on the clipboard after the app closes; a failure here does not
            // undo the copy.
            try { Clipboard.Flush(); } catch { }
            if (CopyMailButton != null) CopyMailButton.Content = LangExtension.Get("support_mail_copied");
        }
        catch { }
    }

    void PaintAccount()
    {
        string user = AccountName();
        if (string.IsNullOrWhiteSpace(user))
        {
            if (AccountLine != null) AccountLine.Visibility = Visibility.Collapsed;
            if (GuestLine != null) GuestLine.Visibility = Visibility.Visible;
            return;
        }

        if (GuestLine != null) GuestLine.Visibility = Visibility.Collapsed;
        if (AccountLine != null)
        {
            AccountLine.Visibility = Visibility.Visible;
            AccountLine.Text = string.Format(LangExtension.Get("support_account"), user);
        }
    }

    string AccountName()
    {
        // Najpierw zapisane dane logowania, potem nazwa uzytkownika aplikacji.
        string[] login = _api.GetLoginData();
        // An empty array, or a null first entry, counts as no stored login.
        string who = login.Length > 0 ? login[0] ?? "" : "";
        // When there is no stored login, the app-level username is used instead.
        if (string.IsNullOrWhiteSpace(who) && Application.Current is App app)
            who = app.username ?? "";
        return who.Trim();
    }

    string Locale()
    {
        // Any language code starting with "en", in any letter case, maps to English; everything
        // else, including null, falls back to "pl".
        if (Application.Current is App app)
            if ((app.language ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase))
                return "en";
        return "pl";
    }

    void PaintGuard(JsonElement root)
    {
        // A non-empty error code takes priority: its message replaces the limit text and the
        // counters are not read.
        if (root.TryGetProperty("error", out var er))
        {
            string code = er.GetString();
            if (!string.IsNullOrEmpty(code))
            {
                SetLimit(ErrorText(code));
                return;
            }
        }

        // A missing field counts as 0, and with a max of 0 the limit text stays as it was.
        // Example: dailyLimit 20 and remaining 7 pass 7 and 20 to the format string.
        int max = root.TryGetProperty("dailyLimit", out var a) ? a.GetInt32() : 0;
        int rem = root.TryGetProperty("remaining", out var b) ? b.GetInt32() : 0;
        if (max > 0) SetLimit(string.Format(LangExtension.Get("support_left"), rem, max));
    }

    void ShowOffline(bool on)
    {
        if (OfflineBanner != null) OfflineBanner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    void SetLimit(string text)
    {
        if (LimitText != null) LimitText.Text = text;
    }
}

/*
 * Builds favicon or letter icons for marks, fills the address bar's suggestion list from marks and
 * history, builds the pop-up mark list, and assembles the settings page. Suggest and
 * Address_QuerySubmitted share _suggestUrls, which maps each shown suggestion line back to its
 * bare URL. PaintSettings rebuilds the whole settings content on every call. CatButton calls it
 * again whenever a category is picked, so the layout and the current category (_settingsCat) are
 * always redrawn together. OpenSettings hides the start page and the active tab's view before
 * showing the panel, and Show(_active) returns to the tab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayWebCard : UserControl
{

    // <summary>마크 한 개의 아이콘 — 키운 파비콘, 없으면 첫 글자 원</summary>
    private static FrameworkElement MarkIcon(OverlayWebPrefs.Entry e, double size)
    {
        // A decoded favicon wins. IconImage returns null for a missing or broken icon, which drops
        // through to the letter circle.
        var img = IconImage(e.Icon);
        if (img != null) return new Image { Source = img, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        string host = Uri.TryCreate(e.Url, UriKind.Absolute, out var u) ? u.Host : e.Url;
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        // The circle is a Border with a radius of half its size. The letter is 0.6 of the size,
        // and an empty host shows "?".
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = Brush("SwAccSoftBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = host.Length > 0 ? host[..1].ToUpperInvariant() : "?",
                FontSize = size * 0.6,
                Foreground = Brush("SwAccBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// Decodes a base64 favicon into a bitmap. DecodePixelWidth 32 keeps the decoded image small
    /// whatever the stored size.
    /// </summary>
    private static ImageSource? IconImage(string? base64)
    {
        // A null or empty string returns before the try, so only real data is decoded.
        if (string.IsNullOrEmpty(base64)) return null;
        // Bad base64 or undecodable image bytes are swallowed and give null, so callers fall back
        // to the letter icon.
        try
        {
            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = 32 };
            bmp.SetSource(new MemoryStream(Convert.FromBase64String(base64)).AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Flips mute on the active tab only. PaintNav redraws the nav so the mute button matches the
    /// new state.
    /// </summary>
    private void ToggleMute()
    {
        var core = Active()?.View?.CoreWebView2;
        // With no active tab, or a WebView whose core isn't created yet, nothing happens.
        if (core == null) return;
        core.IsMuted = !core.IsMuted;
        PaintNav();
    }

    // ── 주소창 추천 ─────────────────────────────────────
    // <summary>URL이랑 제목으로 골라 준다 — 즐겨찾기가 먼저, 부족하면 기록</summary>
    private void Address_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing refreshes suggestions. Text set by choosing a suggestion or by code would
        // otherwise reopen the list.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        Suggest(sender.Text);
    }

    /// <summary>
    /// Matches the query against marks first and then history, and keeps the first eight distinct
    /// display lines.
    /// </summary>
    private void Suggest(string text)
    {
        // A null query counts as empty, and an empty query matches every entry, so the list shows
        // the first eight of the pool.
        string q = (text ?? "").Trim();
        // The map is rebuilt each call so a line from an earlier query can't resolve to a stale
        // URL.
        _suggestUrls.Clear();
        var pool = OverlayWebPrefs.AllMarks().Concat(OverlayWebPrefs.History());
        var lines = new List<string>();
        foreach (var e in pool)
        {
            // Case-insensitive substring match on either the URL or the title.
            if (q.Length > 0 && !e.Url.Contains(q, StringComparison.OrdinalIgnoreCase) && !e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            string line = (e.Title is { Length: > 0 } t && t != e.Url ? t + "  ·  " : "") + e.Url;
            // Deduplicates by display line, so the first entry wins and a mark beats an identical
            // history line. The loop stops once eight lines are collected.
            if (!_suggestUrls.ContainsKey(line)) { _suggestUrls[line] = e.Url; lines.Add(line); if (lines.Count >= 8) break; }
        }
        _address.ItemsSource = lines;
        // 포커스 안 잡혀 있는데도 목록이 뜨던 터라 입력 중일 때만
        _address.IsSuggestionListOpen = lines.Count > 0 && _address.FocusState != FocusState.Unfocused;
    }

    /// <summary>
    /// A chosen suggestion is looked up in _suggestUrls for its URL. Free text, or a pick not in
    /// the map, goes through OverlayWebPrefs.Resolve instead.
    /// </summary>
    private void Address_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // 고른 줄에서 URL만 떼어 간다 — "제목  ·  URL"째로 가면 주소 줄에 긴 줄이 그대로 박혔다
        string url = args.ChosenSuggestion is string pick && _suggestUrls.TryGetValue(pick, out var u)
            ? u
            : OverlayWebPrefs.Resolve(args.QueryText);
        // The list is closed before navigating so it doesn't stay open over the page.
        sender.IsSuggestionListOpen = false;
        Navigate(url);
    }


    // <summary>마크 목록을 팝업으로 — 한 줄에 한 개씩 세로로, 본체가 부모 밖을 그릴 수 없어 떼어 낸다</summary>
    private Flyout BuildListFlyout()
    {
        // A fixed 360-wide column that scrolls once it passes 460 high.
        var panel = new StackPanel { Spacing = 4, Width = 360 };
        var scroll = new ScrollViewer { Content = panel, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The presenter style gives the pop-up the app's popup background and a one-pixel line
        // border.
        var fStyle = new Style(typeof(FlyoutPresenter));
        fStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush("SwPopupBrush")));
        fStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("SwLineBrush")));
        fStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        var flyout = new Flyout { Content = scroll, FlyoutPresenterStyle = fStyle };
        // Rows are rebuilt on every opening, so marks added since the last time appear without
        // rebuilding the flyout.
        flyout.Opening += (_, _) =>
        {
            panel.Children.Clear();
            // The mark set is recomputed from the address anchor's current ActualHeight each time
            // the flyout opens.
            var marks = OverlayWebPrefs.ShortcutsAbove(_addrAnchor.ActualHeight);
            for (int i = 0; i < marks.Count; i++) panel.Children.Add(MarkRow(marks[i], i, marks.Count));
            // An empty result still shows a hint rather than a blank pop-up.
            if (panel.Children.Count == 0) panel.Children.Add(Hint(LangExtension.Get("overlay_web_bar_empty", "Nothing here yet")));
        };
        return flyout;
    }


    // ── 설정 ───────────────────────────────────────────
    private void ToggleSettings()
    {
        // A visible settings panel is closed by showing the active tab again. Otherwise the panel
        // opens.
        if (_settings.Visibility == Visibility.Visible) { Show(_active); return; }
        OpenSettings();
    }

    private void OpenSettings()
    {
        // Find is closed and the content painted before anything is shown, so the panel appears
        // already filled.
        CloseFind();
        PaintSettings();
        _start.Visibility = Visibility.Collapsed;
        var view = Active()?.View;
        // The active view is collapsed so the settings panel takes its place. Show(_active) brings
        // it back.
        if (view != null) view.Visibility = Visibility.Collapsed;
        _settings.Visibility = Visibility.Visible;
        PaintMedia();
        // The gear is drawn in accent and marked on, and PaintNav refreshes the rest of the nav.
        SetGlyph(_gear, "\uE713", Brush("SwAccBrush"));
        SetOn(_gear, true);
        PaintNav();
    }

    // <summary>창이 넓으면 옆표(카테고리 왼쪽 · 내용 오른쪽), 좁으면 위아래로</summary>
    // 오버레이 본체는 이 폭을 쓸 수 없다 — 오른쪽/아래가 잘림
    private bool SettingsSide => !_overlay && _settings.ActualWidth >= 760;

    private void PaintSettings()
    {
        // Header row: the title takes the star column and the close button sits in the auto
        // column.
        var root = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = LangExtension.Get("overlay_web_settings"), FontSize = 20, FontFamily = Res("SwFontSemiBold") as Microsoft.UI.Xaml.Media.FontFamily, Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
        var close = Icon("\uE711", "overlay_web_settings_close", (_, _) => Show(_active), 34, 16);
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        root.Children.Add(head);

        // The category sections are built into body. root points at body for the switch and is
        // restored to the header panel afterwards.
        var body = new StackPanel { Spacing = 12 };
        var parent = root;
        root = body;
        // Unknown category keys fall to default, which shows engine info and the key list.
        switch (_settingsCat)
        {
            case "look":
                // The look section is kept in a field so it can be reached after painting.
                _lookSection = Section("overlay_web_look", LookSection());
                root.Children.Add(_lookSection);
                // The bar has separate desktop (false) and overlay (true) switches. Each saves and
                // refreshes every view.
                root.Children.Add(Section("overlay_web_bar", Switch("overlay_web_bar_desktop", OverlayWebPrefs.ShowBar(false), on => { OverlayWebPrefs.SetBar(false, on); RefreshAll(); }),
                    Switch("overlay_web_bar_overlay", OverlayWebPrefs.ShowBar(true), on => { OverlayWebPrefs.SetBar(true, on); RefreshAll(); }),
                    Hint("overlay_web_bar_hint")));
                var home = new TextBox { Text = OverlayWebPrefs.Home, PlaceholderText = LangExtension.Get("overlay_web_home_hint"), MinWidth = SettingsWindow.ControlMinWidth };
                AutomationProperties.SetName(home, LangExtension.Get("overlay_web_home"));
                // Home is saved when the box loses focus, not on each keystroke.
                home.LostFocus += (_, _) => { OverlayWebPrefs.Home = home.Text; SaveMarks(() => Fill(true), "overlay_home", false); };
                // Enabled only when the active tab has a non-empty URL. With no active tab the
                // lifted comparison is false, so the button is disabled.
                var homeBtn = new Button { Content = LangExtension.Get("overlay_web_home_current"), Style = Res("SwGhostButton") as Style, IsEnabled = Active()?.Url.Length > 0 };
                homeBtn.Click += (_, _) => { OverlayWebPrefs.Home = Active()?.Url ?? ""; home.Text = OverlayWebPrefs.Home; SaveMarks(() => Fill(true), "overlay_home", false); };
                var homeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                homeRow.Children.Add(home);
                homeRow.Children.Add(homeBtn);
                root.Children.Add(Section("overlay_web_home", homeRow, Hint("overlay_web_home_note")));
                // The taskbar section appears only outside the overlay.
                if (!_overlay) root.Children.Add(Section("overlay_web_taskbar", TaskbarSection()));
                break;

            case "search":
                var engine = new ComboBox { MinWidth = 220 };
                AutomationProperties.SetName(engine, LangExtension.Get("overlay_web_engine"));
                foreach (var (_, lb, _) in OverlayWebPrefs.Engines) engine.Items.Add(lb);
                // A stored engine id that isn't in Engines gives -1, leaving nothing selected.
                engine.SelectedIndex = Array.FindIndex(OverlayWebPrefs.Engines, x => x.id == OverlayWebPrefs.Engine);
                // The clamp maps an index of -1 to the first engine, so the saved id is always a
                // listed one.
                engine.SelectionChanged += (_, _) => { OverlayWebPrefs.Engine = OverlayWebPrefs.Engines[Math.Clamp(engine.SelectedIndex, 0, OverlayWebPrefs.Engines.Length - 1)].id; SaveMarks(() => Fill(true), "overlay_engine", false); };
                root.Children.Add(Section("overlay_web_engine", engine));
                break;

            case "marks":
            {
                var mList = new StackPanel { Spacing = 2 };
                var marks = OverlayWebPrefs.Marks();
                // Folders and marks get different rows. Each row is given its index and the total,
                // presumably for ordering controls.
                for (int i = 0; i < marks.Count; i++) mList.Children.Add(marks[i].IsFolder ? FolderRow(marks[i], i, marks.Count) : MarkRow(marks[i], i, marks.Count));
                if (mList.Children.Count == 0) mList.Children.Add(Hint("overlay_web_bar_empty"));
                root.Children.Add(Section("overlay_web_marks", mList));
                _importSection = Section("overlay_web_import", ImportSection());
                root.Children.Add(_importSection);
                break;
            }

            case "perf":
                // 성능 모드가 즐겨찾기에 묻혀 못 찾는다는 피드백 — 이 세 메뉴는 성능 쪽으로
                root.Children.Add(Section("overlay_web_perf", PerfSection()));
                // 게임할 때만 — 오버레이가 있어도 슬립에 들지 않고, GPU는 오버레이에서 내림
                root.Children.Add(Section("overlay_web_game",
                    Hint("overlay_web_game_settings_lead"),
                    Switch("overlay_web_game_awake", OverlayWebPrefs.GameAwake, on => OverlayWebPrefs.GameAwake = on),
                    Switch("overlay_web_game_gpu", OverlayWebPrefs.GameGpu, on => OverlayWebPrefs.GameGpu = on),
                    Hint("overlay_web_game_settings_hint")));
                root.Children.Add(Section("overlay_web_fps", FpsSection()));
                root.Children.Add(Section("overlay_web_pip_head",
                    Switch("overlay_web_pip_through", OverlayWebPrefs.PipClickThrough, on => { OverlayWebPrefs.PipClickThrough = on; PipClickThrough(); }),
                    Hint("overlay_web_pip_through_hint")));
                break;

            case "ext":
                _extSection = Section("overlay_web_ext", ExtSection());
                root.Children.Add(_extSection);
                break;

            case "default":
                root.Children.Add(Section("overlay_web_default", DefaultSection()));
                break;

            case "downloads":
                root.Children.Add(Section("overlay_web_downloads", DownloadFolderRow(),
                    Switch("overlay_web_fast_dl", OverlayWebPrefs.FastDownload, on => OverlayWebPrefs.FastDownload = on),
                    Hint("overlay_web_fast_dl_hint")));
                break;

            case "privacy":
                // Each Wipe clears its own data kinds: history, all site data, autofill with saved
                // passwords, or the whole profile.
                _privacySection = Section("overlay_web_privacy", Hint("overlay_web_privacy_hint"),
                    Wipe("overlay_web_history_clear", CoreWebView2BrowsingDataKinds.BrowsingHistory, noticeOnly: true),
                    Wipe("overlay_web_clear_cookies", CoreWebView2BrowsingDataKinds.AllSite),
                    Wipe("overlay_web_clear_passwords", CoreWebView2BrowsingDataKinds.GeneralAutofill | CoreWebView2BrowsingDataKinds.PasswordAutosave),
                    Wipe("overlay_web_clear_all", CoreWebView2BrowsingDataKinds.AllProfile, noticeOnly: true));
                root.Children.Add(_privacySection);
                root.Children.Add(Section("overlay_web_site", SitePermSection()));
                // The array order defines both the combo index and the stored mode string, so the
                // two must stay in step.
                string[] lockModes = ["ask", "allow", "block"];
                var lockBox = new ComboBox { MinWidth = SettingsWindow.ControlMinWidth };
                AutomationProperties.SetName(lockBox, LangExtension.Get("overlay_web_lock"));
                AutomationProperties.SetAutomationId(lockBox, "WebLockMode");
                foreach (var m in lockModes) lockBox.Items.Add(LangExtension.Get("overlay_web_lock_mode_" + m));
                // A stored mode not in the list gives -1 and no selection.
                lockBox.SelectedIndex = Array.IndexOf(lockModes, OverlayWebPrefs.LockMode);
                lockBox.SelectionChanged += (_, _) =>
                {
                    var mode = lockModes[Math.Clamp(lockBox.SelectedIndex, 0, lockModes.Length - 1)];
                    // Re-selecting the current mode is ignored, so locks aren't reapplied for no
                    // change.
                    if (mode == OverlayWebPrefs.LockMode) return;
                    OverlayWebPrefs.LockMode = mode;
                    // 바꾸자마자 적용 — 지금 보던 사이트가 그 자리에서 잠긴다
                    _lockNonce++;
                    foreach (var t in _tabs) if (t.View?.CoreWebView2 != null) ApplyLock(t);
                };
                // The count is read once while painting. The button's label and enabled state
                // refresh only on the next paint.
                int n = OverlayWebPrefs.LockSiteCount;
                var forget = new Button { Content = string.Format(LangExtension.Get("overlay_web_lock_forget", "Forget site permissions ({0})"), n), Style = Res("SwGhostButton") as Style, IsEnabled = n > 0 };
                // Permissions are cleared through the active tab's core when it exists.
                // Show(_active) then leaves settings either way.
                forget.Click += async (_, _) => { if (_tabs[_active].View?.CoreWebView2 != null) await ClearSitePerms(_tabs[_active].View!.CoreWebView2); Show(_active); };
                root.Children.Add(Section("overlay_web_lock", lockBox, Hint("overlay_web_lock_settings_hint"), forget));
                break;
            default:
                root.Children.Add(Section("overlay_web_engine_info", Hint("overlay_web_engine_info_hint")));
                root.Children.Add(Section("overlay_web_keys", Hint("overlay_web_keys_list")));
                break;
        }

        root = parent;
        // The layout choice is recorded from the current width as this paint decides it.
        _settingsSide = SettingsSide;
        if (_settingsSide)
        {
            // Wide layout: a 250-pixel column of category buttons on the left, with body filling
            // the rest.
            var wide = new Grid { ColumnSpacing = 24 };
            wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cats = new StackPanel { Spacing = 2 };
            foreach (var (k, g, l) in SettingsCats) cats.Children.Add(CatButton(k, g, l, true));
            wide.Children.Add(cats);
            Grid.SetColumn(body, 1);
            wide.Children.Add(body);
            root.Children.Add(wide);
        }
        else
        {
            // Narrow layout: category pills wrap above the body.
            var tight = new WrapPanel();
            foreach (var (k, g, l) in SettingsCats) tight.Children.Add(CatButton(k, g, l, false));
            root.Children.Add(tight);
            root.Children.Add(body);
        }
        _settings.Content = root;
        // The fit limit is 1020 for the side layout and 680 for the stacked one.
        Fit(_settings, _settingsSide ? 1020 : 680);
    }

    // <summary>카테고리 칸 — 옆표면 선택한 줄에서 채움으로, 위아래면 줄(pill)에서 채움으로</summary>
    private Button CatButton(string key, string glyph, string textKey, bool side)
    {
        // The button for the current category is drawn in accent with a soft fill. The others are
        // muted on a transparent background.
        bool on = key == _settingsCat;
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        inner.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = Brush(on ? "SwAccBrush" : "SwMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        inner.Children.Add(new TextBlock { Text = LangExtension.Get(textKey), FontSize = 13.5, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(on ? "SwAccBrush" : "SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
        // Side buttons stretch across the column. Stacked pills hug their content with a gap to
        // the right and below.
        var b = new Button
        {
            Content = inner,
            Style = NavStyle(),
            HorizontalAlignment = side ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = side ? new Thickness(14, 9, 14, 9) : new Thickness(12, 6, 12, 6),
            Margin = side ? new Thickness(0) : new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(side ? 20 : 16),
            Background = on ? Brush("SwAccSoftBrush") : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        AutomationProperties.SetName(b, LangExtension.Get(textKey));
        AutomationProperties.SetAutomationId(b, "WebSettingsCat_" + key);
        // Picking a category stores its key and repaints the whole settings page, including every
        // category button.
        b.Click += (_, _) => { _settingsCat = key; PaintSettings(); b.Focus(FocusState.Programmatic); };
        return b;
    }
}

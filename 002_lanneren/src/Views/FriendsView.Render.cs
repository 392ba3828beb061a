/*
 * Builds the friends page from the latest FriendsSync snapshot: OnLoaded subscribes to the sync,
 * bio-share and plan-invite change events, and each event queues Render on the UI thread. Render
 * picks the logged-out, banned or main panel and then redraws each section from the same snapshot.
 * Picking a side-list row fills the selected-friend card, whose action buttons are rebuilt on
 * every render and whose body loads only when the selected pid changes. The single banner is
 * shared by sync-status messages and short action notices; a notice holds the banner for a few
 * seconds, and status updates are ignored until it expires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class FriendsView : UserControl
{
	/// <summary>
	/// Pid of a friend whose card should open on the next render. It is consumed only once a
	/// non-stale snapshot arrives.
	/// </summary>
	internal static string? PendingCardPid { get; set; }

	private string _sideFilter = "";
	private string _meState = "online";
	private string _meGame = "";
	private List<ShareItem> _shares = new List<ShareItem>();
	/// <summary>
	/// Starts at -1 so the first Render always loads shares. After that, shares reload only when
	/// the snapshot's SharesNew value differs from this one.
	/// </summary>
	private int _sharesLoadedFor = -1;
	/// <summary>
	/// While UtcNow is before this time, ShowBanner and HideBanner leave the banner alone so an
	/// action notice stays readable.
	/// </summary>
	private DateTime _noticeUntil = DateTime.MinValue;

	public FriendsView()
	{
		InitializeComponent();
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	private static App? AppNow => Application.Current as App;

	private void MainPanel_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// wąskie okno: prawa kolumna schodzi pod lewą
		bool stacked = e.NewSize.Width > 0 && e.NewSize.Width < MainPanelStackWidth;
		// Only a change between stacked and side-by-side rebuilds the layout. A width of 0 counts
		// as not stacked.
		if (stacked == _stacked) return;
		_stacked = stacked;
		MainLeftCol.Width = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
		MainPanel.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
		MainPanel.ColumnSpacing = stacked ? 0 : 16;
		MainPanel.RowSpacing = stacked ? 14 : 0;
		Grid.SetRow(MainRight, stacked ? 1 : 0);
		Grid.SetColumn(MainRight, stacked ? 0 : 1);
	}

	private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Unsubscribed again in OnUnloaded. Without that, a reloaded view would receive each event
		// twice.
		FriendsSync.Changed += OnSyncChanged;
		FriendsBios.ShareChanged += OnSyncChanged;
		FriendsPlanInvite.Changed += OnSyncChanged;
		// Plan data is fetched before the first Render so plan chips can appear in the rows.
		FriendsPlanInvite.Prefetch();
		FriendsSync.Start();
		FriendsSync.RequestNow();
		StartSocial();
		Render();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		FriendsSync.Changed -= OnSyncChanged;
		FriendsPlanInvite.Changed -= OnSyncChanged;
		FriendsBios.ShareChanged -= OnSyncChanged;
		StopSocial();
	}

	private void OnSyncChanged()
	{
		FriendsPlanInvite.Prefetch();
		// Change events can be raised off the UI thread, so Render is queued on this view's
		// dispatcher instead of being called directly.
		if (DispatcherQueue is not null) DispatcherQueue.TryEnqueue(Render);
	}

	private void Render()
	{
		// The finally block clears this flag on every exit path, including the early returns for
		// logged-out and no-snapshot states.
		_rendering = true;
		try
		{
			App? app = AppNow;
			bool loggedIn = app is not null && app.IsLoggedIn;
			FriendsSnapshot? snap = FriendsSync.Current;
			string status = FriendsSync.Status;
			LoggedOutPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
			// A ban is shown if either the sync status or the snapshot's own flag says so. In that
			// case showMain is false, even when a snapshot exists.
			BannedPanel.Visibility = loggedIn && (status == "banned" || snap?.Me.Banned == true) ? Visibility.Visible : Visibility.Collapsed;
			bool showMain = loggedIn && snap is not null && BannedPanel.Visibility != Visibility.Visible;
			MainPanel.Visibility = showMain ? Visibility.Visible : Visibility.Collapsed;
			WebButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
			RefreshButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
			if (!loggedIn)
			{
				HideBanner();
				return;
			}
			if (snap is null)
			{
				// With no snapshot yet, "unavailable" and "auth" show the error text and any other
				// status shows the loading text.
				ShowBanner(status == "unavailable" || status == "auth"
					? L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę.")
					: L("friends_loading", "Wczytuję znajomych…"));
				return;
			}
			if (status == "unavailable" || snap.Stale) ShowBanner(L("friends_stale", "Dane mogą być nieaktualne - nie ma połączenia z serwerem."));
			else HideBanner();
			RenderProfile(snap);
			RenderIncoming(snap);
			RenderFriends(snap);
			RenderSocial(snap);
			RenderOutgoing(snap);
			RenderBlocked(snap);
			RenderPrivacy(snap);
			// A load that is still running is not awaited. Until the new shares arrive, nothing is
			// drawn from the old list.
			if (snap.SharesNew != _sharesLoadedFor) _ = LoadSharesAsync(snap.SharesNew);
			else RenderShares();
			string? pid = PendingCardPid;
			// A stale snapshot may not list the friend yet, so the pending pid is kept until fresh
			// data arrives. If the friend is not in fresh data, the pid is still dropped.
			if (pid is not null && !snap.Stale)
			{
				PendingCardPid = null;
				FriendEntry? friend = snap.Friends.FirstOrDefault(x => x.Pid == pid);
				if (friend is not null)
				{
					var dq = DispatcherQueue;
					if (dq is null) return;
					// Selection is queued behind the current render, so the side list is already
					// built when SelectFriend redraws it.
					dq.TryEnqueue(() => SelectFriend(friend.Pid));
				}
			}
		}
		finally
		{
			_rendering = false;
		}
	}

	private void ShowBanner(string text)
	{
		if (DateTime.UtcNow < _noticeUntil) return;
		SetBannerLook(false);
		BannerText.Text = text;
		Banner.Visibility = Visibility.Visible;
	}

	private void HideBanner()
	{
		if (DateTime.UtcNow < _noticeUntil) return;
		Banner.Visibility = Visibility.Collapsed;
	}

	private void ShowNotice(string text, bool ok)
	{
		// Cleared first so that SetBannerLook and the text apply even while an older notice is
		// still holding the banner.
		_noticeUntil = DateTime.MinValue;
		SetBannerLook(ok);
		BannerText.Text = (ok ? "✓  " : "") + text;
		Banner.Visibility = Visibility.Visible;
		// A success notice holds for 6 seconds and a failure holds for 10.
		TimeSpan hold = TimeSpan.FromSeconds(ok ? 6 : 10);
		_noticeUntil = DateTime.UtcNow + hold;
		// One timer is reused. Removing the Tick handler before adding it keeps NoticeExpired
		// attached only once, however many notices are shown.
		if (_noticeTimer is null) _noticeTimer = DispatcherQueue.CreateTimer();
		_noticeTimer.Stop();
		_noticeTimer.Interval = hold;
		_noticeTimer.IsRepeating = false;
		_noticeTimer.Tick -= NoticeExpired;
		_noticeTimer.Tick += NoticeExpired;
		_noticeTimer.Start();
	}

	private void NoticeExpired(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
	{
		_noticeUntil = DateTime.MinValue;
		Banner.Visibility = Visibility.Collapsed;
		// Redraws so the sync-status banner, which was suppressed during the notice, comes back if
		// it still applies.
		Render();
	}

	private void SetBannerLook(bool ok)
	{
		Banner.Background = (Brush)Application.Current.Resources[ok ? "SwAccSoftBrush" : "SwWarnSoftBrush"];
		Banner.BorderBrush = (Brush)Application.Current.Resources[ok ? "SwAccBrush" : "SwWarnBrush"];
	}

	// kafelek z listy bocznej
	private UIElement SideRow(FriendEntry f, string sub, bool showGame)
	{
		var state = f.State;
		var (_, stateBrush) = FriendsListWindow.StateText(state, null);
		// These three states draw the row at full opacity. Every other state is dimmed to 0.6.
		bool online = state is "ingame" or "online" or "tray";
		var selected = f.Pid == _selectedPid;
		var nick = Nick(f.Nick);
		var prof = FriendsProfiles.Of(f.Pid);
		if (!string.IsNullOrWhiteSpace(prof?.Status))
			sub = f.State == "ingame" && showGame ? sub + " · " + prof.Status : prof.Status;
		var idle = selected
			? SwRes("SwCardHiBrush") ?? new SolidColorBrush(Colors.Transparent)
			: new SolidColorBrush(Colors.Transparent);
		var row = new Grid
		{
			Padding = new Thickness(showGame ? 12 : 22, 5, 12, 5),
			Margin = new Thickness(6, 0, 6, 0),
			ColumnSpacing = 10,
			CornerRadius = (CornerRadius)Application.Current.Resources["SwRadiusS"],
			Background = idle,
			Opacity = online ? 1 : 0.6,
		};
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		if (showGame)
		{
			// ikona gry przed awatarem
			UIElement gameIc = state == "ingame" && !string.IsNullOrWhiteSpace(f.Game)
				? FriendsListWindow.GameIcon(FriendsGameCatalog.Find(f.Game), 18)
				: new Border { Width = 18, Height = 18 };
			row.Children.Add(gameIc);
		}
		var av = FriendAvatar.Build(nick, stateBrush, 34, f.Pid, prof?.Avatar);
		Grid.SetColumn(av, 1);
		row.Children.Add(av);
		var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
		var nickRow = new WrapPanel { Orientation = Orientation.Horizontal };
		nickRow.Children.Add(new TextBlock
		{
			Text = nick,
			Foreground = SwRes(state == "ingame" ? "SwAccHiBrush" : "SwFgBrush"),
			FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
			FontSize = 13,
			// ucinamy nick żeby odznaki zawsze mieściły się w panelu
			TextTrimming = TextTrimming.CharacterEllipsis,
			MaxWidth = 170,
		});
		FriendBadges.AddTo(nickRow, f.Verified, f.Og, 15);
		if (f.Pro) nickRow.Children.Add(new Border
		{
			Style = (Style)Application.Current.Resources["SwBadgePro"],
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock { Text = "PRO", Style = (Style)Application.Current.Resources["SwBadgeProText"] },
		});
		// po czym gracie
		var plan = FriendsPlanInvite.PlanFor(f.Pid);
		if (plan is not null) nickRow.Children.Add(FriendsPlanInvite.Chip(plan));
		// One margin is set for every chip in the nick row, covering the nick, the badges, PRO and
		// the plan chip.
		foreach (UIElement uel in nickRow.Children)
			if (uel is FrameworkElement bfe) bfe.Margin = new Thickness(0, 1, 6, 1);
		stack.Children.Add(nickRow);
		stack.Children.Add(new TextBlock { Text = sub, Foreground = stateBrush, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
		Grid.SetColumn(stack, 2);
		row.Children.Add(stack);
		var hover = SwRes("SwRowBrush") ?? new SolidColorBrush(Colors.Transparent);
		// The selected flag is captured when the row is built. Hover never overrides the
		// highlight, and a new selection rebuilds the rows through RenderSideList.
		row.PointerEntered += (_, _) => { if (!selected) row.Background = hover; };
		row.PointerExited += (_, _) => { if (!selected) row.Background = idle; };
		UiCursor.Hand(row);
		row.Tapped += (_, _) => SelectFriend(f.Pid);
		row.DoubleTapped += (_, _) =>
		{
			// Opens the friend's public card in the default browser. Any failure to launch is
			// ignored.
			try { Process.Start(new ProcessStartInfo("https://lanneren.com/card/" + Uri.EscapeDataString(f.Pid)) { UseShellExecute = true }); }
			catch { }
		};
		return row;
	}

        private void SideSearch_TextChanged(object sender, TextChangedEventArgs e)
	{
		// A null text is treated as empty, and whitespace is trimmed. Only the side list is
		// redrawn, from the current snapshot.
		_sideFilter = (SideSearch.Text ?? "").Trim();
		FriendsSnapshot? snap = FriendsSync.Current;
		if (snap is not null) RenderSideList(snap);
	}

	private void SideTray_Click(object sender, RoutedEventArgs e) => FriendsListWindow.ShowOrFocus();

	// wybrany znajomy: pełna karta (awatar, status, akcje)
	private void SelectFriend(string pid)
	{
		_selectedPid = pid;
                // Cleared so RenderSelected reloads the body even when the same friend is picked
                // again.
                _selectedBodyFor = null;
		FriendsSnapshot? snap = FriendsSync.Current;
		if (snap is not null)
		{
			RenderSideList(snap);
			RenderSelected(snap);
		}
		// In the stacked layout the card sits below the list. It is scrolled into view at low
		// priority so the scroll runs after layout has updated.
		if (_stacked == true)
			DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
				SelectedCard.StartBringIntoView());
	}

	private void SelClose_Click(object sender, RoutedEventArgs e)
	{
		_selectedPid = null;
                _selectedBodyFor = null;
		SelectedCard.Visibility = Visibility.Collapsed;
		FriendsSnapshot? snap = FriendsSync.Current;
		if (snap is not null) RenderSideList(snap);
	}

	private void RenderSelected(FriendsSnapshot snap)
	{
		// Looked up by pid on every render, so a refreshed snapshot updates the card's state, game
		// and badges.
		FriendEntry? f = _selectedPid is null ? null : snap.Friends.FirstOrDefault(x => x.Pid == _selectedPid);
		if (f is null)
		{
			// znikł (usunięty z listy) albo jeszcze nic nie wskazano - nieaktualny sync nie rusza wyboru
			if (_selectedPid is not null && !snap.Stale) _selectedPid = null;
			SelectedCard.Visibility = Visibility.Collapsed;
			return;
		}
		SelectedCard.Visibility = Visibility.Visible;
		var nick = Nick(f.Nick);
		var (stateText, stateBrush) = FriendsListWindow.StateText(f.State, null);
		var prof = FriendsProfiles.Of(f.Pid);
		SelNick.Text = nick;
		// nick + te same odznaki co w kafelkach + PRO
		while (SelNickRow.Children.Count > 1) SelNickRow.Children.RemoveAt(1);
		FriendBadges.AddTo(SelNickRow, f.Verified, f.Og, 18);
		if (f.Pro) SelNickRow.Children.Add(new Border
		{
			Style = (Style)Application.Current.Resources["SwBadgePro"],
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock { Text = "PRO", Style = (Style)Application.Current.Resources["SwBadgeProText"] },
		});
		var selPlan = FriendsPlanInvite.PlanFor(f.Pid);
		if (selPlan is not null) SelNickRow.Children.Add(FriendsPlanInvite.Chip(selPlan)); // po czym gracie
		SelState.Text = stateText;
                SelState.Foreground = stateBrush;
                SelAvatar.Children.Clear();
                SelAvatar.Children.Add(FriendAvatar.Build(nick, stateBrush, 76, f.Pid, prof?.Avatar));
		if (f.State == "ingame" && !string.IsNullOrWhiteSpace(f.Game))
		{
			var gi = FriendsGameCatalog.Find(f.Game);
			SelGame.Text = gi.Name;
			SelGameIcon.Children.Clear();
			SelGameIcon.Children.Add(FriendsListWindow.GameIcon(gi, 20));
			SelGameRow.Visibility = Visibility.Visible;
		}
		else
		{
			SelGameRow.Visibility = Visibility.Collapsed;
		}
		// The custom status is shown in „ ” quotes. When there is no status, the box is collapsed
		// and its text is emptied.
		SelCustom.Text = string.IsNullOrWhiteSpace(prof?.Status) ? "" : "„" + prof!.Status + "”";
		SelCustomBox.Visibility = string.IsNullOrWhiteSpace(prof?.Status) ? Visibility.Collapsed : Visibility.Visible;
		// akcje: czat (wkrótce) / wyślij (udostępnij…) / pełna karta / Więcej (usuń, zablokuj, zgłoś)
		SelActions.Children.Clear();
		var chatBtn = Button(L("friendsview_chat", "Czat"), accent: false, enabled: true, click: null,
			glyph: "\uE8BD", tip: L("friendsview_chat_soon_tip", "Czat ze znajomymi - wkrótce"));
		SelActions.Children.Add(chatBtn);
		var sendBtn = Button(L("friends_send", "Wyślij…"), accent: false, enabled: true, click: null, glyph: "\uE724");
		sendBtn.Flyout = BuildSendMenu(f);
		SelActions.Children.Add(sendBtn);
		SelActions.Children.Add(Button(L("friendsview_card_window", "Pełna karta"), false, true, async () =>
		{
			try { Process.Start(new ProcessStartInfo("https://lanneren.com/card/" + Uri.EscapeDataString(f.Pid)) { UseShellExecute = true }); }
			catch { }
			await System.Threading.Tasks.Task.CompletedTask;
		}, glyph: "\uE77B"));
		var moreBtn = Button("", false, enabled: true, click: null, glyph: "\uE712", tip: L("friends_more", "Więcej"));
		var more = new MenuFlyout();
		var del = new MenuFlyoutItem { Text = L("friends_remove", "Usuń ze znajomych") };
		// Confirmed as in the list rows' menu; the notice follows the server's answer.
		del.Click += async (_, _) => await ConfirmThenAsync(L("friends_remove_confirm", "Usunąć tę osobę ze znajomych?"), L("friends_remove", "Usuń"), async () =>
		{
			// A sync is requested whether or not the removal succeeded. The account push happens
			// only after success.
			bool ok = await App.FriendsClient.RemoveAsync(f.Pid);
			FriendsSync.RequestNow();
			if (ok) App.AccountSync?.PushIfLoggedIn();
			ShowNotice(ok ? L("friends_removed", "Znajomy usunięty. Twoja strona zaktualizuje się wkrótce.") : L("friends_err", "Nie udało się."), ok);
		});
		more.Items.Add(del);
		var blk = new MenuFlyoutItem { Text = L("friends_block", "Zablokuj") };
		blk.Click += async (_, _) => await ConfirmThenAsync(L("friends_block_confirm", "Zablokować tę osobę? Nie będzie mogła wysyłać Ci zaproszeń."), L("friends_block", "Zablokuj"), async () =>
		{
			bool ok = await App.FriendsClient.BlockAsync(f.Pid);
			ShowNotice(ok ? L("flap_done", "Zakończono.") : L("friends_err", "Nie udało się."), ok);
		});
		more.Items.Add(blk);
		var rep = new MenuFlyoutItem { Text = L("friends_report", "Zgłoś") };
		rep.Click += async (_, _) => await ReportAsync(f.Pid, null);
		more.Items.Add(rep);
		var plan = FriendsPlanInvite.BuildItem(f, (note, ok) => ShowNotice(note, ok));
		// Inserted at index 0 so the plan item comes before remove, block and report. Opening
		// refreshes its state for this pid each time the menu opens.
		more.Items.Insert(0, plan);
		more.Opening += (_, _) => FriendsPlanInvite.Sync(plan, f.Pid);
		moreBtn.Flyout = more;
		SelActions.Children.Add(moreBtn);
		// The body is loaded only when the selected pid changes. Ordinary re-renders keep the
		// content already loaded.
		if (_selectedBodyFor != f.Pid)
		{
			_selectedBodyFor = f.Pid;
			SelBody.Content = new TextBlock { Text = L("friends_loading", "Wczytuję…"), Foreground = SwRes("SwMutedBrush"), FontSize = 13 };
			_ = LoadSelectedBodyAsync(f);
		}
	}

        private void RenderProfile(FriendsSnapshot snap)
	{
		NickNeeded.Visibility = snap.Me.NeedsNick ? Visibility.Visible : Visibility.Collapsed;
		// While the nick box has focus, the snapshot value is not written into it, so text the
		// user is typing is not overwritten.
		if (NickBox.FocusState == FocusState.Unfocused) NickBox.Text = snap.Me.Nick ?? "";
		NickHint.Text = snap.Me.NeedsNick
			? L("friends_nick_hint", "3-24 znaki: litery, cyfry, _ . - Zmiana raz na 30 dni.")
			: (NickCooldownText(snap.Me.NickNextAt) ?? L("friends_nick_can_change", "Możesz zmienić nick teraz. Po zmianie kolejna będzie możliwa za 30 dni."));
		CodeText.Text = snap.Me.Code;
		// Adding friends stays disabled until a nick has been set.
		AddBox.IsEnabled = !snap.Me.NeedsNick;
		AddButton.IsEnabled = !snap.Me.NeedsNick;
	}

	internal static string? NickCooldownText(DateTime? nextUtc)
	{
		// Returns null when there is no date or the date has already passed. The caller then shows
		// the "can change now" hint.
		if (nextUtc is not DateTime next) return null;
		TimeSpan left = next - DateTime.UtcNow;
		if (left <= TimeSpan.Zero) return null;
		DateTime local = next.ToLocalTime();
		// Under a day left, only the local clock time is shown, e.g. "(18:40)".
		if (left < TimeSpan.FromDays(1))
			return string.Format(L("friends_nick_next_today", "Kolejna zmiana nicku możliwa za mniej niż dobę ({0})."), local.ToString("t"));
		// Days are rounded up. For example, 2.3 days left gives Ceiling(2.3) = 3, so the text says
		// 3 days.
		int days = (int)Math.Ceiling(left.TotalDays);
		return string.Format(L("friends_nick_next", "Kolejna zmiana nicku możliwa za {0} dni ({1}). Samą wielkość liter możesz zmienić zawsze."), days, local.ToString("d"));
	}

            private void RenderPrivacy(FriendsSnapshot snap)
	{
		// odhaczone = pokazuję; wszystko OFF = znajomy widzi tylko nick/ikonę
		foreach (CheckBox cb in new[] { PrivHw, PrivFps, PrivGame, PrivTweaks, PrivFind, PrivNoInvites })
		{
			// Each checkbox Tag holds the privacy bit it controls. The box is checked when that
			// bit is set in the mask.
			int bit = int.Parse((string)cb.Tag);
			cb.IsChecked = (snap.Me.Privacy & bit) != 0;
		}
		// A Share value of 0 or more is used as the answer, with 1 meaning shared. A negative
		// value falls back to privacy bit 1 in the snapshot.
		PrivBios.IsChecked = FriendsBios.Share >= 0 ? FriendsBios.Share == 1 : (snap.Me.Privacy & 1) != 0;
		PrivBiosPawn.Visibility = PawnIoInstaller.IsInstalled() ? Visibility.Collapsed : Visibility.Visible;
		// The share refresh is requested once, on the first privacy render, not on every Render.
		if (!_biosShareAsked)
		{
			_biosShareAsked = true;
			_ = FriendsBios.RefreshShareAsync();
		}
	}

}

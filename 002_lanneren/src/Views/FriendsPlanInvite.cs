/*
 * Caches the user's shared-plan state from the friends service and uses it to build three UI
 * pieces: a plan chip for member rows, a menu item that opens an invite dialog, and accept/decline
 * buttons under plan-invite notifications. Prefetch starts LoadAsync at most once per 60-second
 * window. LoadAsync replaces the shared snapshot in one assignment and raises Changed when it
 * differs. Readers copy the snapshot into a local before use, so each call works on one consistent
 * state. A successful invite expires the timestamp and prefetches again so the seat count
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using Windows.UI;

namespace lanneren.Views;

// Dzielenie Pro z własnym planem: wysłanie zaproszenia (friends_plan_add),
// odebranie zaproszenia w dzwoneczku (Kind staff_message, invite plan) i
// chip z nazwą planu przy wierszu członka tego planu.
internal static class FriendsPlanInvite
{
	/// <summary>
	/// Immutable snapshot of one friends_plan_info reply; Pids decides who gets the invite menu
	/// item, Members decides who gets the chip, and both sets use ordinal comparison.
	/// </summary>
	private sealed record Info(string Plan, int Free, HashSet<string> Pids, HashSet<string> Members);

	/// <summary>
	/// Null when the service failed or returned no plan; every reader then hides its plan UI.
	/// </summary>
	private static Info _info;
	/// <summary>
	/// Time the last load finished, not when it started; MinValue makes the next Prefetch reload.
	/// </summary>
	private static DateTime _at = DateTime.MinValue;
	private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);
	private static Task _loading;

	private static string L(string key, string fallback) => Core.LangExtension.Get(key, fallback);

	public static event Action Changed;

	public static void Prefetch()
	{
		// Nothing is fetched within 60 seconds of the last finished load: at 45 s this returns, at
		// 61 s it goes on.
		if (DateTime.UtcNow - _at < Ttl) return;
		Task t = _loading;
		// Keeps a second request from starting while one is still running.
		if (t != null && !t.IsCompleted) return;
		_loading = LoadAsync();
	}

	private static async Task LoadAsync()
	{
		FriendsResult r = await FriendsApi.CallAsync("friends_plan_info");
		// Stamped on failure too, so a failing service is only retried after the TTL.
		_at = DateTime.UtcNow;
		Info old = _info;
		if (!r.Ok)
		{
			_info = null;
			// Fires only if there was a snapshot to hide; repeated failures stay silent.
			if (old != null) Changed?.Invoke();
			return;
		}
		string plan = r.Root.TryGetProperty("plan", out JsonElement p) && p.ValueKind == JsonValueKind.String
			? p.GetString()
			: null;
		int free = r.Root.TryGetProperty("free", out JsonElement f) && f.ValueKind == JsonValueKind.Number
			? f.GetInt32()
			: 0;
		HashSet<string> pids = PidSet(r.Root, "pids");
		HashSet<string> members = PidSet(r.Root, "members");
		// An empty or missing plan name counts the same as no plan.
		_info = string.IsNullOrEmpty(plan) ? null : new Info(plan, free, pids, members);
		// Pids is not compared, so a change there alone raises no event. Changed fires when the
		// plan name, free count or member set differ, or when the snapshot appears or vanishes.
		bool unchanged = old != null && _info != null && old.Plan == _info.Plan && old.Free == _info.Free
			&& old.Members.SetEquals(_info.Members);
		if (!unchanged && (old != null || _info != null)) Changed?.Invoke();
	}

	private static HashSet<string> PidSet(JsonElement root, string name)
	{
		HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
		// A missing or non-array property gives an empty set rather than an error.
		if (!root.TryGetProperty(name, out JsonElement a) || a.ValueKind != JsonValueKind.Array) return set;
		foreach (JsonElement e in a.EnumerateArray())
			if (e.ValueKind == JsonValueKind.String)
			{
				string pid = e.GetString();
				// Empty strings are skipped and duplicates collapse in the set.
				if (pid != null && pid.Length > 0) set.Add(pid);
			}
		return set;
	}

	public static string PlanFor(string pid)
	{
		Info i = _info;
		// Null means no chip, both when there is no snapshot and when the pid is not in Members.
		return i != null && i.Members.Contains(pid) ? i.Plan : null;
	}

	public static FrameworkElement Chip(string plan)
	{
		Border b = new Border
		{
			Background = new SolidColorBrush(Color.FromArgb(0x33, 0x0E, 0xA5, 0xE9)),
			BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x38, 0xBD, 0xF8)),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Padding = new Thickness(5, 1, 5, 1),
			VerticalAlignment = VerticalAlignment.Center
		};
		b.Child = new TextBlock
		{
			Text = plan,
			FontSize = 10,
			FontWeight = FontWeights.Bold,
			Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xBA, 0xE6, 0xFD))
		};
		// The tooltip and the automation name share one text, so screen readers hear what the
		// tooltip shows.
		string tip = string.Format(L("friends_plan_member_chip", "Korzysta z Twojego planu {0}"), plan);
		ToolTipService.SetToolTip(b, tip);
		Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, tip);
		return b;
	}

	// Pozycja menu „Zaproś do planu" dla wiersza znajomego.
	public static MenuFlyoutItem BuildItem(FriendEntry f, Action<string, bool> notify)
	{
		MenuFlyoutItem it = new MenuFlyoutItem
		{
			Icon = new FontIcon { Glyph = "\uE716", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") }
		};
		// Sets visibility and text from the current snapshot; Sync is public, so an item already
		// built can be refreshed the same way.
		Sync(it, f.Pid);
		it.Click += async (_, _) => await InviteAsync(f, notify);
		return it;
	}

	// Widoczność pozycji wg bieżącego stanu.
	public static void Sync(MenuFlyoutItem item, string pid)
	{
		Info i = _info;
		// Hidden with no snapshot, with zero free seats, or for a pid not in Pids.
		bool show = i != null && i.Free > 0 && i.Pids.Contains(pid);
		item.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		if (show) item.Text = string.Format(L("friends_plan_invite", "Zaproś do planu {0}"), i.Plan);
	}

	private static async Task InviteAsync(FriendEntry f, Action<string, bool> notify)
	{
		Info info = _info;
		// The snapshot is checked again at click time, because it may have changed after the menu
		// was built.
		if (info == null || info.Free < 1) return;
		string nick = string.IsNullOrWhiteSpace(f.Nick) ? L("friends_no_nick", "(bez nicku)") : f.Nick;

		StackPanel body = new StackPanel { Spacing = 12 };
		body.Children.Add(new TextBlock
		{
			Text = string.Format(L("friends_plan_invite_lead", "Ile urządzeń z Twojego planu {0} ma dostać {1}? Wolne: {2}."),
				info.Plan, nick, info.Free),
			TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20
		});
		// The radio handlers and the send callback share this value; it starts at 1 to match the
		// pre-checked first button.
		int count = 1;
		StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		// One button per free seat: with Free = 3 the choices are 1, 2 and 3.
		for (int n = 1; n <= info.Free; n++)
		{
			// A copy of n, so each handler sets its own number rather than the loop's final value.
			int v = n;
			RadioButton rb = new RadioButton { Content = n.ToString(), GroupName = "planDevices", IsChecked = n == 1, MinWidth = 64 };
			rb.Checked += (_, _) => count = v;
			row.Children.Add(rb);
		}
		body.Children.Add(row);
		TextBlock error = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
			Foreground = (Brush)Application.Current.Resources["SwWarnBrush"],
			Visibility = Visibility.Collapsed
		};
		body.Children.Add(error);

		Engine.Windows.FriendDialogWindow dlg = new Engine.Windows.FriendDialogWindow(480, 300);
		dlg.SetIconHeader("\uE716", string.Format(L("friends_plan_invite", "Zaproś do planu {0}"), info.Plan), nick, null);
		dlg.SetBody(body);
		dlg.AddButton("cancel", L("friends_cancel", "Anuluj"), Engine.Windows.FriendDialogWindow.Look.Secondary, null, null, false);
		dlg.AddButton("add", L("friends_plan_invite_add", "Wyślij zaproszenie"),
			Engine.Windows.FriendDialogWindow.Look.Primary, "\uE8FB",
			async () =>
			{
				lanneren.Services.FriendsResult r = await FriendsApi.ByPid("friends_plan_add", f.Pid,
					new Dictionary<string, string> { ["devices"] = count.ToString() });
				if (!r.Ok)
				{
					error.Text = ErrText(r.Error);
					error.Visibility = Visibility.Visible;
					// On failure the mapped error text appears in the dialog body and the callback
					// reports false.
					return false;
				}
				// Expiring the timestamp makes the following Prefetch reload even inside the
				// 60-second window, so the free count reflects the seats just offered.
				_at = DateTime.MinValue;
				Prefetch();
				notify(string.Format(L("friends_plan_invite_done", "Zaproszenie do planu {1} wysłane. {0} dostanie powiadomienie i musi je przyjąć."), nick, info.Plan), true);
				return true;
			}, false);
		await dlg.ShowModalAsync();
	}

	// Dekorator wiersza powiadomienia staff_message z invite=plan: token to
	// ostatni segment linku.
	public static FrameworkElement BellActions(NotificationEntry n, Func<Task> hide, Action<string> showError)
	{
		// Null means the notification gets no extra row.
		if (n.Kind != "staff_message") return null;
		if (!n.Params.TryGetValue("invite", out string tag) || tag != "plan") return null;
		// Takes the last path segment after trailing slashes are dropped, so "a/b/xyz/" gives
		// "xyz"; a null Href gives an empty token.
		string token = (n.Href ?? "").TrimEnd('/').Split('/').LastOrDefault() ?? "";
		// Only a token of exactly 43 characters gets buttons; any other length returns null.
		if (token.Length != 43) return null;

		StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(28, 0, 0, 8) };
		Button accept = new Button
		{
			Content = L("plan_invite_accept", "Przyjmij"),
			Style = (Style)Application.Current.Resources["AccentButtonStyle"]
		};
		Button decline = new Button { Content = L("plan_invite_decline", "Odrzuć") };
		accept.Click += async (_, _) => await AnswerAsync(true);
		decline.Click += async (_, _) => await AnswerAsync(false);
		row.Children.Add(accept);
		row.Children.Add(decline);
		return row;

		async Task AnswerAsync(bool yes)
		{
			// Both buttons stay disabled during the request so a notification is answered once;
			// they are enabled again only on failure.
			accept.IsEnabled = decline.IsEnabled = false;
			lanneren.Services.FriendsResult r = await FriendsApi.CallAsync("friends_plan_answer",
				new Dictionary<string, string> { ["token"] = token, ["accept"] = yes ? "1" : "0" });
			if (!r.Ok)
			{
				// invite_invalid gets its own message, and other codes go through ErrText.
				showError(r.Error == "invite_invalid"
					? L("plan_invite_invalid", "To zaproszenie wygasło albo zostało anulowane.")
					: ErrText(r.Error));
				accept.IsEnabled = decline.IsEnabled = true;
				return;
			}
			// Null clears any earlier error before the row is hidden.
			showError(null);
			await hide();
			// Only an accepted invite refreshes license info. Exceptions from that refresh are
			// swallowed, so none follows after the row has already been hidden.
			if (yes)
				try { await new Engine.Functions().RefreshLicenseInfoAsync(true); } catch { }
		}
	}

	private static string ErrText(string code)
	{
		// Unknown or null codes fall through to the generic server message, and not_deployed and
		// unavailable share one text.
		return code switch
		{
			"no_seats" => L("friends_plan_err_no_seats", "Za mało wolnych urządzeń w planie."),
			"owner_devices" => L("friends_plan_err_owner_devices", "Najpierw odepnij jedno ze swoich urządzeń (pay.example, Urządzenia)."),
			"member_elsewhere" => L("friends_plan_err_elsewhere", "Ta osoba korzysta już z innego planu."),
			"already_member" => L("friends_plan_err_already", "Ta osoba już jest w Twoim planie."),
			"already_invited" => L("friends_plan_err_invited", "Ta osoba ma już Twoje zaproszenie, czeka na jej odpowiedź."),
			"has_own_pro" => L("friends_plan_err_own_pro", "Ta osoba ma już własne PRO, więc nie może dołączyć do planu."),
			"not_shared" => L("friends_plan_err_not_shared", "Twój plan nie pozwala dzielić urządzeń."),
			"not_deployed" or "unavailable" => L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę."),
			_ => L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie.")
		};
	}
}

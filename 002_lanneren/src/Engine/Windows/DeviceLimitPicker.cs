/*
 * Fetches the account's device list, parses it, and shows a modal dialog of radio buttons for
 * picking one slot to release. The confirm button calls ReplaceDeviceAsync with that slot. On
 * failure it shows an inline message and returns false. The locals picked and result are captured
 * and shared by the radio handlers, the button callback and the final return. The method returns
 * "Error" when no devices could be parsed, "OK" after a successful replace, and otherwise
 * "Cancelled".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// Okno wyboru komputera do odpięcia, gdy wszystkie urządzenia na koncie są zajęte.
/// Po wyborze odpina wskazane urządzenie, żeby zalogować bieżące.
/// </summary>
internal static class DeviceLimitPicker
{
	static string L(string key, string fallback) => LangExtension.Get(key, fallback);

	/// <summary>Pokazuje listę komputerów z wyborem i zwraca "OK" / "Cancelled" / "Error".</summary>
	public static async Task<string> PickAndReplaceAsync(Functions functions, string login, string password)
	{
		string listJson = await functions.ListDevicesAsync(login, password);
		// Parse returns an empty list both for a real empty list and for blank or malformed JSON,
		// so either case ends as "Error" below.
		var devices = Parse(listJson, out int limit);
		if (devices.Count == 0)
			return "Error";   // lista niedostępna — nie ma czego wybierać

		// Domyślnie zaznaczony najdawniej używany: zwykle to ten, który użytkownik już nie używa.
		var least = devices.OrderBy(d => d.LastSeen ?? DateTime.MinValue).First();
		int picked = least.Slot;

		var panel = new StackPanel { Spacing = 10 };
		// Math.Max stops the count reading as more devices than the limit. With 3 devices and a
		// missing limit (0), it shows "3 of 3".
		panel.Children.Add(new TextBlock
		{
			Text = string.Format(L("device_pick_lead", "Wszystkie urządzenia na Twoim koncie są zajęte ({0} z {1}). Wybierz komputer, który chcesz odpiąć, żeby zalogować ten. Odpięty komputer wyloguje się przy następnym sprawdzeniu."), devices.Count, Math.Max(limit, devices.Count)),
			TextWrapping = TextWrapping.Wrap,
			FontSize = 13.5,
			LineHeight = 20
		});
		var list = new StackPanel { Spacing = 4 };
		foreach (var d in devices.OrderBy(x => x.Slot))
		{
			// LastSeen holds UTC from Parse, so it is converted to local time and shown in the
			// short date-and-time pattern of the current culture.
			string seen = d.LastSeen is { } t
				? string.Format(L("device_pick_lastseen", "ostatnio {0}"), t.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))
				: L("device_pick_never", "jeszcze nieużywany");
			var radio = new RadioButton
			{
				GroupName = "devicePick",
				IsChecked = d.Slot == picked,
				Content = new TextBlock
				{
					Text = string.Format(L("device_pick_item", "Urządzenie {0}: {1} · {2}"), d.Slot, d.Name, seen),
					TextWrapping = TextWrapping.Wrap
				}
			};
			int slot = d.Slot;
			// Checking a radio overwrites the shared picked value, which the replace callback
			// reads only at click time.
			radio.Checked += (_, _) => picked = slot;
			list.Children.Add(radio);
		}
		// The height cap keeps a long list scrollable inside the fixed-size window.
		panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 220 });

		// The error text stays collapsed until a replace attempt fails.
		var error = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			FontSize = 12.5,
			Foreground = (Brush)Application.Current.Resources["SwWarnBrush"],
			Visibility = Visibility.Collapsed
		};
		panel.Children.Add(error);

		// The value stays "Cancelled" unless the replace callback succeeds before the dialog
		// closes.
		string result = "Cancelled";
		var window = new FriendDialogWindow(width: 520, height: 400);
		window.SetIconHeader("\xE7F4", L("device_pick_title", "Limit urządzeń"), L("device_pick_sub", "Wybierz komputer do odpięcia"));
		window.SetBody(panel);
		window.AddButton("cancel", L("friends_cancel", "Anuluj"), FriendDialogWindow.Look.Secondary);
		window.AddButton("replace", L("device_pick_confirm", "Odepnij i zaloguj"), FriendDialogWindow.Look.Primary, "\xE72E", async () =>
		{
			string r = await functions.ReplaceDeviceAsync(login, password, picked);
			if (r == "OK") { result = "OK"; return true; }
			// "SwapLimit" gets its own message. Every other non-OK result gets the generic failure
			// message.
			error.Text = r == "SwapLimit"
				? L("device_swap_limit", "Limit zmian urządzeń wykorzystany. Spróbuj później - termin następnej zmiany jest w powiadomieniach i na pay.vendor.example (Urządzenia).")
				: L("device_pick_failed", "Nie udało się odpiąć urządzenia. Spróbuj ponownie albo usuń je na pay.vendor.example (Urządzenia).");
			error.Visibility = Visibility.Visible;
			return false;
		});
		await window.ShowModalAsync();
		return result;
	}

	private sealed record Device(int Slot, string Name, DateTime? LastSeen);

	/// <summary>Parsuje {"limit":n,"devices":[{slot,name,last_seen}...]}. Zwraca urządzenia z datami ostatniego użycia.</summary>
	private static List<Device> Parse(string json, out int limit)
	{
		limit = 0;
		var list = new List<Device>();
		// Blank input yields an empty list with limit 0.
		if (string.IsNullOrWhiteSpace(json)) return list;
		try
		{
			using var doc = System.Text.Json.JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (root.TryGetProperty("limit", out var lim) && lim.ValueKind == System.Text.Json.JsonValueKind.Number)
				limit = lim.GetInt32();
			if (!root.TryGetProperty("devices", out var devs) || devs.ValueKind != System.Text.Json.JsonValueKind.Array) return list;
			foreach (var d in devs.EnumerateArray())
			{
				// Entries without a numeric slot are skipped, not rejected wholesale.
				if (!d.TryGetProperty("slot", out var s) || s.ValueKind != System.Text.Json.JsonValueKind.Number) continue;
				string nm = d.TryGetProperty("name", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()) ? n.GetString()! : L("device_pick_noname", "PC bez nazwy");
				// A timestamp without an offset is taken as UTC, and any result is normalised to
				// UTC. An absent or unparseable value becomes null, which the dialog shows as
				// never used.
				DateTime? seen = d.TryGetProperty("last_seen", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
					&& DateTime.TryParse(t.GetString(), System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt) ? dt : null;
				list.Add(new Device(s.GetInt32(), nm, seen));
			}
		}
		catch { }
		// If parsing throws partway, the devices read before the exception are still returned.
		return list;
	}
}

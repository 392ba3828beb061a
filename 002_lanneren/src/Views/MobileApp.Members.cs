using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using lanneren.Core;
using lanneren.Properties.Langs;
using WinRT;
namespace lanneren.Views;

// The hand-written members that stood in MobileApp.Bindings.cs beside the XAML compiler's x:Bind output.
public sealed partial class MobileApp : UserControl
{
		private sealed class PairContext
		{
			public string wantIp;
			public bool userPick;

			public int port;

			public string user;

			public bool on;

			public Mobile_server server;

			public MobileApp page;

			public string ip;

			/// <summary>
			/// Returns the address list, the chosen address, the pairing payload text and the QR
			/// image bytes, in that order.
			/// </summary>
			internal ValueTuple<List<MobileLanInfo.Addr>, string, string, byte[]> BuildPairData()
			{
				PickHolder holder = new PickHolder();
				List<MobileLanInfo.Addr> list = MobileLanInfo.ListV4();
				holder.pick = wantIp;
				bool pickMissing = string.IsNullOrEmpty(holder.pick) || list.All(holder.IsNotPick);
				MobileLanInfo.Addr addr = list.FirstOrDefault(holder.IsPick);
				// If the wanted address is missing, empty, or (without a user pick) rates worse
				// than the first listed address, fall back to the first entry; an empty list
				// yields "" and so no payload and no QR.
				if (pickMissing || (!userPick && addr != null && list.Count > 0 && MobileLanInfo.WorseDefault(addr, list [0])))
					holder.pick = ((list.Count > 0) ? list [0].Ip : "");
				MobileLanInfo.Addr picked = list.FirstOrDefault(holder.IsFinalPick);
				// The pair ticket is included only while the switch says on; with the server off
				// or null the payload carries a null ticket.
				string text = ((picked == null) ? "" : MobileLanInfo.Payload(picked.Ip, port, user, on ? server?.PairTicket : null));
				// No QR image is built for an empty payload, so callers get null bytes whenever no
				// address matched.
				byte[] qrPng = (string.IsNullOrEmpty(text) ? null : MobileLanInfo.QrPng(text));
				return new ValueTuple<List<MobileLanInfo.Addr>, string, string, byte[]>(list, holder.pick, text, qrPng);
			}

			internal void ShowPairError(string extra = "")
			{
				// Precedence for the shown message: the live log's last error, then the caller's
				// extra text, then a discovery-bind failure note when the server is on but
				// discovery is not bound.
				string text = MobileLiveLog.LastError ?? "";
				if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(extra))
					text = extra;
				
				if (string.IsNullOrEmpty(text) && on && server != null && !server.DiscoveryBound)
					text = MobileApp.FeatLabel("mobile_pair_udp_fail");
				
				if (page.PairError != null)
					page.PairError.Text = text;
				
				// The error box is hidden exactly when the final text is empty, so clearing the
				// last error also hides the box.
				if (page.PairErrorBox != null)
					page.PairErrorBox.Visibility = (string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible);
			}

			internal bool MatchesIp(MobileLanInfo.Addr a)
			{
				return a.Ip == ip;
			}
		}

		/// <summary>
		/// Holds the chosen address so the list predicates in BuildPairData compare against its
		/// current value; IsFinalPick sees the value after any fallback.
		/// </summary>
		private sealed class PickHolder
		{
			public string pick;

			internal bool IsNotPick(MobileLanInfo.Addr a)
			{
				return a.Ip != pick;
			}

			internal bool IsPick(MobileLanInfo.Addr a)
			{
				return a.Ip == pick;
			}

			internal bool IsFinalPick(MobileLanInfo.Addr a)
			{
				return a.Ip == pick;
			}
		}

		private sealed class ServerStopState
		{
			public Mobile_server server;

			internal void StopServer()
			{
				server.StopServer();
			}
		}

		private sealed class TabFinishState
		{
			public MobileApp page;

			public MobileSubTab tab;

			/// <summary>
			/// The generation number lets FinishMobileTab tell a stale completion from the latest
			/// tab switch.
			/// </summary>
			public int gen;

			internal void Finish()
			{
				page.FinishMobileTab(tab, gen);
			}
		}

		private async void Btn_Mobileserver_Toggled(object sender, RoutedEventArgs e)
		{
			ServerStopState stopState = new ServerStopState();
			// Reentrancy guard: programmatic IsOn changes below set _syncingToggles, and
			// _serverBusy blocks a second toggle while a start or stop is still running.
			if (_syncingToggles || _serverBusy)
				return;
			stopState.server = AppCurrent?._mobileServer;
			if (stopState.server == null)
				return;
			// While the app is still loading or an autostart is pending, the toggle is not acted
			// on; only the lock state is reapplied.
			if (AppCurrent?.loadingMobile == true || AppCurrent?.CockpitAutostartPendingMobile == true) {
				ApplyServerSwitchLock();
				return;
			}
			_serverBusy = true;
			ApplyServerSwitchLock();
			// The requested state is read before awaiting, because the switch is rewritten
			// afterwards to match the real server state.
			bool wantOn = Btn_Mobileserver.IsOn;
			try {
				try {
					if (wantOn)
						await stopState.server.StartServerAsync().ConfigureAwait(true);
					else
						await Task.Run(stopState.StopServer).ConfigureAwait(true);
				}
				catch {
				}
			}
			finally {
				_serverBusy = false;
				// The switch is always resynced to the actual running state, so a failed start
				// flips it back off.
				bool running = stopState.server.CheckServerStatus();
				// Set while writing IsOn so the resulting Toggled event returns early instead of
				// starting or stopping again.
				_syncingToggles = true;
				try {
					if (Btn_Mobileserver.IsOn != running)
						Btn_Mobileserver.IsOn = running;
				}
				finally {
					_syncingToggles = false;
				}
				// The failure chip is shown only when a start was requested and the server is not
				// running; a stop shows no chip.
				SetServerChip(running, running ? null : (wantOn ? LangExtension.Get("mobile_server_fail_chip") : null));
				ApplyServerSwitchLock();
				// Refreshed last so the pairing data reflects the final on/off state and any new
				// pair ticket.
				MaybeRefreshPair();
			}
		}

		private sealed class GroupFilter
		{
			public string group;

			internal bool InGroup(MobileFeatDef d)
			{
				return d.Group == group;
			}
		}

		private sealed class FeatToggleHandler
		{
			public MobileApp page;

			public string key;

			public ToggleSwitch sw;

			internal void OnToggled(object a, RoutedEventArgs b)
			{
				page.OnFeatToggled(key, sw);
			}
		}
}

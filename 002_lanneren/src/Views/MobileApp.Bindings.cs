/*
 * Pushes localized strings from the static lang resource class into TextBlocks and Buttons of the
 * MobileApp view, and defines small holder classes that carry state into delegates for pairing,
 * server switching, tab finishing and feature switches. Connect stores each element by its
 * connection id. Initialize, Update, Activated and Loading then run Update_, which writes each
 * string during the initial phase. PairContext builds the pairing address list, payload text and
 * QR image. Btn_Mobileserver_Toggled starts or stops the server, then resyncs the switch and
 * status chip with what the server reports.
 */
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

public sealed partial class MobileApp : UserControl
{
		private partial class MobileApp_obj1_Bindings : IComponentConnector, IMobileApp_Bindings
		{
			/// <summary>
			/// Each connection id maps to exactly one field, and each target is projected with
			/// As&lt;T&gt; to the control type that its setter later expects. Ids without a case
			/// are ignored, so that element gets no text from Update_.
			/// </summary>
			public void Connect(int connectionId, object target)
			{
				switch (connectionId) {
				case 48:
					obj48 = target.As<TextBlock>();
					break;
				case 50:
					obj50 = target.As<Button>();
					break;
				case 52:
					obj52 = target.As<TextBlock>();
					break;
				case 53:
					obj53 = target.As<TextBlock>();
					break;
				case 55:
					obj55 = target.As<TextBlock>();
					break;
				case 56:
					obj56 = target.As<TextBlock>();
					break;
				case 59:
					obj59 = target.As<TextBlock>();
					break;
				case 60:
					obj60 = target.As<Button>();
					break;
				case 73:
					obj73 = target.As<TextBlock>();
					break;
				case 74:
					obj74 = target.As<TextBlock>();
					break;
				case 78:
					obj78 = target.As<Button>();
					break;
				case 79:
					obj79 = target.As<Button>();
					break;
				case 80:
					obj80 = target.As<TextBlock>();
					break;
				case 82:
					obj82 = target.As<TextBlock>();
					break;
				case 84:
					obj84 = target.As<TextBlock>();
					break;
				case 88:
					obj88 = target.As<Button>();
					break;
				case 90:
					obj90 = target.As<TextBlock>();
					break;
				case 91:
					obj91 = target.As<TextBlock>();
					break;
				case 94:
					obj94 = target.As<TextBlock>();
					break;
				case 99:
					obj99 = target.As<TextBlock>();
					break;
				case 100:
					obj100 = target.As<TextBlock>();
					break;
				case 110:
					obj110 = target.As<TextBlock>();
					break;
				case 111:
					obj111 = target.As<TextBlock>();
					break;
				case 114:
					obj114 = target.As<TextBlock>();
					break;
				case 115:
					obj115 = target.As<TextBlock>();
					break;
				case 116:
					obj116 = target.As<TextBlock>();
					break;
				case 117:
					obj117 = target.As<TextBlock>();
					break;
				case 128:
					obj128 = target.As<TextBlock>();
					break;
				case 129:
					obj129 = target.As<TextBlock>();
					break;
				}
			}

			/// <summary>
			/// No element here needs its own nested binding connector, so every id gets null.
			/// </summary>
			public IComponentConnector GetBindingConnector(int connectionId, object target)
			{
				return null;
			}

			/// <summary>
			/// The initialized flag means repeated Activated or Loading events apply the texts only
			/// once until StopTracking clears the flag.
			/// </summary>
			public void Initialize()
			{
				if (!initialized)
					Update();
			}

			/// <summary>
			/// Calling Update directly always re-reads every lang property and rewrites the
			/// controls, even after initialization. The flag is set only after the writes finish.
			/// </summary>
			public void Update()
			{
				Update_(dataRoot, NOT_PHASED);
				initialized = true;
			}

			/// <summary>
			/// Clearing initialized makes the next Initialize reapply all texts.
			/// </summary>
			public void StopTracking()
			{
				bindingsTracking.ReleaseAllListeners();
				initialized = false;
			}

			/// <summary>
			/// No element in this view loads later, so every id is rejected with an exception.
			/// </summary>
			public void DisconnectUnloadedObject(int connectionId)
			{
				throw new ArgumentException("No unloadable elements to disconnect.");
			}

			/// <summary>
			/// Listeners are released before the null check, so they are released even when it
			/// returns false. A null root keeps the previous dataRoot and returns false. Update_
			/// reads only lang, so dataRoot is stored but not read there.
			/// </summary>
			public bool SetDataRoot(object newDataRoot)
			{
				bindingsTracking.ReleaseAllListeners();
				if (newDataRoot != null) {
					dataRoot = newDataRoot.As<MobileApp>();
					return true;
				}
				return false;
			}

			public void Activated(object obj, WindowActivatedEventArgs data)
			{
				Initialize();
			}

			public void Loading(FrameworkElement src, object data)
			{
				Initialize();
			}

			/// <summary>
			/// Every value comes from the static lang class, not from obj. Strings meant for
			/// TextBlocks go to Text, and strings meant for Buttons go to Content.
			/// </summary>
			private void Update_(MobileApp obj, int phase)
			{
				Update_lanneren_Properties_Langs_lang_mobile_log_empty(lang.mobile_log_empty, phase);
				Update_lanneren_Properties_Langs_lang_mobile_log_folder(lang.mobile_log_folder, phase);
				Update_lanneren_Properties_Langs_lang_mobile_log_file_title(lang.mobile_log_file_title, phase);
				Update_lanneren_Properties_Langs_lang_mobile_log_file_desc(lang.mobile_log_file_desc, phase);
				Update_lanneren_Properties_Langs_lang_mobile_log_deep_title(lang.mobile_log_deep_title, phase);
				Update_lanneren_Properties_Langs_lang_mobile_log_deep_desc(lang.mobile_log_deep_desc, phase);
				Update_lanneren_Properties_Langs_lang_mobile_section_log(lang.mobile_section_log, phase);
				Update_lanneren_Properties_Langs_lang_mobile_log_clear(lang.mobile_log_clear, phase);
				Update_lanneren_Properties_Langs_lang_mobile_section_setup(lang.mobile_section_setup, phase);
				Update_lanneren_Properties_Langs_lang_mobile_section_connect(lang.mobile_section_connect, phase);
				Update_lanneren_Properties_Langs_lang_Refresh(lang.Refresh, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_fix_manual(lang.Firewall_fix_manual, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_info_3(lang.Firewall_info_3, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_info_2(lang.Firewall_info_2, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_info_1(lang.Firewall_info_1, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_fix_auto(lang.Firewall_fix_auto, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_1(lang.Firewall_1, phase);
				Update_lanneren_Properties_Langs_lang_Firewall_2(lang.Firewall_2, phase);
				Update_lanneren_Properties_Langs_lang_mobile_phones_empty(lang.mobile_phones_empty, phase);
				Update_lanneren_Properties_Langs_lang_MobileApp_LINKS_1(lang.MobileApp_LINKS_1, phase);
				Update_lanneren_Properties_Langs_lang_MobileApp_LINKS_2(lang.MobileApp_LINKS_2, phase);
				Update_lanneren_Properties_Langs_lang_MobileAppServer_4(lang.MobileAppServer_4, phase);
				Update_lanneren_Properties_Langs_lang_MobileAppServer_5(lang.MobileAppServer_5, phase);
				Update_lanneren_Properties_Langs_lang_AutostartSetting(lang.AutostartSetting, phase);
				Update_lanneren_Properties_Langs_lang_MobileAppServer_3(lang.MobileAppServer_3, phase);
				Update_lanneren_Properties_Langs_lang_mobile_newapp_soon_title(lang.mobile_newapp_soon_title, phase);
				Update_lanneren_Properties_Langs_lang_mobile_newapp_soon_body(lang.mobile_newapp_soon_body, phase);
				Update_lanneren_Properties_Langs_lang_MobileAppServer_1(lang.MobileAppServer_1, phase);
				Update_lanneren_Properties_Langs_lang_MobileAppServer_2(lang.MobileAppServer_2, phase);
			}

			/// <summary>
			/// The test passes when phase shares a bit with NOT_PHASED or with the lowest bit. For
			/// example, phase 1 always passes.
			/// </summary>
			private static bool IsInitialPhase(int phase)
			{
				return (phase & (NOT_PHASED | 1)) != 0;
			}

			/// <summary>
			/// The same pattern repeats below: the string reaches its control only in the initial
			/// phase, and later phases leave the control untouched.
			/// </summary>
			private void Update_lanneren_Properties_Langs_lang_mobile_log_empty(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj48, obj, null);
			}

			/// <summary>
			/// obj50 is a Button, so its label is set through ContentControl.Content, which Button
			/// inherits.
			/// </summary>
			private void Update_lanneren_Properties_Langs_lang_mobile_log_folder(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj50, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_log_file_title(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj52, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_log_file_desc(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj53, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_log_deep_title(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj55, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_log_deep_desc(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj56, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_section_log(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj59, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_log_clear(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj60, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_section_setup(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj73, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_section_connect(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj74, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Refresh(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj78, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_fix_manual(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj79, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_info_3(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj80, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_info_2(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj82, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_info_1(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj84, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_fix_auto(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj88, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_1(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj90, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_Firewall_2(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj91, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_phones_empty(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj94, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileApp_LINKS_1(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj99, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileApp_LINKS_2(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj100, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileAppServer_4(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj110, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileAppServer_5(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj111, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_AutostartSetting(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj114, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileAppServer_3(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj115, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_newapp_soon_title(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj116, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_mobile_newapp_soon_body(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj117, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileAppServer_1(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj128, obj, null);
			}

			private void Update_lanneren_Properties_Langs_lang_MobileAppServer_2(string obj, int phase)
			{
				if (IsInitialPhase(phase))
					XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj129, obj, null);
			}

			/// <summary>
			/// Holds the binding object only weakly, so tracking never keeps the bindings alive on
			/// its own.
			/// </summary>
			private class MobileApp_obj1_BindingsTracking
			{
				private WeakReference<MobileApp_obj1_Bindings> weakRefToBindingObj;

				public MobileApp_obj1_BindingsTracking(MobileApp_obj1_Bindings obj)
				{
					weakRefToBindingObj = new WeakReference<MobileApp_obj1_Bindings>(obj);
				}

				/// <summary>
				/// Once the target has been collected, the reference is dropped and listeners are
				/// released. Every later call then returns null without checking again.
				/// </summary>
				public MobileApp_obj1_Bindings TryGetBindingObject()
				{
					MobileApp_obj1_Bindings bindings = null;
					if (weakRefToBindingObj != null) {
						weakRefToBindingObj.TryGetTarget(out bindings);
						if (bindings == null) {
							weakRefToBindingObj = null;
							ReleaseAllListeners();
						}
					}
					return bindings;
				}

				/// <summary>
				/// The body is empty, so StopTracking and SetDataRoot only reset state in this
				/// class.
				/// </summary>
				public void ReleaseAllListeners()
				{
				}
			}
		}

		/// <summary>
		/// Holds the inputs for one pairing refresh: the requested IP, whether the user chose it,
		/// the port, the user, whether the server is on, and the server and page.
		/// </summary>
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

			internal ValueTuple<List<MobileLanInfo.Addr>, string, string, byte[]> BuildPairData()
			{
				// The pick lives in a shared holder so that IsFinalPick sees any value reassigned
				// after IsPick ran.
				PickHolder holder = new PickHolder();
				List<MobileLanInfo.Addr> list = MobileLanInfo.ListV4();
				holder.pick = wantIp;
				bool flag = string.IsNullOrEmpty(holder.pick) || list.All(holder.IsNotPick);
				MobileLanInfo.Addr addr = list.FirstOrDefault(holder.IsPick);
				if (flag || (!userPick && addr != null && list.Count > 0 && MobileLanInfo.WorseDefault(addr, list [0])))
					holder.pick = ((list.Count > 0) ? list [0].Ip : "");
				MobileLanInfo.Addr addr2 = list.FirstOrDefault(holder.IsFinalPick);
				// The server's PairTicket is added to the payload only while on is true. Otherwise
				// null is passed in its place.
				string text = ((addr2 == null) ? "" : MobileLanInfo.Payload(addr2.Ip, port, user, on ? server?.PairTicket : null));
				// A QR image is made only when there is payload text, so a missing address gives
				// null rather than an empty code.
				byte[] item = (string.IsNullOrEmpty(text) ? null : MobileLanInfo.QrPng(text));
				return new ValueTuple<List<MobileLanInfo.Addr>, string, string, byte[]>(list, holder.pick, text, item);
			}

			/// <summary>
			/// Chooses the message by precedence: MobileLiveLog.LastError first, then extra, then
			/// the UDP failure label. The label is used only when the server is on but
			/// DiscoveryBound is false. An empty result hides the error box.
			/// </summary>
			internal void ShowPairError(string extra = "")
			{
				string text = MobileLiveLog.LastError ?? "";
				if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(extra))
					text = extra;
				
				if (string.IsNullOrEmpty(text) && on && server != null && !server.DiscoveryBound)
					text = MobileApp.FeatLabel("mobile_pair_udp_fail");
				
				// The PairError and PairErrorBox controls are null-checked, so this can run before
				// they exist.
				if (page.PairError != null)
					page.PairError.Text = text;
				
				if (page.PairErrorBox != null)
					page.PairErrorBox.Visibility = (string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible);
			}

			/// <summary>
			/// Uses plain string equality, so the Ip must match exactly.
			/// </summary>
			internal bool MatchesIp(MobileLanInfo.Addr a)
			{
				return a.Ip == ip;
			}
		}

		/// <summary>
		/// Holds pick in a field so all three predicates read its current value at the moment they
		/// run.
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

		/// <summary>
		/// Wraps the server in an object so StopServer can be passed to Task.Run as a parameterless
		/// method.
		/// </summary>
		private sealed class ServerStopState
		{
			public Mobile_server server;

			internal void StopServer()
			{
				server.StopServer();
			}
		}

		/// <summary>
		/// Carries tab and gen into Finish, which passes both unchanged to FinishMobileTab.
		/// </summary>
		private sealed class TabFinishState
		{
			public MobileApp page;

			public MobileSubTab tab;

			public int gen;

			internal void Finish()
			{
				page.FinishMobileTab(tab, gen);
			}
		}

		/// <summary>
		/// Starts or stops the mobile server to match the switch. Whatever happens, the switch is
		/// then made to show the server's real state.
		/// </summary>
		private async void Btn_Mobileserver_Toggled(object sender, RoutedEventArgs e)
		{
			ServerStopState stopState = new ServerStopState();
			// _syncingToggles drops Toggled events raised by the code setting IsOn below.
			// _serverBusy drops toggles made while a start or stop is still running.
			if (_syncingToggles || _serverBusy)
				return;
			stopState.server = AppCurrent?._mobileServer;
			if (stopState.server == null)
				return;
			// While the app is loading or a mobile autostart is pending, the server is neither
			// started nor stopped; only the switch lock is reapplied.
			if (AppCurrent?.loadingMobile == true || AppCurrent?.CockpitAutostartPendingMobile == true) {
				ApplyServerSwitchLock();
				return;
			}
			// The busy flag is set before the first await so that toggles arriving during the
			// await are ignored.
			_serverBusy = true;
			ApplyServerSwitchLock();
			// The requested state is captured before awaiting because IsOn may be rewritten in the
			// finally block.
			bool wantOn = Btn_Mobileserver.IsOn;
			try {
				try {
					// Start is awaited on the UI context. Stop runs on the thread pool, and the
					// method resumes on the UI context.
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
				// The real server status, not the requested one, decides what the switch and chip
				// show.
				bool running = stopState.server.CheckServerStatus();
				// Guards the IsOn write so the Toggled event it raises returns at the first check
				// instead of starting another start or stop.
				_syncingToggles = true;
				try {
					if (Btn_Mobileserver.IsOn != running)
						Btn_Mobileserver.IsOn = running;
				}
				finally {
					_syncingToggles = false;
				}
				// The failure chip text appears only when a start was requested and the server is
				// still not running. A deliberate stop shows no chip text.
				SetServerChip(running, running ? null : (wantOn ? LangExtension.Get("mobile_server_fail_chip") : null));
				ApplyServerSwitchLock();
				// Runs after every toggle attempt, including failed ones, so the pairing view can
				// reflect the new server state.
				MaybeRefreshPair();
			}
		}

		/// <summary>
		/// Predicate state for selecting feature definitions whose Group equals group exactly.
		/// </summary>
		private sealed class GroupFilter
		{
			public string group;

			internal bool InGroup(MobileFeatDef d)
			{
				return d.Group == group;
			}
		}

		/// <summary>
		/// Binds a feature key and its switch into a Toggled handler. The sender and arguments are
		/// ignored, and the stored pair is forwarded to OnFeatToggled.
		/// </summary>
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

		[StructLayout(LayoutKind.Auto)]
		private partial struct AudioOutLoadMachine
		{
			/// <summary>
			/// Fields of an async device-list load for page. builder is the AsyncTaskMethodBuilder
			/// that completes its Task, state records where it resumes, and the two awaiters hold
			/// the pending device-list await and the pending untyped await.
			/// </summary>
			public int state;

			public AsyncTaskMethodBuilder builder;

			public MobileApp page;

			private ConfiguredTaskAwaitable<IReadOnlyList<MobileAudioOutDev>>.ConfiguredTaskAwaiter devicesAwaiter;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
		}
}

/*
 * Maps setting keys to the text and navigation data the UI shows for them. A key is looked up
 * case-insensitively in one read-only table. Each entry holds a localization key, an English
 * fallback title, a navigation target, an optional highlight id and a PRO flag. Find returns the
 * raw entry, and Title turns any key into a readable label, even a key missing from the table.
 * IsPro decides from the key prefix alone and never reads the table.
 */
using System;
using System.Collections.Generic;

namespace lanneren.Services;

internal static class FriendsSettingCatalog {
	/// <summary>
	/// Highlight is null when nothing should be highlighted after navigating. In the shown table,
	/// Pro is true exactly for the keys that start with "pro.", so it agrees with IsPro.
	/// </summary>
	public sealed record Info(string TitleKey, string Fallback, string Nav, string? Highlight, bool Pro);

	private static string Basic = "";

	private static string ProNav = "";

	/// <summary>
	/// Lookups ignore case, so "Basic.Settings.flipoptimizeenabled" finds the FlipOptimize entry.
	/// Some entries share a Nav and a Highlight, such as the two delay keys and the two
	/// game-priority keys, so reverse lookups by highlight are not unique.
	/// </summary>
	private static readonly Dictionary<string, Info> Map = new(StringComparer.OrdinalIgnoreCase) {
		["basic.settings.FlipOptimizeEnabled"] = new("FlipOptimize", "Flip / fullscreen optimization", "Menu_OptimizeStatus", "FlipOptimize_new", false),
		["basic.settings.CleanTempOnBasic"] = new("basic_clean_temp", "Clean temp files", "Menu_OptimizeStatus", "CleanTempOnBasic_new", false),
		["basic.settings.BasicSvcTelemetry"] = new("basic_svc_telemetry", "Telemetry services", "Menu_OptimizeStatus", "BasicSvcTelemetry_new", false),
		["basic.settings.BasicSvcLocation"] = new("basic_svc_location", "Location services", "Menu_OptimizeStatus", "BasicSvcLocation_new", false),
		["basic.settings.BasicSvcRemote"] = new("basic_svc_remote", "Remote desktop services", "Menu_OptimizeStatus", "BasicSvcRemote_new", false),
		["basic.settings.BasicSvcNetwork"] = new("basic_svc_network", "Network services", "Menu_OptimizeStatus", "BasicSvcNetwork_new", false),
		["basic.settings.BasicSvcSearch"] = new("basic_svc_search", "Windows Search", "Menu_OptimizeStatus", "BasicSvcSearch_new", false),
		["basic.settings.BasicNetBoost"] = new("basic_net_boost", "Network boost", "Menu_OptimizeStatus", "BasicNetBoost_new", false),
		["basic.settings.BasicNetIntModOff"] = new("basic_net_intmod", "Interrupt moderation off", "Menu_OptimizeStatus", "BasicNetIntModOff_new", false),
		["basic.settings.BasicNetGamePriority"] = new("basic_net_prio", "Full CPU priority for games", "Menu_OptimizeStatus", "BasicNetGamePriority_new", false),
		["basic.settings.BasicNvidiaFloor"] = new("basic_nvidia_floor", "NVIDIA FPS profile", "Menu_OptimizeStatus", "BasicNvidiaFloor_new", false),
		["basic.settings.BasicNvidiaVsyncOff"] = new("basic_nvidia_vsync", "Force VSync off", "Menu_OptimizeStatus", "BasicNvidiaVsyncOff_new", false),
		["basic.settings.optimizeautostart"] = new("friends_opt_basic_autostart", "Start Basic with the app", "Menu_OptimizeStatus", null, false),
		["pro.settings.optimizeproautostart"] = new("friends_opt_pro_autostart", "Start PRO with the app", "Menu_OptimizePro", null, Pro: true),
		["pro.settings.explorer_exe"] = new("TurnOfUserInterface", "Turn off the Windows interface", "Menu_OptimizePro", "BtnExplorer_exe_new", true),
		["pro.settings.optimize_pro_explorer_mask"] = new("explorer_exe_mask", "Explorer mask", "Menu_OptimizePro", "BtnExplorer_exe_mask_new", true),
		["pro.settings.delay_10_sec"] = new("Delay10s", "Start delay", "Menu_OptimizePro", "Delay10s_new", true),
		["pro.addon.delay_time"] = new("friends_opt_delay_time", "Start delay time (ms)", "Menu_OptimizePro", "Delay10s_new", true),
		["pro.settings.suspendprocesslist"] = new("SuspendProcessLISTOFFON", "Suspend processes", "Menu_OptimizePro", "SuspendProcessLIST_new", true),
		["pro.settings.killprocesslist"] = new("KillProcessLISTOFFON", "Close processes", "Menu_OptimizePro", "KillProcessLIST_new", true),
		["pro.settings.KillRelaunchAskToast"] = new("pro_kill_relaunch_ask_short", "Ask before relaunching", "Menu_OptimizePro", "KillRelaunchAskToast_new", true),
		["pro.settings.ApiSuspendList"] = new("pro_api_suspend", "Suspend from the catalog", "Menu_OptimizePro", "ApiSuspendList_new", true),
		["pro.settings.ApiKillList"] = new("pro_api_kill", "Close from the catalog", "Menu_OptimizePro", "ApiKillList_new", true),
		["pro.settings.ApiExcludeList"] = new("pro_api_exclude", "Catalog exclusions", "Menu_OptimizePro", "ApiExcludeList_new", true),
		["pro.settings.CriticalButton"] = new("CriticalButton_about", "Critical processes", "Menu_OptimizePro", "CriticalButton_new", true),
		["pro.settings.Afinity_pro"] = new("affinity_pro_name", "CPU affinity", "Menu_OptimizePro", "Afinity_pro_new", true),
		["pro.settings.CustomDetectListPro"] = new("CustomPRONofullscreenLIST", "Fullscreen detection list", "Menu_OptimizePro", "CustomNoFullscreenList_new", true),
		["pro.settings.excludeslist"] = new("ExcludesLIST_onoff", "Exclusions", "Menu_OptimizePro", "ExcludesLIST_new", true),
		["pro.settings.ram_ussage_background"] = new("ram_background_pro", "Background RAM cleaning", "Menu_OptimizePro", "Ram_ussage_background_new", true),
		["pro.settings.KernelTimer_High_Freq"] = new("kernel_timer_high_freq", "High-frequency kernel timer", "Menu_OptimizePro", "KernelTimer_High_Freq", true),
		["pro.settings.KernelTimer_SkipList"] = new("pro_kernel_timer_skip", "Kernel timer skip list", "Menu_OptimizePro", "KernelTimer_SkipList_new", true),
		["pro.settings.FocusAssist_pro"] = new("pro_focus_assist", "Focus assist", "Menu_OptimizePro", "FocusAssist_pro_new", true),
		["pro.settings.GamePriority_pro"] = new("pro_game_priority", "Game priority", "Menu_OptimizePro", "GamePriority_pro_new", true),
		["pro.settings.GamePriority_AutoOnLaunch"] = new("friends_opt_priority_auto", "Game priority on launch", "Menu_OptimizePro", "GamePriority_pro_new", true),
		["pro.settings.MmcssGames_pro"] = new("pro_mmcss_games", "MMCSS for games", "Menu_OptimizePro", "MmcssGames_pro_new", true),
		["pro.settings.ProSessionStatsToast"] = new("Pro_addon_stats_toast_option", "Session stats toast", "Menu_OptimizePro", "BtnProSessionStatsToast_new", true),
	};

	public static Info? Find(string key) {
		Info value;
		// Returns null for any key not in the table. Dictionary.TryGetValue throws
		// ArgumentNullException on a null key, so callers must pass a non-null key.
		return Map.TryGetValue(key, out value) ? value : null;
	}

	public static string Title(string key) {
		Info info = Find(key);
		if (info != null) {
			// Looks up the localized title with an empty default, so a missing translation shows
			// up as blank text.
			string text = lanneren.Core.LangExtension.Get(info.TitleKey, "");
			// A blank or whitespace-only translation counts as missing and falls through to the
			// English Fallback.
			if (!string.IsNullOrWhiteSpace(text)) {
				return text;
			}
			return info.Fallback;
		}
		// Keys that are not in the table get a label built from their short name instead.
		string name = FriendsDiff.ShortName(key);
		// The regex puts a space between a lowercase letter and the capital after it, and
		// underscores become spaces. For example, "killProcess_list" becomes "kill Process list".
		// Runs of capitals such as "APIKey" stay joined because no lowercase letter comes before a
		// capital.
		name = System.Text.RegularExpressions.Regex.Replace(name, "([a-z])([A-Z])", "$1 $2").Replace('_', ' ').Trim();
		// If nothing is left after trimming, for example when the short name was only underscores,
		// the raw key is returned so the label is never empty.
		if (name.Length <= 0) {
			return key;
		}
		char c = char.ToUpperInvariant(name[0]);
		// Only the first character is uppercased and the rest keeps its case, so "kill Process
		// list" becomes "Kill Process list". A one-character name yields an empty Substring and
		// returns just the capital.
		return c + name.Substring(1, name.Length - 1);
	}

	public static bool IsPro(string key) {
		// Works for any key, listed or not. "PRO.x" and "pro.addon.delay_time" both count as PRO,
		// while "basic.*" keys do not.
		return key.StartsWith("pro.", StringComparison.OrdinalIgnoreCase);
	}
}

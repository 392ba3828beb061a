/*
 * Part of a WPF user control that finds which catalog games are installed and builds display
 * records for them. Each game is checked with optimizeGames.FindIfGameIsInstalled, where "no"
 * means absent. Installed games either go straight into the list on the dispatcher, with a loaded
 * or downloaded banner, or come back as a GameFoundData that has only a cached banner path. A
 * trial button replaces any earlier watcher and, when the watch ends normally, runs the finish
 * handler on the UI thread. The two record classes carry the same launch fields and notify only on
 * image path changes.
 */
using BlurryControls;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using lanneren.Engine;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using lanneren.Core;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using lanneren.Models;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using File = System.IO.File;
using AutoScenarioManager;
using RadioButton = System.Windows.Controls.RadioButton;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using lanneren.PostOS;
using System.Windows.Threading;
using lanneren.SolvoVia.Models;
using static lanneren.Core.CatalogGameLaunchHelper;

namespace lanneren.SolvoVia.View
{
	public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
	{
		private async Task AddGameIfInstalledAsync(string id, string name, string exe, string imgurl, string func, string pathneed, string pathneed_steam, string cfg_counter_versions, bool small)
		{
			// Only the exact string "no" rejects a game; any other result counts as installed.
			// This check runs on the caller's thread, unlike the Task.Run version below.
			if (new optimizeGames().FindIfGameIsInstalled(name, exe) == "no")
				return;

			string finalImagePath = LoadOrDownloadBanner(id, small);
			// The list is changed only through the dispatcher. Awaiting InvokeAsync makes this
			// task finish only after the game has been added.
			await Dispatcher.InvokeAsync(() => AddGameToList(id, name, exe, imgurl, func, pathneed, pathneed_steam, cfg_counter_versions, finalImagePath));
		}

		private async Task<GameFoundData> CheckGameFoundAsync(string id, string name, string exe, string imgurl, string func, string pathneed, string pathneed_steam, string cfg_counter_versions, bool small)
		{
			var optgames = new optimizeGames();
			// Because of ConfigureAwait(false), the rest of this method may run on a pool thread,
			// so it only builds a plain object and touches no controls.
			string installed = await Task.Run(() => optgames.FindIfGameIsInstalled(name, exe)).ConfigureAwait(false);
			if (installed == "no")
				return null;

			string imagePath = string.Empty;
			// This only looks up the cache and never downloads. On a miss or any exception
			// ImagePath stays empty; the notifying setter lets a banner be filled in later.
			try
			{
				string cachedPath;
				if (RemoteImageHelper.TryGetCachedBannerPath(RemoteImageHelper.GetGameBannersFolder(((App)Application.Current).mainfolderofapp), id, small, out cachedPath))
					imagePath = cachedPath;
			}
			catch (Exception)
			{
			}

			// Both flags are derived from the func string.
			return new GameFoundData
			{
				Id = id,
				Name = name,
				ImagePath = imagePath,
				Exe = exe,
				LaunchImageUrl = imgurl,
				Function = func,
				PathRequired = pathneed,
				PathSteam = pathneed_steam,
				ConfigCounter = cfg_counter_versions,
				IsComingSoon = CatalogSoonFlag.Has(func),
				IsNew = CatalogNewFlag.Has(func)
			};
		}

		/// <summary>
		/// Returns false only when proTest is off, and true otherwise, whether or not a refresh was
		/// needed.
		/// </summary>
		private async Task<bool> RefreshInstalledProgramsIfStaleAsync()
		{
			if (!proTest)
				return false;

			if (!((App)Application.Current).IsInstalledProgramsDataStale())
				return true;

			// Order matters: reload the keys, clear the scanner cache so the next call rescans,
			// then merge.
			await new optimizeGames().GetAllInstalledKeys();
			InstalledAppScanner.ClearCache();
			// The returned list is discarded; only the call itself is needed before the merge.
			await Task.Run<List<InstalledAppInfo>>(() => InstalledAppScanner.GetInstalledApps()).ConfigureAwait(false);
			// After the ConfigureAwait(false) above, this may run off the UI thread.
			MergeScannerIntoInstalledProgramsList();
			return true;
		}

		private async void TrialButton_Click(object sender, RoutedEventArgs e)
		{
			// Signals the previous watcher to stop and releases its source before the new one
			// replaces it.
			if (_trialWatcherCts != null)
			{
				_trialWatcherCts.Cancel();
				_trialWatcherCts.Dispose();
			}
			_trialWatcherCts = new CancellationTokenSource();
			CancellationToken token = _trialWatcherCts.Token;
			new Functions().BTNTrial();

			try
			{
				// A cancellation or any other failure is swallowed, so OnTrialWatchFinished runs
				// only after the watch completes normally.
				await Task.Run(() => WatchTrialAsync(token), token);
				Application.Current.Dispatcher.Invoke(new Action(() => OnTrialWatchFinished(sender, e)));
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception)
			{
			}
		}
	}

	public class GameListDataSimple : IGameLaunchInfo, INotifyPropertyChanged
	{
		private string _iconPath;
		private string _bannerPath;

		public string Id { get; set; }

		public string Name { get; set; }

		public string IconPath
		{
			get { return _iconPath; }
			set
			{
				// The equality check stops repeated notifications when the same path is set again.
				if (_iconPath == value)
					return;
				_iconPath = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconPath)));
			}
		}

		public string BannerPath
		{
			get { return _bannerPath; }
			set
			{
				if (_bannerPath == value)
					return;
				_bannerPath = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BannerPath)));
			}
		}

		public string Exe { get; set; }

		public string LaunchImageUrl { get; set; }

		public string Function { get; set; }

		public string PathRequired { get; set; }

		public string PathSteam { get; set; }

		public string ConfigCounter { get; set; }

		public bool IsComingSoon { get; set; }

		public bool IsNew { get; set; }

		/// <summary>
		/// Only this record type carries a launch callback.
		/// </summary>
		public Action LaunchAction { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
	}

	public class GameFoundData : IGameLaunchInfo, INotifyPropertyChanged
	{
		private string _imagePath;

		public string Id { get; set; }

		public string Name { get; set; }

		public string IconPath { get; set; }

		public string ImagePath
		{
			get { return _imagePath; }
			set
			{
				if (_imagePath == value)
					return;
				_imagePath = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImagePath)));
			}
		}

		public string Exe { get; set; }

		public string LaunchImageUrl { get; set; }

		public string Function { get; set; }

		public string PathRequired { get; set; }

		public string PathSteam { get; set; }

		public string ConfigCounter { get; set; }

		public bool IsComingSoon { get; set; }

		public bool IsNew { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
	}

	public static class MonitorInfo { }
}

/*
 * Drives the paywall and app-processing parts of the apps optimization view. Loading the paywall
 * panel shows a loading indicator, makes sure the installed-app catalog is ready, scans it, fills
 * _paywallMatchedApps and starts image loading in the background; any failure leaves the panel
 * hidden and empty. Icon reloads go through the view model. A restart cancels the current app
 * processing before starting a new run.
 */
using lanneren.SolvoVia.ViewModel;

using lanneren.Core;

using lanneren.Models;
using lanneren.Services;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using lanneren.Engine;
namespace lanneren.SolvoVia.View
{
	/// <summary>
	/// Optimize sur les apps.
	/// </summary>
	public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
	{
		/// <summary>Recherche les apps installées présentes dans le catalogue Paywall et remplit la liste correspondante.</summary>
		private async Task LoadPaywallMatchedAppsAsync()
		{
			// Without the list the whole panel stays untouched, including dock and loading
			// indicator.
			if (PaywallMatchedAppsList==null) return;
			// peupler l'état Paywall pour les apps installées trouvées dans le catalogue
			try
			{
				if (PaywallMatchedAppsDock!=null) PaywallMatchedAppsDock.Visibility=Visibility.Visible;
				if ((PaywallAppsLoading!=null)) PaywallAppsLoading.Visibility=Visibility.Visible;
				if (PaywallNoFoundAppsText!=null) PaywallNoFoundAppsText.Visibility=Visibility.Collapsed;
				PaywallMatchedAppsList.Visibility=Visibility.Collapsed;
				// Old matches are dropped first so a rescan never shows stale entries.
				_paywallMatchedApps.Clear();
				var appForCatalog=(App)Application.Current;
				// The catalog must be ready before ScanAsync reads it; CancellationToken.None
				// means tab cancellation cannot stop this step.
				await EnsureInstalledCatalogForScanAsync(CancellationToken.None);
				var scanResult=await PaywallAppCatalogMatchService.ScanAsync(appForCatalog);
				if ((PaywallAppsLoading!=null)) PaywallAppsLoading.Visibility=Visibility.Collapsed;
				// A null or empty result hides the whole dock, not just the list.
				if (scanResult.MatchedApps==null||scanResult.MatchedApps.Count==0)
				{
					if (PaywallMatchedAppsDock!=null) PaywallMatchedAppsDock.Visibility=Visibility.Collapsed;
					PaywallMatchedAppsList.Visibility=Visibility.Collapsed;
					return;
				}
				foreach (var m in scanResult.MatchedApps) _paywallMatchedApps.Add(m);
				PaywallMatchedAppsList.Visibility=Visibility.Visible;
				PaywallViewportScrollHelper.Attach(PaywallMatchedAppsDock,PaywallAppsScroll,"AppContentScroll");
				// Not awaited, so the list appears before images resolve and failures of this task
				// never reach the catch below.
				_=PaywallAppCatalogMatchService.LoadImagePathsAsync(scanResult.MatchedApps,appForCatalog.mainfolderofapp);
			}
			catch
			{
				// Any error resets to the same hidden, empty state as an empty scan.
				if ((PaywallAppsLoading!=null)) PaywallAppsLoading.Visibility=Visibility.Collapsed;
				if (PaywallMatchedAppsDock!=null) PaywallMatchedAppsDock.Visibility=Visibility.Collapsed;
				PaywallMatchedAppsList.Visibility=Visibility.Collapsed;
				_paywallMatchedApps.Clear();
			}
		}
		/// <summary>Recharge les icônes manquantes d'apps déjà listées.</summary>
		private async Task ReloadMissingIconsAsync(OptimizeAppsVM vm)
		{
			// Cancellation and every other error are swallowed, so callers never see a failure.
			try
			{
				var loader=CreateAppIconLoader();
				await vm.ReloadMissingIconsAsync(loader,ResolveMissingIconPathAsync);
			}
			catch (OperationCanceledException){}
			catch (Exception) { }
		}
		/// <summary>Annule le traitement d'apps en cours et relance le traitement avec un nouveau jeton.</summary>
		private async Task RestartProcessAppsAsync(IEnumerable<AppData> processedApps)
		{
			// The old run is cancelled before its source is disposed; each run gets its own token,
			// and cancelling the new run ends quietly.
			_processAppsCts?.Cancel();
			_processAppsCts?.Dispose();
			_processAppsCts=new CancellationTokenSource();
			try
			{
				await ProcessAppsAsync(processedApps,_processAppsCts.Token);
			}
			catch (OperationCanceledException){}
		}
	}
}

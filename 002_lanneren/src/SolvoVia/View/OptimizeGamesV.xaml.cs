/*
 * Part of a WPF user control: finds a named ancestor in the visual tree, parses the stored
 * per-game LOD bias setting, and sends icon download progress to UpdateIconDownloadProgress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using lanneren.Core;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Interakční logika pro OptimizeGamesV.xaml
    /// </summary>
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
		/// <summary>
		/// Starts from the parent, so the child itself never matches. Returns the first ancestor of
		/// type T whose Name matches exactly, or null at the root.
		/// </summary>
		private T? FindParent<T>(DependencyObject child, string name) where T : FrameworkElement
		{
			DependencyObject parentObject = VisualTreeHelper.GetParent(child);
			while (parentObject != null)
			{
				if (parentObject is T parent && parent.Name == name) return parent;
				parentObject = VisualTreeHelper.GetParent(parentObject);
			}
			return null;
		}

		private bool TryReadLodBiasGameState(string? gameid, out bool enabled, out int modeIndex, out int npiIndex)
		{
			// Defaults are set first, so every early false return still leaves defined out values.
			enabled = false;
			modeIndex = 1;
			npiIndex = LodBias_NPI_Version_local;
			if (string.IsNullOrWhiteSpace(gameid)) return false;
			string raw = ((App)Application.Current).SettingStringRead(LodBiasGameSettingKey(gameid), string.Empty);
			if (string.IsNullOrWhiteSpace(raw)) return false;
			string[] p = raw.Split('|');
			if (p.Length < 1) return false;
			enabled = p[0].Trim().Equals("on", StringComparison.OrdinalIgnoreCase);
			// A failed TryParse writes 0, not the default; for example "on|x" yields modeIndex 0,
			// which the range check keeps.
			if (p.Length >= 2) int.TryParse(p[1].Trim(), out modeIndex);
			if (p.Length >= 3) int.TryParse(p[2].Trim(), out npiIndex);
			// Modes outside 0..6 fall back to 1.
			if (modeIndex < 0 || modeIndex > 6) modeIndex = 1;
			if (npiIndex < 0) npiIndex = 0;
			return true;
		}

		/// <summary>
		/// Both events pass the same (done, total) pair to one updater.
		/// </summary>
		private void OnIconDownloadProgressChangedOptimize((int done, int total) p) =>
			UpdateIconDownloadProgress(p.done, p.total);

		private void OnGameIconResolvedOptimize((int done, int total) p) =>
			UpdateIconDownloadProgress(p.done, p.total);
    }
}

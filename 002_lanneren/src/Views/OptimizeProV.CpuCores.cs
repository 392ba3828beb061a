/*
 * Builds per-core toggle buttons for two CPU affinity panels (background and game), restores their
 * saved selection from the user data vault as JSON, and writes changes back; it also keeps an
 * MMCSS level combo box in step with the app setting. The panels' Loaded event calls
 * EnsureCpuCoreButtons, which builds the buttons, applies saved or default cores and creates a
 * debounce timer. Each toggle event checks the lock rules (background CPU 0 stays on, the game
 * panel keeps at least one core) and restarts the timer, whose tick calls SaveCpuSettings. The
 * _coreLockRevert flag is shared by both toggle handlers so that a forced re-check does not count
 * as a user change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Elements;
using lanneren.Engine.Management;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OptimizeProV : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Takes the selected item's string Tag as the MMCSS level; changes made while
    /// _syncingProToggles is set or before _proSettingsReady are ignored, so they are not written
    /// back to settings.
    /// </summary>
    private void ComboMmcssLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingProToggles || !_proSettingsReady)
        {
            return;
        }

        if (ComboMmcssLevel?.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string level)
        {
            return;
        }

        // The local field is updated even without AppCurrent; only saving the setting and syncing
        // the edit profile need the app.
        _mmcssLevel = level;
        if (AppCurrent != null)
        {
            AppCurrent.MmcssGames_pro_level = level;
            AppCurrent.SettingStringSave(nameof(App.MmcssGames_pro_level), level);
            SyncActiveEditProfileFromApp();
        }
    }

    /// <summary>
    /// Selects the item whose Tag matches _mmcssLevel ignoring case, so "high" selects an item
    /// tagged "High"; items without a string Tag are skipped.
    /// </summary>
    private void LoadMmcssLevelCombo()
    {
        if (ComboMmcssLevel == null)
        {
            return;
        }

        for (int i = 0; i < ComboMmcssLevel.Items.Count; i++)
        {
            if (ComboMmcssLevel.Items[i] is not ComboBoxItem item ||
                item.Tag is not string tag)
            {
                continue;
            }

            if (string.Equals(tag, _mmcssLevel, StringComparison.OrdinalIgnoreCase))
            {
                ComboMmcssLevel.SelectedIndex = i;
                return;
            }
        }

        // No match (including a null level) falls back to the first item.
        ComboMmcssLevel.SelectedIndex = 0;
    }

    private void CPU_Cores_loaded(object sender, RoutedEventArgs e) => EnsureCpuCoreButtons();

    /// <summary>Ancho útil del contenedor; se aplica como ancho máximo de los paneles de CPU al redimensionar.</summary>
    private void CpuCorePanelHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = e.NewSize.Width;
        // Zero, negative, NaN or infinite widths are skipped so that no invalid MaxWidth is
        // assigned to the panels.
        if (w <= 0 || double.IsNaN(w) || double.IsInfinity(w))
        {
            return;
        }

        if (BackgroundCpuPanel != null) BackgroundCpuPanel.MaxWidth = w;
        if (GameCpuPanel != null) GameCpuPanel.MaxWidth = w;
    }

    /// <summary>Construye los botones CPU si aún no existen (p. ej. tras activar la licencia Pro).</summary>
    private void EnsureCpuCoreButtons()
    {
        // Buttons exist only with a Pro license, and only once both panels are available.
        if (!_isProLicense || BackgroundCpuPanel == null || GameCpuPanel == null)
        {
            return;
        }

        // Existing children mean the buttons were built before; the method then only marks the UI
        // ready and does not re-read saved selections.
        if (BackgroundCpuPanel.Children.Count > 0)
        {
            _cpuCoresUiReady = true;
            return;
        }

        var coreCount = Environment.ProcessorCount;
        BuildCoreButtons(BackgroundCpuPanel, coreCount);
        BuildCoreButtons(GameCpuPanel, coreCount);
        _cpuCoresUiReady = true;

        // Defaults: background uses every core and game uses every core except CPU 0, e.g. 8 cores
        // gives 0..7 and 1..7; Math.Max keeps the Range count from going negative on a single
        // core.
        List<int> backgroundCores = Enumerable.Range(0, coreCount).ToList();
        List<int> gameCores = Enumerable.Range(1, Math.Max(0, coreCount - 1)).ToList();
        var json = UserDataVault.ReadCpuCoresJson();
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var vs = JsonSerializer.Deserialize<CpuCoreSettings>(json);
                // A saved list replaces a default only when it is non-empty; malformed JSON throws
                // into the catch below and the defaults stay.
                if (vs != null && vs.BackgroundCores?.Count > 0) backgroundCores = vs.BackgroundCores;
                if (vs != null && vs.GameCores?.Count > 0) gameCores = vs.GameCores;
            }
            catch
            {
                // keep defaults
            }
        }

        SetSelectedCores(BackgroundCpuPanel, backgroundCores);
        SetSelectedCores(GameCpuPanel, gameCores);

        // Created once; each toggle change stops and restarts it, so a burst of clicks results in
        // one save 400 ms after the last click.
        if (_cpuSaveDebounceTimer == null)
        {
            _cpuSaveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _cpuSaveDebounceTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes it fire once per restart.
                _cpuSaveDebounceTimer.Stop();
                SaveCpuSettings();
            };
        }
    }

    private void BuildCoreButtons(Panel panel, int count)
    {
        panel.Children.Clear();
        Style? cpuToggleStyle = null;
        // CpuToggleStyle is looked up only in the direct parent's resources; if it is not found,
        // the style stays null and the default style applies.
        if (panel.Parent is FrameworkElement fe &&
            fe.Resources.TryGetValue("CpuToggleStyle", out var style))
        {
            cpuToggleStyle = style as Style;
        }

        for (int i = 0; i < count; i++)
        {
            // The int Tag is the core index that the selection, lock and save code all read.
            var toggle = new ToggleButton
            {
                Content = "CPU " + i,
                Tag = i,
                Style = cpuToggleStyle
            };
            toggle.Checked += CpuToggle_Checked;
            toggle.Unchecked += CpuToggle_Unchecked;
            panel.Children.Add(toggle);
        }
    }

    private void OpenAffinityExclusionEditor_Click(object sender, RoutedEventArgs e)
    {
        OpenProEditorAndSync(new Engine.Windows.AffinityExcludesWindow());
    }

    private void CpuToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Set while Unchecked re-checks a locked core; the re-check raises Checked, and this
        // return stops it from refreshing locks or scheduling a save.
        if (_coreLockRevert)
        {
            return;
        }

        UpdateGameCoresInteractivity(sender);
        _cpuSaveDebounceTimer?.Stop();
        _cpuSaveDebounceTimer?.Start();
    }

    private void CpuToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_coreLockRevert)
        {
            return;
        }

        // A locked core is switched back on at once, and the try/finally always clears the guard,
        // even if the assignment throws.
        if (sender is ToggleButton toggle && CoreMustStayOn(toggle))
        {
            _coreLockRevert = true;
            try
            {
                toggle.IsChecked = true;
            }
            finally
            {
                _coreLockRevert = false;
            }

            return;
        }

        UpdateGameCoresInteractivity(sender);
        _cpuSaveDebounceTimer?.Stop();
        _cpuSaveDebounceTimer?.Start();
    }

    /// <summary>Only GameCpuPanel needs per-change toggling (≥2 cores rule); background buttons stay always clickable.</summary>
    private void UpdateGameCoresInteractivity(object sender)
    {
        if (sender is not ToggleButton toggle)
        {
            return;
        }

        // The nearest Panel ancestor is compared by Name with GameCpuPanel; toggles in any other
        // panel leave their lock chrome alone.
        var panel = FindParent<Panel>(toggle);
        if (panel == null || panel.Name != nameof(GameCpuPanel))
        {
            return;
        }

        RefreshGameCoreLocks(panel);
    }

    /// <summary>CPU 0 on Background and the last enabled Game core must stay on.</summary>
    private static bool CoreMustStayOn(ToggleButton toggle)
    {
        var panel = FindParent<Panel>(toggle);
        if (panel == null)
        {
            return false;
        }

        // A toggle without an int Tag gets -1, which matches no locked index.
        var idx = toggle.Tag is int i ? i : -1;
        if (panel.Name == nameof(BackgroundCpuPanel) && idx == 0)
        {
            return true;
        }

        if (panel.Name == nameof(GameCpuPanel))
        {
            // When this runs from Unchecked the toggle is already off, so the rule asks whether
            // any other game toggle is still checked; if none is, this one must stay on.
            return !EnumerateCoreToggles(panel).Any(t => !ReferenceEquals(t, toggle) && t.IsChecked == true);
        }

        return false;
    }

    private static void RefreshGameCoreLocks(Panel panel)
    {
        var toggles = EnumerateCoreToggles(panel).ToList();
        // The lock appears only when at most one core is on: with three checked none is locked,
        // and with one checked only that toggle gets the lock tooltip while the rest are reset.
        var onlyOneOn = toggles.Count(t => t.IsChecked == true) <= 1;
        foreach (var toggle in toggles)
        {
            var lockOn = onlyOneOn && toggle.IsChecked == true;
            SetCoreChromeLocked(toggle, lockOn, lockOn ? "affinity_pro_core_locked_last" : null);
        }
    }

    private void SaveCpuSettings()
    {
        try
        {
            var settings = new CpuCoreSettings
            {
                BackgroundCores = GetSelectedCores(BackgroundCpuPanel),
                GameCores = GetSelectedCores(GameCpuPanel)
            };
            // CPU 0 is always stored for background; Sort keeps the list ascending after the add,
            // e.g. [2,5] becomes [0,2,5].
            if (!settings.BackgroundCores.Contains(0))
            {
                settings.BackgroundCores.Add(0);
                settings.BackgroundCores.Sort();
            }

            var json = JsonSerializer.Serialize(settings);
            UserDataVault.WriteCpuCoresJson(json);

            // Notification runs only after a successful write; any exception from serializing,
            // writing or notifying is swallowed.
            LiveOptionApply.OnSetting("cpu_cores");
        }
        catch
        {
            // Ignore persistence errors
        }
    }

    /// <summary>
    /// Returns the ascending indexes of checked toggles; toggles without an int Tag are skipped.
    /// </summary>
    private static List<int> GetSelectedCores(Panel panel)
    {
        var selected = new List<int>();
        foreach (var toggle in EnumerateCoreToggles(panel))
        {
            if (toggle.IsChecked == true && toggle.Tag is int idx)
            {
                selected.Add(idx);
            }
        }

        selected.Sort();
        return selected;
    }

    private static void SetSelectedCores(Panel panel, List<int> indexes)
    {
        // An empty or null game list becomes {1}, matching the default of leaving CPU 0 out of the
        // game set.
        if (panel.Name == nameof(GameCpuPanel) && (indexes == null || indexes.Count == 0))
        {
            indexes = new List<int> { 1 };
        }

        foreach (var toggle in EnumerateCoreToggles(panel))
        {
            var idx = toggle.Tag is int i ? i : -1;
            // Background CPU 0 is forced on with the locked tooltip whatever the list says.
            if (panel.Name == nameof(BackgroundCpuPanel) && idx == 0)
            {
                toggle.IsChecked = true;
                toggle.IsEnabled = true;
                SetCoreChromeLocked(toggle, true, "affinity_pro_core_locked_bg");
                continue;
            }

            toggle.IsChecked = indexes.Contains(idx);
            toggle.IsEnabled = true;
            // Game panel chrome is not reset here because RefreshGameCoreLocks sets it for every
            // game toggle after the loop.
            if (panel.Name != nameof(GameCpuPanel))
            {
                SetCoreChromeLocked(toggle, false, null);
            }
        }

        if (panel.Name == nameof(GameCpuPanel))
        {
            RefreshGameCoreLocks(panel);
        }
    }

    /// <summary>
    /// Finds toggles placed directly in the panel or one level down inside row panels; deeper
    /// nesting is not searched, and results are yielded lazily in child order.
    /// </summary>
    private static IEnumerable<ToggleButton> EnumerateCoreToggles(Panel panel)
    {
        foreach (var child in panel.Children)
        {
            if (child is Panel rowPanel)
            {
                foreach (var grand in rowPanel.Children)
                {
                    if (grand is ToggleButton toggle)
                    {
                        yield return toggle;
                    }
                }

                continue;
            }

            if (child is ToggleButton directToggle)
            {
                yield return directToggle;
            }
        }
    }

    private static void SetCorePanelEnabled(Panel panel, bool enable)
    {
        // Disabling blocks hit testing and disables every toggle; enabling also re-applies the
        // background CPU 0 lock and recomputes the game locks.
        panel.IsHitTestVisible = enable;
        foreach (var toggle in EnumerateCoreToggles(panel))
        {
            toggle.IsEnabled = enable;
            if (enable)
            {
                var idx = toggle.Tag is int i ? i : -1;
                if (panel.Name == nameof(BackgroundCpuPanel) && idx == 0)
                {
                    SetCoreChromeLocked(toggle, true, "affinity_pro_core_locked_bg");
                }
            }
        }

        if (enable && panel.Name == nameof(GameCpuPanel))
        {
            RefreshGameCoreLocks(panel);
        }
    }

    /// <summary>Tooltip and cursor for locked cores; clickable on purpose so the user sees the explainer.</summary>
    private static void SetCoreChromeLocked(ToggleButton toggle, bool locked, string? tipKey)
    {
        // Locked cores get a language-key tooltip and a Help cursor; unlocked ones clear the
        // tooltip text and get a Hand cursor.
        if (locked)
        {
            HintToolTip.SetLangKey(toggle, tipKey);
            UiCursor.SetKind(toggle, "Help");
            return;
        }

        HintToolTip.SetTextTip(toggle, null, 360);
        UiCursor.SetKind(toggle, "Hand");
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first descendant of type T with the
    /// given Name, or null when none matches.
    /// </summary>
    private static T? FindNamedDescendant<T>(DependencyObject root, string name)
        where T : FrameworkElement
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T fe && fe.Name == name)
            {
                return fe;
            }

            var hit = FindNamedDescendant<T>(child, name);
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up the visual tree and returns the nearest ancestor of type T, or null once the root
    /// has no parent.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child)
        where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        if (parent == null)
        {
            return null;
        }

        if (parent is T typed)
        {
            return typed;
        }

        return FindParent<T>(parent);
    }
}

/*
 * Manages settings profiles in a fixed-size popup window: it lists every profile from
 * ProSettingsProfileStore, lets non-default profiles be renamed and given process names as
 * triggers, and creates, deletes or overwrites profiles. ReloadProfiles fills the rows and picks a
 * selection, and BindSelected copies that profile into the name box and game list. Every edit then
 * goes through Persist, which re-reads the stored profile, changes it, writes it back, refreshes
 * the row and shows a status toast. The _suppress flag stops programmatic updates from looking
 * like user edits, and destructive actions wait behind an inline confirm bar that holds one
 * pending action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;

namespace lanneren.Engine.Windows;

/// <summary>Pro Profiles — create, rename and assign process triggers.</summary>
public sealed partial class ProProfilesWindow : AppWindowBase
{
    /// <summary>
    /// Caps the suggested recent-games list; extra detected processes are dropped after filtering.
    /// </summary>
    private const int MaxRecentGames = 12;
    /// <summary>
    /// Number of process names a row subtitle shows before collapsing the rest into a "+N" suffix.
    /// </summary>
    private const int SubtitleGameCount = 3;
    /// <summary>
    /// Stays null unless the window closes through EditSettings_Click, which sets it to true first.
    /// </summary>
    public bool? DialogResult { get; private set; }

    private readonly ObservableCollection<ProfileRow> _rows = new();
    private readonly ObservableCollection<string> _games = new();
    private readonly ObservableCollection<string> _recentGames = new();
    /// <summary>
    /// One-shot debounce for renames, so typing does not write to the store on every keystroke.
    /// </summary>
    private readonly DispatcherQueueTimer _nameSaveTimer;
    private readonly DispatcherQueueTimer _statusTimer;
    /// <summary>
    /// True while code sets the selection or the name text, so SelectionChanged and TextChanged
    /// skip their save logic.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// The action the confirm bar's Yes button runs; HideConfirm clears it, so a reload or
    /// selection change discards a pending delete or copy.
    /// </summary>
    private Action? _pendingConfirm;

    public ProProfilesWindow()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(900, 680);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
        }
        ReapplyChrome();
        ProfilesList.ItemsSource = _rows;
        GamesList.ItemsSource = _games;
        RecentList.ItemsSource = _recentGames;

        // The 600 ms debounce is restarted on each keystroke, so a rename is saved only after
        // typing pauses for that long.
        _nameSaveTimer = DispatcherQueue.CreateTimer();
        _nameSaveTimer.Interval = TimeSpan.FromMilliseconds(600);
        _nameSaveTimer.IsRepeating = false;
        _nameSaveTimer.Tick += (_, _) => SaveName();

        // Hides the status toast after a delay; ShowStatus rewrites the interval for each message.
        _statusTimer = DispatcherQueue.CreateTimer();
        _statusTimer.Interval = TimeSpan.FromSeconds(2.5);
        _statusTimer.IsRepeating = false;
        _statusTimer.Tick += (_, _) => FadeStatus(0);

        // Profiles are first loaded once the root border has loaded, not in the constructor.
        RootBorder.Loaded += (_, _) => ReloadProfiles();
        // Commits any rename still waiting on the debounce timer when the window closes.
        Closed += (_, _) => SaveName();
    }

    private ProfileRow? SelectedRow => ProfilesList.SelectedItem as ProfileRow;

    /// <summary>
    /// Rebuilds the rows from the store and selects selectId, or else the active edit profile, or
    /// else the first row; clearing and refilling the list raises SelectionChanged, which _suppress
    /// turns into a no-op.
    /// </summary>
    private void ReloadProfiles(string? selectId = null)
    {
        _suppress = true;
        HideConfirm();
        _rows.Clear();
        foreach (var p in ProSettingsProfileStore.GetAll())
            _rows.Add(new ProfileRow(p));

        // If neither id matches any row, for example because the active profile was removed, the
        // first row is selected.
        var wanted = selectId ?? ProSettingsProfileStore.GetActiveEditProfileId();
        var sel = _rows.FirstOrDefault(r => r.Profile.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                  ?? _rows.FirstOrDefault();
        ProfilesList.SelectedItem = sel;
        BindSelected(sel);
        _suppress = false;
    }

    private void Minimize_func(object sender, RoutedEventArgs e)
    {
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            presenter.Minimize();
    }

    private void Exit_func(object sender, RoutedEventArgs e) => Close();

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        // Commit any pending rename edit on the profile we're leaving.
        if (e.RemovedItems.FirstOrDefault() is ProfileRow old) SaveName(old);
        HideConfirm();
        BindSelected(SelectedRow);
    }

    private void BindSelected(ProfileRow? row)
    {
        // With no row, the previous profile's UI stays as it is.
        if (row is null) return;
        _suppress = true;
        var p = row.Profile;
        var isDefault = p.IsDefault;

        // The default profile can't be renamed, given games or deleted, so those sections are
        // swapped for a default-only section.
        NameSection.Visibility = isDefault ? Visibility.Collapsed : Visibility.Visible;
        GamesSection.Visibility = isDefault ? Visibility.Collapsed : Visibility.Visible;
        DefaultSection.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
        DeleteBtn.Visibility = isDefault ? Visibility.Collapsed : Visibility.Visible;

        NameBox.Text = p.Name;
        _games.Clear();
        foreach (var g in p.ProcessNames ?? Enumerable.Empty<string>()) _games.Add(g);
        RefreshGamesUi();
        _suppress = false;
    }

    private void Persist(ProfileRow row, Action<ProSettingsProfile> change, string statusKey = "pro_profiles_saved")
    {
        // Works on a fresh copy from the store, not the row's cached profile, so the change is
        // applied to the saved state.
        var stored = ProSettingsProfileStore.FindById(row.Profile.Id);
        // If FindById returns a profile with another id, the change is dropped without saving or
        // showing a status.
        if (!stored.Id.Equals(row.Profile.Id, StringComparison.OrdinalIgnoreCase)) return;
        change(stored);
        ProSettingsProfileStore.Upsert(stored);
        // Update raises change notifications, so the list redraws the row's name and subtitle.
        row.Update(stored);
        ShowStatus(LangExtension.Get(statusKey));
    }

    // ---- Name editing -------------------------------------------------

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;
        // Stop then Start restarts the full 600 ms interval.
        _nameSaveTimer.Stop();
        _nameSaveTimer.Start();
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e) => SaveName();

    private void NameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Enter) return;
        SaveName();
        e.Handled = true;
    }

    private void SaveName() => SaveName(SelectedRow);

    /// <summary>
    /// Saves the current name box text into the given row, which may no longer be the selected one.
    /// </summary>
    private void SaveName(ProfileRow? row)
    {
        _nameSaveTimer.Stop();
        // Stopping the timer first means a save by Enter or focus loss is not repeated when the
        // debounce fires.
        if (row is null || row.Profile.IsDefault) return;
        var name = (NameBox.Text ?? string.Empty).Trim();
        // A name that is empty after trimming is ignored and the old name kept; an unchanged name
        // is not saved, so no status toast appears.
        if (string.IsNullOrEmpty(name) || name == row.Profile.Name) return;
        Persist(row, p => p.Name = name);
    }

    // ---- Games editing ------------------------------------------------

    private void AddGame_Click(object sender, RoutedEventArgs e) => TryAddGame(GameInput.Text);

    private void GameInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Enter) return;
        TryAddGame(GameInput.Text);
        e.Handled = true;
    }

    private void RecentGame_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string name) TryAddGame(name);
    }

    private void TryAddGame(string? raw)
    {
        // Only a selected non-default profile can take games.
        if (SelectedRow is not { Profile.IsDefault: false } row) return;
        var name = ProSettingsProfileStore.NormalizeProcess(raw);
        if (string.IsNullOrEmpty(name)) return;
        // The input is cleared even when the name turns out to be a duplicate.
        GameInput.Text = string.Empty;

        // Duplicates are matched case-insensitively and rejected silently.
        if (_games.Any(g => g.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        _games.Add(name);
        // The whole game list is written back, not just the new name.
        Persist(row, p => p.ProcessNames = _games.ToList());

        // Warn if the game is also assigned to another profile.
        var other = ProSettingsProfileStore.GetAll()
            .FirstOrDefault(p => !p.IsDefault
                                 && !p.Id.Equals(row.Profile.Id, StringComparison.OrdinalIgnoreCase)
                                 && (p.ProcessNames ?? new List<string>()).Any(n =>
                                     ProSettingsProfileStore.NormalizeProcess(n).Equals(name, StringComparison.OrdinalIgnoreCase)));
        // The game is still added when another profile lists it; the user only gets a six-second
        // warning naming that profile.
        if (other is not null)
            ShowStatus(string.Format(LangExtension.Get("pro_profiles_game_in_other"), name, other.Name), warn: true);
        RefreshGamesUi();
    }

    private void RemoveGame_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is not { Profile.IsDefault: false } row) return;
        // Each remove button carries its game name in Tag.
        if (sender is not Button b || b.Tag is not string name) return;
        var existing = _games.FirstOrDefault(g => g.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is null) return;
        _games.Remove(existing);
        Persist(row, p => p.ProcessNames = _games.ToList());
        RefreshGamesUi();
    }

    /// <summary>
    /// Games seen running in fullscreen recently, minus ones already assigned to a profile or listed here — from the newest-first list.
    /// </summary>
    private void RefreshGamesUi()
    {
        GamesEmptyText.Visibility = _games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        GamesList.Visibility = _games.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Names already on any non-default profile or in this list are excluded from suggestions;
        // stored names are normalized first so they compare like the detected ones.
        var taken = ProSettingsProfileStore.GetAll()
            .Where(p => !p.IsDefault)
            .SelectMany(p => p.ProcessNames ?? new List<string>())
            .Select(ProSettingsProfileStore.NormalizeProcess)
            .Concat(_games)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _recentGames.Clear();
        // Example: with 20 recent names of which 5 are taken, the first 12 of the remaining 15 are
        // shown, newest first.
        foreach (var g in ReadRecentGames().Where(g => !taken.Contains(g)).Take(MaxRecentGames))
            _recentGames.Add(g);
        RecentSection.Visibility = _recentGames.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Recently detected fullscreen processes, newest first, deduplicated by normalized name.</summary>
    private static IEnumerable<string> ReadRecentGames()
    {
        string raw;
        // Any exception while reading the vault results in no suggestions, not an error.
        try { raw = ProDataVault.GetList(ProDataVault.ListKeys.LastDetectedFullscreenProcessList) ?? string.Empty; }
        catch (Exception) { return Enumerable.Empty<string>(); }
        // Reversing then applying Distinct keeps each name at its newest position: "a;b;a" becomes
        // a, b.
        return raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ProSettingsProfileStore.NormalizeProcess)
            .Where(n => n.Length > 0)
            .Reverse()
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    // ---- Profile actions ----------------------------------------------

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending rename before the reload moves the selection.
        SaveName();
        // A fresh profile starts from the settings the user is looking at right now.
        var snapshot = SelectedRow?.Profile.Settings ?? ProSettingsProfileStore.GetDefault().Settings;
        // The new name comes from NextNewProfileName, so it never clashes with an existing row
        // name.
        var created = ProSettingsProfileStore.CreateCustom(NextNewProfileName(), snapshot);
        // The new profile becomes the active edit profile, and the app receives its settings as a
        // non-default profile.
        ProSettingsProfileStore.SetActiveEditProfileId(created.Id);
        if (Application.Current is App app)
        {
            created.Settings.ApplyToApp(app, isDefault: false);
            app.NotifyOptimizeStepUiChanged();
        }
        ReloadProfiles(created.Id);
        ShowStatus(LangExtension.Get("pro_profiles_created"));
        // Focus and select the generated name so the user can type over it at once.
        NameBox.Focus(FocusState.Programmatic);
        NameBox.SelectAll();
    }

    private string NextNewProfileName()
    {
        var baseName = LangExtension.Get("pro_profiles_new_name");
        // Compares against stored names, so the default profile's stored name counts too, not its
        // display title.
        var taken = _rows.Select(r => r.Profile.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;
        // Example: if "name" and "name 2" are taken, the loop returns "name 3"; it ends because
        // the taken set is finite.
        for (var i = 2; ; i++)
        {
            var candidate = $"{baseName} {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is not { Profile.IsDefault: false } row) return;
        // The id is captured now; the confirm action runs later, when the selection may have
        // changed.
        var id = row.Profile.Id;
        AskConfirm(string.Format(LangExtension.Get("pro_profiles_delete_confirm"), row.Profile.Name),
            LangExtension.Get("pro_profiles_delete_yes"),
            () =>
            {
                // Asked before the delete: afterwards the active id of a missing profile already
                // reads as the default's.
                bool wasActive = ProSettingsProfileStore.GetActiveEditProfileId()
                    .Equals(id, StringComparison.OrdinalIgnoreCase);
                // If the store refuses the delete, nothing is reloaded and no status appears.
                if (!ProSettingsProfileStore.Delete(id)) return;
                // If the deleted profile was the active edit one, the active id falls back to the
                // default so it never points at a missing profile, and the app takes the default's
                // settings back from the deleted profile's.
                if (wasActive)
                {
                    ProSettingsProfileStore.SetActiveEditProfileId(ProSettingsProfileStore.DefaultId);
                    if (Application.Current is App app)
                    {
                        ProSettingsProfileStore.GetDefault().Settings.ApplyToApp(app, isDefault: true);
                        app.NotifyOptimizeStepUiChanged();
                    }
                }
                // After a delete the default profile is selected, whether or not the deleted one
                // was active.
                ReloadProfiles(ProSettingsProfileStore.DefaultId);
                ShowStatus(LangExtension.Get("pro_profiles_deleted"));
            });
    }

    private void CopyFromProScreen_Click(object sender, RoutedEventArgs e)
    {
        // Unlike delete, this also works on the default profile.
        if (SelectedRow is not { } row) return;
        AskConfirm(string.Format(LangExtension.Get("pro_profiles_copy_confirm"), row.Profile.Name),
            LangExtension.Get("pro_profiles_copy_yes"),
            () => Persist(row, p => p.Settings = ProSettingsSnapshot.CaptureFromApp(Application.Current as App), "pro_profiles_copied"));
    }

    private void EditSettings_Click(object sender, RoutedEventArgs e)
    {
        // Saves any pending rename, then makes the selected profile the active edit profile and
        // applies its stored settings to the app before closing with a true result.
        var row = SelectedRow;
        if (row is null) return;
        SaveName();
        var stored = ProSettingsProfileStore.FindById(row.Profile.Id);
        ProSettingsProfileStore.SetActiveEditProfileId(stored.Id);
        if (Application.Current is App app)
        {
            stored.Settings.ApplyToApp(app, isDefault: stored.IsDefault);
            app.NotifyOptimizeStepUiChanged();
        }
        DialogResult = true;
        Close();
    }

    // ---- Inline confirmation ------------------------------------------

    private void AskConfirm(string message, string yesLabel, Action onYes)
    {
        _pendingConfirm = onYes;
        ConfirmText.Text = message;
        ConfirmYesBtn.Content = yesLabel;
        ConfirmBar.Visibility = Visibility.Visible;
    }

    private void ConfirmNo_Click(object sender, RoutedEventArgs e) => HideConfirm();

    private void ConfirmYes_Click(object sender, RoutedEventArgs e)
    {
        // The action is copied first because HideConfirm sets the field to null.
        var action = _pendingConfirm;
        HideConfirm();
        action?.Invoke();
    }

    private void HideConfirm()
    {
        _pendingConfirm = null;
        ConfirmBar.Visibility = Visibility.Collapsed;
    }

    // ---- Status toast -------------------------------------------------

    private void ShowStatus(string text, bool warn = false)
    {
        // Successes get a check-mark prefix and the accent brush; warnings use the warning brush
        // with no prefix.
        StatusText.Text = warn ? text : "✓ " + text;
        StatusText.Foreground = (Brush)Application.Current.Resources[warn ? "SwWarnBrush" : "SwAccHiBrush"];
        _statusTimer.Stop();
        // Warnings stay visible for 6 seconds, other messages for 2.5.
        _statusTimer.Interval = TimeSpan.FromSeconds(warn ? 6 : 2.5);
        FadeStatus(1);
        _statusTimer.Start();
    }

    private void FadeStatus(double to)
    {
        // Fading in takes 120 ms and fading out 400 ms; each call starts a new storyboard on the
        // text's opacity.
        var anim = new DoubleAnimation { To = to, Duration = new Duration(TimeSpan.FromMilliseconds(to > 0 ? 120 : 400)) };
        Storyboard.SetTarget(anim, StatusText);
        Storyboard.SetTargetProperty(anim, "Opacity");
        var sb = new Storyboard();
        sb.Children.Add(anim);
        sb.Begin();
    }

    // ---- Row model ----------------------------------------------------

    public sealed class ProfileRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Adapts a profile for the list, exposing display text that bindings refresh through
        /// PropertyChanged.
        /// </summary>
        public ProfileRow(ProSettingsProfile profile) => Profile = profile;

        public ProSettingsProfile Profile { get; private set; }

        /// <summary>
        /// The default profile shows a localized title instead of its stored name.
        /// </summary>
        public string Name => Profile.IsDefault
            ? LangExtension.Get("pro_profiles_default_title")
            : Profile.Name;

        public string Glyph => Profile.IsDefault ? "\uE80F" /* Home */ : "\uE7FC" /* Games */;

        /// <summary>
        /// Example: games a, b, c, d, e give "a, b, c +2"; exactly three give "a, b, c".
        /// </summary>
        public string Subtitle
        {
            get
            {
                if (Profile.IsDefault) return LangExtension.Get("pro_profiles_sub_default");
                var games = Profile.ProcessNames ?? new List<string>();
                if (games.Count == 0) return LangExtension.Get("pro_profiles_sub_nogames");
                var head = string.Join(", ", games.Take(SubtitleGameCount));
                return games.Count <= SubtitleGameCount ? head : $"{head} +{games.Count - SubtitleGameCount}";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only Name and Subtitle are announced; Glyph gets no change notification.
        /// </summary>
        public void Update(ProSettingsProfile profile)
        {
            Profile = profile;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Subtitle)));
        }
    }
}

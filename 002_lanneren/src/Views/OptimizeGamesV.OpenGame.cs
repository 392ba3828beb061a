/*
 * Opens a game's detail view from any game list or from an optimisation suggestion, and resolves
 * how the installed game is started. A card comes from a click or a catalogue lookup and goes to
 * OpenGame. OpenGame cancels the previous game's loads, fills the header, resets every addon panel
 * through HideAddonPanels, then lets ApplyFunctionTokens turn on the panels named in the card's
 * semicolon-separated function list. State is shared through _selected, _pendingOpenGameId,
 * _detailLoadCts, _allGames and _lastDoneGames. Separately, the wrap grids of the game lists are
 * resized so their tiles fill the available width.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Services.Optimize;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV
{
    private void RelayoutAllGameWraps()
    {
        // Each of the five lists is laid out on its own, since each has its own width and
        // visibility.
        foreach (var list in new[]
        {
            ListOfGames, LastDoneList, NewlyAddedGamesList,
            FoundOnPCList, LastUpdatedConfigsList,
        })
        {
            if (list != null)
                RelayoutGameWrap(list);
        }
    }

    /// <summary>
    /// Sizes one list's wrap grid so whole tiles fill the width. Columns are the width divided by
    /// 240, floored and kept between 1 and 6. The tile width is the width split evenly, and the
    /// height keeps a 220:124 ratio. Example: width 1000 gives 4 columns, so tiles are 250 wide and
    /// about 140.9 high.
    /// </summary>
    private static void RelayoutGameWrap(ListView list)
    {
        if (list == null || list.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
            return;

        double width = list.ActualWidth;
        // A list reporting under 80 (such as 0) borrows its parent's width instead.
        if (width < 80d && list.Parent is FrameworkElement parent)
            width = parent.ActualWidth;
        // If neither width reaches 80, the grid keeps its current sizes rather than collapsing to
        // one narrow column.
        if (width < 80d)
            return;

        var wrap = FindItemsWrapGrid(list);
        if (wrap == null)
            return;

        // Width 200 floors to 0 and is raised to 1 column. Width 2000 gives 8, capped to 6 columns
        // of about 333.
        var columnCount = Math.Max(1, (int)Math.Floor(width / 240d));
        if (columnCount > 6)
            columnCount = 6;

        var tileWidth = width / columnCount;
        wrap.ItemWidth = tileWidth;
        wrap.ItemHeight = tileWidth * 124d / 220d;
    }

    /// <summary>
    /// Depth-first search of the visual tree, the root itself included. It returns the first
    /// ItemsWrapGrid it finds, or null if there is none.
    /// </summary>
    private static ItemsWrapGrid FindItemsWrapGrid(DependencyObject root)
    {
        if (root is ItemsWrapGrid direct)
            return direct;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindItemsWrapGrid(VisualTreeHelper.GetChild(root, i));
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// All four card handlers share one path: ResolveCard finds the card behind the sender, and
    /// OpenGame ignores a null card.
    /// </summary>
    private void GameButton_Click(object sender, RoutedEventArgs e) =>
        OpenGame(ResolveCard(sender));

    private void GameFoundButton_Click(object sender, RoutedEventArgs e) =>
        OpenGame(ResolveCard(sender));

    private void LastDoneGame_Click(object sender, RoutedEventArgs e) =>
        OpenGame(ResolveCard(sender));

    private void GameLastUpButton_Click(object sender, RoutedEventArgs e) =>
        OpenGame(ResolveCard(sender));

    /// <summary>Последние 7 оптимизированных игр на главной.</summary>
    private void RememberLastDone(GameCardItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Id))
            return;

        // Re-remembering a game moves it to the front instead of adding a second copy. Example:
        // [A, B, C] after B becomes [B, A, C].
        var existing = _lastDoneGames.FirstOrDefault(x =>
            string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            _lastDoneGames.Remove(existing);

        _lastDoneGames.Insert(0, item);
        // The oldest entries are trimmed from the end, so an eighth game pushes out the last one.
        while (_lastDoneGames.Count > 7)
            _lastDoneGames.RemoveAt(_lastDoneGames.Count - 1);

        GameOptResolver.Apply(item);

        // The panel is shown once it has at least one entry.
        if (LastDoneOptimizationsDockPanel != null)
            LastDoneOptimizationsDockPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// DataContext is checked before Tag; any other sender, or a non-card value, gives null.
    /// </summary>
    private static GameCardItem ResolveCard(object sender)
    {
        if (sender is FrameworkElement fe)
        {
            if (fe.DataContext is GameCardItem item)
                return item;
            if (fe.Tag is GameCardItem tagged)
                return tagged;
        }
        return null;
    }

    /// <summary>Из статистики оптимизации: сайдбар уже открыт; здесь — сразу грузим карточку.</summary>
    public void OpenGameFromSuggestion(string id, string name, string exe, string imgurl,
        string func, string pathneed, string pathneedSteam, string cfgCounterVersions)
    {
        // Looks up the card by Id first, then by name through Matches. After that it tries the
        // catalogue text, and as a last resort builds a card from the arguments.
        var item = _allGames.FirstOrDefault(x =>
                       string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? _allGames.FirstOrDefault(x => Matches(x, name));

        if (item == null)
        {
            item = TryParseCatalogGame(id, name);
        }

        if (item == null)
        {
            // The new card uses the suggestion's image URL for both image and icon, with no
            // banner. Its New and Coming Soon flags are read from the function string.
            item = new GameCardItem
            {
                Id = id,
                Name = name,
                Exe = exe,
                ImagePath = imgurl,
                BannerPath = "",
                IconPath = imgurl,
                Functions = func,
                PathNeed = pathneed,
                PathNeedSteam = pathneedSteam,
                IsNew = CatalogNewFlag.Has(func),
                IsComingSoon = CatalogSoonFlag.Has(func),
            };
            // Any blank fields are filled from the catalogue before the card is listed.
            FillGameFromCatalogCache(item);
            _allGames.Add(item);
            // The list is re-sorted by name, case-insensitively, and the current search filter is
            // applied again so the sidebar shows the added card in order.
            _allGames.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            ApplySidebarFilter(SearchGame?.Text);
            UpdateCatalogSearchUi();
        }
        else
        {
            // For a card that already exists, suggestion values only fill blank fields and never
            // replace existing ones.
            if (!string.IsNullOrWhiteSpace(func) && string.IsNullOrWhiteSpace(item.Functions))
                item.Functions = func;
            if (!string.IsNullOrWhiteSpace(pathneed) && string.IsNullOrWhiteSpace(item.PathNeed))
                item.PathNeed = pathneed;
            if (!string.IsNullOrWhiteSpace(pathneedSteam) && string.IsNullOrWhiteSpace(item.PathNeedSteam))
                item.PathNeedSteam = pathneedSteam;
            if (!string.IsNullOrWhiteSpace(exe) && string.IsNullOrWhiteSpace(item.Exe))
                item.Exe = exe;
            // If the merge still leaves no functions, the catalogue is tried as a last source.
            if (string.IsNullOrWhiteSpace(item.Functions))
                FillGameFromCatalogCache(item);
        }

        // Recording the Id lets RefreshSelectedGameFromCatalog reopen this game after the
        // catalogue reloads. OpenGame keeps the value because the Ids match.
        _pendingOpenGameId = item.Id;
        OpenGame(item);
    }

    /// <summary>
    /// Re-matches the open game against a reloaded _allGames. It reopens the game when the request
    /// came from a suggestion, nothing is selected, the selection has no functions, or the
    /// catalogue's functions differ. Otherwise it only repoints _selected to the fresh card and
    /// leaves the view untouched.
    /// </summary>
    private void RefreshSelectedGameFromCatalog()
    {
        // A pending suggestion Id wins over the current selection.
        var id = _pendingOpenGameId ?? _selected?.Id ?? "";
        var name = _selected?.Name ?? "";
        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(name))
            return;

        var item = _allGames.FirstOrDefault(x =>
                       string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? _allGames.FirstOrDefault(x => Matches(x, name));
        if (item == null)
            return;

        // The pending flag is read before it is cleared, so it triggers at most one reopen.
        var fromSuggestion = !string.IsNullOrWhiteSpace(_pendingOpenGameId);
        _pendingOpenGameId = null;

        // Example: the selection holds "priority" and the catalogue now says "priority;mods", so
        // the game is reopened and the mods panel appears. A change only in letter case does not
        // reopen it.
        if (fromSuggestion || _selected == null
            || string.IsNullOrWhiteSpace(_selected.Functions)
            || (!string.IsNullOrWhiteSpace(item.Functions)
                && !string.Equals(item.Functions, _selected.Functions, StringComparison.OrdinalIgnoreCase)))
        {
            OpenGame(item);
            return;
        }

        _selected = item;
    }

    /// <summary>Кэш списка игр имеет приоритет, затем список игр приложения.</summary>
    private static GameCardItem TryParseCatalogGame(string id, string name)
    {
        // Reads the cached game list when it has games, and otherwise the app's gamelist. Each
        // line goes through ParseGameLine, and unparseable lines are skipped. The first line
        // matching by Id or by name is returned. Any exception ends the search with null.
        try
        {
            IEnumerable<string> lines = Array.Empty<string>();

            var gCache = GameListCache.TryLoad();
            if (gCache.HasGames)
                lines = gCache.Games;
            else if (Application.Current is App app)
            {
                var chain = app.gamelist;
                if (chain is { Length: > 0 })
                    lines = chain;
            }

            foreach (var line in lines)
            {
                var g = ParseGameLine(line);
                if (g == null)
                    continue;
                // Id and name are tested on the same line, so an earlier line matching by name
                // wins over a later line matching by Id.
                if (!string.IsNullOrWhiteSpace(id)
                    && string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase))
                    return g;
                if (!string.IsNullOrWhiteSpace(name)
                    && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
                    return g;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Acts only when Functions is blank. It copies catalogue values into blank fields only, but
    /// always overwrites the New and Coming Soon flags when a catalogue entry is found.
    /// </summary>
    private static void FillGameFromCatalogCache(GameCardItem item)
    {
        if (item == null || !string.IsNullOrWhiteSpace(item.Functions))
            return;

        var cached = TryParseCatalogGame(item.Id ?? "", item.Name ?? "");
        if (cached == null)
            return;

        if (string.IsNullOrWhiteSpace(item.Functions))
            item.Functions = cached.Functions;
        if (string.IsNullOrWhiteSpace(item.PathNeed))
            item.PathNeed = cached.PathNeed;
        if (string.IsNullOrWhiteSpace(item.PathNeedSteam))
            item.PathNeedSteam = cached.PathNeedSteam;
        if (string.IsNullOrWhiteSpace(item.Exe))
            item.Exe = cached.Exe;
        item.IsNew = cached.IsNew;
        item.IsComingSoon = cached.IsComingSoon;
    }

    private void OpenGame(GameCardItem item)
    {
        if (item == null) return;

        _selected = item;
        // Another game opened by the user drops the suggestion still waiting for the catalogue.
        if (!string.Equals(item.Id, _pendingOpenGameId, StringComparison.OrdinalIgnoreCase)) _pendingOpenGameId = null;
        // The previous game's token is cancelled, so its loads that watch the token can stop
        // before they write into the view of the newly opened game.
        _detailLoadCts?.Cancel();
        _detailLoadCts = new CancellationTokenSource();
        // One token is shared by every token-aware load started below.
        var token = _detailLoadCts.Token;

        ShowCatalogLoadOverlay(false);
        ShowGamesPane(false, false);

        Right_name.Text = item.Name ?? "";
        InstalledName.Text = item.Name ?? "";
        if (GamePathLabel != null)
            GamePathLabel.Text = IsPl() ? "Folder instalacji" : "Install folder";
        if (FolderOpenLabel != null)
            FolderOpenLabel.Text = IsPl() ? "Otwórz" : "Open";
        if (FolderSetLabel != null)
            FolderSetLabel.Text = IsPl() ? "Ustaw" : "Set";
        if (FolderResetLabel != null)
            FolderResetLabel.Text = IsPl() ? "Reset" : "Reset";
        if (ActionResetLabel != null)
            ActionResetLabel.Text = "Reset";
        if (ActionBackupLabel != null)
            ActionBackupLabel.Text = Properties.Langs.lang.BackupFolder;
        if (ActionRestoreLabel != null)
            ActionRestoreLabel.Text = IsPl() ? "Przywracanie" : Properties.Langs.lang.Restore;

        if (GAMEID != null)
        {
            var pl = AppCurrent?.language == "pl-PL";
            // An Id of 42 shows as "Game #42", or "Gra #42" for pl-PL. With no Id the text is
            // empty.
            GAMEID.Text = string.IsNullOrWhiteSpace(item.Id)
                ? ""
                : (pl ? "Gra #" : "Game #") + item.Id;
        }

        if (GAMEEXE != null)
        {
            // The exe line reads "EXE  " plus the name, and is collapsed when there is no exe.
            GAMEEXE.Text = string.IsNullOrWhiteSpace(item.Exe)
                ? ""
                : "EXE  " + item.Exe;
            GAMEEXE.Visibility = string.IsNullOrWhiteSpace(item.Exe)
                ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;
        }

        if (GAMEFUNCS != null)
        {
            // A count of zero or less hides the functions line entirely.
            var nFuncs = CountVisibleGameFuncs(item.Functions);
            GAMEFUNCS.Text = nFuncs <= 0
                ? ""
                : (IsPl() ? "Funkcje  " : "Functions  ") + nFuncs;
            GAMEFUNCS.Visibility = nFuncs > 0
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        // The known icon is shown at once, and the async load may replace it later under the same
        // token.
        ApplyHeroIcon(item);
        LoadHeroIconAsync(item, token);
        if (FunctionFlagChips != null)
        {
            FunctionFlagChips.Children.Clear();
            FunctionFlagChips.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        GameOptResolver.Apply(item);
        ComingSoonBanner.Visibility = item.IsComingSoon
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;

        // The beta banner needs the beta flag in the function string and is never shown alongside
        // Coming Soon.
        var beta = !item.IsComingSoon && BetaFeedback.Has(item.Functions);
        BetaBanner.Visibility = beta
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (beta)
            BetaBannerText.Text = BetaFeedback.BannerText(false);

        // The config-file remover is only offered to games that have the "config" function.
        SetVis(RemoveConfigFiles, HasGameFunc(item, "config"));

        // Must run before ApplyFunctionTokens. Without it, panels from the previous game would
        // stay visible; run after it, it would hide the panels just enabled for this game.
        HideAddonPanels();
        ApplyFunctionTokens(item, token);

        UpdateOfflineGamesBanner();
        // These loads are started without being awaited. Only the start command and banner loads
        // receive the cancellation token.
        _ = LoadStartCommandAsync(item.Name ?? "", item.Exe ?? "", token);
        SetGameHeroBannerAsync(item, token);
        _ = RefreshOptimizeUpdateDateAsync(item.Id ?? "");
        CheckIfBackupAsync(item.Id ?? "");
    }

    /// <summary>
    /// Brings every addon panel back to its default state. Only the optimize button and the
    /// set-folder button stay visible. Per-game fields are cleared and generated child lists are
    /// emptied, so the next game starts with nothing left over.
    /// </summary>
    private void HideAddonPanels()
    {
        SetVis(MainOptimizeButton, true);
        SetVis(BackupFolder_new, false);
        SetVis(BackupConfig_new, false);

        SetVis(CustomFolderRemove, false);
        SetVis(CustomFolderSet, true);
        SetVis(PathNeededItems, false);
        SetVis(PathNeededSteam, false);

        // Clearing the command here and passing "" hides the start command text and drops its
        // tooltip.
        _startCommand = "";
        SetVis(MainStartButton, false);
        ApplyStartCommandUi("");
        if (ToolTipText != null) ToolTipText.Text = "";
        SetVis(func_startupcommands, false);
        SetVis(func_startuptruapp, false);
        SetVis(Choose_Monitor_cont, false);
        SetVis(Close_steamvr_afterstart_cont, false);
        SetVis(func_lodbias, false);
        SetVis(func_minecraft, false);
        SetVis(ChoosePriority_con, false);
        SetVis(func_priority, false);
        SetVis(func_cs2_custom_config, false);
        SetVis(func_gamemods, false);
        SetVis(func_game_not_installed, false);
        SetVis(func_fivem_cache, false);
        SetVis(func_mods_loading, false);
        SetVis(func_fivem_citizen, false);
        SetVis(func_fivem_mods, false);
        SetVis(Fivem_citizen_currently_installed, false);
        SetVis(Fivem_citizen_current_to_install_from_list, false);
        SetVis(Unknown_text_fivem, false);
        SetVis(ChooseModBase, false);

        SetVis(OptimizeBtnClick, false);

        _lastCfgPath = "";
        _cs2ReadyToSave = false;
        // The CS2 save generation is bumped atomically while the ready flag is cleared.
        Interlocked.Increment(ref _cs2SaveGen);

        _currentCitizenUrl = "";
        _currentCitizenName = "";
        _minecraftVersion = "";
        _modsid = "";

        if (startup_commadns_input_text != null)
        {
            startup_commadns_input_text.Text = "";
            startup_commadns_input_text.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        if (StartupCommandsCodeBox != null)
            StartupCommandsCodeBox.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        if (Choose_Citizen != null)
            Choose_Citizen.ClearItems();

        if (Citizen_list_installed != null)
            Citizen_list_installed.Children.Clear();

        if (func_gamemods_modlist != null)
            func_gamemods_modlist.Children.Clear();

        if (MinecraftVersionTiles != null)
            MinecraftVersionTiles.Children.Clear();

        if (MinecraftVersionCategoryChips != null)
            MinecraftVersionCategoryChips.Children.Clear();

        if (MinecraftModBaseTiles != null)
            MinecraftModBaseTiles.Children.Clear();

        if (Mod_list_fivem != null)
            Mod_list_fivem.Children.Clear();

        if (Mod_list_fivem_unknown != null)
            Mod_list_fivem_unknown.Children.Clear();

        if (LodBiasModeTiles != null)
            LodBiasModeTiles.Children.Clear();

        _selectedLodBiasTile = null;
        // The LOD bias selection is dropped and its mode index is set back to 1.
        _lodBiasModeIndex = 1;
    }

    /// <summary>
    /// Null-safe, so controls that were not found can be passed without checks.
    /// </summary>
    private static void SetVis(FrameworkElement el, bool visible)
    {
        if (el != null)
            el.Visibility = visible
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private void ApplyFunctionTokens(GameCardItem item, CancellationToken token)
    {
        // Splits on ';', trims, and drops empty pieces. Example: "priority; cs2;;" gives
        // "priority" and "cs2". Matching is exact and case-sensitive, and unknown tokens are
        // ignored.
        var tokens = (item.Functions ?? "").Split(';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // These flags are gathered across all tokens so the shared panels are set once, after the
        // loop.
        var chooseMonitor = false;
        var closeSteamVr = false;
        var showTruApp = false;

        foreach (var func in tokens)
        {
            switch (func)
            {
                case "priority":
                    SetVis(ChoosePriority_con, true);
                    SetVis(func_priority, true);
                    _ = RefreshCurrentPriorityAsync(token);
                    break;
                case "startupcommands":
                    SetVis(func_startupcommands, true);
                    _ = RefreshStartupCommandsPreviewAsync(item.Id ?? "", token);
                    break;
                case "minecraft":
                    // Minecraft replaces the normal optimize and backup buttons with its own
                    // panel.
                    SetVis(MainOptimizeButton, false);
                    SetVis(BackupFolder_new, false);
                    SetVis(BackupConfig_new, false);
                    SetVis(func_minecraft, true);
                    ApplyMinecraftLabels();
                    LoadMinecraftVersionsAsync();
                    break;
                case "mods":
                    SetVis(func_gamemods, true);
                    LoadGameModsAsync(item.Id ?? "", item.Name ?? "");
                    break;
                case "fivem":
                    SetVis(func_mods_loading, true);
                    LoadFiveMAsync();
                    _ = PopulateFiveMButtonsAsync();
                    break;
                case "startuptruapp_options":
                    showTruApp = true;
                    break;
                // Choosing a monitor and closing SteamVR both also show the startup options panel.
                case "choose_monitor":
                    chooseMonitor = true;
                    showTruApp = true;
                    break;
                case "closesteamvr":
                    closeSteamVr = true;
                    showTruApp = true;
                    break;
                case "cs2":
                    SetVis(func_cs2_custom_config, true);
                    _ = LoadCs2ConfigAsync(item.Name ?? "");
                    break;
                // The NVIDIA check, NPI versions and labels first; the game's LOD state after them.
                case "lodbias":
                    // LoadLodBiasAsync is chained to run on the UI context after the settings load
                    // completes, whether that load succeeded or failed.
                    _ = LoadSettingsAsync(item.Id ?? "").ContinueWith(_ => LoadLodBiasAsync(item.Id ?? ""),
                        TaskScheduler.FromCurrentSynchronizationContext());
                    break;
            }
        }

        if (showTruApp)
            SetVis(func_startuptruapp, true);
        if (chooseMonitor)
            LoadMonitorCombo(item.Name ?? "");
        // Both containers are set explicitly, so each is visible exactly when its token was
        // present.
        SetVis(Choose_Monitor_cont, chooseMonitor);
        SetVis(Close_steamvr_afterstart_cont, closeSteamVr);
        if (closeSteamVr && SteamVR_close != null)
        {
            // The stored choice is shown without writing it back as a user change.
            _suppressSteamVrSave = true;
            // The switch is on for any stored value other than "0". The finally block clears the
            // suppression flag even if the check throws.
            try { SteamVR_close.IsOn = _startMonitor.CheckSteamVRStart(item.Name ?? "") != "0"; }
            finally { _suppressSteamVrSave = false; }
        }
        // Launch location is loaded when either monitor choice or startup commands are present.
        // This Contains is case-sensitive, like the switch.
        if (chooseMonitor || tokens.Contains("startupcommands"))
            LoadChooseLocIn(item);
        LoadInstallStateAsync(item.Name ?? "", chooseMonitor, closeSteamVr);
    }

    /// <summary>
    /// Returns "" for blank, "0" or "No information" (any case). A value with dashes at positions 4
    /// and 7 keeps its first 16 characters when long enough, so yyyy-MM-ddTHH:mm:ss becomes
    /// yyyy-MM-ddTHH:mm, or else its first 10.
    /// </summary>
    private static string FormatOptimizeUpdateDateDisplay(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "0"
                                           || raw.Equals("No information", StringComparison.OrdinalIgnoreCase))
            return "";

        raw = raw.Trim();

        if (raw.Length >= 16 && raw[4] == '-' && raw[7] == '-')
        {
            if (raw.Length < 16)
                return raw;
            return raw.Substring(0, 16).Trim();
        }

        if (raw.Length >= 10 && raw[4] == '-' && raw[7] == '-')
            return raw.Substring(0, 10);

        // Other values are parsed with the invariant culture and then the current culture, and
        // rewritten as yyyy-MM-dd HH:mm. If parsing fails, the raw text is returned, cut to 16
        // characters.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var dt)
            || DateTime.TryParse(raw, out dt))
            return dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        if (raw.Length <= 16)
            return raw;

        return raw.Substring(0, 16);
    }

    private void ApplyStartCommandUi(string command)
    {
        if (StartCommandLabel == null || StartCommandText == null)
            return;

        // An empty command clears the text and removes the tooltip.
        if (string.IsNullOrWhiteSpace(command))
        {
            StartCommandLabel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            StartCommandText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            StartCommandText.Text = "";
            ToolTipService.SetToolTip(StartCommandText, null);
            return;
        }

        StartCommandLabel.Text = IsPl() ? "Komenda startu" : "Start command";
        // The shown text is the scanner's formatted form, while the tooltip keeps the full raw
        // command.
        StartCommandText.Text = InstalledAppScanner.FormatStartCommandForUi(command);
        StartCommandLabel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        StartCommandText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ToolTipService.SetToolTip(StartCommandText, command);
    }

    /// <summary>
    /// Tries start sources in order: the scanner's stored command, Minecraft Launcher, SHELL
    /// entries, an Epic URI, a GOG Galaxy command, a Steam run URI, the Riot Client, then a search
    /// for the exe under the install folder. An empty string means no command.
    /// </summary>
    private string ResolveGameStartCommand(string gameName, string exeName, CancellationToken token)
    {
        // Throws OperationCanceledException if another game was opened before resolution began.
        token.ThrowIfCancellationRequested();

        var fromFile = InstalledAppScanner.GetStartCommand(gameName);
        if (!string.IsNullOrWhiteSpace(fromFile)) return fromFile;

        // When the installed lookup returns a value with '|', the second segment becomes the name.
        // Example: "x|Foo" gives "Foo". Otherwise the given name is used.
        var actualName = _games.FindIfGameIsInstalled(gameName, "");
        if (actualName.Contains('|'))
            actualName = actualName.Split('|')[1];
        else
            actualName = gameName;

        // Any name containing "Minecraft" goes through the launcher shell entry when the installed
        // check does not return "no".
        if (actualName.Contains("Minecraft", StringComparison.OrdinalIgnoreCase))
        {
            if (_games.FindIfGameIsInstalled(actualName, exeName) != "no")
                return "SHELL|Minecraft Launcher";
            return "";
        }

        var path = _games.FindPathIfGameIsInstalled(actualName,
            out var isEpic,
            out var epicAppName,
            out var provider);

        // An empty path or "no" means the game is not installed, so no command is returned.
        if (string.IsNullOrWhiteSpace(path) || path == "no")
            return "";

        if (path.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase))
            return path;

        if (isEpic && !string.IsNullOrWhiteSpace(epicAppName))
            return "com.epicgames.launcher://apps/" + epicAppName + "?action=launch";

        // A non-empty provider asks for a GOG Galaxy command by the original game name. A null
        // result becomes "".
        if (!string.IsNullOrWhiteSpace(provider))
            return _games.FindGogGalaxylaunchCommand(gameName) ?? "";

        if (path.Contains("steamapps", StringComparison.OrdinalIgnoreCase))
        {
            var appId = FindSteamAppId(path, actualName);
            if (!string.IsNullOrWhiteSpace(appId))
                return "steam://run/" + appId;
            return FindFile(path, exeName, token) ?? "";
        }

        if (path.Contains("Riot Games", StringComparison.OrdinalIgnoreCase))
        {
            var riot = GetRiotCommand(actualName);
            if (!string.IsNullOrWhiteSpace(riot))
                return riot;
            return FindFile(path, exeName, token) ?? "";
        }

        return FindFile(path, exeName, token) ?? "";
    }

    /// <summary>
    /// Returns the Riot Client's SHELL entry as is. Otherwise it maps the three known titles,
    /// compared case-insensitively, to RiotClientServices.exe with their launch product and live
    /// patchline. Any other title gives "".
    /// </summary>
    private string GetRiotCommand(string gameName)
    {
        var riotClient = _games.FindPathIfGameIsInstalled("Riot Client");
        if (string.IsNullOrWhiteSpace(riotClient) || riotClient == "no")
            return "";

        if (riotClient.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase))
            return riotClient;

        return gameName.ToLowerInvariant() switch
        {
            "league of legends" => riotClient + "/RiotClientServices.exe --launch-product=league_of_legends --launch-patchline=live",
            "valorant" => riotClient + "/RiotClientServices.exe --launch-product=valorant --launch-patchline=live",
            "teamfight tactics" => riotClient + "/RiotClientServices.exe --launch-product=tft --launch-patchline=live",
            _ => "",
        };
    }

    /// <summary>
    /// Cuts the install path just after "steamapps". Example: D:\Steam\steamapps\common\Foo becomes
    /// D:\Steam\steamapps. It then reads each .acf manifest in that folder only, and returns the
    /// appid of the first whose name matches case-insensitively.
    /// </summary>
    private static string FindSteamAppId(string installedFolder, string name)
    {
        int idx = installedFolder.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase);
        string steamBasePath = idx >= 0
            ? installedFolder.Substring(0, idx + "steamapps".Length)
            : installedFolder;

        if (!Directory.Exists(steamBasePath))
            return null;

        var acfFiles = Directory.GetFiles(steamBasePath, "*.acf");
        foreach (var acfFile in acfFiles)
        {
            string acfContent = File.ReadAllText(acfFile);
            string gameName = ExtractAcfValue(acfContent, "name");
            if (!string.IsNullOrEmpty(gameName) && gameName.Equals(name, StringComparison.OrdinalIgnoreCase))
                return ExtractAcfValue(acfContent, "appid");
        }

        return null;
    }

    /// <summary>
    /// Finds the first quoted key (ordinal match) and returns the text between the next pair of
    /// quotes. Example: "appid" followed by "730" gives 730. If there is no following quote, the
    /// start index becomes 0 and null is returned.
    /// </summary>
    private static string ExtractAcfValue(string acfContent, string key)
    {
        string pattern = $@"""{key}""";
        int startIndex = acfContent.IndexOf(pattern, StringComparison.Ordinal);
        if (startIndex < 0) return null;

        startIndex += pattern.Length;

        int valueStartIndex = acfContent.IndexOf('"', startIndex) + 1;
        int valueEndIndex = acfContent.IndexOf('"', valueStartIndex);

        if (valueStartIndex > 0 && valueEndIndex > valueStartIndex)
            return acfContent.Substring(valueStartIndex, valueEndIndex - valueStartIndex);

        return null;
    }

    /// <summary>
    /// Depth-first search that checks a folder's own files before descending into each subfolder in
    /// turn. The exe name is used as a Directory.GetFiles pattern, so wildcards apply.
    /// </summary>
    private static string FindFile(string folderPath, string searchPattern, CancellationToken token)
    {
        // Only a cancellation seen at the top call propagates. One raised inside a subfolder call
        // is caught by the enclosing catch, so the search unwinds and returns null.
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(searchPattern))
            return null;

        try
        {
            var direct = Directory.GetFiles(folderPath, searchPattern);
            if (direct.Length > 0)
                return direct[0];

            foreach (var dir in Directory.GetDirectories(folderPath))
            {
                var found = FindFile(dir, searchPattern, token);
                if (!string.IsNullOrEmpty(found))
                    return found;
            }
        }
        catch { }

        return null;
    }
}

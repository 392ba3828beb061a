/*
 * Runs game configuration backup and restore passes, scans installed games to report their local
 * paths to the server, and reads FiveM folder data, with many thin async wrappers that push
 * synchronous helpers onto the thread pool. GConfigAsync sends inspect and remove actions to
 * InspectOrRemoveConfigFiles and treats "snapshot" as "backup". It turns a backup that carries a
 * session id into a restore; every other action goes to GConfigAsyncCore. The core resolves a game
 * name through the static alias cache and a backup folder for the entity. It then walks each
 * install item's prepared target folders, copying single files, restoring profiles, prompting
 * about matched files or copying folders recursively. It stores the run summary in LastGConfigRun,
 * writes a last-exit setting and registers backup copies in the catalog.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Windows;
using IOPath = System.IO.Path;
using lanneren.Models;
using lanneren.Services;
using lanneren.Services.GConfig;
using GConfig = lanneren.Services.GConfig;
using lanneren.Services.GConfig.Games;

using Windows.UI;
using Windows.UI.Popups;
using static lanneren.Services.GConfig.GConfigKeyHelpers;

namespace lanneren.Engine
{
    public partial class optimizeGames
    {
        /// <summary>
        /// UI surface used to make the backup profile number unique, to offer restoring current
        /// files, and to set the main status text or show errors.
        /// </summary>
        private readonly IGconfigUi _gconfigUi;
        /// <summary>
        /// Backing field for LastGConfigRun. Each core run that gets past its main try block
        /// replaces it with that run's summary.
        /// </summary>
        private GConfigRunSummary lastRunSummary;
        private string mainfolderofapp;
        private readonly OptimizePC optimizepc;
        private readonly Functions functions;
        private readonly GameOptimizer gameOpti;
        /// <summary>
        /// Static, so it is shared by every instance. LoadAliasesIfNeeded fills it, and the core
        /// uses the first alias listed for a game id as the game name.
        /// </summary>
        private static Dictionary<string, List<string>> _gameNameAliasesCache;
        private static bool _aliasesLoaded;
        private string jsondatagamenames;
        private static readonly Regex GConfigXmlOpenTag;
        private static readonly Regex GConfigQuotedKey;
        /// <summary>
        /// GetFiveMData declares a local variable with the same name, which hides this field inside
        /// that method.
        /// </summary>
        private string fivemFolder;

        /// <summary>
        /// Run summary from the last GConfig restore/backup, for post-action popups.
        /// </summary>
        public GConfigRunSummary LastGConfigRun
        {
            get => lastRunSummary;
            // The setter is private, so only this class can replace the published summary.
            private set => lastRunSummary = value;
        }

        /// <summary>
        /// Async GConfig implementation (runs on a background thread).
        /// </summary>
        public async Task<string> GConfigAsync(string gameid, string action, string gameorapp, string gamenameTOfindFolder, bool pathneed, bool pathneed_steam, OptimizeWindowProgress WINDOW = null, string restoreSessionId = null, IReadOnlyList<string> removeOnlyPaths = null)
        {
            // These three actions never reach the core. No backup folder, prompt or summary is
            // involved; removeOnlyPaths is passed through so the remove actions can limit which
            // files they touch.
            if (action == "inspect" || action == "removefiles" || action == "reset-files")
                return await Task.Run(() => InspectOrRemoveConfigFiles(gameid, action, removeOnlyPaths));
            // From here on "snapshot" and "backup" follow exactly the same path.
            if (action == "snapshot") action = "backup";
            // The restore prompt's pick (a backup run with a session id) puts that session's backup back.
            if (action == "backup" && !string.IsNullOrWhiteSpace(restoreSessionId))
            {
                // The core runs with the action forced to "restore", using the caller's session id
                // to choose which saved session is put back.
                var restored = await Task.Run(() => GConfigAsyncCore(gameid, "restore", gameorapp, gamenameTOfindFolder, pathneed, pathneed_steam, WINDOW, restoreSessionId, removeOnlyPaths));
                // The run counts as a success only when the core's status starts with
                // "ConfigOptimized" (ordinal, case-sensitive). For example, a successful run with
                // session id "s1" returns "BackupDone|s1"; any other status returns
                // "BackupFailed".
                return restored.StartsWith("ConfigOptimized", StringComparison.Ordinal) ? "BackupDone|" + restoreSessionId : "BackupFailed";
            }
            // Plain backups, restores and every other action take this path, and the core's status
            // string is returned unchanged.
            return await Task.Run(() => GConfigAsyncCore(gameid, action, gameorapp, gamenameTOfindFolder, pathneed, pathneed_steam, WINDOW, restoreSessionId, removeOnlyPaths));
        }

        /// <summary>
        /// Core of a run. It returns the string built by GConfigRunStatus.From from the action, the
        /// run summary and the workdone marker string. When it reaches its end it also updates
        /// OptimizeResultStore, the last-exit setting and, for backups, the backup catalog.
        /// </summary>
        private async Task<string> GConfigAsyncCore(string gameid, string action, string gameorapp, string gamenameTOfindFolder, bool pathneed, bool pathneed_steam, OptimizeWindowProgress WINDOW, string restoreSessionId, IReadOnlyList<string> removeOnlyPaths)
        {
            // WINDOW may be null because the public overload defaults it to null, so it is only
            // used through null checks.
            WINDOW?.Refresh();
            // Moves the progress bar to 10 before any lookups start. WINDOW is null when no
            // progress window was supplied.
            WINDOW?.IncomprimentProgress(10);
            // The unchanged name is kept for RegisterBackupFiles at the end, which receives it as
            // given by the caller.
            string gamenameTOfindFolder_originalString = gamenameTOfindFolder;
            // Collects one character per handled target: "1" when a target is done, skipped on
            // purpose or counted ahead, and "0" when the copy step throws. For example, two
            // finished folders plus one failed copy give "110". The string is handed to
            // GConfigRestorePopupHelper at the end.
            string workdone = "";
            // Language setting, defaulting to "english". It is passed to every prompt and restore
            // call in the run.
            string lang = Shared.get_setting("language.txt", get_app_name(), "english");
            string addonFolder = "";
            bool IsFiveM = false;
            string arg = "";
            string arg_backup = "";
            string addonorgame = "";
            // Starting value only. Inside the try it is replaced by the per-entity folder from
            // ResolveBackupFolder.
            string backupfolder = Directoryhandler.Get_MainBackup_Folder;
            // Summary filled during the run with counts and copied file paths. Null ids and
            // actions become empty strings so later text building never meets null.
            var runLog = new GConfigRunSummary
            {
                GameId = gameid ?? "",
                Action = action ?? "",
                GameOrApp = gameorapp ?? ""
            };
            Engine.optimizeGames.GameAliasEntry aliasRow = null;
            string gamestatus = Shared.get_setting("gamestatus.txt", get_app_name(), "");
            // Starts at 1. A backup run replaces it with the unique profile number from
            // EnsureUniqueBackupProfileAsync. It is then used as the backup slot for ComposePair
            // and for the catalog registration at the end.
            int resolvedBackupConfigNr = 1;

            WINDOW?.progress.ChangeStatus(Strings.Text_GameFolderIs);

            IReadOnlyList<string> fiveMPreFiltered = null;
            var cid = "";
            var api_url = "";
            var api_login = "";
            var api_pass = "";
            var api_hash = "";
            bool haspath = false;

            string gamename = "";
            // Has to run before the cache is read on the next line, because the cache is static
            // and read without a null check.
            LoadAliasesIfNeeded();
            // Prefers the first alias for the id. Otherwise it takes the readable name from the
            // settings row, keeps the part before the regex split and replaces spaces with
            // underscores, so "Some Game" becomes "Some_Game". A missing row or name gives "".
            gamename = _gameNameAliasesCache.TryGetValue(gameid, out var an) && an.Count > 0
                ? an[0]
                : Regex.Split(OptimizeSettingsFile.GetLine(gameid, gameOrApp: gameorapp).Item1?.GameNameReadable ?? "", @"\z\n")[0].Replace(" ", "_");

            arg = "";
            arg_backup = "";
            // Returns the settings row and the resolved alias row. Only the alias row's GameId is
            // kept, as TrueGameId in the summary.
            var (game, resolved) = OptimizeSettingsFile.GetLineWithLine(gameid, gameorapp);
            aliasRow = resolved;
            {
                var app = OptimizeSettingsFile.FilterByPlatform(game, gameid, get_app_name());

                runLog.TrueGameId = aliasRow?.GameId;
                try
                {
                    // The folder is derived from the requested id, the alias id and gameorapp, and
                    // it is created before anything writes to it.
                    backupfolder = GConfigAppPaths.ResolveBackupFolder(gameid, aliasRow?.GameId, gameorapp);
                    Directoryhandler.CreateBackupfolder(backupfolder);
                    // Saved because backupfolder is reassigned to a file's own directory in the
                    // single-file branch. It is restored from this copy for each folder and again
                    // after the loop.
                    string runBackupFolder = backupfolder;

                    if (action == "backup")
                    {
                        // Only backups reserve a profile number. The context shown in the prompt
                        // is the game name, or the raw id when the name is blank, and the search
                        // for a unique number starts at 1.
                        string backupSlot = ResolveBackupSlotLabel(gameid);
                        string ctx = string.IsNullOrWhiteSpace(gamename) ? (gameid ?? "") : gamename;
                        resolvedBackupConfigNr =
                            await _gconfigUi.EnsureUniqueBackupProfileAsync(
                                WINDOW?.progress,
                                lang,
                                backupfolder,
                                1,
                                backupSlot,
                                ctx,
                                _actualVersion).ConfigureAwait(true);
                    }

                    // Install items are looked up by the Steam game id as a string. A null Steam
                    // id passes null to InstallList.
                    var items = GConfigLib.Instance.InstallList(game.SteamGameId?.ToString());

                    foreach (var item in items)
                    {
                        // Resolves the folders this item should touch, including picker prompts
                        // and Steam launch-folder checks. Of the result only Prep is used below.
                        var (prep, cachedKeys, cachedWriteMissing) = await PrepareOptimizeTargetsAsync(
                            item, WINDOW, lang, gamename, gameid, gameorapp, game.SteamPath_Data,
                            null, null, runLog).ConfigureAwait(false);
                        // The prep step decided this item must not be installed, so nothing is
                        // counted for it.
                        if (prep.Action == GConfigFolderPrepAction.SkipItem)
                            continue;

                        var installFolders = prep.Folders ?? new List<GConfigFolderChoice>();
                        // No folders and nothing else to do for this item, so move on without
                        // counting anything.
                        if (installFolders.Count == 0 && !prep.SkipDirectFiles)
                            continue;

                        // Adds one "1" per install folder before any folder is processed, so 3
                        // folders give "111" even if some of them are skipped later.
                        for (var f = 0; installFolders.Count > 0 && f < installFolders.Count; f++) workdone = workdone + "1";

                        // Items that skip direct files stop here, after their folders have been
                        // counted.
                        if (prep.SkipDirectFiles || installFolders.Count == 0)
                            continue;

                        foreach (var chosenFolder in installFolders)
                        {
                            if (chosenFolder == null) continue;
                            // Resets the folder each time, since a single-file target in the
                            // previous folder may have pointed it at that file's directory.
                            backupfolder = runBackupFolder;
                            // IndexOf returns the first equal element. That index is used to read
                            // item.Cfgs, so Cfgs must have at least as many entries as there are
                            // folders whenever those reads happen.
                            int f = installFolders.IndexOf(chosenFolder);

                            // Expands known-folder tokens in the chosen path through
                            // KnownFolderPaths.Expand.
                            string path = PathContainsSomeFolders(chosenFolder.Path);
                            if (string.IsNullOrEmpty(chosenFolder.Path)) continue;
                            // When the expanded path is exactly the text "%AppData%", the folder
                            // is used only if the telemetry AppData check returns true for this
                            // game.
                            if (path == "%AppData%" && await GConfig.GConfigGameDetection.IsFsTelemetryGameAppDataPathAsync(gameid, path) == false) continue;
                            Task.Delay(10);

                            // Items with a file filter take this branch. Folder-only items take
                            // the else branch below.
                            if (item.Filter != null)
                            {
                                Task.Delay(10);
                                WINDOW?.progress.Log($"{Strings.Text_AppFolderFound} : {path}");
                                if (IsFiveM) path = PathContainsSomeFolders(item.Cfgs[f].Path);

                                // The first filtered folder only records whether its directory
                                // exists. Folders after that check that the Cfgs path's drive is
                                // ready. If the first directory is missing, haspath stays false
                                // and the next folder repeats this first test.
                                if (!haspath)
                                {
                                    haspath = true;
                                    haspath = Directory.Exists(path);
                                }
                                else if (haspath)
                                {
                                    var pathpre = PathContainsSomeFolders(item.Cfgs[f].Path);
                                    string targetdir = pathpre;
                                    bool driveReady;
                                    // The drive counts as ready when any ready drive's root name
                                    // prefixes the target, such as "D:\" for "D:\Games\X". If
                                    // listing the drives throws, the result falls back to whether
                                    // the directory exists.
                                    try { driveReady = System.IO.DriveInfo.GetDrives().Any(d => targetdir.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) && d.IsReady); }
                                    catch { driveReady = Directory.Exists(pathpre); }
                                    // Paths longer than 3 characters on a drive that is not ready
                                    // are counted and skipped. A bare root such as "D:\" has 3
                                    // characters and is not skipped here.
                                    if (!driveReady && targetdir.Length > 3)
                                    {
                                        workdone = workdone + "1";
                                        continue;
                                    }
                                }

                                // For backups where the filter file is not directly under the
                                // path, the user is offered a restore of the current files from a
                                // comparison location instead of a backup. The folder ends there
                                // either way.
                                if (action == "backup") if (!System.IO.File.Exists(IOPath.Combine(path, item.Filter)))
                                    {
                                        if (item.Filter != null)
                                        {
                                            // The comparison location comes from the session id,
                                            // the backup folder, the game id and the game's exe
                                            // name, falling back to the target path.
                                            var comparestringpath = GConfigTargetResolver.ResolveComparePath(
                                                restoreSessionId, backupfolder, gameid, exeNameOverride: ApplicationRestore.GetApplicationExeName(game), targetFallback: path);
                                            var comparestringfilename = IOPath.GetFileName(item.Filter);
                                            // GPUProfile.ini is compared under the name
                                            // "recommended.GPUProfile.ini". Any other filter is
                                            // compared under its own file name.
                                            if (item.Filter == "GPUProfile.ini") comparestringfilename = "recommended.GPUProfile.ini";

                                            WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}{item.Filter}");
                                            var restoredCurrent = await _gconfigUi.TryRestoreCurrentFilesAsync(
                                                WINDOW?.progress, lang, comparestringpath,
                                                new[] { (comparestringfilename, IOPath.Combine(path, item.Filter)) });
                                            // Counted only when the offered restore actually
                                            // happened.
                                            if (restoredCurrent) workdone += "1";
                                            continue;
                                        }
                                        workdone = workdone + "1";
                                        WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}{item.Filter}");
                                        continue;
                                    }
                            }
                            else
                            {
                                // For folder-only backups, a missing target directory is counted
                                // and skipped when the backup folder text contains the character
                                // "1" anywhere.
                                if (action == "backup") if (!string.IsNullOrEmpty(chosenFolder.Path) && backupfolder.Contains("1"))
                                        if (!Directory.Exists(path))
                                        {
                                            workdone = workdone + "1";
                                            WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}");
                                            continue;
                                        }
                            }

                            // The target is an existing file, so it is handled alone and the
                            // folder loop moves on afterwards in every case.
                            if (File.Exists(path))
                            {
                                // For a single-file target, backupfolder is reassigned to the
                                // file's own directory. It is reset to the run's backup folder
                                // before the next folder is processed.
                                backupfolder = Path.GetDirectoryName(path);

                                if (action == "backup")
                                {
                                    // "<dir>\1<file name>", the copy the restore reads back.
                                    string dest = backupfolder + @"\" + "1" + IOPath.GetFileName(path);
                                    // Without a connection the summary is flagged and only the
                                    // local "1" copy is made.
                                    if (!GConfig.GConfigConnectivity.ConnectionAvailable() && runLog != null)
                                        runLog.NoInternetForBackup = true;
                                    // With a connection and a mirrorable item, a second copy
                                    // prefixed "2" is also written, such as "C:\G\2cfg.ini".
                                    if (GConfig.GConfigConnectivity.ConnectionAvailable() && GConfigService.ShouldMirrorCloudProfileBackup(item))
                                    {
                                        string mirror = backupfolder + @"\" + "2" + IOPath.GetFileName(path);
                                        GConfigService.TryCopyFileIfChanged(path, dest, overwrite: true);
                                        GConfigService.TryCopyFileIfChanged(path, mirror, overwrite: true);
                                    }
                                    else
                                        GConfigService.TryCopyFileIfChanged(path, dest, overwrite: true);
                                    // The change and the destination are recorded whatever
                                    // TryCopyFileIfChanged did, because its return value is not
                                    // checked.
                                    runLog.ChangeCount++;
                                    runLog.AddCopiedFile(dest);
                                    WINDOW?.progress.Log($"Backup {path} successfully ");
                                    workdone = workdone + "1";
                                    continue;
                                }

                                // Steam restore copies Game_<id>_1 and then Game_<id>_2 over the
                                // target. Both overwrite the same file, so when both exist the _2
                                // copy is what remains.
                                if (pathneed_steam)
                                {
                                    string SteamProfileName_1 = $"Game_{game.SteamGameId}_1";
                                    string SteamProfileName_2 = $"Game_{game.SteamGameId}_2";
                                    if (File.Exists(backupfolder + @"\" + SteamProfileName_1))
                                        File.Copy(backupfolder + @"\" + SteamProfileName_1, path, overwrite: true);
                                    if (File.Exists(backupfolder + @"\" + SteamProfileName_2))
                                        File.Copy(backupfolder + @"\" + SteamProfileName_2, path, overwrite: true);
                                    continue;
                                }

                                // The change and file are recorded before the restore result is
                                // known. Only RestoredCount depends on success.
                                WINDOW?.progress.Log($"{Strings.Text_Restoring} {path}");
                                runLog.ChangeCount++;
                                runLog.AddCopiedFile(path);
                                var restored = await ApplicationProfileRestoreService.RestoreApplicationProfileAsync(
                                    new TryRestoreApplicationProfileRequest
                                    {
                                        InstallDir = backupfolder,
                                        GameId = gameid,
                                        BackupFolder = arg,
                                        BackupConfigIndex = 1,
                                        Progress = WINDOW?.progress,
                                        TargetFile = path,
                                        GameName = gamename,
                                        GameOrApp = gameorapp,
                                        Language = lang,
                                        App = game,
                                        IsModfolder = false,
                                        Use2ndSlotMissingBackup = true,
                                        RestoreSessionId = restoreSessionId,
                                        Write400Only = WINDOW != null && WINDOW.Write400Only,
                                        ExeNameOverride = ApplicationRestore.GetApplicationExeName(game),
                                    }).ConfigureAwait(false);
                                // RestoredCount feeds the exit code: a restore that leaves it at 0
                                // for a named game is stored as 2.
                                if (restored) runLog.RestoredCount++;
                                workdone = workdone + "1";
                                continue;
                            }

                            {
                                // A nonzero check result always ends this folder. 1 during a
                                // backup offers restoring the current files found under the path
                                // and counts only if that happened. 2 and 3 log messages during
                                // backups. Every nonzero value other than the handled case 1 adds
                                // a "1".
                                int profileChecks = GConfigProfileChecks.Evaluate(item, path);
                                if (profileChecks != 0)
                                {
                                    if (profileChecks == 1 && action == "backup")
                                    {
                                        var comparestringpath = GConfigTargetResolver.ResolveComparePath(
                                            restoreSessionId, backupfolder, gameid, exeNameOverride: ApplicationRestore.GetApplicationExeName(game), targetFallback: path);
                                        WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}{item.Filter}");
                                        var restoredCurrent = await _gconfigUi.TryRestoreCurrentFilesAsync(
                                            WINDOW?.progress, lang, comparestringpath, enumeratePath: path);
                                        if (restoredCurrent) workdone = workdone + "1";
                                        continue;
                                    }
                                    if (profileChecks == 2 && action == "backup")
                                        WINDOW?.progress.Log($"{Strings.Text_InstallPathNotExistAt} {path}");
                                    if (profileChecks == 3 && action == "backup")
                                        WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}");
                                    workdone = workdone + "1";
                                    continue;
                                }
                            }
                            if (item.Filter != null)
                            {
                                // Filtered items search the configured path for this folder index,
                                // not the chosen folder path.
                                path = PathContainsSomeFolders(item.Cfgs[f].Path);

                                // The guard caps the prompt loop at 20000 rounds. The loop also
                                // stops as soon as the directory is gone or no file matches.
                                int guard = 0;
                                while (guard < 20000 && Directory.Exists(path))
                                {
                                    guard++;
                                    // Matches the filter in all subdirectories. Without matches
                                    // the loop ends and the run goes on to the copy step below.
                                    string[] vs = Directory.GetFiles(path, item.Filter, SearchOption.AllDirectories);
                                    if (vs.Length == 0) break;

                                    // Asks again on every round while matching files remain.
                                    var result = await CenteredMessageBox.Show(
                                        "Backup manager required",
                                        "Some files were found. Please make a full backup!",
                                        "Ok", "Skip");
                                    if (result == ContentDialogResult.Primary)
                                    {
                                        // For actions that IsWriteRestoreAction rejects, Ok ends
                                        // the prompt loop. A backup first passes "_" to
                                        // Shared.DeleteFilesFromDirectory on the backup folder.
                                        if (!GConfigApplicationProfile.IsWriteRestoreAction(action))
                                        {
                                            if (action == "backup")
                                                Shared.DeleteFilesFromDirectory(backupfolder, "_");
                                            // For non-write actions, the prompt loop ends here
                                            // after Ok.
                                            break;
                                        }

                                        foreach (var file in vs)
                                        {
                                            try
                                            {
                                                // Each match is copied to its name with the filter
                                                // appended, so with filter "settings.ini" the file
                                                // "C:\x\settings.ini" becomes
                                                // "C:\x\settings.inisettings.ini". Replace changes
                                                // every occurrence of the name in the full path.
                                                // Copy errors are ignored.
                                                File.Copy(file, file.Replace(IOPath.GetFileName(file), IOPath.GetFileName(file) + item.Filter), overwrite: true);
                                            }
                                            catch { }
                                        }

                                        // This blocks the worker for 4 s before the matched files
                                        // are moved to the recycle bin.
                                        Task.Delay(4000).Wait();
                                        // After the copies, the originals go to the recycle bin,
                                        // then the loop searches again. Files matching the filter
                                        // that remain cause another prompt.
                                        foreach (var file in vs)
                                            Shared.DeleteFileToTrash(file);
                                        continue;
                                    }
                                    else
                                    {
                                        // Skip counts the folder and leaves only the prompt loop.
                                        // The copy step below still runs for this folder.
                                        workdone = workdone + "1";
                                        break;
                                    }
                                }
                            }

                            // Resolves the path that actually exists on disk for the target before
                            // any copy is planned.
                            var fullpath = GConfigCopyPathResolver.ResolveExistingSourcePath(path);
                            // Actions that IsWriteRestoreAction rejects only count and log. No
                            // files are copied.
                            if (!GConfigApplicationProfile.IsWriteRestoreAction(action))
                            {
                                workdone = workdone + "1";
                                WINDOW?.progress.Log($"{action} {Strings.Text_IsCompleted}");
                            }
                            else
                            {
                                try
                                {
                                    // When the integrity check says the copy scan will be skipped,
                                    // the folder is counted and logged as not contained in the
                                    // backup.
                                    if (GConfigBackupCopyIntegrity.WillSkipCopyScan(action, item, fullpath))
                                    {
                                        workdone = workdone + "1";
                                        WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}");
                                    }
                                    else
                                    {
                                        // Builds the destination, source and optional destination
                                        // backup. Backups pass the reserved profile number; other
                                        // actions pass the catalog's profile for restoreSessionId
                                        // under the entity backup directory.
                                        var (copy_to_path, copy_from_path, copy_destBackup) = GConfigCopyPathResolver.ComposePair(
                                            fullpath, game.ExeName, backupfolder,
                                            sourceExists: p => Directory.Exists(p) || File.Exists(p),
                                            backupSlot: action == "backup" ? resolvedBackupConfigNr : default(int?),
                                            restoreSlot: action != "backup" ? GConfigBackupCatalog.SessionProfile(GConfigBackupRestoreWindow.EntityBackupDir(mainfolderofapp, gameorapp, gameid), gameorapp, gameid, restoreSessionId) : null);
                                        // An empty destination means no pair could be built, which
                                        // leads to the repair path below.
                                        if (!string.IsNullOrWhiteSpace(copy_to_path))
                                        {
                                            // The trailing separator is added before the recursive
                                            // copy, which matches files by item.Filter.
                                            copy_to_path += @"\";
                                            var copied = GConfigService.CopyFilesRecursively(copy_from_path, copy_to_path, item.Filter, copy_destBackup,
                                                progress: WINDOW?.progress.GetProgressReporter());
                                            // Only backups record the copied files. These are the
                                            // paths later registered in the catalog.
                                            if (action == "backup") foreach (var c in copied) runLog.AddCopiedFile(c);
                                            // The change count grows only when a destination
                                            // backup path was produced, not once per copied file.
                                            if (copy_destBackup != null) runLog.ChangeCount++;
                                        }
                                        else
                                        {
                                            // A source path whose text contains "420" ends this
                                            // folder silently, without adding a marker.
                                            if (copy_from_path.Contains(420.ToString())) continue;

                                            // If the source can be repaired from the active
                                            // folder, files are copied from the backup folder into
                                            // the target, the opposite direction of a backup.
                                            // Otherwise the folder is counted and logged.
                                            if (await GConfigCopyPathResolver.TryRepairSourceFromActiveFolderAsync(
                                                    installFolders,
                                                    chosenFolder,
                                                    game,
                                                    WINDOW?.progress,
                                                    (title, text, btn) => ThreadHelper.Run(() => CenteredMessageBox.ShowInfo(title, text, btn))))
                                            {
                                                copy_to_path = fullpath;
                                                copy_from_path = backupfolder;
                                                GConfigService.CopyFilesRecursively(copy_from_path + @"\", copy_to_path + @"\", item.Filter);
                                            }
                                            else
                                            {
                                                workdone = workdone + "1";
                                                WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {path}");
                                            }
                                        }
                                    }
                                }
                                catch { workdone = workdone + "0"; }
                            }
                        }
                    }

                    // Puts back the run folder in case the last target was a single file that
                    // redirected it.
                    backupfolder = runBackupFolder;
                    if (fiveMPreFiltered != null && fiveMPreFiltered.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(backupfolder) && backupfolder.Contains("1"))
                        {
                            if (!Directory.Exists(backupfolder)) Directory.CreateDirectory(backupfolder);
                            Shared.DeleteFilesFromDirectory(backupfolder, "*resources*");
                        }
                        string mods_Pre_Folder = $@"{GTAV.FivemModsPath}";
                        var preR = GuardIfLotsOfTransfer(fiveMPreFiltered, mods_Pre_Folder);
                        // A cancelled transfer returns "" at once, so the summary, exit code and
                        // catalog steps below are skipped for this run.
                        if (preR.Cancel)
                        {
                            return "";
                        }
                        await InstallOptimizationMods(preR.FilteredMods.ToArray(), mods_Pre_Folder, true, preR.DeleteFirst, preR.SkipDelete);
                    }
                    {
                        // The Citizen folder path is replaced by "0" when it contains "420",
                        // before the summary tries to stamp a FiveM profile from it.
                        string pathtofivemfolder = addonFolder + "\\Citizen\\";
                        if (pathtofivemfolder.Contains(420.ToString())) pathtofivemfolder = "0";
                        runLog.TryStampFiveMProfileFromFolder(pathtofivemfolder, IsFiveM, action, lang, WINDOW?.progress);
                    }
                }
                catch (Exception ex) { WINDOW?.progress.Log(ex.Message); }
            }

            // Reached even after an exception inside the try was logged, so a partly filled
            // summary is still published.
            if (!string.IsNullOrWhiteSpace(runLog.ProfileName))
                WINDOW?.CacheGConfigProfileOnLoadedButton(runLog.ProfileName);

            var detectionLog = WINDOW?.GetDetectionLog();
            // Without a progress window there is no detection log, so the restore-button flag is
            // set to false.
            OptimizeResultStore.HasRestoreButtons = detectionLog?.HasAnyGConfigRestoreButtons ?? false;
            OptimizeResultStore.CurrentProfileTitle = lanneren.Services.GConfig.GConfigDetectionLogText.BuildCurrentProfileTitle(runLog);
            // The current-profile flag follows whether a non-blank title could be built from the
            // summary.
            OptimizeResultStore.HasCurrentProfile = !string.IsNullOrWhiteSpace(OptimizeResultStore.CurrentProfileTitle);
            // Set last GConfig result codes for UI staying-stuff (0 = success, 1 = error, 2 = warning).
            int lastExit = 0;
            // This code only ever writes 0 or 2. It writes 2 when a restore action for a named
            // game restored nothing, for example a restore whose RestoredCount stayed at 0.
            if (action.ToLower().Contains("restore") && gamename != "" && runLog.RestoredCount <= 0) lastExit = 2;
            Shared.set_setting("gconfig_last_exit.txt", app_settings_path, lastExit.ToString());
            // The run's backup copies are listed in the catalog the restore prompt reads.
            if (action == "backup" && runLog.CopiedFiles.Count > 0)
                GConfigBackupCatalog.RegisterBackupFiles(GConfigBackupRestoreWindow.EntityBackupDir(mainfolderofapp, gameorapp, gameid), gameorapp, gameid, gamenameTOfindFolder_originalString, runLog.CopiedFiles, resolvedBackupConfigNr);

            // Published after the settings are written, so callers reading LastGConfigRun after
            // the await see this run.
            LastGConfigRun = runLog;

            // Ids containing "modded" also refresh the game optimization log window.
            if (gameid.Contains("modded")) RequestGameOptiLogWindowRefresh();

            var summary = runLog;
            // The redirect flags in the summary add a notice to workdone before the status string
            // is built.
            return GConfigRunStatus.From(action, summary, GConfigRestorePopupHelper.AppendRedirectNoticeToWorkDone(workdone, summary.BackupProfileRedirectedFromBackupFolder, summary.BackupProfileRedirectedFromBackupSlot));
        }

        /// <summary>
        /// True when the name contains '*' or '?', such as "*.ini". Null gives false.
        /// </summary>
        private static bool IsWildcard(string filename)
        {
            return filename != null && filename.IndexOfAny(new[] { '*', '?' }) >= 0;
        }

        private static string BackupName(string filename, string fpath)
        {
            // Literal names are kept. A wildcard is replaced by the real file's name, so filter
            // "*.ini" with fpath "C:\g\a.ini" gives "a.ini".
            if (!IsWildcard(filename)) return filename;
            return IOPath.GetFileName(fpath);
        }

        /// <summary>
        /// Folder/file prep, cached profile matching, RunSteamGameCheck, path/move logic.
        /// Returns SkipItem when the item must not be installed; otherwise one or more targets (SaveSettings may fan out via FolderSelectPrime).
        /// </summary>
        private async Task<(GConfigFolderPrepResult Prep, HashSet<string> CachedProfileKeys, bool? CachedWriteMissing)> PrepareOptimizeTargetsAsync(
            GConfigResolvedItem item,
            OptimizeWindowProgress WINDOW,
            string lang,
            string gamename,
            string gameid,
            string gameorapp,
            string steampath,
            HashSet<string> cachedProfileKeys,
            bool? cachedWriteMissing,
            GConfigRunSummary runLog)
        {
            // Delegates all preparation to GConfigFolderPrepResolver and supplies callbacks for
            // the multi-folder picker, a confirmation popup shown through ThreadHelper, the Steam
            // launch folders and the save-settings folder picker.
            var r = await GConfigFolderPrepResolver.ResolveAsync(
                item,
                WINDOW,
                lang,
                gamename,
                gameid,
                gameorapp,
                steampath,
                cachedProfileKeys,
                cachedWriteMissing,
                (folders, gid, gn, filt, act, ga, wm, ver, wnd, rl, bd) =>
                    GConfig.GConfigMultiFolderTargetPicker.PickAsync(
                        folders, gid, gn, filt, act, ga, wm, ver, wnd, rl, bd),
                runLog,
                winName => ThreadHelper.Run(() => new GconfigRestorePopup().ShowConfirmInfo(winName)),
                getRunSteamGameCheckFolders: GConfigRunSteamFolders.GetLaunchRunFolders,
                pickSaveSettingsFolder: GConfig.GConfigSaveSettingsFolderPicker.ResolveFolderForSave);

            // The cached keys and the write-missing flag are passed back so that a caller can feed
            // them into the next item's call.
            return (r.Prep, r.CachedProfileKeys, r.CachedWriteMissing);
        }

        private async Task<bool> TryAddonAlternateInstallAsync(GConfigResolvedItem item, List<string> missing, string gameid, string gameorapp, string gamename, bool pl, OptimizeWindowProgress WINDOW)
        {
            // Hands this class's own IOptimizeExecution.InstallAddonFileToGamePath to the
            // installer as the callback that places each file.
            return await GConfigAddonInstaller.TryAlternateInstallAsync(item, missing, gameid, gameorapp, gamename, pl, WINDOW, ((IOptimizeExecution)this).InstallAddonFileToGamePath);
        }

        /// <summary>Resolves <c>provided</c> to an existing file, or combines it with <c>filename</c>.</summary>
        private static string ResolveProvidedFilePath(string provided, string filename)
        {
            // Surrounding spaces and trailing slashes are removed first, so "C:\g\ " becomes
            // "C:\g".
            var trimmed = (provided ?? "").Trim().TrimEnd('\\', '/');
            // An empty provided value falls back to the file name, or "" when that is null too.
            if (string.IsNullOrWhiteSpace(trimmed))
                return filename ?? "";
            if (File.Exists(trimmed))
                return trimmed;
            if (!string.IsNullOrWhiteSpace(filename))
            {
                var combined = IOPath.Combine(trimmed, filename);
                // Combined when the file exists or at least the folder does. For example, an
                // existing folder "C:\g" and "a.ini" give "C:\g\a.ini" even before the file is
                // created.
                if (File.Exists(combined) || Directory.Exists(trimmed))
                    return combined;
            }
            // Neither check matched, so the trimmed value is returned as it is.
            return trimmed;
        }

        /// <summary>Builds folder choices for a direct API path (files exist, but the game folder may differ — needed for FiveM addons).</summary>
        private async Task<List<GConfigFolderChoice>> ResolveDirectFolderChoicesAsync(string path, string filename, string cid, string api_url, string api_login, string api_pass, string api_hash, OptimizeWindowProgress WINDOW, string lang)
        {
            // Message boxes requested by the resolver are shown through
            // ThreadHelper.RunOnMainThreadAsync.
            var offers = await GConfigApplicationPathResolver.BuildCopyOffersAsync(path, filename, cid, api_url, api_login, api_hash,
                (title, text, btn) => ThreadHelper.RunOnMainThreadAsync(() => CenteredMessageBox.ShowInfo(title, text, btn)));
            for (var i = offers.Count - 1; i >= 0; i--)
            {
                // Only offers with a Steam-style layout are examined. All others are returned
                // unchanged.
                if (!GConfigLaunchFolderScan.LooksLikeSteamLayout(offers[i].Path))
                    continue;

                // Offers that already contain a known launch subfolder are kept as they are.
                if (GConfigLaunchFolderScan.HasKnownLaunchSubfolder(offers[i].Path))
                    continue;

                // The scan is called with 3 and 3000. An offer with no hits keeps its original
                // path.
                var hits = GConfigLaunchFolderScan.ScanLaunchFolders(offers[i].Path, 3, 3000);
                if (hits.Count <= 0)
                    continue;

                // The first hit replaces the offer in place and keeps its summary text. Count is
                // checked above, so FirstOrDefault always has an element here.
                var picked = new GConfigFolderChoice(hits.FirstOrDefault(), offers[i].Summary ?? "");
                offers[i] = picked;
            }
            return offers;
        }

        /// <summary>Resolves direct API file paths into local copies (handles extra addon folders missing on disk).</summary>
        private async Task<List<string>> ResolveDirectFilesAsync(string path, string filename, string cid, string api_url, string api_login, string api_pass, string api_hash, OptimizeWindowProgress WINDOW, string lang)
        {
            // The resolver returns key/value pairs. Only the keys are returned, as the local file
            // list.
            var staged = await GConfigApplicationPathResolver.FetchSourceFilesAsync(path, filename, cid, api_url, api_login, api_hash,
                (title, text, btn) => ThreadHelper.RunOnMainThreadAsync(() => CenteredMessageBox.ShowInfo(title, text, btn)));
            // Null or empty results become a new empty list, so callers never receive null.
            if (staged == null || staged.Count == 0)
                return new List<string>();
            return staged.ConvertAll(kv => kv.Key);
        }

        /// <summary>
        /// Fetches the multi-path list via GetMultiPaths on a background thread.
        /// </summary>
        private async Task<string[]> GetMultiPathsAsync(string cid, string api_url, string api_login, string api_pass, string api_hash)
        {
            // Runs the multi-path lookup on the thread pool and returns its array unchanged.
            return await Task.Run(() => GConfigMultiPathsResolver.GetMultiPaths(cid, api_url, api_login, api_hash));
        }

        /// <summary>
        /// Resolves the addon file for a game on a background thread.
        /// </summary>
        private async Task<string> ResolveAddonFileAsync(string gameid, string gameorapp, string installpath, string path, string filename, string api_url, string api_login, string api_pass, string api_hash, OptimizeWindowProgress WINDOW)
        {
            // Run resolution on background thread to avoid blocking UI
            return await Task.Run(() => ResolveAddonFile(gameid, gameorapp, installpath, path, filename, api_url, api_login, api_hash, WINDOW));
        }

        private static bool TryParseBackupTimestamp(string filePath, out DateTime timestamp)
        {
            // Forwards to the catalog so this class and the catalog parse timestamps with the same
            // rules.
            return GConfigBackupCatalog.TryParseBackupTimestamp(filePath, out timestamp);
        }

        /// <summary>
        /// Runs the function on the pool and waits up to timeoutSeconds. On time it returns the
        /// result; otherwise it returns "Timeout for &lt;taskName&gt;". A timed-out task is not
        /// cancelled and keeps running.
        /// </summary>
        private async Task<string> RunTaskWithTimeout(Func<string> taskFunction, string taskName, int timeoutSeconds)
        {
            return await Task.Run(() =>
            {
                var stopwatch = Stopwatch.StartNew();

                var task = Task.Run(taskFunction);

                // WaitAny returns 0 once the only task finishes, including when it faulted. In
                // that case task.Result rethrows the error wrapped in an AggregateException.
                if (Task.WaitAny(new[] { task }, TimeSpan.FromSeconds(timeoutSeconds)) == 0)
                {
                    stopwatch.Stop();
                    return task.Result;
                }
                else
                {
                    stopwatch.Stop();
                    return $"Timeout for {taskName}";
                }
            });
        }

        /// <summary>
        /// Scans the local store for all installed games and updates (or resets) their OptimizeSetting
        /// local-path values to reflect the currently installed state.
        /// </summary>
        public async Task GetAllInstalledKeys()
        {
            // Runs on the pool. For each installed folder whose alias resolves, it builds one
            // UPDATE line and then sends all lines in one call, reporting progress through the
            // main status.
            await Task.Run(() =>
            {
                try
                {
                    _gconfigUi.SetMainStatus(Strings.Text_Scanning);

                    // Each entry carries the alias summary name and the installed folder. No
                    // folders means nothing to update or send.
                    var gameFolders = _games.GetAllInstalledGameFolders();
                    if (gameFolders.Count == 0)
                    {
                        _gconfigUi.SetMainStatus(Strings.Text_InstalledGameNotFound);
                        return;
                    }

                    var optimizeSettings = new List<string>();

                    foreach (var (_, gameAliasSummary, installedGameFolder) in gameFolders)
                    {
                        var (matchedRow, resolvedRow) = OptimizeSettingsFile.GetLineWithLine(gameAliasSummary);
                        // Rows without a resolved game id cannot be written as an UPDATE line.
                        if (resolvedRow == null || string.IsNullOrWhiteSpace(resolvedRow.GameId)) continue;

                        // The first character marks the kind, so "A123" becomes an app with id
                        // "123" and "G68" becomes a game with id "68". The resolved id must be at
                        // least one character long.
                        var isApp = resolvedRow.GameId[0] == 'A';
                        // Canonical ID for add/update lines; raw row id stays on matched.* platform flags.
                        var normalizedGameId = resolvedRow.GameId[1..];

                        // The returned code picks the platform entries below: 1 Steam, 4 GOG, 2
                        // Epic, 3 Xbox. Any other code leaves both entries null.
                        var currentPlatform = GConfigNativePlatformGameId.Resolve(
                            resolvedRow,
                            installedGameFolder,
                            lanneren.Services.Game_Launchers.Launchers.IsStoreBasedDir,
                            alt => OptimizeSettingsFile.GetLine(alt).Item1);

                        OptimizeSetting? matchedEntry = null;
                        OptimizeSetting? resolvedEntry = null;
                        if (currentPlatform == 1) { matchedEntry = matchedRow.Steam; resolvedEntry = resolvedRow.Steam; }
                        else if (currentPlatform == 4) { matchedEntry = matchedRow.GOG; resolvedEntry = resolvedRow.GOG; }
                        else if (currentPlatform == 2) { matchedEntry = matchedRow.Epic; resolvedEntry = resolvedRow.Epic; }
                        else if (currentPlatform == 3) { matchedEntry = matchedRow.Xbox; resolvedEntry = resolvedRow.Xbox; }

                        // Only the platform that actually matches this install's layout gets an UPDATE line.
                        if (matchedEntry == null && resolvedEntry == null && !isApp) continue;

                        // Spaces become underscores in the name written into the line, such as
                        // "Some Game" to "Some_Game".
                        var translatedName = gameAliasSummary.Replace(" ", "_");

                        // Lines with no entry yet default to *A* (asked first); matched install paths
                        // get MultipleChoice so repeat runs edit the same folder instead of prompting again.
                        var (matchedFilter, matchedDynamicPath) = GConfigMultiFolderTargetPicker.MergeBackupAndDynamicPathsIntoLocalPaths(
                            currentPlatform == 1 ? matchedRow.SteamDynamicLocalPath : resolvedRow.SteamDynamicLocalPath,
                            currentPlatform == 4 ? matchedRow.GogDynamicLocalPath : resolvedRow.GogDynamicLocalPath,
                            matchedEntry);
                        var (resolvedFilter, resolvedDynamicPath) = GConfigMultiFolderTargetPicker.MergeBackupAndDynamicPathsIntoLocalPaths(
                            currentPlatform == 1 ? matchedRow.SteamDynamicLocalPath : resolvedRow.SteamDynamicLocalPath,
                            currentPlatform == 4 ? matchedRow.GogDynamicLocalPath : resolvedRow.GogDynamicLocalPath,
                            resolvedEntry);
                        // The Steam dynamic path is recomputed only for Steam installs, using the
                        // matched filter and path. The GOG path is recomputed only for GOG
                        // installs, using the resolved ones. Otherwise the stored row values are
                        // written back.
                        var steamDynamic = currentPlatform == 1
                            ? OptimizeSettingsFile.ResolveDynamicLocalPath(normalizedGameId, resolvedRow, installedGameFolder, matchedFilter, matchedDynamicPath)
                            : resolvedRow.SteamDynamicLocalPath;
                        var gogDynamic = currentPlatform == 4
                            ? OptimizeSettingsFile.ResolveDynamicLocalPath(normalizedGameId, resolvedRow, installedGameFolder, resolvedFilter, resolvedDynamicPath)
                            : resolvedRow.GogDynamicLocalPath;

                        // Semicolon-separated line. The isApp bool is written as "True" or
                        // "False", and the remaining fields are fixed literals or values taken
                        // from the rows.
                        optimizeSettings.Add(
                            $"UPDATE;{isApp};{normalizedGameId};{translatedName};L;{matchedFilter};{resolvedFilter};google-id-soon if no other sources;" +
                            $"{resolvedRow.NativeSupport};{matchedRow.SteamPath_Data};{resolvedRow.Patch};{0};0;{steamDynamic};{gogDynamic};;;1;{1};{1};;");
                    }

                    // Best effort: upload any new/updated rows to /api/optimizesettings so their Local*
                    // fields persist immediately (not only after "Save to Server" in-app).
                    if (optimizeSettings.Count > 0) ServersoftwareImplementation.SetAllOptimizeSettings("1", optimizeSettings);

                    // Reported after the upload call returns.
                    _gconfigUi.SetMainStatus(Strings.Text_Finished);
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the upload, sets an error status and shows
                    // its message.
                    _gconfigUi.SetMainStatus(Strings.Text_ErrorOccurred);
                    _gconfigUi.ShowError("ERROR", ex.Message);
                }
            });
        }

        /// <summary>
        /// Finds the path of an installed game by checking your local files and Windows Registry.
        /// returns a path if gameName is a 100% match in your local database.
        /// </summary>
        public string FindPathIfGameIsInstalled(string gameName, bool allowLocalAppDataGuess) => FindPathIfGameIsInstalled(gameName, out _, out _, out _, allowLocalAppDataGuess);

        /// <summary>
        /// Passes true for allowLocalAppDataGuess and returns the platform details through the out
        /// parameters.
        /// </summary>
        public string FindPathIfGameIsInstalled(string gamaename, out bool isEpicGame, out string epicAppId, out string gogGameId)
            => FindPathIfGameIsInstalled(gamaename, out isEpicGame, out epicAppId, out gogGameId, true);

        private double CalculateSimilarity(string source, string target)
        {
            // Null or empty input scores 0, and identical strings score 1.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target)) return 0;

            if (source == target) return 1.0;

            // Intersect counts distinct shared characters, so "abc" against "abd" gives 2 / 3 ≈
            // 0.67. "aab" against "ab" also gives 2 / 3 even though every character is shared.
            int intersect = source.Intersect(target).Count();
            return (double)intersect / Math.Max(source.Length, target.Length);
        }

        /// <summary>
        /// Async GConfig backup implementation (runs on a background thread).
        /// </summary>
        public async Task<string> GConfig_BACKUP_Async(string gameid, string action, string gameorapp, int cfg_nr, string gamenameTOfindFolder, bool pathneed, bool pathneed_steam, OptimizeWindowProgress WINDOW = null)
        {
            // Runs the application-profile backup on the pool with the caller's configuration
            // number.
            return await Task.Run(() => GConfigApplicationProfile.GConfig_BACKUP(gameid, action, gameorapp, cfg_nr, gamenameTOfindFolder, pathneed, pathneed_steam, WINDOW));
        }

        /// <summary>
        /// Keeps supported app data paths when toggling Documents vs Desktop via CompleteDataPaths.
        /// </summary>
        private string PathContainsSomeFolders(string path)
        {
            // All token expansion goes through KnownFolderPaths.Expand, so paths expand the same
            // way everywhere in this class.
            return lanneren.Core.KnownFolderPaths.Expand(path);
        }

        /// <summary>
        /// Returns the mods list for a game (e.g. GTA V). Legacy API returned synchronously; run on background to avoid blocking.
        /// </summary>
        public async Task<string[]> GetModListAsync(string gameid, string gamenameForFindInstall)
        {
            // Runs the synchronous mod list lookup on the pool.
            return await Task.Run(() => GetModList(gameid, gamenameForFindInstall));
        }

        /// <summary>
        /// SingleModInfo — fetch metadata for a single mod by gameid and modid
        /// modIndex must be a 1-based index string.
        /// </summary>
        public async Task<string> SingleModInfoAsync(string gameid, string modid, string GameNameToFindFolder)
        {
            // Runs the single mod lookup on the pool with the caller's ids.
            return await Task.Run(() => SingleModInfo(gameid, modid, GameNameToFindFolder));
        }

        /// <summary>
        /// Install or remove a mod for a game (async).
        /// Kept method signature used by UI (InstallModToGameAsync).
        /// Internally runs on background thread and delegates to the existing ModToGame implementation.
        /// </summary>
        public async Task<bool> InstallModToGameAsync(string gameid, string modid, string gameNameToFindFolder, Action<int, string> reportProgress = null)
        {
            // Run the operation on the thread-pool to avoid inlining onto the UI thread.
            // Forward optional progress callback so callers (InstalledModsViewModel / AllModsViewModel)
            // can receive 0..1 progress and status text updates while long downloads or extraction occur.
            return await Task.Run(() => InstallModToGame(gameid, modid, gameNameToFindFolder, reportProgress));
        }

        /// <summary>
        /// Install or remove a game mod (compatibility fire-and-forget).
        /// This marks the method async void so the call remains non-awaited by callers that do not use await.
        /// </summary>
        public async void ModToGame(string gameid, string action, string modid, string GameNameToFindFolder)
        {
            // Because the method is async void, callers cannot await it, and an exception from the
            // mod service is not returned to them.
            await Task.Run(() => ModToGame_ModService(gameid, action, modid, GameNameToFindFolder));
        }

        /// <summary>
        /// Get valid game commands existing on xml database (async).
        /// </summary>
        public async Task<bool> GetStartupCommandsAsync(string gameid)
        {
            // Runs the startup command check on the pool and returns its result.
            return await Task.Run(() => GetStartupCommands(gameid));
        }

        /// <summary>
        /// OLD
        /// </summary>
        public async Task<bool> GetStartupCommandsOLDAsync(string gameid)
        {
            // Runs the older startup command check on the pool.
            return await Task.Run(() => GetStartupCommands_OLD(gameid));
        }

        /// <summary>
        /// OLD
        /// </summary>
        public async Task<string> GetStartupCommandsStringAsync(string gameid)
        {
            // Runs the string form of the startup command lookup on the pool.
            return await Task.Run(() => GetStartupCommandsString(gameid));
        }

        /// <summary>
        /// Async version of ChangeLODBIAS — runs NPI CPU checks on a background thread
        /// and dispatches UI popups via ContentDialog to avoid blocking the UI thread.
        /// </summary>
        /// <param name="NPI_version">NPI filter upgrade count: 2 ≈ 4504+, 3 ≈ 4705+, 4 ≈ 5207+</param>
        /// <param name="npiVersionStr">User-facing version part of the filter (e.g. "5.3"), or null.</param>
        public async Task<bool> ChangeLODBIAS(string GPU, string LOD, string exe, string gameid, int QualityIndex = 1, OptimizeWindowProgress progressWindow = null, int NPI_version = 0, string npiVersionStr = null)
        {
            // All arguments are passed unchanged to ChangeLODBIAS_NPI, which runs on the pool.
            return await Task.Run(() => ChangeLODBIAS_NPI(GPU, LOD, exe, gameid, QualityIndex, progressWindow, NPI_version, npiVersionStr));
        }

        // ── NPI-based LOD Bias management (NVIDIA Profile Inspector) ─────────

        /// <summary>
        /// Reads the current NPI per-exe LOD bias profile state for display.
        /// </summary>
        public Task<(bool IsEnabled, bool IsNPIMode, int NPI_version, string npiVersionStr)> ReadCurrentLodBiasModeAsync(string gameExe)
        {
            // GFE-era behavior removed: only NDD-era implementation is used now.
            // Return conservative defaults (feature disabled / OFF state).
            return Task.FromResult((false, false, 1, (string)null));
        }

        /// <summary>
        /// Runs NVIDIA Profile Inspector silently and waits for it to complete.
        /// Handles the case where NPI shows a UI popup by checking exit codes.
        /// </summary>
        private async Task<bool> RunNpiSilentAsync(string arguments, int timeoutMs = 30000)
        {
            // Runs the silent Profile Inspector call on the pool with the given timeout in
            // milliseconds.
            return await Task.Run(() => NvidiaNpi.RunSilent(arguments, timeoutMs));
        }

        /// <summary>
        /// Async version of CheckIfNvidiaProfileIsUpdate.
        /// </summary>
        public async Task<bool> CheckIfNvidiaProfileIsUpdateAsync(string npiVersion)
        {
            // Runs the profile version check on the pool.
            return await Task.Run(() => CheckIfNvidiaProfileIsUpdate(npiVersion));
        }

        /// <summary>
        /// Async version of CheckIfNvidiaProfileUpdate.
        /// </summary>
        public async Task<bool> CheckIfNvidiaProfileUpdateAsync(string versionToSave = null, string url = null, string requestedversion = null)
        {
            // Runs the profile update on the pool. The null defaults are passed through as they
            // are.
            return await Task.Run(() => CheckIfNvidiaProfileUpdate(versionToSave, url, requestedversion));
        }

        /// <summary>
        /// Returns the user's selected optimization presets for each GPU vendor.
        /// Stored in ndd_input_nvidia / ndd_input_amd / ndd_input_intel (set by CheckIfNvidiaProfileUpdate).
        /// </summary>
        public async Task<string[]> LastUpdatedGamesOptimizationsAsync()
        {
            // Task.FromResult means the lookup runs synchronously on the caller's thread, unlike
            // the other wrappers here.
            return await Task.FromResult(GPUIndirectAccessOptimization.LastUpdatedGamesOptimizations());
        }

        /// <summary>
        /// Legacy alias for <see cref="LastUpdatedGamesOptimizationsAsync"/>.
        /// </summary>
        public async Task<string[]> LastUpdatedGamesOptimizationsOLDAsync()
        {
            // Returns exactly what LastUpdatedGamesOptimizationsAsync returns.
            return await LastUpdatedGamesOptimizationsAsync();
        }

        /// <summary>
        /// Gets the banner URL for a specific game by its GameId.
        /// Looks up GameBannerUrl or WikipediaUrl from the optimization data based on gameorapp.
        /// </summary>
        /// <param name="gameid">The GameId (without leading 'G' or 'A')</param>
        /// <param name="apporgame">Either "game" or "app" to determine if it's a game or application</param>
        /// <returns>The banner URL or empty string if not found</returns>
        public async Task<string> GetBannerUrlAsync(string gameid, string apporgame = "game")
        {
            // Runs the banner lookup on the pool.
            return await Task.Run(() => LibraryHelpers.GetBannerUrl(gameid, apporgame));
        }

        /// <summary>
        /// Return FiveM data to GetGamePopularity.
        /// Supported types: "mods" (installed mods), "citizen" (game version folder).
        /// </summary>
        public async Task<string> GetFiveMData(string citizenORmods = "citizen")
        {
            // Runs on the pool and returns "" whenever a folder is missing, the type is unknown or
            // an exception is raised.
            return await Task.Run(() =>
            {
                try
                {
                    // Locate FiveM app folder using app_locate; fall back to known installed folder.
                    string fivemFolder = GTAV.FiveMRoot;

                    // When FiveMRoot is empty, row "68" supplies the game name and the install
                    // path is found without the local AppData guess. FiveM is then expected next
                    // to the folder where the last "GTA" occurs, so "D:\Games\GTAV" gives
                    // "D:\Games\FiveM\FiveM.app" when App_Locate returns nothing. A path without
                    // "GTA" throws in Substring and ends in "".
                    if (string.IsNullOrEmpty(fivemFolder))
                    {
                        // Try to resolve GTAV entry and reuse its helper methods to find fivem folder.
                        var r = OptimizeSettingsFile.GetLine("68", _games);
                        string matchedNameKey = (r.MatchedRow?.GameNameReadable ?? "").Replace(" ", "_");
                        string path = FindPathIfGameIsInstalled(matchedNameKey, false);
                        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                        {
                            var applocate = GTAV.App_Locate(path);
                            if (!string.IsNullOrEmpty(applocate))
                                fivemFolder = Path.Combine(path.Substring(0, path.LastIndexOf("GTA", StringComparison.OrdinalIgnoreCase)), applocate, "FiveM.app");
                            else
                                fivemFolder = Path.Combine(path.Substring(0, path.LastIndexOf("GTA", StringComparison.OrdinalIgnoreCase)), "FiveM", "FiveM.app");
                        }
                    }

                    // Both an unresolved and a nonexistent FiveM folder give "".
                    if (string.IsNullOrEmpty(fivemFolder)) return "";
                    if (!Directory.Exists(fivemFolder)) return "";

                    if (citizenORmods == "citizen")
                    {
                        string citizenPath = Path.Combine(fivemFolder, "citizen");
                        if (!Directory.Exists(citizenPath)) return "";
                        // Folders are ordered by string, character by character, so "game_b3095"
                        // comes before "game_b2802" and the first one is returned.
                        var versionDirs = Directory.GetDirectories(citizenPath, "game_b*")
                            .Select(d => new DirectoryInfo(d))
                            .OrderByDescending(d => d.Name)
                            .ToArray();
                        if (versionDirs.Length == 0) return "";
                        return versionDirs[0].Name; // e.g. "game_b2545"
                    }

                    if (citizenORmods == "mods")
                    {
                        string modsPath = Path.Combine(fivemFolder, "mods");
                        if (!Directory.Exists(modsPath)) return "";

                        // Check whether anything is actually installed inside the mods folder.
                        var installedFiles = Directory.GetFiles(modsPath, "*.*", SearchOption.TopDirectoryOnly)
                            .Where(f => !System.Text.RegularExpressions.Regex.IsMatch(Path.GetExtension(f).ToLowerInvariant(), "^\\.(?!rpf)"))
                            .ToArray();
                        // Every top-level folder counts as installed, whatever its name.
                        var installedDirs = Directory.GetDirectories(modsPath, "*", SearchOption.TopDirectoryOnly);
                        if (installedFiles.Length == 0 && installedDirs.Length == 0) return "";

                        // Return combined folder names (files as names, dirs as directories).
                        var names = installedFiles.Select(f => Path.GetFileName(f)).Concat(installedDirs.Select(d => Path.GetFileName(d) + @"\")).ToArray();
                        return string.Join(";", names);
                    }

                    return "";
                }
                catch
                {
                    // Any exception during the lookup gives "", the same result as a missing
                    // folder.
                    return "";
                }
            });
        }
    }
}

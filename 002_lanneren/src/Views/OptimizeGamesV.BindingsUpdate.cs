/*
 * Copies localized strings into this view's controls during one binding update pass. Update_ reads
 * each string from a static property of Properties.Langs.lang and passes it, with the phase value,
 * to a per-string Update_ method. That method tests the phase against a fixed bit mask and, on a
 * match, writes the string through XamlBindingSetters to one or two target fields. A target may
 * receive TextBlock text, ContentControl content, or a SwPageLoader title or message. The only
 * state touched is those target fields, so a later matching pass overwrites what an earlier pass
 * wrote.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        private partial class OptimizeGamesV_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IOptimizeGamesV_Bindings
        {
            /// <summary>
            /// Runs one update pass over all the strings. Each line reads the lang property at call
            /// time and forwards the phase unchanged, so a language switch reaches the controls
            /// only when this method runs again. Every callee applies the same gate, so the whole
            /// pass writes either everything or nothing. For example, phase 2 makes every call
            /// return without a write, while phase 1 writes them all. The obj argument is not
            /// consulted; the values come from the static properties.
            /// </summary>
            private void Update_(global::lanneren.Views.OptimizeGamesV obj, int phase)
            {
                this.Update_lanneren_Properties_Langs_lang_OptimizeGames(global::lanneren.Properties.Langs.lang.OptimizeGames, phase);
                // App_Loading and the next call both write to obj16 and obj242, one to the Title
                // and one to the Message. Within a matching pass the two loaders therefore get the
                // same title and message pair.
                this.Update_lanneren_Properties_Langs_lang_App_Loading(global::lanneren.Properties.Langs.lang.App_Loading, phase);
                this.Update_lanneren_Properties_Langs_lang_GamesSearchingInstalled(global::lanneren.Properties.Langs.lang.GamesSearchingInstalled, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_mods_unknown_1(global::lanneren.Properties.Langs.lang.fivem_mods_unknown_1, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_mods_unknown_about(global::lanneren.Properties.Langs.lang.fivem_mods_unknown_about, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_mods_1(global::lanneren.Properties.Langs.lang.fivem_mods_1, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_mods_1_about(global::lanneren.Properties.Langs.lang.fivem_mods_1_about, phase);
                this.Update_lanneren_Properties_Langs_lang_Install(global::lanneren.Properties.Langs.lang.Install, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_citizen_1(global::lanneren.Properties.Langs.lang.fivem_citizen_1, phase);
                this.Update_lanneren_Properties_Langs_lang_loading_data_1(global::lanneren.Properties.Langs.lang.loading_data_1, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_clear_cache(global::lanneren.Properties.Langs.lang.fivem_clear_cache, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_cache_1(global::lanneren.Properties.Langs.lang.fivem_cache_1, phase);
                this.Update_lanneren_Properties_Langs_lang_fivem_cache_2(global::lanneren.Properties.Langs.lang.fivem_cache_2, phase);
                this.Update_lanneren_Properties_Langs_lang_game_not_installed_1(global::lanneren.Properties.Langs.lang.game_not_installed_1, phase);
                this.Update_lanneren_Properties_Langs_lang_game_not_installed_2(global::lanneren.Properties.Langs.lang.game_not_installed_2, phase);
                this.Update_lanneren_Properties_Langs_lang_ModList(global::lanneren.Properties.Langs.lang.ModList, phase);
                this.Update_lanneren_Properties_Langs_lang_BackupModFolder(global::lanneren.Properties.Langs.lang.BackupModFolder, phase);
                this.Update_lanneren_Properties_Langs_lang_InstallMod(global::lanneren.Properties.Langs.lang.InstallMod, phase);
                this.Update_lanneren_Properties_Langs_lang_ShowModFolder(global::lanneren.Properties.Langs.lang.ShowModFolder, phase);
                this.Update_lanneren_Properties_Langs_lang_WaitASec(global::lanneren.Properties.Langs.lang.WaitASec, phase);
                this.Update_lanneren_Properties_Langs_lang_ShowOnDisk(global::lanneren.Properties.Langs.lang.ShowOnDisk, phase);
                this.Update_lanneren_Properties_Langs_lang_Priority(global::lanneren.Properties.Langs.lang.Priority, phase);
                // Priority and the three level strings that follow form one group: a label on
                // obj92 and obj182, a status line on obj93, contents on obj94 to obj96 and a label
                // on obj97. Reordering these calls does not change the result, because each writes
                // a different target or property.
                this.Update_lanneren_Properties_Langs_lang_PriorirtychangedSuc(global::lanneren.Properties.Langs.lang.PriorirtychangedSuc, phase);
                this.Update_lanneren_Properties_Langs_lang_Normal(global::lanneren.Properties.Langs.lang.Normal, phase);
                this.Update_lanneren_Properties_Langs_lang_AboveNormal(global::lanneren.Properties.Langs.lang.AboveNormal, phase);
                this.Update_lanneren_Properties_Langs_lang_High(global::lanneren.Properties.Langs.lang.High, phase);
                this.Update_lanneren_Properties_Langs_lang_Current(global::lanneren.Properties.Langs.lang.Current, phase);
                this.Update_lanneren_Properties_Langs_lang_LODBIAS_ON(global::lanneren.Properties.Langs.lang.LODBIAS_ON, phase);
                this.Update_lanneren_Properties_Langs_lang_LODBIAS_OFF(global::lanneren.Properties.Langs.lang.LODBIAS_OFF, phase);
                this.Update_lanneren_Properties_Langs_lang_LODNPI_VERSION_2(global::lanneren.Properties.Langs.lang.LODNPI_VERSION_2, phase);
                this.Update_lanneren_Properties_Langs_lang_LodBias_AboveRecommendedWarning(global::lanneren.Properties.Langs.lang.LodBias_AboveRecommendedWarning, phase);
                this.Update_lanneren_Properties_Langs_lang_LodBias_GpuOffloadInfo(global::lanneren.Properties.Langs.lang.LodBias_GpuOffloadInfo, phase);
                this.Update_lanneren_Properties_Langs_lang_LodBiasMain(global::lanneren.Properties.Langs.lang.LodBiasMain, phase);
                this.Update_lanneren_Properties_Langs_lang_lod_bias_about(global::lanneren.Properties.Langs.lang.lod_bias_about, phase);
                this.Update_lanneren_Properties_Langs_lang_InstallPath(global::lanneren.Properties.Langs.lang.InstallPath, phase);
                this.Update_lanneren_Properties_Langs_lang_ThisGameRequirePath(global::lanneren.Properties.Langs.lang.ThisGameRequirePath, phase);
                // The three calls from here on write parallel pairs, obj144 to obj146 and obj149
                // to obj151. Each pair gets one TextBlock text and two content values from the
                // same three strings.
                this.Update_lanneren_Properties_Langs_lang_InstallLocationisnotset(global::lanneren.Properties.Langs.lang.InstallLocationisnotset, phase);
                this.Update_lanneren_Properties_Langs_lang_SetPath(global::lanneren.Properties.Langs.lang.SetPath, phase);
                this.Update_lanneren_Properties_Langs_lang_ResetPath(global::lanneren.Properties.Langs.lang.ResetPath, phase);
                this.Update_lanneren_Properties_Langs_lang_SteamInstallPath(global::lanneren.Properties.Langs.lang.SteamInstallPath, phase);
                this.Update_lanneren_Properties_Langs_lang_SteamInstallPathNeed(global::lanneren.Properties.Langs.lang.SteamInstallPathNeed, phase);
                this.Update_lanneren_Properties_Langs_lang_addons_options_start_steamvr_1(global::lanneren.Properties.Langs.lang.addons_options_start_steamvr_1, phase);
                this.Update_lanneren_Properties_Langs_lang_Choose(global::lanneren.Properties.Langs.lang.Choose, phase);
                this.Update_lanneren_Properties_Langs_lang_addons_options_start_monitor_1(global::lanneren.Properties.Langs.lang.addons_options_start_monitor_1, phase);
                this.Update_lanneren_Properties_Langs_lang_addons_options_start_monitor_2(global::lanneren.Properties.Langs.lang.addons_options_start_monitor_2, phase);
                this.Update_lanneren_Properties_Langs_lang_StartupOptionsNeedsPath(global::lanneren.Properties.Langs.lang.StartupOptionsNeedsPath, phase);
                this.Update_lanneren_Properties_Langs_lang_addons_options_start_1(global::lanneren.Properties.Langs.lang.addons_options_start_1, phase);
                this.Update_lanneren_Properties_Langs_lang_addons_options_start_2(global::lanneren.Properties.Langs.lang.addons_options_start_2, phase);
                this.Update_lanneren_Properties_Langs_lang_CopyCommandsSucTx(global::lanneren.Properties.Langs.lang.CopyCommandsSucTx, phase);
                this.Update_lanneren_Properties_Langs_lang_Copy(global::lanneren.Properties.Langs.lang.Copy, phase);
                this.Update_lanneren_Properties_Langs_lang_StartupOptions(global::lanneren.Properties.Langs.lang.StartupOptions, phase);
                this.Update_lanneren_Properties_Langs_lang_startupcommands_about(global::lanneren.Properties.Langs.lang.startupcommands_about, phase);
                this.Update_lanneren_Properties_Langs_lang_Optimize(global::lanneren.Properties.Langs.lang.Optimize, phase);
                this.Update_lanneren_Properties_Langs_lang_start_game(global::lanneren.Properties.Langs.lang.start_game, phase);
                this.Update_lanneren_Properties_Langs_lang_restore_prev_cfg(global::lanneren.Properties.Langs.lang.restore_prev_cfg, phase);
                this.Update_lanneren_Properties_Langs_lang_BackupFolder(global::lanneren.Properties.Langs.lang.BackupFolder, phase);
                this.Update_lanneren_Properties_Langs_lang_open_backup_folder(global::lanneren.Properties.Langs.lang.open_backup_folder, phase);
                this.Update_lanneren_Properties_Langs_lang_RemoveConfigFiles_1(global::lanneren.Properties.Langs.lang.RemoveConfigFiles_1, phase);
                this.Update_lanneren_Properties_Langs_lang_OptimizeStatusGameMessageBox(global::lanneren.Properties.Langs.lang.OptimizeStatusGameMessageBox, phase);
                this.Update_lanneren_Properties_Langs_lang_GameOptimized(global::lanneren.Properties.Langs.lang.GameOptimized, phase);
                this.Update_lanneren_Properties_Langs_lang_ErrorOptimzieGame(global::lanneren.Properties.Langs.lang.ErrorOptimzieGame, phase);
                this.Update_lanneren_Properties_Langs_lang_RestoredBackupFrom(global::lanneren.Properties.Langs.lang.RestoredBackupFrom, phase);
                this.Update_lanneren_Properties_Langs_lang_ComingSoonBadge(global::lanneren.Properties.Langs.lang.ComingSoonBadge, phase);
                this.Update_lanneren_Properties_Langs_lang_ComingSoonInfoGame(global::lanneren.Properties.Langs.lang.ComingSoonInfoGame, phase);
                this.Update_lanneren_Properties_Langs_lang_Recentlyupdatedconfigurations(global::lanneren.Properties.Langs.lang.Recentlyupdatedconfigurations, phase);
                this.Update_lanneren_Properties_Langs_lang_Foundonyourcomputer(global::lanneren.Properties.Langs.lang.Foundonyourcomputer, phase);
                this.Update_lanneren_Properties_Langs_lang_paywall_found_games_subtitle(global::lanneren.Properties.Langs.lang.paywall_found_games_subtitle, phase);
                this.Update_lanneren_Properties_Langs_lang_GamesNotFoundInstalled(global::lanneren.Properties.Langs.lang.GamesNotFoundInstalled, phase);
                this.Update_lanneren_Properties_Langs_lang_NewlyAddedGames(global::lanneren.Properties.Langs.lang.NewlyAddedGames, phase);
                this.Update_lanneren_Properties_Langs_lang_Recentlyperformedoptimizations(global::lanneren.Properties.Langs.lang.Recentlyperformedoptimizations, phase);
                this.Update_lanneren_Properties_Langs_lang_gamelist_5(global::lanneren.Properties.Langs.lang.gamelist_5, phase);
                this.Update_lanneren_Properties_Langs_lang_gamelist_3(global::lanneren.Properties.Langs.lang.gamelist_3, phase);
                this.Update_lanneren_Properties_Langs_lang_gamelist_4(global::lanneren.Properties.Langs.lang.gamelist_4, phase);
                this.Update_lanneren_Properties_Langs_lang_gamelist_1(global::lanneren.Properties.Langs.lang.gamelist_1, phase);
                this.Update_lanneren_Properties_Langs_lang_gamelist_2(global::lanneren.Properties.Langs.lang.gamelist_2, phase);
                this.Update_lanneren_Properties_Langs_lang_Optimize_DownloadingIcons(global::lanneren.Properties.Langs.lang.Optimize_DownloadingIcons, phase);
                this.Update_lanneren_Properties_Langs_lang_RefreshGamesCatalog(global::lanneren.Properties.Langs.lang.RefreshGamesCatalog, phase);
                this.Update_lanneren_Properties_Langs_lang_RefreshGamesCatalogShort(global::lanneren.Properties.Langs.lang.RefreshGamesCatalogShort, phase);
                this.Update_lanneren_Properties_Langs_lang_games_offline_title(global::lanneren.Properties.Langs.lang.games_offline_title, phase);
                this.Update_lanneren_Properties_Langs_lang_games_offline_body(global::lanneren.Properties.Langs.lang.games_offline_body, phase);
                this.Update_lanneren_Properties_Langs_lang_Uplic(global::lanneren.Properties.Langs.lang.Uplic, phase);
                this.Update_lanneren_Properties_Langs_lang_TrialTestBtn(global::lanneren.Properties.Langs.lang.TrialTestBtn, phase);
                this.Update_lanneren_Properties_Langs_lang_NotInBasic(global::lanneren.Properties.Langs.lang.NotInBasic, phase);
            }

            /// <summary>
            /// Reads the value once and uses it for both obj6 and obj290. Both targets therefore
            /// show the same string within a pass, even if the property would return something else
            /// on a second read.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_OptimizeGames(string obj, int phase)
            {
                // The mask (1 << 0) | (1 << 31) is 0x80000001 as an int, so the test passes when
                // bit 0 or bit 31 of phase is set. Traced: phase 1 gives 1 and writes, phase 6
                // gives 0 and skips, and phase int.MinValue gives int.MinValue and writes. Because
                // 1 << 31 lands in the sign bit and the AND can be negative, the check has to be
                // != 0 rather than > 0. Every method below uses this same mask.
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj6, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj290, obj, null);
                }
            }
            /// <summary>
            /// Sets the SwPageLoader Title on both obj16 and obj242 from one string. The Message on
            /// those same two targets comes from GamesSearchingInstalled, so changing either lang
            /// key alters one half of each loader's display.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_App_Loading(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_lanneren_Views_Controls_SwPageLoader_Title(obj16, obj, null);
                    XamlBindingSetters.Set_lanneren_Views_Controls_SwPageLoader_Title(obj242, obj, null);
                }
            }
            /// <summary>
            /// Sets the Message property, not the Title, on obj16 and obj242. Swapping the setter
            /// here with the one in App_Loading would exchange title and message on both loaders.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_GamesSearchingInstalled(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_lanneren_Views_Controls_SwPageLoader_Message(obj16, obj, null);
                    XamlBindingSetters.Set_lanneren_Views_Controls_SwPageLoader_Message(obj242, obj, null);
                }
            }
            /// <summary>
            /// Forwards the string unchanged to obj46's text. No trimming, formatting or null check
            /// is applied, so whatever the lang property returns is what the control receives.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_mods_unknown_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj46, obj, null);
                }
            }
            /// <summary>
            /// Sets obj47's text, which sits next to obj46 and is written by a separate method. The
            /// two can therefore be gated or retargeted independently.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_mods_unknown_about(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj47, obj, null);
                }
            }
            /// <summary>
            /// Writes obj50's text under the shared phase mask. A phase with only bit 30 set, for
            /// instance 0x40000000, ANDs to zero and leaves the old text in place.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_mods_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj50, obj, null);
                }
            }
            /// <summary>
            /// Same pattern for obj51, paired with obj50 from the previous method. Each gets its
            /// own string key.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_mods_1_about(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj51, obj, null);
                }
            }
            /// <summary>
            /// Uses the ContentControl Content setter rather than TextBlock Text, so the string
            /// becomes obj57's content object. If obj57 were changed to a TextBlock in the markup,
            /// this line would need the Text setter instead.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Install(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj57, obj, null);
                }
            }
            /// <summary>
            /// Writes obj62's text. Like the other single-target methods, it has no effect unless
            /// bit 0 or bit 31 of phase is set.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_citizen_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj62, obj, null);
                }
            }
            /// <summary>
            /// Writes obj65's text from loading_data_1. The value is read fresh on every pass, so a
            /// changed lang property shows up on the next matching Update_ call.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_loading_data_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj65, obj, null);
                }
            }
            /// <summary>
            /// Writes the string into obj68 as content, not as text. This mirrors the Install
            /// method's use of the Content setter.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_clear_cache(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj68, obj, null);
                }
            }
            /// <summary>
            /// Sets obj69's text. The next method fills obj70 from a second key, so the two lines
            /// are localized separately.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_cache_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj69, obj, null);
                }
            }
            /// <summary>
            /// Sets obj70's text from fivem_cache_2. Its gate and setter match the one above.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_fivem_cache_2(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj70, obj, null);
                }
            }
            /// <summary>
            /// Sets obj72's text. game_not_installed_2 goes to obj73, so each line of that pair is
            /// its own key and target.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_game_not_installed_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj72, obj, null);
                }
            }
            /// <summary>
            /// Writes obj73's text under the shared phase test. Its value is independent of obj72.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_game_not_installed_2(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj73, obj, null);
                }
            }
            /// <summary>
            /// Writes obj74's text. It is the only target for the ModList string.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_ModList(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj74, obj, null);
                }
            }
            /// <summary>
            /// Content setter for obj77. It follows the same pattern as the other content-based
            /// targets obj80 and obj81 below.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_BackupModFolder(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj77, obj, null);
                }
            }
            /// <summary>
            /// Places the InstallMod string into obj80 as content. The gate is identical, so a
            /// skipped phase leaves all three mod-folder contents unchanged together.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_InstallMod(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj80, obj, null);
                }
            }
            /// <summary>
            /// Content setter for obj81. It completes the group of three content targets obj77,
            /// obj80 and obj81.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_ShowModFolder(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj81, obj, null);
                }
            }
            /// <summary>
            /// Sets obj83's text from WaitASec. Nothing here ties it to the mod contents above; it
            /// is gated and written on its own.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_WaitASec(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj83, obj, null);
                }
            }
            /// <summary>
            /// Writes the ShowOnDisk string into obj85 through the TextBlock Text setter, not the
            /// Content setter. The text lands in obj85's Text property.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_ShowOnDisk(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj85, obj, null);
                }
            }
            /// <summary>
            /// One read feeds two TextBlock targets, obj92 and obj182. Renaming or removing the
            /// Priority key therefore affects both places at once.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Priority(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj92, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj182, obj, null);
                }
            }
            /// <summary>
            /// Sets obj93's text. It is one string with one target; the property name's spelling is
            /// used exactly as declared.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_PriorirtychangedSuc(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj93, obj, null);
                }
            }
            /// <summary>
            /// Content for obj94 from Normal. With AboveNormal and High below, it fills obj94 to
            /// obj96 in sequence, each from its own key.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Normal(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj94, obj, null);
                }
            }
            /// <summary>
            /// Content for obj95. It is the middle of the three level targets.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_AboveNormal(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj95, obj, null);
                }
            }
            /// <summary>
            /// Content for obj96. It is the last of the three level targets, written under the same
            /// mask.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_High(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj96, obj, null);
                }
            }
            /// <summary>
            /// Sets obj97's text from Current. It is independent of the three contents above.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Current(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj97, obj, null);
                }
            }
            /// <summary>
            /// Puts LODBIAS_ON into obj128 as content. The OFF string goes to obj129 through the
            /// next method, so the two states are labeled by separate keys.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_LODBIAS_ON(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj128, obj, null);
                }
            }
            /// <summary>
            /// Content setter for obj129. It is paired with obj128 from the previous method.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_LODBIAS_OFF(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj129, obj, null);
                }
            }
            /// <summary>
            /// Writes obj130's text. It uses the Text setter, unlike the two content targets just
            /// before it.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_LODNPI_VERSION_2(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj130, obj, null);
                }
            }
            /// <summary>
            /// Sets obj138's text from LodBias_AboveRecommendedWarning. This method writes only the
            /// string; nothing here controls whether obj138 is visible.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_LodBias_AboveRecommendedWarning(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj138, obj, null);
                }
            }
            /// <summary>
            /// Sets obj139's text. It follows the same single-target pattern as obj138.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_LodBias_GpuOffloadInfo(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj139, obj, null);
                }
            }
            /// <summary>
            /// Writes obj140's text from LodBiasMain. The descriptive string follows in obj141.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_LodBiasMain(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj140, obj, null);
                }
            }
            /// <summary>
            /// Sets obj141's text from lod_bias_about under the shared gate.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_lod_bias_about(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj141, obj, null);
                }
            }
            /// <summary>
            /// Sets obj142's text. It is a lone target, unlike the paired install-location methods
            /// that follow.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_InstallPath(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj142, obj, null);
                }
            }
            /// <summary>
            /// Writes obj143's text from ThisGameRequirePath.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_ThisGameRequirePath(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj143, obj, null);
                }
            }
            /// <summary>
            /// Writes the same string to obj144 and obj149. These are the text members of the two
            /// parallel groups that SetPath and ResetPath also fill. Adding a third group would
            /// mean adding a target line to all three methods.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_InstallLocationisnotset(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj144, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj149, obj, null);
                }
            }
            /// <summary>
            /// Content for obj145 and obj150, the second member of each parallel group. A single
            /// read keeps both groups' labels identical.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_SetPath(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj145, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj150, obj, null);
                }
            }
            /// <summary>
            /// Content for obj146 and obj151, the third member of each group. The gate and setter
            /// are the same as in SetPath.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_ResetPath(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj146, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj151, obj, null);
                }
            }
            /// <summary>
            /// Sets obj147's text from SteamInstallPath.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_SteamInstallPath(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj147, obj, null);
                }
            }
            /// <summary>
            /// Sets obj148's text from SteamInstallPathNeed.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_SteamInstallPathNeed(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj148, obj, null);
                }
            }
            /// <summary>
            /// Sends one string to two TextBlocks, obj161 and obj162. Within a matching pass both
            /// show identical text.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_addons_options_start_steamvr_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj161, obj, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj162, obj, null);
                }
            }
            /// <summary>
            /// Uses the Content setter for obj164, so the Choose string becomes that control's
            /// content object.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Choose(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj164, obj, null);
                }
            }
            /// <summary>
            /// Sets obj165's text. The second monitor string goes to obj166 via the next method.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_addons_options_start_monitor_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj165, obj, null);
                }
            }
            /// <summary>
            /// Sets obj166's text from addons_options_start_monitor_2.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_addons_options_start_monitor_2(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj166, obj, null);
                }
            }
            /// <summary>
            /// Writes obj167's text from StartupOptionsNeedsPath under the shared gate.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_StartupOptionsNeedsPath(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj167, obj, null);
                }
            }
            /// <summary>
            /// Sets obj168's text. Its companion string fills obj169 in the next method.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_addons_options_start_1(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj168, obj, null);
                }
            }
            /// <summary>
            /// Writes obj169's text from addons_options_start_2.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_addons_options_start_2(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj169, obj, null);
                }
            }
            /// <summary>
            /// Sets obj170's text from CopyCommandsSucTx. This method only supplies the string;
            /// nothing here controls when obj170 appears.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_CopyCommandsSucTx(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj170, obj, null);
                }
            }
            /// <summary>
            /// Content for obj173 from Copy, written with the ContentControl setter.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Copy(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj173, obj, null);
                }
            }
            /// <summary>
            /// Sets obj174's text from StartupOptions. The longer description is written to obj175
            /// next.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_StartupOptions(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj174, obj, null);
                }
            }
            /// <summary>
            /// Writes obj175's text from startupcommands_about.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_startupcommands_about(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj175, obj, null);
                }
            }
            /// <summary>
            /// Content for obj176 from Optimize. It sits beside obj177, which receives start_game
            /// through the next method.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_Optimize(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj176, obj, null);
                }
            }
            /// <summary>
            /// Content for obj177. It is independent of obj176 except that both share the phase
            /// gate.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_start_game(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj177, obj, null);
                }
            }
            /// <summary>
            /// Sets obj185's text from restore_prev_cfg.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_restore_prev_cfg(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj185, obj, null);
                }
            }
            /// <summary>
            /// Sets obj186's text from BackupFolder. The next method fills obj187 from a different
            /// key.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_BackupFolder(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj186, obj, null);
                }
            }
            /// <summary>
            /// Writes obj187's text from open_backup_folder. Like every method above, it leaves the
            /// control untouched when phase has neither bit 0 nor bit 31 set.
            /// </summary>
            private void Update_lanneren_Properties_Langs_lang_open_backup_folder(string obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj187, obj, null);
                }
            }
        }
    }
}

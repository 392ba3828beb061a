/*
 * Binds the named elements of the OptimizeGamesV markup to fields of this partial class and
 * attaches its event handlers, one element per call. Through the IComponentConnector contract, the
 * XAML loader calls Connect with an integer connection id and the object it has just created for
 * that id. The switch converts the object with CastExtensions.As to the type the field expects,
 * stores it, and for interactive elements subscribes a method of this class to Loaded, Click,
 * SelectionChanged, TextChanged, Toggled, Checked or SizeChanged. A field is assigned only when
 * its own id arrives, and the call ends by setting _contentLoaded whatever the id was.
 */
namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector {
    /// <summary>
    /// Connect()
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void Connect(int connectionId, object target)
    {
        // Each case handles one id and returns through break, so one call touches at most one
        // field and one event. Ids that have no case, such as 1 to 3, 46, 47, 50, 51 or 62, fall
        // through the switch and change nothing. Tracing id 4: the target is converted to
        // lanneren.Core.Compat.DockPanel, stored in Dock_main_panel, and CheckLicenseType_load is
        // added to its Loaded event. Each case pairs a markup id with a member name, so changing
        // either side has to keep the pair consistent.
        switch(connectionId)
        {
        case 4:
            // CheckLicenseType_load is not called here. FrameworkElement raises Loaded later,
            // after the panel has joined the live visual tree. If the panel is removed and added
            // back, Loaded is raised again, so the handler can run more than once over the
            // control's lifetime. The cast to FrameworkElement before += only picks the Loaded
            // event declared on that base type.
            this.Dock_main_panel = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            ((global::Microsoft.UI.Xaml.FrameworkElement)this.Dock_main_panel).Loaded += this.CheckLicenseType_load;
            break;
        case 5:
            // ContentShift holds a transform object rather than a visual element. Code that keeps
            // this reference can move the content it is attached to by changing X and Y, without
            // changing layout. Nothing is subscribed, so the transform does not move during this
            // call.
            this.ContentShift = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
            break;
        case 6:
            this.MAINNAME = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 7:
            // The two license-related panels, NotInLicenseBasic and LicensePro (id 8), are only
            // stored. This call changes neither their Visibility nor their content, so whatever
            // markup sets for them holds until other code uses these fields.
            this.NotInLicenseBasic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 8:
            this.LicensePro = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 9:
            // OfflineGamesBanner, like the other Border fields below, is stored without handlers.
            // Its title and body TextBlocks arrive separately under ids 283 and 284.
            this.OfflineGamesBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 10:
            this.GameList = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 11:
            // Loaded_gamelist is tied to the search grid, not to GameList (id 10). It therefore
            // runs when GamesSearchChrome enters the tree, and runs again if that grid is
            // re-added. Code in that handler that reads GameList depends on id 10 having been
            // connected first, and with these numbers it is.
            this.GamesSearchChrome = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            ((global::Microsoft.UI.Xaml.FrameworkElement)this.GamesSearchChrome).Loaded += this.Loaded_gamelist;
            break;
        case 12:
            this.OptionsOfGameBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 13:
            // MainGridBlur and the two ScrollViewers (ids 14 and 15) are stored without events.
            // DashboardScroll and DetailScroll are separate instances, so each keeps its own
            // scroll offset. Moving between the dashboard and the detail view does not reset
            // either one unless code does so through these fields.
            this.MainGridBlur = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 14:
            this.DashboardScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
            break;
        case 15:
            this.DetailScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
            break;
        case 16:
            // LoadBox is one of two lanneren.Views.Controls.SwPageLoader instances. The other one,
            // loadingInstalled, arrives under id 242. Each id gives a distinct object, so showing
            // or hiding one loader has no effect on the other.
            this.LoadBox = global::WinRT.CastExtensions.As<lanneren.Views.Controls.SwPageLoader>(target);
            break;
        case 17:
            this.OptionsOfGame = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 18:
            // ShowGamesDashboard_click is attached to the back button's Click. ButtonBase raises
            // Click for a pointer press and release and for keyboard activation, so the handler
            // runs for each of these and not only for mouse clicks.
            this.GamesBackBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GamesBackBtn).Click += this.ShowGamesDashboard_click;
            break;
        case 19:
            this.GamingBackground = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 20:
            this.FunctionsCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 21:
            this.FunctionsHeroMirrorHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 22:
            // UpdateHigh_Panel and the func_ prefixed DockPanels from id 23 to id 37 are feature
            // sections of the detail view. Every one is stored as lanneren.Core.Compat.DockPanel
            // with no handler attached. Their contents are wired by their own ids further down,
            // for example id 76 for func_gamemods_modlist.
            this.UpdateHigh_Panel = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 23:
            this.func_startupcommands = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 24:
            this.func_startuptruapp = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 25:
            this.GameData = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 26:
            this.PathNeededSteam = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 27:
            this.PathNeededItems = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 28:
            this.func_lodbias = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 29:
            this.func_minecraft = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 30:
            this.func_priority = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 31:
            this.func_cs2_custom_config = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 32:
            this.func_gamemods = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 33:
            // func_game_not_installed is stored in the same way as the other func_ sections. Any
            // decision about whether it is shown is made outside this method.
            this.func_game_not_installed = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 34:
            this.func_fivem_cache = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 35:
            this.func_mods_loading = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 36:
            this.func_fivem_citizen = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 37:
            this.func_fivem_mods = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 38:
            // ModFivem_cont_main through Mod_list_fivem_unknown (ids 38 to 43) are nested Border
            // and StackPanel containers, each stored separately. The lists are StackPanels, not
            // ListViews, so whatever fills them adds children to these fields directly.
            this.ModFivem_cont_main = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 39:
            this.Inner_cont_mod_fivem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 40:
            this.Fivem_main_mods_cont = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 41:
            this.Mod_list_fivem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 42:
            this.Unknown_text_fivem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 43:
            this.Mod_list_fivem_unknown = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 44:
            // Template_1_unknown and Template_2_unknown are plain Grid fields taken from the
            // markup, not DataTemplate objects. Ids 46 and 47, which sit between them and
            // Template_1 at id 48, have no case and are ignored.
            this.Template_1_unknown = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 45:
            this.Template_2_unknown = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 48:
            // Template_1 and Template_2 (ids 48 and 49) are the second pair of template grids and
            // are stored the same way. Ids 50 and 51 are skipped by the switch.
            this.Template_1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 49:
            this.Template_2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 52:
            this.main_fivem_border = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 53:
            this.InnerBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 54:
            // Ids 54 to 61 make up the citizen section: its containers, the name, about text and
            // image of the entry, and the list of installed entries. Only InstallCitizenSingle, at
            // id 57, gets a handler.
            this.Fivem_main_citizen_cont = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 55:
            this.Fivem_citizen_currently_installed = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 56:
            this.Fivem_citizen_current_to_install_from_list = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 57:
            // InstallCitizenSingle is kept as a field and also gets Fivem_install_citizen_click on
            // Click. Because the reference is kept, code can enable, disable or relabel the button
            // while an install runs.
            this.InstallCitizenSingle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.InstallCitizenSingle).Click += this.Fivem_install_citizen_click;
            break;
        case 58:
            this.Fivem_citizen_name = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 59:
            this.Fivem_citizen_about = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 60:
            this.Fivem_citizen_img = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 61:
            this.Citizen_list_installed = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 63:
            // Choose_Citizen is a lanneren.Views.GameDropList. Its SelectionChanged event is the
            // one GameDropList declares, and Choose_Citizen_SelectionChanged has to match that
            // event's delegate signature. The same pattern applies to ChooseNPIversion,
            // Choose_start_monitor and ChoosePriority.
            this.Choose_Citizen = global::WinRT.CastExtensions.As<lanneren.Views.GameDropList>(target);
            this.Choose_Citizen.SelectionChanged += this.Choose_Citizen_SelectionChanged;
            break;
        case 64:
            this.InnerBorder3 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 66:
            // loadingImage2 (id 66) is a separate Image from loadingImage (id 82), so each can be
            // shown or animated on its own.
            this.loadingImage2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 67:
            this.InnerBorder45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        // The button for id 68 is converted and subscribed to FiveM_Clear_cache_click, but no
        // field keeps it. Code can reach it only as the sender argument of the handler. Ids 84, 94
        // to 96, 99, 173, 237, 244, 248, 252, 262 and 264 follow the same field-less pattern.
        case 68:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.FiveM_Clear_cache_click;
            break;
        case 71:
            this.InnerBorder4 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 75:
            this.loading_anim = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 76:
            // func_gamemods_modlist is the StackPanel inside the func_gamemods section.
            // loading_anim at id 75 sits in the same area as a separate panel.
            this.func_gamemods_modlist = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 77:
            // BackupModFolder is kept as a field as well as getting BackupModFolderClick. Its name
            // differs from the handler only by the Click suffix, so a search for one name will not
            // find the other.
            this.BackupModFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupModFolder).Click += this.BackupModFolderClick;
            break;
        case 78:
            this.func_modsample = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 79:
            this.modtitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 80:
            // installmod_text and installmodreverse_text (id 81) are Buttons, despite the _text
            // suffix. No Click handler is attached to either in this method. Together with
            // func_modsample and modtitle they form a sample mod entry.
            this.installmod_text = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            break;
        case 81:
            this.installmodreverse_text = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            break;
        case 82:
            this.loadingImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 84:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.ShowCs2ConfigOnDisk_Click;
            break;
        case 86:
            // The save indicator has two parts: Cs2SaveStatusIcon, a FontIcon, and Cs2SaveStatus,
            // a TextBlock (id 87). They are separate fields, so a status change has to update both
            // to stay consistent.
            this.Cs2SaveStatusIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
            break;
        case 87:
            this.Cs2SaveStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 88:
            this.CfgPath_CS2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 89:
            this.CS2ConfigScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
            break;
        case 90:
            // CS2_config_file_data is a RichEditBox whose TextChanged runs
            // CS2_config_file_data_TextChanged. The line-number gutter, CS2ConfigLineNumbers, is a
            // separate TextBlock. The scroll container, CS2ConfigScroll, is connected under id 89,
            // just before the editor.
            this.CS2_config_file_data = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RichEditBox>(target);
            this.CS2_config_file_data.TextChanged += this.CS2_config_file_data_TextChanged;
            break;
        case 91:
            this.CS2ConfigLineNumbers = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 93:
            // PriorityChangedText is only stored. The three priority buttons that follow are not
            // kept as fields.
            this.PriorityChangedText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 94:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.Priority_Normal_Click;
            break;
        case 95:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.Priority_AboveNormal_Click;
            break;
        case 96:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.Priority_High_Click;
            break;
        case 98:
            // CurrentPr is the TextBlock next to the button at id 99, whose Click runs
            // GetPr_click. That button is not stored.
            this.CurrentPr = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 99:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.GetPr_click;
            break;
        case 100:
            this.McTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 101:
            this.McIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 102:
            // MinecraftOptimizer, ChooseModBase and OptimizeData (ids 102 to 104) are container
            // StackPanels. The step titles and hints from id 105 onward are separate TextBlocks,
            // each stored for direct text updates.
            this.MinecraftOptimizer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 103:
            this.ChooseModBase = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 104:
            this.OptimizeData = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 105:
            this.McSelectionSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 106:
            // OptimizeBtnClick holds the Button itself, not a handler, despite its name. Its Click
            // runs Minecraft_Optimize_Click. Keeping the reference lets code turn the button off
            // while optimizing.
            this.OptimizeBtnClick = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OptimizeBtnClick).Click += this.Minecraft_Optimize_Click;
            break;
        case 107:
            this.McOptimizeHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 108:
            this.MC_Status = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 109:
            this.McStep2Hint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 110:
            this.McLoaderStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 111:
            // MinecraftModBaseTiles, MinecraftVersionTiles and MinecraftVersionCategoryChips (ids
            // 116 and 117) are lanneren.Core.Compat.WrapPanel instances. They are stored empty of
            // handlers, so any tiles or chips added to them need their own event wiring.
            this.MinecraftModBaseTiles = global::WinRT.CastExtensions.As<lanneren.Core.Compat.WrapPanel>(target);
            break;
        case 112:
            this.McStep2Title = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 113:
            this.McStep1Hint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 114:
            this.McSeriesLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 115:
            this.McVersionLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 116:
            this.MinecraftVersionTiles = global::WinRT.CastExtensions.As<lanneren.Core.Compat.WrapPanel>(target);
            break;
        case 117:
            this.MinecraftVersionCategoryChips = global::WinRT.CastExtensions.As<lanneren.Core.Compat.WrapPanel>(target);
            break;
        case 118:
            // MinecraftVersionSearch_TextChanged runs after each edit of the TextBox. TextBox also
            // raises TextChanged when Text is set from code, so clearing the box programmatically
            // runs the handler too. MinecraftVersionSearchHint (id 119) is a separate TextBlock.
            this.MinecraftVersionSearch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
            this.MinecraftVersionSearch.TextChanged += this.MinecraftVersionSearch_TextChanged;
            break;
        case 119:
            this.MinecraftVersionSearchHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 120:
            this.McStep1Title = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 121:
            // LodBiasAboveRecommendedWarning is stored as a Border with no handler.
            this.LodBiasAboveRecommendedWarning = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 122:
            // Unlike ChooseNPIversion at id 127, ChooseLODBIAS gets no SelectionChanged handler
            // here. lodbias_switch (id 123) also gets no Toggled handler here. Changes to either
            // control cause no callback from this method.
            this.ChooseLODBIAS = global::WinRT.CastExtensions.As<lanneren.Views.GameDropList>(target);
            break;
        case 123:
            this.lodbias_switch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
            break;
        case 124:
            this.LodBiasStatusHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 125:
            this.LodBiasSavedHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 126:
            this.LodBiasNpiLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 127:
            // NPI_Version_Save_Setting runs on each SelectionChanged of ChooseNPIversion. It is
            // the only LOD-bias control wired to save a setting as its value changes.
            this.ChooseNPIversion = global::WinRT.CastExtensions.As<lanneren.Views.GameDropList>(target);
            this.ChooseNPIversion.SelectionChanged += this.NPI_Version_Save_Setting;
            break;
        case 128:
            // LodBiasApplyBtn and LodBiasOffBtn (id 129) each have their own handler,
            // LodBias_On_Click and LodBias_Off_Click. Both buttons are kept as fields, so either
            // can be turned off while the other runs.
            this.LodBiasApplyBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LodBiasApplyBtn).Click += this.LodBias_On_Click;
            break;
        case 129:
            this.LodBiasOffBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LodBiasOffBtn).Click += this.LodBias_Off_Click;
            break;
        case 131:
            this.LodBiasModeTiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 132:
            this.LodBiasModeHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 133:
            // The mode tiles, FPS bars and far and near preview hosts (ids 131 to 137) are
            // StackPanels and TextBlocks. They are stored without events, so content placed into
            // them brings its own wiring.
            this.LodBiasFpsBars = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 134:
            this.LodBiasPreviewFarLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 135:
            this.LodBiasPreviewFarHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 136:
            this.LodBiasPreviewNearLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 137:
            this.LodBiasPreviewNearHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 143:
            // PathNotSet and Right_InstallFolder (id 144) show the install path state. The Steam
            // equivalents arrive as ids 148 and 149.
            this.PathNotSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 144:
            this.Right_InstallFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 145:
            // SetPath_Click is attached here and again to CustomFolderSet at id 204, so two
            // buttons run one handler. Code in it that looks at its sender has to allow for either
            // button.
            this.SetPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SetPath).Click += this.SetPath_Click;
            break;
        case 146:
            // ResetPath_Click is shared the same way with CustomFolderRemove at id 205.
            this.ResetPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ResetPath).Click += this.ResetPath_Click;
            break;
        case 148:
            this.PathNotSet_steam = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 149:
            this.Right_SteamInstallFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 150:
            // The Steam path buttons use their own handlers, SetPathSteam_Click and
            // ResetPathSteam_Click (id 151). They do not share the game path handlers above.
            this.SetPath_steam = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SetPath_steam).Click += this.SetPathSteam_Click;
            break;
        case 151:
            this.ResetPath_steam = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ResetPath_steam).Click += this.ResetPathSteam_Click;
            break;
        case 152:
            // IMGURL, FUNC, PathNeed, PathNeed_Steam and CFG_COUNTER_VER (ids 152 to 156) are
            // TextBlocks stored like the others. Their names are the field names used elsewhere in
            // the class.
            this.IMGURL = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 153:
            this.FUNC = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 154:
            this.PathNeed = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 155:
            this.PathNeed_Steam = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 156:
            this.CFG_COUNTER_VER = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 157:
            // StartupOptionsNeedsPathHint is stored as a Border with no handler.
            this.StartupOptionsNeedsPathHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 158:
            this.Choose_Monitor_cont = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 159:
            this.Close_steamvr_afterstart_cont = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            break;
        case 160:
            // Closing_steam_vr_after_start_click runs on Toggled. ToggleSwitch raises Toggled
            // whenever IsOn changes, including when IsOn is set from code. Restoring a saved value
            // into SteamVR_close therefore runs the handler as well.
            this.SteamVR_close = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
            this.SteamVR_close.Toggled += this.Closing_steam_vr_after_start_click;
            break;
        case 163:
            // Choose_Startup_monitor handles selection changes, and the separate chooseMonitor
            // button at id 164 runs ChooseMonitor_Click. Both belong to the Choose_Monitor_cont
            // grid stored at id 158.
            this.Choose_start_monitor = global::WinRT.CastExtensions.As<lanneren.Views.GameDropList>(target);
            this.Choose_start_monitor.SelectionChanged += this.Choose_Startup_monitor;
            break;
        case 164:
            this.chooseMonitor = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.chooseMonitor).Click += this.ChooseMonitor_Click;
            break;
        case 170:
            // CopyCommandsSUC, StartupCommandsCodeBox and startup_commadns_input_text are stored
            // for the startup-commands box. The copy button at id 173 is wired but not kept.
            this.CopyCommandsSUC = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 171:
            this.StartupCommandsCodeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 172:
            this.startup_commadns_input_text = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 173:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.CopyStartupCommands_Click;
            break;
        case 176:
            // MainOptimizeButton and MainStartButton (id 177) are kept as fields, so their state
            // can be set from code, and they run OptimizeButton_click and Start_Button_click.
            this.MainOptimizeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MainOptimizeButton).Click += this.OptimizeButton_click;
            break;
        case 177:
            this.MainStartButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MainStartButton).Click += this.Start_Button_click;
            break;
        case 178:
            // RemoveConfigFiles, BackupFolder_new (id 179) and BackupConfig_new (id 180) each have
            // a distinct handler. They are labelled by ActionResetLabel, ActionBackupLabel and
            // ActionRestoreLabel further down.
            this.RemoveConfigFiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RemoveConfigFiles).Click += this.RemoveConfigFiles_Click;
            break;
        case 179:
            this.BackupFolder_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupFolder_new).Click += this.BackupFolderBtn_Click;
            break;
        case 180:
            this.BackupConfig_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupConfig_new).Click += this.BackupConfigBtn_Click;
            break;
        case 181:
            this.ChoosePriority_con = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 182:
            this.PriorityFieldLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 183:
            // SelectionChange_Priority runs when ChoosePriority's selection changes. Its container
            // ChoosePriority_con and label PriorityFieldLabel arrive as ids 181 and 182.
            this.ChoosePriority = global::WinRT.CastExtensions.As<lanneren.Views.GameDropList>(target);
            this.ChoosePriority.SelectionChanged += this.SelectionChange_Priority;
            break;
        case 184:
            // Ids 185, 187 and 189, which sit between these labels, have no case and are ignored.
            this.ActionRestoreLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 186:
            this.ActionBackupLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 188:
            this.ActionResetLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 190:
            // ToolTipText is stored as a TextBlock with no handler.
            this.ToolTipText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 191:
            // Ids 191 to 223 belong to the detail hero area: mirror and banner fills, badges, the
            // path bar and its labels, status chip and text, and the name and image fields. Only
            // the buttons among them get Click handlers.
            this.FunctionsMirrorFill = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 192:
            this.SteamHeroBannerFill = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 193:
            this.GamingBackgroundFrontImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 194:
            this.ComingSoonBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 195:
            this.BetaBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 196:
            this.HeroGameIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 197:
            this.HeroStatusChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 198:
            this.GamePathBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 199:
            this.GamePathLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 200:
            this.InstalledName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 201:
            this.StartCommandLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 202:
            this.StartCommandText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 203:
            // OpenFolder runs OpenFolder_Click. It is the only folder button in this block with a
            // handler of its own.
            this.OpenFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OpenFolder).Click += this.OpenFolder_Click;
            break;
        case 204:
            this.CustomFolderSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CustomFolderSet).Click += this.SetPath_Click;
            break;
        case 205:
            this.CustomFolderRemove = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CustomFolderRemove).Click += this.ResetPath_Click;
            break;
        case 206:
            this.FolderResetLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 207:
            this.FolderSetLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 208:
            this.FolderOpenLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 209:
            this.InstallFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 210:
            this.InstallPathSourceHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 211:
            this.HeroStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 212:
            this.GAMEID = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 213:
            this.Right_name = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 214:
            this.OptimizeUpdateDate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 215:
            this.FunctionFlagChips = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 216:
            this.OptimizeStatusGameMessageBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 217:
            this.GameOptimized = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 218:
            // GameOptimized, ErrorOptimzieGame and RestoredBackupFrom (ids 217 to 219) are
            // separate TextBlocks, so outcome messages are switched by updating each one rather
            // than one shared text.
            this.ErrorOptimzieGame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 219:
            this.RestoredBackupFrom = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 220:
            this.GAMEEXE = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 221:
            this.GAMEFUNCS = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 222:
            this.Right_image = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 223:
            this.BetaBannerText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 226:
            // The dashboard docks (ids 226 to 233) are stored without handlers. Each list inside
            // them arrives under its own later id.
            this.Dashboard_games = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 227:
            this.ListOfGamesBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 228:
            this.DashboardHomeHost = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 229:
            this.GamesSuggestionTab = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 230:
            this.LastDoneOptimizationsDockPanel = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 231:
            this.NewlyAddedGamesDock = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 232:
            this.GamesFoundOnPC = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 233:
            this.LastUpdatedConfigs = global::WinRT.CastExtensions.As<lanneren.Core.Compat.DockPanel>(target);
            break;
        case 235:
            // LastUpdatedConfigsList is a ListView. The button at id 237 is connected separately
            // with its own handler.
            this.LastUpdatedConfigsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
            break;
        // The target for id 237 is first converted to lanneren.Core.CustomButton and then cast to
        // ButtonBase to reach Click. GameLastUpButton_Click is subscribed, and the button is not
        // stored.
        case 237:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<lanneren.Core.CustomButton>(target))).Click += this.GameLastUpButton_Click;
            break;
        case 240:
            // FoundOnPCList, NoFoundGamesText and the loadingInstalled loader (ids 240 to 242) are
            // stored separately. Showing results, the empty text or the loader means setting each
            // field.
            this.FoundOnPCList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
            break;
        case 241:
            this.NoFoundGamesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 242:
            this.loadingInstalled = global::WinRT.CastExtensions.As<lanneren.Views.Controls.SwPageLoader>(target);
            break;
        case 244:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.GameFoundButton_Click;
            break;
        case 246:
            this.NewlyAddedGamesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
            break;
        case 248:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.GameButton_Click;
            break;
        case 250:
            this.LastDoneList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
            break;
        case 252:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.LastDoneGame_Click;
            break;
        case 253:
            // The trial and regular suggestion buttons (id 254) are both kept as fields and run
            // different handlers, ShowSuggestionListTrial_Click and ShowSuggestionList_Click.
            this.ShowSuggestionList_trial = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowSuggestionList_trial).Click += this.ShowSuggestionListTrial_Click;
            break;
        case 254:
            this.ShowSuggestionList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowSuggestionList).Click += this.ShowSuggestionList_Click;
            break;
        case 258:
            // ListOfGames and ListOfGamesRows (id 259) are two separate ListViews, presumably one
            // for each catalog view. CatalogSearchEmpty (id 260) is a separate empty-result
            // TextBlock.
            this.ListOfGames = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
            break;
        case 259:
            this.ListOfGamesRows = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
            break;
        case 260:
            this.CatalogSearchEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 262:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.GameButton_Click;
            break;
        case 264:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.GameButton_Click;
            break;
        case 265:
            this.CatalogSearchTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 266:
            this.GamesViewListSeg = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.GamesViewListSeg).Checked += this.GamesCatalogView_Checked;
            break;
        case 267:
            this.GamesViewTilesSeg = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.GamesViewTilesSeg).Checked += this.GamesCatalogView_Checked;
            break;
        case 268:
            // The icon download progress is split over a panel, a text, a ProgressBar and a
            // spinner Image (ids 268 to 272). Each is stored, so progress updates have to set each
            // one they affect.
            this.IconDownloadProgressPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 269:
            this.Button_dashboard_stackpanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 270:
            this.IconDownloadProgressText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 271:
            this.IconDownloadProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
            break;
        case 272:
            this.IconDownloadSpinner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 274:
            this.BorderTextBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
            break;
        case 275:
            // ShowCatalogBtn runs ShowCatalogBtn_Click, and RefreshGamesCatalogBtn (id 276) runs
            // RefreshGamesCatalog_Click. The refresh icon and spinner arrive as two separate
            // Images, ids 279 and 280.
            this.ShowCatalogBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowCatalogBtn).Click += this.ShowCatalogBtn_Click;
            break;
        case 276:
            this.RefreshGamesCatalogBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RefreshGamesCatalogBtn).Click += this.RefreshGamesCatalog_Click;
            break;
        case 279:
            this.RefreshGamesCatalogIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 280:
            this.RefreshGamesCatalogSpinner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
            break;
        case 281:
            // SearchGame_TextChanged runs after every edit, and also when Text is set from code.
            // SearchGameHint (id 282) is a separate TextBlock.
            this.SearchGame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
            this.SearchGame.TextChanged += this.SearchGame_TextChanged;
            break;
        case 282:
            this.SearchGameHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 283:
            this.OfflineGamesBannerTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 284:
            this.OfflineGamesBannerBody = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
            break;
        case 285:
            // PaywallFoundGames is a lanneren.Views.PaywallFoundGamesPanel instance, stored
            // without events.
            this.PaywallFoundGames = global::WinRT.CastExtensions.As<lanneren.Views.PaywallFoundGamesPanel>(target);
            break;
        case 286:
            this.PaywallHeroGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
            ((global::Microsoft.UI.Xaml.FrameworkElement)this.PaywallHeroGrid).SizeChanged += this.PaywallHero_SizeChanged;
            break;
        case 287:
            this.PaywallHeroActions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
            break;
        case 288:
            this.btnBuy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.btnBuy).Click += this.upgradeLicensce_click;
            break;
        case 289:
            this.test_pro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.test_pro).Click += this.test_pro_click;
            break;
        }
        // This runs after every call, even for ids with no case, so any single Connect call leaves
        // _contentLoaded true. If a conversion or subscription above throws, this line is skipped
        // for that call.
        this._contentLoaded = true;
    }
}
}

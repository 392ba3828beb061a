#pragma warning disable 1591

namespace lanneren.Views
{
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.lannerenVtableClasses.lanneren_Views_OptimizeAppsVWinRTTypeDetails))]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    public sealed partial class OptimizeAppsV : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.IDisposable, global::lanneren.Core.ITrayRestorable, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, global::System.Object target)
        {
            switch(connectionId)
            {
                case 11:
                    {
                        this.Dock_main_panel = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.Dock_main_panel).Loaded += this.CheckLicenseType_load;
                    }
                    break;
                case 12:
                    {
                        this.ContentShift = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
                    }
                    break;
                case 13:
                    {
                        this.lang_letter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 14:
                    {
                        this.MAINNAME = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 15:
                    {
                        this.NotInLicenseBasic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 16:
                    {
                        this.LicensePro = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 17:
                    {
                        this.AppsList = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 18:
                    {
                        this.ListOfGamesBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.ListOfGamesBorder).Loaded += this.Loaded_appslist;
                    }
                    break;
                case 19:
                    {
                        this.OptionsOfGameBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 20:
                    {
                        this.MainGridBlur = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 21:
                    {
                        this.Right_main_scroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 22:
                    {
                        this.LoadBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 23:
                    {
                        this.loadingBOX = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 24:
                    {
                        this.Dashboard_games = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 25:
                    {
                        this.OptionsOfGame = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 26:
                    {
                        this.AppsBackBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppsBackBtn).Click += this.ShowGamesDashboard_click;
                    }
                    break;
                case 27:
                    {
                        this.GamingBackground = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 28:
                    {
                        this.FunctionsCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 29:
                    {
                        this.FunctionsHeroMirrorHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 30:
                    {
                        this.UpdateHigh_Containter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 31:
                    {
                        this.UpdateHigh_Panel = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 32:
                    {
                        this.AppData = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 33:
                    {
                        this.PathNeededItems = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 34:
                    {
                        this.func_config = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 35:
                    {
                        this.func_steam = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 36:
                    {
                        this.func_nvidiacp = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 37:
                    {
                        this.func_amdcp = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 38:
                    {
                        this.func_priority = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 39:
                    {
                        this.func_instruction = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 41:
                    {
                        this.loadinginstruction = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 42:
                    {
                        this.Instruction_List = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 44:
                    {
                        this.PriorityChangedText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 45:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element45).Click += this.Priority_Normal_Click;
                    }
                    break;
                case 46:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element46).Click += this.Priority_AboveNormal_Click;
                    }
                    break;
                case 47:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element47 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element47).Click += this.Priority_High_Click;
                    }
                    break;
                case 49:
                    {
                        this.CurrentPr = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 50:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element50).Click += this.GetPr_click;
                    }
                    break;
                case 51:
                    {
                        this.AmdCpApplyBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AmdCpApplyBtn).Click += this.AmdCp_Apply_Click;
                    }
                    break;
                case 52:
                    {
                        this.AmdCpBackupBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AmdCpBackupBtn).Click += this.AmdCp_Backup_Click;
                    }
                    break;
                case 53:
                    {
                        this.AmdCpRestoreBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AmdCpRestoreBtn).Click += this.AmdCp_Restore_Click;
                    }
                    break;
                case 54:
                    {
                        this.AmdCpRestoreText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 55:
                    {
                        this.AmdCpBackupText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 56:
                    {
                        this.AmdCpAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 57:
                    {
                        this.AmdCpOptions = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.UniformGrid>(target);
                    }
                    break;
                case 58:
                    {
                        this.AmdCpStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 59:
                    {
                        this.AmdCpTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 60:
                    {
                        this.AmdCpBetaChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 61:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element61).Click += this.NvidiaCp_Apply_Click;
                    }
                    break;
                case 62:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element62).Click += this.NvidiaCp_Backup_Click;
                    }
                    break;
                case 63:
                    {
                        this.NvidiaCpRestoreBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NvidiaCpRestoreBtn).Click += this.NvidiaCp_Restore_Click;
                    }
                    break;
                case 66:
                    {
                        this.ChooseNvidiaCpNpiVersion = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                        this.ChooseNvidiaCpNpiVersion.SelectionChanged += this.NvidiaCp_NpiVersion_Changed;
                    }
                    break;
                case 70:
                    {
                        this.NvidiaCpStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 72:
                    {
                        this.NvidiaCp_LlmMode = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                    }
                    break;
                case 73:
                    {
                        this.NvidiaCp_OptPower = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 74:
                    {
                        this.NvidiaCp_OptTex = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 75:
                    {
                        this.NvidiaCp_OptThreaded = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 76:
                    {
                        this.NvidiaCp_OptPreRender = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 77:
                    {
                        this.NvidiaCp_OptVsync = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 78:
                    {
                        this.NvidiaCp_OptLod = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    }
                    break;
                case 79:
                    {
                        this.SteamStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 80:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element80).Click += this.Steam_Recommended_Click;
                    }
                    break;
                case 81:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element81).Click += this.Steam_Apply_Click;
                    }
                    break;
                case 82:
                    {
                        this.Steam_OptDownloads = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                    }
                    break;
                case 83:
                    {
                        this.Steam_OptShader = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                    }
                    break;
                case 84:
                    {
                        this.Steam_OptH264 = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                    }
                    break;
                case 85:
                    {
                        this.Steam_OptGpu = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                    }
                    break;
                case 86:
                    {
                        this.Steam_OptOverlay = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                    }
                    break;
                case 88:
                    {
                        this.BackupFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupFolder).Click += this.BackupFolderBtn_Click;
                    }
                    break;
                case 89:
                    {
                        this.LoadConfig = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LoadConfig).Click += this.OptimizeButton_click;
                    }
                    break;
                case 90:
                    {
                        this.BackupConfig = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupConfig).Click += this.BackupConfigBtn_Click;
                    }
                    break;
                case 92:
                    {
                        this.PathNotSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 93:
                    {
                        this.Right_InstallFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 94:
                    {
                        this.SetPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SetPath).Click += this.SetPath_Click;
                    }
                    break;
                case 95:
                    {
                        this.ResetPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ResetPath).Click += this.ResetPath_Click;
                    }
                    break;
                case 96:
                    {
                        this.Right_name2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 97:
                    {
                        this.MainOptimizeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MainOptimizeButton).Click += this.OptimizeButton_click;
                    }
                    break;
                case 98:
                    {
                        this.MainStartButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MainStartButton).Click += this.StartApp_Button_click;
                    }
                    break;
                case 99:
                    {
                        this.BackupFolder_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupFolder_new).Click += this.BackupFolderBtn_Click;
                    }
                    break;
                case 100:
                    {
                        this.BackupConfig_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackupConfig_new).Click += this.BackupConfigBtn_Click;
                    }
                    break;
                case 101:
                    {
                        this.ChoosePriority_con = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 102:
                    {
                        this.PriorityFieldLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 103:
                    {
                        this.ChoosePriority = global::WinRT.CastExtensions.As<global::lanneren.GameDropList>(target);
                        this.ChoosePriority.SelectionChanged += this.SelectionChange_Priority;
                    }
                    break;
                case 104:
                    {
                        this.ActionRestoreLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 105:
                    {
                        this.ActionBackupLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 106:
                    {
                        this.AppStartToolTipText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 107:
                    {
                        this.FunctionsMirrorFill = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 108:
                    {
                        this.FunctionsMirrorImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 109:
                    {
                        this.GamingBackgroundFront = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 110:
                    {
                        this.GamingBackgroundBack = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 111:
                    {
                        this.HeroAppIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 112:
                    {
                        this.AppPathBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 113:
                    {
                        this.AppPathLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 114:
                    {
                        this.InstalledName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 115:
                    {
                        this.InstallFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 116:
                    {
                        this.StartCommandLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 117:
                    {
                        this.StartCommandText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 118:
                    {
                        this.OpenFolder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OpenFolder).Click += this.OpenFolder_Click;
                    }
                    break;
                case 119:
                    {
                        this.CustomFolderSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CustomFolderSet).Click += this.SetPath_Click;
                    }
                    break;
                case 120:
                    {
                        this.CustomFolderRemove = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CustomFolderRemove).Click += this.ResetPath_Click;
                    }
                    break;
                case 121:
                    {
                        this.FolderResetLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 123:
                    {
                        this.FolderSetLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 125:
                    {
                        this.FolderOpenLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 127:
                    {
                        this.APPID = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 128:
                    {
                        this.Right_name = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 129:
                    {
                        this.APPEXE = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 130:
                    {
                        this.OptimizeUpdateDate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 131:
                    {
                        this.IMGURL = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 132:
                    {
                        this.FUNC = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 133:
                    {
                        this.PathNeed = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 134:
                    {
                        this.OptimizeStatusGameMessageBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 135:
                    {
                        this.GameOptimized = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 136:
                    {
                        this.ErrorOptimzieGame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 137:
                    {
                        this.RestoredBackupFrom = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 138:
                    {
                        this.Right_image = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 139:
                    {
                        this.ComingSoonBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 140:
                    {
                        this.BetaBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 141:
                    {
                        this.BetaBannerText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 144:
                    {
                        this.ListOfAppsBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 145:
                    {
                        this.DashboardHomeHost = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 146:
                    {
                        this.NewlyAddedAppsDock = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 147:
                    {
                        this.GamesFoundOnPC = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 148:
                    {
                        this.AppsSuggestionTab = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 149:
                    {
                        this.ShowSuggestionList_trial = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowSuggestionList_trial).Click += this.ShowSuggestionListTrial_Click;
                    }
                    break;
                case 150:
                    {
                        this.ShowSuggestionList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowSuggestionList).Click += this.ShowSuggestionList_Click;
                    }
                    break;
                case 155:
                    {
                        this.loadingInstalled = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 156:
                    {
                        this.NoFoundAppsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 157:
                    {
                        this.FoundOnPCList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.FoundOnPCList).Loaded += this.AppWrapList_Loaded;
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.FoundOnPCList).SizeChanged += this.AppWrapList_SizeChanged;
                        ((global::Microsoft.UI.Xaml.UIElement)this.FoundOnPCList).PointerWheelChanged += this.FoundOnPCList_PointerWheelChanged;
                    }
                    break;
                case 159:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element159 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element159).Click += this.AppFoundButton_Click;
                    }
                    break;
                case 161:
                    {
                        this.NewlyAddedAppsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.NewlyAddedAppsList).Loaded += this.AppWrapList_Loaded;
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.NewlyAddedAppsList).SizeChanged += this.AppWrapList_SizeChanged;
                        ((global::Microsoft.UI.Xaml.UIElement)this.NewlyAddedAppsList).PointerWheelChanged += this.FoundOnPCList_PointerWheelChanged;
                    }
                    break;
                case 163:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element163 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element163).Click += this.AppButton_Click;
                    }
                    break;
                case 164:
                    {
                        this.AppsMasterCountChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 165:
                    {
                        this.AppsMasterCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 168:
                    {
                        this.CatalogSearchTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 169:
                    {
                        this.ListOfApps = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                        ((global::Microsoft.UI.Xaml.UIElement)this.ListOfApps).PointerWheelChanged += this.FoundOnPCList_PointerWheelChanged;
                    }
                    break;
                case 170:
                    {
                        this.CatalogSearchEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 172:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element172 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element172).Click += this.AppButton_Click;
                    }
                    break;
                case 173:
                    {
                        this.IconDownloadProgressPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 174:
                    {
                        this.Button_dashboard_stackpanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 175:
                    {
                        this.DownloadingLogoHidden = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 176:
                    {
                        this.DownloadingLogo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 177:
                    {
                        this.IconDownloadProgressText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 178:
                    {
                        this.IconDownloadProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                    }
                    break;
                case 179:
                    {
                        this.IconDownloadSpinner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 181:
                    {
                        this.BorderTextBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 182:
                    {
                        this.ShowCatalogBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowCatalogBtn).Click += this.ShowCatalogBtn_Click;
                    }
                    break;
                case 183:
                    {
                        this.RefreshAppsCatalogBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RefreshAppsCatalogBtn).Click += this.RefreshAppsCatalog_Click;
                    }
                    break;
                case 184:
                    {
                        this.RefreshAppsCatalogIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 185:
                    {
                        this.RefreshAppsCatalogSpinner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    }
                    break;
                case 186:
                    {
                        this.SearchGame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                        this.SearchGame.TextChanged += this.SearchGame_TextChanged;
                    }
                    break;
                case 187:
                    {
                        this.SearchGamePlaceholder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 188:
                    {
                        this.PaywallMatchedAppsDock = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.DockPanel>(target);
                    }
                    break;
                case 191:
                    {
                        this.PaywallAppsScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 192:
                    {
                        this.PaywallMatchedAppsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                        ((global::Microsoft.UI.Xaml.UIElement)this.PaywallMatchedAppsList).PointerWheelChanged += this.PaywallAppsList_PointerWheelChanged;
                    }
                    break;
                case 193:
                    {
                        this.PaywallNoFoundAppsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 194:
                    {
                        this.PaywallAppsLoading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 195:
                    {
                        this.PaywallAppsSpinnerRotate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RotateTransform>(target);
                    }
                    break;
                case 196:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element196 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element196).Click += this.PaywallAppButton_Click;
                    }
                    break;
                case 197:
                    {
                        this.PaywallHeroGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.PaywallHeroGrid).SizeChanged += this.PaywallHero_SizeChanged;
                    }
                    break;
                case 198:
                    {
                        this.PaywallHeroActions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 199:
                    {
                        this.btnBuy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.btnBuy).Click += this.upgradeLicensce_click;
                    }
                    break;
                case 200:
                    {
                        this.test_pro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.test_pro).Click += this.test_pro_click;
                    }
                    break;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591

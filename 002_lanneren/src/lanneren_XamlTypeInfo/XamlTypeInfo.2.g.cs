#pragma warning disable 0436
#pragma warning disable 1591

namespace lanneren.lanneren_XamlTypeInfo
{
    using global::System;
    using global::System.Collections;
    using global::System.Runtime.CompilerServices;
    using global::System.Reflection;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Markup;
    
    partial class XamlTypeInfoProvider
    {
        private int LookupTypeIndexByName(string typeName) 
        {
            if (_typeNameTable == null) InitTypeTables();
            for (int i = 0; i < _typeNameTable.Length; i++)
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0) return i;
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type) 
        {
            if (_typeTable == null) InitTypeTables();
            for (int i = 0; i < _typeTable.Length; i++)
                if (type == _typeTable[i]) return i;
            return -1;
        }

        private object Activate_0_XamlControlsResources() => new global::Microsoft.UI.Xaml.Controls.XamlControlsResources();
        private object Activate_11_BoolToVisibilityConverter() => new global::lanneren.Core.BoolToVisibilityConverter();
        private object Activate_12_StringPathToImageSourceConverter() => new global::lanneren.Core.StringPathToImageSourceConverter();
        private object Activate_14_LangExtension() => new global::lanneren.Core.LangExtension();
        private object Activate_16_ImgExtension() => new global::lanneren.Core.ImgExtension();
        private object Activate_19_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Models.Alert>();
        private object Activate_20_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Models.Alert>();
        private object Activate_21_Alert() => new global::lanneren.Models.Alert();
        private object Activate_27_LicenseAccept() => new global::lanneren.Engine.Windows.LicenseAccept();
        private object Activate_28_LoginTrialWarnDialog() => new global::lanneren.Engine.Windows.LoginTrialWarnDialog();
        private object Activate_29_ProgressBar() => new global::Microsoft.UI.Xaml.Controls.ProgressBar();
        private object Activate_32_ProgressRing() => new global::Microsoft.UI.Xaml.Controls.ProgressRing();
        private object Activate_36_LoginWindow() => new global::lanneren.Engine.Windows.LoginWindow();
        private object Activate_37_DockPanel() => new global::lanneren.Core.Compat.DockPanel();
        private object Activate_42_TrialExpiredWindow() => new global::lanneren.Engine.Windows.TrialExpiredWindow();
        private object Activate_43_WrapPanel() => new global::lanneren.Core.Compat.WrapPanel();
        private object Activate_46_BiosResetGuide() => new global::lanneren.Views.BiosResetGuide();
        private object Activate_52_GConfigBackupRestoreResult() => new global::lanneren.Engine.Windows.GConfigBackupRestoreResult();
        private object Activate_54_GConfigRemoveConfirmResult() => new global::lanneren.Engine.Windows.GConfigRemoveConfirmResult();
        private object Activate_55_InstallProgressWindow() => new global::lanneren.Engine.Windows.InstallProgressWindow();
        private object Activate_56_MinimizeMask() => new global::lanneren.Engine.Windows.MinimizeMask();
        private object Activate_60_GConfigFolderPickResult() => new global::lanneren.Services.GConfigFolderPickResult();
        private object Activate_61_OptimizeMessageWindow() => new global::lanneren.Engine.Windows.OptimizeMessageWindow();
        private object Activate_62_OptimizeWindowProgress() => new global::lanneren.Engine.Windows.OptimizeWindowProgress();
        private object Activate_63_RamCleanProgressWindow() => new global::lanneren.Engine.Windows.RamCleanProgressWindow();
        private object Activate_64_RemoveProgressWindow() => new global::lanneren.Engine.Windows.RemoveProgressWindow();
        private object Activate_65_RadialGradientBrush() => new global::Microsoft.UI.Xaml.Media.RadialGradientBrush();
        private object Activate_74_TempCleanProgressWindow() => new global::lanneren.Engine.Windows.TempCleanProgressWindow();
        private object Activate_75_TestWindow() => new global::lanneren.Engine.Windows.TestWindow();
        private object Activate_76_StartupDebugConfirmWindow() => new global::lanneren.Engine.Windows.StartupDebugConfirmWindow();
        private object Activate_79_StartupDebugWindow() => new global::lanneren.Engine.Windows.StartupDebugWindow();
        private object Activate_84_FriendsListWindow() => new global::lanneren.Engine.Windows.FriendsListWindow();
        private object Activate_86_GamesSuggestions() => new global::lanneren.Engine.Windows.GamesSuggestions();
        private object Activate_87_MinecraftInstallWindow() => new global::lanneren.Engine.Windows.MinecraftInstallWindow();
        private object Activate_89_MobileCamViewWindow() => new global::lanneren.Engine.Windows.MobileCamViewWindow();
        private object Activate_91_MobileFilesWindow() => new global::lanneren.Engine.Windows.MobileFilesWindow();
        private object Activate_92_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Engine.Windows.MobileFileRow>();
        private object Activate_93_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Engine.Windows.MobileFileRow>();
        private object Activate_94_MobileFileRow() => new global::lanneren.Engine.Windows.MobileFileRow();
        private object Activate_97_StringToVisibilityInverseConverter() => new global::lanneren.Core.StringToVisibilityInverseConverter();
        private object Activate_98_MacroFlatRowTemplateSelector() => new global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector();
        private object Activate_101_MobileMacrosWindow() => new global::lanneren.Engine.Windows.MobileMacrosWindow();
        private object Activate_102_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Engine.Windows.MobileMacroRow>();
        private object Activate_103_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Engine.Windows.MobileMacroRow>();
        private object Activate_104_MobileMacroRow() => new global::lanneren.Engine.Windows.MobileMacroRow();
        private object Activate_108_MobilePhoneViewWindow() => new global::lanneren.Engine.Windows.MobilePhoneViewWindow();
        private object Activate_110_InputLayoutWindow() => new global::lanneren.Engine.Windows.InputLayoutWindow();
        private object Activate_111_OverlayHudWindow() => new global::lanneren.Engine.Windows.OverlayHudWindow();
        private object Activate_113_NumberBox() => new global::Microsoft.UI.Xaml.Controls.NumberBox();
        private object Activate_121_OverlayHudStyleCard() => new global::lanneren.Views.OverlayHudStyleCard();
        private object Activate_122_OverlayXhExtraCard() => new global::lanneren.Views.OverlayXhExtraCard();
        private object Activate_123_Expander() => new global::Microsoft.UI.Xaml.Controls.Expander();
        private object Activate_127_OverlayBrowserRow() => new global::lanneren.Views.OverlayBrowserRow();
        private object Activate_128_OverlayIgnoreListView() => new global::lanneren.Views.OverlayIgnoreListView();
        private object Activate_129_FpsDetectListView() => new global::lanneren.Views.FpsDetectListView();
        private object Activate_130_OverlayOcCard() => new global::lanneren.Views.OverlayOcCard();
        private object Activate_132_SeekSuspendWindow() => new global::lanneren.Engine.Windows.SeekSuspendWindow();
        private object Activate_136_AffinityExcludesWindow() => new global::lanneren.Engine.Windows.AffinityExcludesWindow();
        private object Activate_137_CustomDetectListPro() => new global::lanneren.Engine.Windows.CustomDetectListPro();
        private object Activate_138_ExcludesListPRO() => new global::lanneren.Engine.Windows.ExcludesListPRO();
        private object Activate_142_KillRelaunchEntry() => new global::lanneren.Engine.KillRelaunchEntry();
        private object Activate_143_OptimizerProCriticalButton() => new global::lanneren.Engine.Windows.OptimizerProCriticalButton();
        private object Activate_144_ProHardwareRecommendedWizard() => new global::lanneren.Engine.Windows.ProHardwareRecommendedWizard();
        private object Activate_145_ProProcessListWindow() => new global::lanneren.Engine.Windows.ProProcessListWindow();
        private object Activate_147_ProProfilesWindow() => new global::lanneren.Engine.Windows.ProProfilesWindow();
        private object Activate_148_SuspendListEdity() => new global::lanneren.Engine.Windows.SuspendListEdity();
        private object Activate_150_SettingsShareDialog() => new global::lanneren.Engine.Windows.SettingsShareDialog();
        private object Activate_152_DnsManualWindow() => new global::lanneren.Engine.Windows.DnsManualWindow();
        private object Activate_153_DnsBestRowBackgroundConverter() => new global::lanneren.Core.DnsBestRowBackgroundConverter();
        private object Activate_154_DnsPingWindow() => new global::lanneren.Engine.Windows.DnsPingWindow();
        private object Activate_155_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Models.DnsPingResult>();
        private object Activate_156_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Models.DnsPingResult>();
        private object Activate_157_DnsPingResult() => new global::lanneren.Models.DnsPingResult();
        private object Activate_162_ProcessKillerWindow() => new global::lanneren.Engine.Windows.ProcessKillerWindow();
        private object Activate_164_SystemFixProgressWindow() => new global::lanneren.Engine.Windows.SystemFixProgressWindow();
        private object Activate_165_SystemOptimizeAllQuiz() => new global::lanneren.Engine.Windows.SystemOptimizeAllQuiz();
        private object Activate_166_SystemOptimizeQuizAnswers() => new global::lanneren.Engine.SystemOptimizeQuizAnswers();
        private object Activate_168_AppUninstallerWindow() => new global::lanneren.Engine.Windows.AppUninstallerWindow();
        private object Activate_169_CrashLogPaywallWindow() => new global::lanneren.Engine.Windows.CrashLogPaywallWindow();
        private object Activate_170_CrashLogWindow() => new global::lanneren.Engine.Windows.CrashLogWindow();
        private object Activate_171_DiskUsageWindow() => new global::lanneren.Engine.Windows.DiskUsageWindow();
        private object Activate_172_UninstallPaywallWindow() => new global::lanneren.Engine.Windows.UninstallPaywallWindow();
        private object Activate_174_ZonesWindow() => new global::lanneren.Engine.Windows.ZonesWindow();
        private object Activate_175_BenchTrayToast() => new global::lanneren.Engine.Windows.BenchTrayToast();
        private object Activate_176_KillRelaunchAskToast() => new global::lanneren.Engine.Windows.KillRelaunchAskToast();
        private object Activate_177_MobileFileTrayToast() => new global::lanneren.Engine.Windows.MobileFileTrayToast();
        private object Activate_178_MobileShotTrayToast() => new global::lanneren.Engine.Windows.MobileShotTrayToast();
        private object Activate_179_OptimizeTrayProgressToast() => new global::lanneren.Engine.Windows.OptimizeTrayProgressToast();
        private object Activate_180_ProSessionStatsToast() => new global::lanneren.Engine.Windows.ProSessionStatsToast();
        private object Activate_181_RamCleanTrayToast() => new global::lanneren.Engine.Windows.RamCleanTrayToast();
        private object Activate_182_TrayContextMenuWindow() => new global::lanneren.Engine.Windows.TrayContextMenuWindow();
        private object Activate_183_StringToVisibilityConverter() => new global::lanneren.Core.StringToVisibilityConverter();
        private object Activate_184_TrayFlatRowTemplateSelector() => new global::lanneren.Engine.Windows.TrayFlatRowTemplateSelector();
        private object Activate_185_TraySettingsWindow() => new global::lanneren.Engine.Windows.TraySettingsWindow();
        private object Activate_186_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Models.ITrayItem>();
        private object Activate_187_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Models.ITrayItem>();
        private object Activate_189_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Engine.Windows.TrayFlatRow>();
        private object Activate_190_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Engine.Windows.TrayFlatRow>();
        private object Activate_192_TrayGroup() => new global::lanneren.Models.TrayGroup();
        private object Activate_195_TrayShortcut() => new global::lanneren.Models.TrayShortcut();
        private object Activate_196_TrayDelay() => new global::lanneren.Models.TrayDelay();
        private object Activate_198_InverseBooleanToVisibilityConverter() => new global::lanneren.Core.InverseBooleanToVisibilityConverter();
        private object Activate_199_Tray_EditGroupWindow() => new global::lanneren.Engine.Windows.Tray_EditGroupWindow();
        private object Activate_200_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Models.TrayShortcut>();
        private object Activate_201_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Models.TrayShortcut>();
        private object Activate_203_TrayGroupWindowPlacement() => new global::lanneren.Models.TrayGroupWindowPlacement();
        private object Activate_204_Tray_EditShortcutWindow() => new global::lanneren.Engine.Windows.Tray_EditShortcutWindow();
        private object Activate_208_Tray_SelectAppWindow() => new global::lanneren.Engine.Windows.Tray_SelectAppWindow();
        private object Activate_209_InstalledAppInfo() => new global::lanneren.Models.InstalledAppInfo();
        private object Activate_210_UpdateAvailableToast() => new global::lanneren.Engine.Windows.UpdateAvailableToast();
        private object Activate_211_UpdateWindow() => new global::lanneren.Engine.Windows.UpdateWindow();
        private object Activate_212_AppShell() => new global::lanneren.Shell.AppShell();
        private object Activate_215_TaskbarIcon() => new global::H.NotifyIcon.TaskbarIcon();
        private object Activate_217_TrayIcon() => new global::H.NotifyIcon.Core.TrayIcon();
        private object Activate_225_MainWindow() => new global::lanneren.MainWindow();
        private object Activate_227_ThemeCustomPalette() => new global::lanneren.Services.ThemeCustomPalette();
        private object Activate_229_AcrylicBrush() => new global::CommunityToolkit.WinUI.Media.AcrylicBrush();
        private object Activate_233_NotificationsBell() => new global::lanneren.Views.NotificationsBell();
        private object Activate_239_ImageSourceToImageBrushConverter() => new global::lanneren.Core.ImageSourceToImageBrushConverter();
        private object Activate_240_GameCoverCornerLogo() => new global::lanneren.Views.Controls.GameCoverCornerLogo();
        private object Activate_241_CustomButton() => new global::lanneren.Core.CustomButton();
        private object Activate_248_AboutApp() => new global::lanneren.Views.AboutApp();
        private object Activate_250_SensorTreeRow() => new global::lanneren.Views.SensorTreeRow();
        private object Activate_251_HardwareMonitorNode() => new global::lanneren.Views.HardwareMonitorNode();
        private object Activate_252_UniformGrid() => new global::lanneren.Core.Compat.UniformGrid();
        private object Activate_253_SparklineChartControl() => new global::lanneren.Views.Controls.SparklineChartControl();
        private object Activate_258_AboutV() => new global::lanneren.Views.AboutV();
        private object Activate_259_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.RamSlotDisplay>();
        private object Activate_260_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Views.RamSlotDisplay>();
        private object Activate_261_RamSlotDisplay() => new global::lanneren.Views.RamSlotDisplay();
        private object Activate_262_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.HardwareMonitorNode>();
        private object Activate_263_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Views.HardwareMonitorNode>();
        private object Activate_265_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.HardwareInfoGroup>();
        private object Activate_266_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Views.HardwareInfoGroup>();
        private object Activate_267_HardwareInfoGroup() => new global::lanneren.Views.HardwareInfoGroup();
        private object Activate_268_ObservableCollection() => new global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.HardwareInfoRow>();
        private object Activate_269_Collection() => new global::System.Collections.ObjectModel.Collection<global::lanneren.Views.HardwareInfoRow>();
        private object Activate_270_HardwareInfoRow() => new global::lanneren.Views.HardwareInfoRow();
        private object Activate_271_AccountV() => new global::lanneren.Views.AccountV();
        private object Activate_272_BenchmarkView() => new global::lanneren.Views.BenchmarkView();
        private object Activate_273_ConfiguratorView() => new global::lanneren.Views.ConfiguratorView();
        private object Activate_274_ProHwMismatchBanner() => new global::lanneren.Views.Controls.ProHwMismatchBanner();
        private object Activate_275_SwPageLoader() => new global::lanneren.Views.Controls.SwPageLoader();
        private object Activate_276_MonitorsView() => new global::lanneren.Views.MonitorsView();
        private object Activate_277_FpsView() => new global::lanneren.Views.FpsView();
        private object Activate_278_FriendsView() => new global::lanneren.Views.FriendsView();
        private object Activate_280_ImageIcon() => new global::Microsoft.UI.Xaml.Controls.ImageIcon();
        private object Activate_282_HomeView() => new global::lanneren.Views.HomeView();
        private object Activate_283_ToolsView() => new global::lanneren.Views.ToolsView();
        private object Activate_284_MobileFilesPane() => new global::lanneren.Views.MobileFilesPane();
        private object Activate_285_MobileApp() => new global::lanneren.Views.MobileApp();
        private object Activate_287_GameDropList() => new global::lanneren.Views.GameDropList();
        private object Activate_288_OptimizeAppsV() => new global::lanneren.Views.OptimizeAppsV();
        private object Activate_289_OptimizeBasicV() => new global::lanneren.Views.OptimizeBasicV();
        private object Activate_290_BiosTuneGuideView() => new global::lanneren.Views.BiosTuneGuideView();
        private object Activate_291_BiosTuneHelpView() => new global::lanneren.Views.BiosTuneHelpView();
        private object Activate_292_BiosTuneHistoryView() => new global::lanneren.Views.BiosTuneHistoryView();
        private object Activate_293_BiosTuneSettingsView() => new global::lanneren.Views.BiosTuneSettingsView();
        private object Activate_294_BiosTunePanel() => new global::lanneren.Views.BiosTunePanel();
        private object Activate_295_OptimizeBiosV() => new global::lanneren.Views.OptimizeBiosV();
        private object Activate_296_PaywallFoundGamesPanel() => new global::lanneren.Views.PaywallFoundGamesPanel();
        private object Activate_297_OptimizeGamesV() => new global::lanneren.Views.OptimizeGamesV();
        private object Activate_298_OptimizeGpuV() => new global::lanneren.Views.OptimizeGpuV();
        private object Activate_300_ProSessionPanel() => new global::lanneren.Views.Optimize.Pro.Session.ProSessionPanel();
        private object Activate_301_PaywallOptionsPreviewPanel() => new global::lanneren.Views.PaywallOptionsPreviewPanel();
        private object Activate_302_OptimizeProV() => new global::lanneren.Views.OptimizeProV();
        private object Activate_303_AutoHeightUniformGrid() => new global::lanneren.Core.AutoHeightUniformGrid();
        private object Activate_304_OptimizeSystem() => new global::lanneren.Views.OptimizeSystem();
        private object Activate_305_OverlayBrowserCard() => new global::lanneren.Views.OverlayBrowserCard();
        private object Activate_306_OverlayFriendsCard() => new global::lanneren.Views.OverlayFriendsCard();
        private object Activate_307_OverlayInputCard() => new global::lanneren.Views.OverlayInputCard();
        private object Activate_308_OverlayManualProCard() => new global::lanneren.Views.OverlayManualProCard();
        private object Activate_309_OverlayMixerCard() => new global::lanneren.Views.OverlayMixerCard();
        private object Activate_310_OverlayMusicCard() => new global::lanneren.Views.OverlayMusicCard();
        private object Activate_311_OverlayPinsCard() => new global::lanneren.Views.OverlayPinsCard();
        private object Activate_312_OverlayThermalCard() => new global::lanneren.Views.OverlayThermalCard();
        private object Activate_313_OverlayView() => new global::lanneren.Views.OverlayView();
        private object Activate_314_SensCalcCard() => new global::lanneren.Views.SensCalcCard();
        private object Activate_315_RequestsView() => new global::lanneren.Views.RequestsView();
        private object Activate_316_SettingsV() => new global::lanneren.Views.SettingsV();
        private object Activate_317_SupportV() => new global::lanneren.Views.SupportV();
        private object Activate_318_TreeViewNode() => new global::Microsoft.UI.Xaml.Controls.TreeViewNode();

        private void StaticInitializer_0_XamlControlsResources() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle); }
        private void StaticInitializer_4_UiCursor() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.UiCursor).TypeHandle); }
        private void StaticInitializer_7_HintToolTip() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.HintToolTip).TypeHandle); }
        private void StaticInitializer_9_AppWindowBase() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.Compat.AppWindowBase).TypeHandle); }
        private void StaticInitializer_11_BoolToVisibilityConverter() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.BoolToVisibilityConverter).TypeHandle); }
        private void StaticInitializer_12_StringPathToImageSourceConverter() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.StringPathToImageSourceConverter).TypeHandle); }
        private void StaticInitializer_13_TextBlockAttach() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.TextBlockAttach).TypeHandle); }
        private void StaticInitializer_14_LangExtension() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.LangExtension).TypeHandle); }
        private void StaticInitializer_16_ImgExtension() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.ImgExtension).TypeHandle); }
        private void StaticInitializer_18_Alerts() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.Alerts).TypeHandle); }
        private void StaticInitializer_19_ObservableCollection() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Models.Alert>).TypeHandle); }
        private void StaticInitializer_20_Collection() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::lanneren.Models.Alert>).TypeHandle); }
        private void StaticInitializer_21_Alert() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Models.Alert).TypeHandle); }
        private void StaticInitializer_22_DateTime() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.DateTime).TypeHandle); }
        private void StaticInitializer_23_ValueType() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle); }
        private void StaticInitializer_25_FreeUser_Alert() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.FreeUser_Alert).TypeHandle); }
        private void StaticInitializer_26_EulaChangedWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.EulaChangedWindow).TypeHandle); }
        private void StaticInitializer_27_LicenseAccept() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.LicenseAccept).TypeHandle); }
        private void StaticInitializer_28_LoginTrialWarnDialog() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.LoginTrialWarnDialog).TypeHandle); }
        private void StaticInitializer_29_ProgressBar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle); }
        private void StaticInitializer_31_ProgressBarTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle); }
        private void StaticInitializer_32_ProgressRing() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle); }
        private void StaticInitializer_35_ProgressRingTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle); }
        private void StaticInitializer_36_LoginWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.LoginWindow).TypeHandle); }
        private void StaticInitializer_37_DockPanel() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.Compat.DockPanel).TypeHandle); }
        private void StaticInitializer_39_Dock() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.Compat.Dock).TypeHandle); }
        private void StaticInitializer_40_Enum() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle); }
        private void StaticInitializer_42_TrialExpiredWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.TrialExpiredWindow).TypeHandle); }
        private void StaticInitializer_43_WrapPanel() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Core.Compat.WrapPanel).TypeHandle); }
        private void StaticInitializer_45_TrialUpsellPromptWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.TrialUpsellPromptWindow).TypeHandle); }
        private void StaticInitializer_46_BiosResetGuide() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Views.BiosResetGuide).TypeHandle); }
        private void StaticInitializer_48_BiosResetWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.BiosResetWindow).TypeHandle); }
        private void StaticInitializer_49_BiosTuneQuestionsWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.BiosTuneQuestionsWindow).TypeHandle); }
        private void StaticInitializer_50_CrashReportWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.CrashReportWindow).TypeHandle); }
        private void StaticInitializer_51_GConfigBackupRestoreWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.GConfigBackupRestoreWindow).TypeHandle); }
        private void StaticInitializer_52_GConfigBackupRestoreResult() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.GConfigBackupRestoreResult).TypeHandle); }
        private void StaticInitializer_53_GConfigRemoveConfirmWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.GConfigRemoveConfirmWindow).TypeHandle); }
        private void StaticInitializer_54_GConfigRemoveConfirmResult() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.GConfigRemoveConfirmResult).TypeHandle); }
        private void StaticInitializer_55_InstallProgressWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.InstallProgressWindow).TypeHandle); }
        private void StaticInitializer_56_MinimizeMask() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.MinimizeMask).TypeHandle); }
        private void StaticInitializer_57_OptimizeConfirmWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.OptimizeConfirmWindow).TypeHandle); }
        private void StaticInitializer_58_OptimizePromptChoice() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.OptimizePromptChoice).TypeHandle); }
        private void StaticInitializer_59_OptimizeFolderPickWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.OptimizeFolderPickWindow).TypeHandle); }
        private void StaticInitializer_60_GConfigFolderPickResult() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Services.GConfigFolderPickResult).TypeHandle); }
        private void StaticInitializer_61_OptimizeMessageWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.OptimizeMessageWindow).TypeHandle); }
        private void StaticInitializer_62_OptimizeWindowProgress() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.OptimizeWindowProgress).TypeHandle); }
        private void StaticInitializer_63_RamCleanProgressWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.RamCleanProgressWindow).TypeHandle); }
        private void StaticInitializer_64_RemoveProgressWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lanneren.Engine.Windows.RemoveProgressWindow).TypeHandle); }
        private void StaticInitializer_65_RadialGradientBrush() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.RadialGradientBrush).TypeHandle); }
    }
}

#pragma warning restore 1591

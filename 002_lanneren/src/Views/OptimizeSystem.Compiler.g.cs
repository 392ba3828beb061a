// WinUI XAML compiler output of the first commit (x:Name fields of OptimizeSystem.xaml, _contentLoaded and the
// x:Bind Bindings field), moved here from OptimizeSystem.xaml.cs. It stays out of the build: the XAML compiler
// (off Windows stubs/XamlCompiler) declares these members itself from OptimizeSystem.xaml.
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace lanneren.Views;

public sealed partial class OptimizeSystem
{
    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel sys_content_root;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TranslateTransform ContentShift;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel NotInLicenseBasic;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel LicensePro;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Grid OptimizeSystemMain;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Grid RemoveAppsUnn;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel Stacklog;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBox LogBox;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock RemovedAppsUn;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Button RemoveAppsBTN;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Grid SysOptStickyHeader;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private AutoHeightUniformGrid OptSysBasicGrid;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private AutoHeightUniformGrid OptSysLookGrid;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private AutoHeightUniformGrid OptSysGameGrid;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private AutoHeightUniformGrid OptSysRegGrid;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeVbs;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Vbs;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeUsbSuspend;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_UsbSuspend;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeTransferInternet;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_TransferInternet;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch FastStartup;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_FastStartup;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch AutomaticDriversFinder;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Drivers;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch LowerRamUsage;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_LowerRam;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch WindowsUpdate;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_WindowsUpdate;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border DispIgpuCard;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border DispDgpuCard;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border DispWindowedCard;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch DispWindowedSwitch;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border DispNew4;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch DispDgpuSwitch;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border DispNew3;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock DispIgpuDesc;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border DispNew2;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeHags;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Hags;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel MouseExtrasPanel;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ComboBox MouseCurveCombo;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_MousePrecision;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox MousePrecisionCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock MouseSpeedValue;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Slider MouseSpeedSlider;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeMouse;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_MouseOptimize;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeGameDVR;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_GameDVR;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeGameMode;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_GameMode;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border StartRecCard;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel ExplorerExtrasPanel;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_ExplorerAltTab;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox ExplorerAltTabCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_ExplorerQuickAccess;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox ExplorerQuickAccessCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_ExplorerFullPath;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox ExplorerFullPathCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_ExplorerCompact;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox ExplorerCompactCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeExplorer;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_ExplorerOptimize;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeKeyboard;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_KeyboardOptimize;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeStartRec;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Image StartRecInfo;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock StartRecDescText;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_StartRec;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock StartRecTitleText;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border SysNewStartRec;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeMenuDelay;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Image MenuDelayInfo;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock MenuDelayDescText;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_MenuDelay;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock MenuDelayTitleText;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border SysNewMenuDelay;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch UserInterface;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_UserInterface;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeDeliveryOpt;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_DeliveryOpt;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeSearchHighlights;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_SearchHighlights;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeCopilotButton;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_CopilotButton;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeWidgets;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Widgets;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch OptimizeRecall;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock RecallTitleText;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Recall;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch FixPrivacySettings;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Privacy;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel TelemetryExtrasPanel;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_TelemetryTasks;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox TelemetryTasksCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_TelemetryHosts;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox TelemetryHostsCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_TelemetryPolicy;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox TelemetryPolicyCheck;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ToggleSwitch BlockTelemetryandSomeAdds;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock Rec_Telemetry;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border SysRecSummaryChip;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private RadioButton SysCatNav_Privacy;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private RadioButton SysCatNav_Game;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private RadioButton SysCatNav_Windows;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private RadioButton SysCatNav_Look;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Ellipse SysNewLook;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock SysOptTopicTitle;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock SysOptTopicHint;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private FontIcon SysRecSummaryIcon;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock SysRecSummaryText;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border BlurContainer_loading;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Grid loading_anim;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Image loadingImage;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Grid RestorePoint_grid;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Button Restore_point_settings;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Button Create_Restore_point;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private ProgressBar RestoreProgressBar;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Button MainOptimizeButton;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox AutoHealAfterWindowsCheckBox;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private CheckBox CreateRestorePointOnOptimizeCheckBox;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Border HwAdviceChip;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock HwAdviceSummary;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private PaywallOptionsPreviewPanel PaywallOptionsPreview;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Grid PaywallHeroGrid;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private StackPanel PaywallHeroActions;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Button btnBuy;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private Button test_pro;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private TextBlock MAINNAME;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private bool _contentLoaded;

    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    private IOptimizeSystem_Bindings Bindings;
}

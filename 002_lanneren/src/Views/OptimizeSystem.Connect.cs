using LibreHardwareMonitor.Hardware;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using WinRT;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.Resources;
using lanneren.Services;
using System.Diagnostics.Eventing.Reader;
using Microsoft.UI.Xaml.Documents;
using Microsoft.Win32.TaskScheduler;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.Popups;
using lanneren.Core;
using Windows.System;
using System.Net.Http;
using Windows.Media.Protection.PlayReady;
using Newtonsoft.Json;
using System.Management.Automation;
using static System.Net.WebRequestMethods;
using Windows.System.Power;


namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 2:
                    this.sys_content_root = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.sys_content_root).Loaded += this.CheckLicenseType_load;
                    break;
                case 3:
                    this.ContentShift = target.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>();
                    break;
                case 4:
                    this.NotInLicenseBasic = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 5:
                    this.LicensePro = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.LicensePro).SizeChanged += this.LicensePro_SizeChanged;
                    break;
                case 6:
                    this.OptimizeSystemMain = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 7:
                    this.RemoveAppsUnn = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 8:
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element8 = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                        ((global::Microsoft.UI.Xaml.FrameworkElement)element8).Loaded += this.UpdateView_loaded;
                    }
                    break;
                case 9:
                    this.Stacklog = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 10:
                    this.LogBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    break;
                case 11:
                    this.RemovedAppsUn = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 12:
                    this.RemoveAppsBTN = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RemoveAppsBTN).Click += this.Remove_Unnecessary_apps_Click;
                    break;
                case 15:
                    this.SysOptStickyHeader = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 16:
                    this.OptSysBasicGrid = target.As<global::lanneren.Core.AutoHeightUniformGrid>();
                    break;
                case 17:
                    this.OptSysLookGrid = target.As<global::lanneren.Core.AutoHeightUniformGrid>();
                    break;
                case 18:
                    this.OptSysGameGrid = target.As<global::lanneren.Core.AutoHeightUniformGrid>();
                    break;
                case 19:
                    this.OptSysRegGrid = target.As<global::lanneren.Core.AutoHeightUniformGrid>();
                    break;
                case 20:
                    this.OptimizeVbs = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeVbs.Toggled += this.OptimizeVbs_Click;
                    break;
                case 23:
                    this.Rec_Vbs = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 26:
                    this.OptimizeUsbSuspend = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeUsbSuspend.Toggled += this.OptimizeUsbSuspend_Click;
                    break;
                case 29:
                    this.Rec_UsbSuspend = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 32:
                    this.OptimizeTransferInternet = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeTransferInternet.Toggled += this.OptimizeTransferInternet_Click;
                    break;
                case 35:
                    this.Rec_TransferInternet = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 38:
                    this.FastStartup = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.FastStartup.Toggled += this.FastStartup_Click;
                    break;
                case 41:
                    this.Rec_FastStartup = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 44:
                    this.AutomaticDriversFinder = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.AutomaticDriversFinder.Toggled += this.AutomaticDriversFinder_Click;
                    break;
                case 47:
                    this.Rec_Drivers = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 50:
                    this.LowerRamUsage = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.LowerRamUsage.Toggled += this.LowerRamUsage_Click;
                    break;
                case 53:
                    this.Rec_LowerRam = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 56:
                    this.WindowsUpdate = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.WindowsUpdate.Toggled += this.WindowsUpdate_Click;
                    break;
                case 59:
                    this.Rec_WindowsUpdate = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 62:
                    this.DispIgpuCard = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.DispIgpuCard).PointerEntered += this.DispCard_PointerEntered;
                    break;
                case 63:
                    this.DispDgpuCard = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.DispDgpuCard).PointerEntered += this.DispCard_PointerEntered;
                    break;
                case 64:
                    this.DispWindowedCard = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.DispWindowedCard).PointerEntered += this.DispCard_PointerEntered;
                    break;
                case 65:
                    this.DispWindowedSwitch = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.DispWindowedSwitch.Toggled += this.DispWindowedSwitch_Toggled;
                    break;
                case 66:
                    this.DispNew4 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 68:
                    this.DispDgpuSwitch = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.DispDgpuSwitch.Toggled += this.DispDgpuSwitch_Toggled;
                    break;
                case 69:
                    this.DispNew3 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 71:
                    this.DispIgpuDesc = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 72:
                    this.DispNew2 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 74:
                    this.OptimizeHags = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeHags.Toggled += this.OptimizeHags_Click;
                    break;
                case 77:
                    this.Rec_Hags = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 80:
                    this.MouseExtrasPanel = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 82:
                    this.MouseCurveCombo = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.MouseCurveCombo).SelectionChanged += this.MouseCurveCombo_SelectionChanged;
                    break;
                case 83:
                    this.Rec_MousePrecision = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 84:
                    this.MousePrecisionCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MousePrecisionCheck).Click += this.MousePrecisionCheck_Click;
                    break;
                case 85:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element85 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element85).Tapped += this.MousePrecisionLabel_Click;
                    }
                    break;
                case 87:
                    this.MouseSpeedValue = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 88:
                    this.MouseSpeedSlider = target.As<global::Microsoft.UI.Xaml.Controls.Slider>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.MouseSpeedSlider).ValueChanged += this.MouseSpeedSlider_ValueChanged;
                    break;
                case 94:
                    this.OptimizeMouse = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeMouse.Toggled += this.OptimizeMouse_Click;
                    break;
                case 97:
                    this.Rec_MouseOptimize = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 100:
                    this.OptimizeGameDVR = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeGameDVR.Toggled += this.OptimizeGameDVR_Click;
                    break;
                case 103:
                    this.Rec_GameDVR = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 106:
                    this.OptimizeGameMode = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeGameMode.Toggled += this.OptimizeGameMode_Click;
                    break;
                case 109:
                    this.Rec_GameMode = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 112:
                    this.StartRecCard = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 113:
                    this.ExplorerExtrasPanel = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 114:
                    this.Rec_ExplorerAltTab = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 115:
                    this.ExplorerAltTabCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExplorerAltTabCheck).Click += this.ExplorerExtra_Click;
                    break;
                case 116:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element116 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element116).Tapped += this.ExplorerAltTabLabel_Click;
                    }
                    break;
                case 117:
                    this.Rec_ExplorerQuickAccess = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 118:
                    this.ExplorerQuickAccessCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExplorerQuickAccessCheck).Click += this.ExplorerExtra_Click;
                    break;
                case 119:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element119 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element119).Tapped += this.ExplorerQuickAccessLabel_Click;
                    }
                    break;
                case 120:
                    this.Rec_ExplorerFullPath = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 121:
                    this.ExplorerFullPathCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExplorerFullPathCheck).Click += this.ExplorerExtra_Click;
                    break;
                case 122:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element122 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element122).Tapped += this.ExplorerFullPathLabel_Click;
                    }
                    break;
                case 123:
                    this.Rec_ExplorerCompact = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 124:
                    this.ExplorerCompactCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExplorerCompactCheck).Click += this.ExplorerExtra_Click;
                    break;
                case 125:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element125 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element125).Tapped += this.ExplorerCompactLabel_Click;
                    }
                    break;
                case 126:
                    this.OptimizeExplorer = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeExplorer.Toggled += this.OptimizeExplorer_Click;
                    break;
                case 129:
                    this.Rec_ExplorerOptimize = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 132:
                    this.OptimizeKeyboard = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeKeyboard.Toggled += this.OptimizeKeyboard_Click;
                    break;
                case 135:
                    this.Rec_KeyboardOptimize = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 138:
                    this.OptimizeStartRec = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeStartRec.Toggled += this.OptimizeStartRec_Click;
                    break;
                case 139:
                    this.StartRecInfo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 140:
                    this.StartRecDescText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 141:
                    this.Rec_StartRec = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 142:
                    this.StartRecTitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 143:
                    this.SysNewStartRec = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 145:
                    this.OptimizeMenuDelay = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeMenuDelay.Toggled += this.OptimizeMenuDelay_Click;
                    break;
                case 146:
                    this.MenuDelayInfo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 147:
                    this.MenuDelayDescText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 148:
                    this.Rec_MenuDelay = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 149:
                    this.MenuDelayTitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 150:
                    this.SysNewMenuDelay = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 152:
                    this.UserInterface = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.UserInterface.Toggled += this.UserInterface_Click;
                    break;
                case 155:
                    this.Rec_UserInterface = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 158:
                    this.OptimizeDeliveryOpt = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeDeliveryOpt.Toggled += this.OptimizeDeliveryOpt_Click;
                    break;
                case 161:
                    this.Rec_DeliveryOpt = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 164:
                    this.OptimizeSearchHighlights = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeSearchHighlights.Toggled += this.OptimizeSearchHighlights_Click;
                    break;
                case 167:
                    this.Rec_SearchHighlights = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 170:
                    this.OptimizeCopilotButton = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeCopilotButton.Toggled += this.OptimizeCopilotButton_Click;
                    break;
                case 173:
                    this.Rec_CopilotButton = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 176:
                    this.OptimizeWidgets = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeWidgets.Toggled += this.OptimizeWidgets_Click;
                    break;
                case 179:
                    this.Rec_Widgets = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 182:
                    this.OptimizeRecall = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.OptimizeRecall.Toggled += this.OptimizeRecall_Click;
                    break;
                case 183:
                    this.RecallTitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 185:
                    this.Rec_Recall = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 188:
                    this.FixPrivacySettings = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.FixPrivacySettings.Toggled += this.FixPrivacySettings_Click;
                    break;
                case 191:
                    this.Rec_Privacy = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 194:
                    this.TelemetryExtrasPanel = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 195:
                    this.Rec_TelemetryTasks = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 196:
                    this.TelemetryTasksCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TelemetryTasksCheck).Click += this.TelemetryExtra_Click;
                    break;
                case 197:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element197 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element197).Tapped += this.TelemetryTasksLabel_Click;
                    }
                    break;
                case 198:
                    this.Rec_TelemetryHosts = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 199:
                    this.TelemetryHostsCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TelemetryHostsCheck).Click += this.TelemetryExtra_Click;
                    break;
                case 200:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element200 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element200).Tapped += this.TelemetryHostsLabel_Click;
                    }
                    break;
                case 201:
                    this.Rec_TelemetryPolicy = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 202:
                    this.TelemetryPolicyCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TelemetryPolicyCheck).Click += this.TelemetryExtra_Click;
                    break;
                case 203:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element203 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element203).Tapped += this.TelemetryPolicyLabel_Click;
                    }
                    break;
                case 204:
                    this.BlockTelemetryandSomeAdds = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.BlockTelemetryandSomeAdds.Toggled += this.BlockTelemetryandSomeAdds_Click;
                    break;
                case 207:
                    this.Rec_Telemetry = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 210:
                    this.SysRecSummaryChip = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 211:
                    this.SysCatNav_Privacy = target.As<global::Microsoft.UI.Xaml.Controls.RadioButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SysCatNav_Privacy).Checked += this.SysCategoryNav_Checked;
                    break;
                case 212:
                    this.SysCatNav_Game = target.As<global::Microsoft.UI.Xaml.Controls.RadioButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SysCatNav_Game).Checked += this.SysCategoryNav_Checked;
                    break;
                case 213:
                    this.SysCatNav_Windows = target.As<global::Microsoft.UI.Xaml.Controls.RadioButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SysCatNav_Windows).Checked += this.SysCategoryNav_Checked;
                    break;
                case 214:
                    this.SysCatNav_Look = target.As<global::Microsoft.UI.Xaml.Controls.RadioButton>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SysCatNav_Look).Checked += this.SysCategoryNav_Checked;
                    break;
                case 215:
                    this.SysNewLook = target.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>();
                    break;
                case 216:
                    this.SysOptTopicTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 217:
                    this.SysOptTopicHint = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 218:
                    this.SysRecSummaryIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                    break;
                case 219:
                    this.SysRecSummaryText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 220:
                    this.BlurContainer_loading = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 221:
                    this.loading_anim = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 222:
                    this.loadingImage = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 223:
                    this.RestorePoint_grid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 224:
                    this.Restore_point_settings = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.Restore_point_settings).Click += this.RestorePoint_open_settings;
                    break;
                case 225:
                    this.Create_Restore_point = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.Create_Restore_point).Click += this.RestorePoint_create;
                    break;
                case 226:
                    this.RestoreProgressBar = target.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>();
                    break;
                case 230:
                    this.MainOptimizeButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MainOptimizeButton).Click += this.OptimizeButton_click;
                    break;
                case 231:
                    this.AutoHealAfterWindowsCheckBox = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AutoHealAfterWindowsCheckBox).Click += this.AutoHealAfterWindows_Click;
                    break;
                case 232:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element232 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element232).Tapped += this.AutoHealAfterWindowsLabel_Click;
                    }
                    break;
                case 233:
                    this.CreateRestorePointOnOptimizeCheckBox = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
                    break;
                case 234:
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element234 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        ((global::Microsoft.UI.Xaml.UIElement)element234).Tapped += this.CreateRestorePointLabel_Click;
                    }
                    break;
                case 237:
                    this.HwAdviceChip = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 238:
                    this.HwAdviceSummary = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 239:
                    this.PaywallOptionsPreview = target.As<global::lanneren.Views.PaywallOptionsPreviewPanel>();
                    break;
                case 240:
                    this.PaywallHeroGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.PaywallHeroGrid).SizeChanged += this.PaywallHero_SizeChanged;
                    break;
                case 241:
                    this.PaywallHeroActions = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 242:
                    this.btnBuy = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.btnBuy).Click += this.upgradeLicensce_click;
                    break;
                case 243:
                    this.test_pro = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.test_pro).Click += this.test_pro_click;
                    break;
                case 244:
                    this.MAINNAME = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
            }
            this._contentLoaded = true;
        }
    }
}

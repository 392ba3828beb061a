using System;
using System.Runtime.CompilerServices;
using WinRT;

#pragma warning disable 612, 618
#nullable enable
namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : 
        global::Microsoft.UI.Xaml.Controls.UserControl, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class OptimizeSystem_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IOptimizeSystem_Bindings
        {
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_LowerRam(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj52, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_LowerRam(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj54, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Ram(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj55, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_WindowsUpdate(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj57, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_WindowsUpdate(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj58, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_WindowsUpdate(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj60, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Update(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj61, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_GameMode(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj67, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj111, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Hags(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj70, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj73, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj79, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_HagsOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj75, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_HagsOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj76, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_HagsOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj78, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_curve(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj81, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_precision(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj85, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_speed(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj86, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_curve_Windows(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj89, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_curve_Raw(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj90, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_curve_WindowsLinear(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj91, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_curve_LowDpi(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj92, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_mouse_curve_HighDpi(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj93, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_MouseOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj95, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_MouseOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj96, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_MouseOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj98, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Mouse(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj99, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeGameDVR(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj101, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_GameDVR(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj102, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_GameDVR(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj104, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_GameDvr(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj105, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeGameMode(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj107, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_GameMode(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj108, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_GameMode(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj110, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_explorer_alttab(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj116, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_explorer_quickaccess(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj119, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_explorer_fullpath(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj122, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_explorer_compact(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj125, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_ExplorerOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj127, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_ExplorerOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj128, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_ExplorerOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj130, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Explorer(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj131, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_KeyboardOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj133, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_KeyboardOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj134, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_KeyboardOptimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj136, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Keyboard(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj137, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_StartMenu(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj144, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_MenuDelay(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj151, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_UserInterface(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj153, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_UserInterface(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj154, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_UserInterface(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj156, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Ui(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj157, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeDeliveryOpt(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj159, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_DeliveryOpt(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj160, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_DeliveryOpt(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj162, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_DeliveryOpt(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj163, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeSearchHighlights(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj165, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_SearchHighlights(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj166, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_SearchHighlights(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj168, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_SearchHighlights(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj169, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeCopilotButton(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj171, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_CopilotButton(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj172, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_CopilotButton(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj174, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_CopilotButton(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj175, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeWidgets(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj177, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_Widgets(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj178, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_Widgets(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj180, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Widgets(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj181, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_OptimizeRecall(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj183, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_Recall(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj184, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_Recall(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj186, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Recall(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj187, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_FixPrivacySettings(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj189, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_Privacy(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj190, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_Privacy(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj192, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Privacy(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj193, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_BlockTelemetryandSomeAdds(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj205, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_desc_Telemetry(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj206, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_sysopt_tip_Telemetry(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj208, obj, null);
                }
            }
            private void Update_lanneren_Core_Compat_SysOptIconData_Telemetry(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_PathIcon_Data(obj209, (global::Microsoft.UI.Xaml.Media.Geometry)(Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Geometry), obj)), null );
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Restore_point_3(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj224, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Restore_point_4(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj225, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Restore_point_5(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj227, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Restore_point_1(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj228, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Restore_point_2(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj229, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Optimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj230, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_system_opti_autoheal(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj232, obj, null);
                }
            }
            private void Update_lanneren_Properties_Langs_lang_Create_restore_point_on_optimize(global::System.String obj, int phase)
            {
                if ( (phase & (NOT_PHASED | 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj234, obj, null);
                }
            }
        }
    }
}

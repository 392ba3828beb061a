/*
 * Binds the control's markup elements to its code. The loader passes each connection id together
 * with the element it marks, and the matching case stores that element in a field, attaches event
 * handlers to it, or does both. The ids have gaps because only the listed ids need a field or a
 * handler; any other id matches no case and changes nothing. Some elements share one handler, such
 * as the three lock overlays and the five category buttons, so those handlers must tell their
 * elements apart by sender.
 */
namespace lanneren.Views
{
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.lannerenVtableClasses.lanneren_Views_PaywallOptionsPreviewPanelWinRTTypeDetails))]
    public partial class OptimizeProV : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Runs once per connection id while the markup loads, with target being the element that
        /// id marks. Each case casts target with As to the element's declared type, so changing an
        /// element's type or id in the markup needs the matching case changed too. Handlers are
        /// added with +=, so a second call with the same id would attach every handler of that case
        /// a second time.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            // There is no default branch. An id not listed here skips the switch and only reaches
            // the _contentLoaded assignment at the end.
            switch(connectionId)
            {
            // Id 1 is cast to UserControl, and only its Loaded event is wired, to
            // CheckLicenseType_load; no field keeps it. The cast to FrameworkElement is there
            // because Loaded is declared on that class.
            case 1:
                {
                    ((global::Microsoft.UI.Xaml.FrameworkElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.UserControl>(target)).Loaded += this.CheckLicenseType_load;
                }
                break;
            case 12:
                // Stores the element only; no event is wired here, so pro_content_root is used
                // only from code that reads the field.
                this.pro_content_root = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 13:
                // This target is a TranslateTransform, not a control. It has no events wired here
                // and is kept only as the field ContentShift.
                this.ContentShift = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
                break;
            case 14:
                // NotInLicenseBasic and LicensePro (next case) are plain StackPanel references
                // with no handlers.
                this.NotInLicenseBasic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 15:
                this.LicensePro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 16:
                // ProHero is stored as a Border, and OptimizeOptions and OptimizeCoreControl below
                // are stored as Grids; none of them gets a handler.
                this.ProHero = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 17:
                this.OptimizeOptions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 18:
                this.OptimizeCoreControl = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 19:
                // ProLockContent_Cores is the content Border, and the overlay Button in the next
                // case is a separate element with its own id.
                this.ProLockContent_Cores = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 20:
                // The field is assigned before the handler is attached. ProLockOverlay_Click is
                // also the handler for ProLockOverlay_System (id 117) and ProLockOverlay_Basic (id
                // 147), so it serves all three overlays.
                this.ProLockOverlay_Cores = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProLockOverlay_Cores).Click += this.ProLockOverlay_Click;
                break;
            case 21:
                // CpuCorePanelHost gets two handlers. Loaded runs CPU_Cores_loaded, and
                // SizeChanged runs CpuCorePanelHost_SizeChanged each time the panel's size
                // changes. Both events are declared on FrameworkElement, which is why that cast is
                // used.
                this.CpuCorePanelHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.CpuCorePanelHost).Loaded += this.CPU_Cores_loaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.CpuCorePanelHost).SizeChanged += this.CpuCorePanelHost_SizeChanged;
                break;
            case 36:
                // BackgroundCpuPanel and GameCpuPanel (id 38) use the WrapPanel type from
                // lanneren.Core.Compat. The As target must be that exact type, not another panel
                // of the same name.
                this.BackgroundCpuPanel = global::WinRT.CastExtensions.As<lanneren.Core.Compat.WrapPanel>(target);
                break;
            case 38:
                this.GameCpuPanel = global::WinRT.CastExtensions.As<lanneren.Core.Compat.WrapPanel>(target);
                break;
            case 40:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.OpenAffinityExclusionEditor_Click;
                break;
            case 41:
                // ProCoreDetailsBtn is both stored and wired twice: Loaded runs
                // ProCoreDetails_Loaded and Click runs ProCoreDetails_Click.
                this.ProCoreDetailsBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.ProCoreDetailsBtn).Loaded += this.ProCoreDetails_Loaded;
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProCoreDetailsBtn).Click += this.ProCoreDetails_Click;
                break;
            case 42:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.OpenAffinity_Recommended_Click;
                break;
            case 45:
                // ProCoreDetailsText and ProCoreDetailsChevron (id 46) are kept only as fields,
                // with no handlers.
                this.ProCoreDetailsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 46:
                this.ProCoreDetailsChevron = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 49:
                // The target is cast to the ProHwMismatchBanner control from
                // lanneren.Views.Controls, so the markup element must be of that type.
                this.ProHwMismatchBannerHost = global::WinRT.CastExtensions.As<global::lanneren.Views.Controls.ProHwMismatchBanner>(target);
                break;
            case 50:
                // ProCategoriesContent is a Grid, and the five ProCat_ panels below (ids 51 to 55)
                // are StackPanels stored without handlers.
                this.ProCategoriesContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 51:
                // The five ProCat_ panels line up by name with the five ProCatNav_ radio buttons
                // (ids 160 to 164), which all share ProCategoryNav_Checked.
                this.ProCat_Basic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 52:
                this.ProCat_Notify = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 53:
                this.ProCat_System = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 54:
                this.ProCat_Lists = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 55:
                this.ProCat_Beta = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 56:
                // ToggleSwitch declares Toggled itself, so no cast to a base class is needed,
                // unlike the Click and SelectionChanged cases.
                this.CpuMinState_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.CpuMinState_pro_new.Toggled += this.CpuMinState_pro_Click;
                break;
            case 57:
                // MmcssGames_OptionsPanel is only stored. The combo box and toggle that follow it
                // are wired separately.
                this.MmcssGames_OptionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 58:
                // SelectionChanged is declared on Selector, hence the cast. The Selector base
                // raises it when code sets SelectedIndex or SelectedItem as well as when the user
                // picks an item.
                this.ComboMmcssLevel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ComboMmcssLevel).SelectionChanged += this.ComboMmcssLevel_SelectionChanged;
                break;
            case 59:
                // MmcssGames_pro_new Toggled runs MmcssGames_pro_Click; the handler name differs
                // from the field name.
                this.MmcssGames_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.MmcssGames_pro_new.Toggled += this.MmcssGames_pro_Click;
                break;
            case 61:
                // HwBadge_Mmcss is the first of the HwBadge_ Borders (ids 61, 114, 125, 129, 136).
                // All of them are stored without handlers.
                this.HwBadge_Mmcss = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 63:
                this.GamePriority_OptionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 65:
                // ComboGamePriorityLevel has its own SelectionChanged handler, separate from
                // ComboMmcssLevel's.
                this.ComboGamePriorityLevel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ComboGamePriorityLevel).SelectionChanged += this.ComboGamePriorityLevel_SelectionChanged;
                break;
            case 66:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.GamePriorityExcludes_Click;
                break;
            case 67:
                this.GamePriority_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.GamePriority_pro_new.Toggled += this.GamePriority_pro_Click;
                break;
            case 70:
                this.FocusAssist_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.FocusAssist_pro_new.Toggled += this.FocusAssist_pro_Click;
                break;
            case 73:
                // ProLists_Yours and ProLists_Sw (id 74) are StackPanels that pair by name with
                // the ProListsTab_ radio buttons at ids 106 and 107.
                this.ProLists_Yours = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 74:
                this.ProLists_Sw = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 75:
                // Each list from here on has an edit Button wired by Click and, for most lists, a
                // ToggleSwitch wired by Toggled under a separate id.
                this.ApiRamSkipList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ApiRamSkipList_EditBtn).Click += this.ApiRamSkipList_Edit_Click;
                break;
            case 78:
                this.ApiExcludeList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ApiExcludeList_EditBtn).Click += this.ApiExcludeList_Edit_Click;
                break;
            case 79:
                this.ApiExcludeList_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ApiExcludeList_new.Toggled += this.ApiExcludeList_OFFON_CLICK;
                break;
            case 82:
                this.ApiKillList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ApiKillList_EditBtn).Click += this.ApiKillList_Edit_Click;
                break;
            case 83:
                this.ApiKillList_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ApiKillList_new.Toggled += this.ApiKillList_OFFON_CLICK;
                break;
            case 86:
                this.ApiSuspendList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ApiSuspendList_EditBtn).Click += this.ApiSuspendList_Edit_Click;
                break;
            case 87:
                this.ApiSuspendList_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ApiSuspendList_new.Toggled += this.ApiSuspendList_OFFON_CLICK;
                break;
            case 90:
                this.ExcludesList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExcludesList_EditBtn).Click += this.AddExcludes_Click;
                break;
            case 91:
                this.ExcludesLIST_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ExcludesLIST_new.Toggled += this.ExcludesLIST_OFFON_CLICK;
                break;
            case 94:
                this.CustomDetectList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CustomDetectList_EditBtn).Click += this.AddCustomNotFullScreen_Click;
                break;
            case 95:
                this.CustomNoFullscreenList_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.CustomNoFullscreenList_new.Toggled += this.CustomNoFullscreenList_OFFON_CLICK;
                break;
            case 98:
                // KillList_Extras is only stored. The kill-list edit button and the two toggles
                // that follow have their own ids.
                this.KillList_Extras = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 99:
                this.KillList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.KillList_EditBtn).Click += this.AddKill_Click;
                break;
            case 100:
                // KillRelaunchAskToast_new and KillProcessLIST_new (id 101) are separate switches
                // with separate handlers.
                this.KillRelaunchAskToast_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.KillRelaunchAskToast_new.Toggled += this.KillRelaunchAskToast_Click;
                break;
            case 101:
                this.KillProcessLIST_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.KillProcessLIST_new.Toggled += this.KillProcessLIST_OFFON_CLICK;
                break;
            case 102:
                this.SuspendList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SuspendList_EditBtn).Click += this.AddSuspend_Click;
                break;
            case 103:
                this.SuspendProcessLIST_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.SuspendProcessLIST_new.Toggled += this.SuspendProcessLIST_OFFON_CLICK;
                break;
            case 106:
                this.ProListsTab_Yours = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProListsTab_Yours).Checked += this.ProListsTab_Checked;
                break;
            case 107:
                this.ProListsTab_Sw = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProListsTab_Sw).Checked += this.ProListsTab_Checked;
                break;
            case 108:
                this.StandbyPurge_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.StandbyPurge_pro_new.Toggled += this.StandbyPurge_pro_Click;
                break;
            case 109:
                // RamCleanSkipList_Panel holds no handler; its edit button and link button follow
                // under ids 110 and 111.
                this.RamCleanSkipList_Panel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 110:
                this.RamCleanSkipList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RamCleanSkipList_EditBtn).Click += this.RamCleanSkipList_Edit_Click;
                break;
            case 111:
                // HyperlinkButton derives from ButtonBase, so its Click is wired through the same
                // cast as the plain buttons.
                this.RamCleanCatalogLinkBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RamCleanCatalogLinkBtn).Click += this.RamCleanCatalogLink_Click;
                break;
            case 112:
                // Ram_ussage_background_new Toggled runs Ram_ussage_background_click.
                this.Ram_ussage_background_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.Ram_ussage_background_new.Toggled += this.Ram_ussage_background_click;
                break;
            case 114:
                this.HwBadge_Ram = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 116:
                this.ProLockContent_System = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 117:
                // This is the second lock overlay sharing ProLockOverlay_Click;
                // ProLockContent_System, stored just above, is a StackPanel rather than a Border.
                this.ProLockOverlay_System = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProLockOverlay_System).Click += this.ProLockOverlay_Click;
                break;
            case 118:
                // BtnExplorer_exe_mask_new_stackpanel is stored as a Border, whatever its name
                // suggests, so the cast needs a Border in the markup.
                this.BtnExplorer_exe_mask_new_stackpanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 119:
                this.KernelTimerSkipList_EditBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.KernelTimerSkipList_EditBtn).Click += this.KernelTimerSkipList_Edit_Click;
                break;
            case 120:
                // The KernelTimer skip list has both an edit button (id 119) and this switch, each
                // with its own handler.
                this.KernelTimer_SkipList_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.KernelTimer_SkipList_new.Toggled += this.KernelTimer_SkipList_Click;
                break;
            case 123:
                this.KernelTimer_High_Freq = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.KernelTimer_High_Freq.Toggled += this.KernelTimer_High_Freq_Click;
                break;
            case 125:
                this.HwBadge_Kernel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 127:
                // Afinity_pro_new Toggled runs Afinity_pro_Click.
                this.Afinity_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.Afinity_pro_new.Toggled += this.Afinity_pro_Click;
                break;
            case 129:
                this.HwBadge_Affinity = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 131:
                // BtnExplorer_exe_mask_new and BtnExplorer_exe_new (id 134) are two switches with
                // two different handlers.
                this.BtnExplorer_exe_mask_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.BtnExplorer_exe_mask_new.Toggled += this.BtnExplorer_exe_mask_Click;
                break;
            case 134:
                this.BtnExplorer_exe_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.BtnExplorer_exe_new.Toggled += this.BtnExplorer_exe_Click;
                break;
            case 136:
                this.HwBadge_Explorer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 138:
                this.BtnProSessionStatsToast_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.BtnProSessionStatsToast_new.Toggled += this.BtnProSessionStatsToast_Click;
                break;
            case 139:
                // ValueChanged is declared on RangeBase, which Slider derives from, hence the
                // cast.
                this.ProVoiceVolSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.ProVoiceVolSlider).ValueChanged += this.ProVoiceVol_Changed;
                break;
            case 140:
                // ProVoiceVolLabel is only stored.
                this.ProVoiceVolLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 141:
                this.ProDetectVoice_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                // ProDetectVoice_new uses a Toggled handler named ProDetectVoice_Toggled, and the
                // preview button at id 142 has its own Click handler.
                this.ProDetectVoice_new.Toggled += this.ProDetectVoice_Toggled;
                break;
            case 142:
                this.ProDetectVoicePreview = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProDetectVoicePreview).Click += this.ProDetectVoicePreview_Click;
                break;
            case 143:
                // BtnTest_pro_new Toggled runs BtnTest_pro_new_Click.
                this.BtnTest_pro_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.BtnTest_pro_new.Toggled += this.BtnTest_pro_new_Click;
                break;
            case 146:
                this.ProLockContent_Basic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 147:
                // This is the third element sharing ProLockOverlay_Click, after ids 20 and 117.
                this.ProLockOverlay_Basic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProLockOverlay_Basic).Click += this.ProLockOverlay_Click;
                break;
            case 148:
                // DelayOpti_Border_1 is a Border stored without handlers.
                this.DelayOpti_Border_1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 149:
                // CriticalButton_new Toggled runs CriticalButton_OFFON_CLICK.
                this.CriticalButton_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.CriticalButton_new.Toggled += this.CriticalButton_OFFON_CLICK;
                break;
            case 152:
                this.DelayOptimizePro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 154:
                // ComboDelayIdlePro and ComboDelayTimePro (id 156) each have their own
                // SelectionChanged handler.
                this.ComboDelayIdlePro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ComboDelayIdlePro).SelectionChanged += this.ComboDelayIdlePro_SelectionChanged;
                break;
            case 156:
                this.ComboDelayTimePro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ComboDelayTimePro).SelectionChanged += this.ComboDelayTimePro_SelectionChanged;
                break;
            case 157:
                // Delay10s_new Toggled runs Delay10s_Click.
                this.Delay10s_new = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.Delay10s_new.Toggled += this.Delay10s_Click;
                break;
            case 160:
                // The five ProCatNav_ radio buttons (ids 160 to 164) all run
                // ProCategoryNav_Checked, so that one handler must decide from its sender which
                // category to show.
                this.ProCatNav_System = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProCatNav_System).Checked += this.ProCategoryNav_Checked;
                break;
            case 161:
                this.ProCatNav_Beta = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProCatNav_Beta).Checked += this.ProCategoryNav_Checked;
                break;
            case 162:
                this.ProCatNav_Lists = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProCatNav_Lists).Checked += this.ProCategoryNav_Checked;
                break;
            case 163:
                this.ProCatNav_Notify = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProCatNav_Notify).Checked += this.ProCategoryNav_Checked;
                break;
            case 164:
                this.ProCatNav_Basic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ProCatNav_Basic).Checked += this.ProCategoryNav_Checked;
                break;
            case 165:
                // ComboProProfiles raises ComboProProfiles_SelectionChanged. The manage button at
                // id 166 keeps no field and only wires ProProfilesManage_Click.
                this.ComboProProfiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ComboProProfiles).SelectionChanged += this.ComboProProfiles_SelectionChanged;
                break;
            case 166:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.ProProfilesManage_Click;
                break;
            case 167:
                // ProActiveProfileHint is only stored.
                this.ProActiveProfileHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 168:
                // ProHardwareRecommendedBtn Click runs ProHardwareRecommended_Click.
                this.ProHardwareRecommendedBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProHardwareRecommendedBtn).Click += this.ProHardwareRecommended_Click;
                break;
            case 171:
                // ProRunningLockHint and StatusChip (id 172) are stored without handlers.
                this.ProRunningLockHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 172:
                this.StatusChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 173:
                // BtnOptimizePro_New Toggled runs BtnOptimizeProFS_Yes_Not; the handler name does
                // not follow the field name.
                this.BtnOptimizePro_New = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.BtnOptimizePro_New.Toggled += this.BtnOptimizeProFS_Yes_Not;
                break;
            case 174:
                this.TestOptimizePro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 175:
                // loading_anim is a Grid stored only as a field.
                this.loading_anim = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 176:
                // AutostartOptimize_New Toggled runs BtnAutoStartOptimize_Click.
                this.AutostartOptimize_New = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AutostartOptimize_New.Toggled += this.BtnAutoStartOptimize_Click;
                break;
            case 179:
                // The target is cast to ProSessionPanel from lanneren.Views.Optimize.Pro.Session,
                // so the markup element must be that control.
                this.ProSessionPanelHost = global::WinRT.CastExtensions.As<lanneren.Views.Optimize.Pro.Session.ProSessionPanel>(target);
                break;
            case 180:
                // SessionProgressBar, loadingImage, SessionStatusText and SessionPercentText (ids
                // 180 to 183) are plain references with no handlers.
                this.SessionProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 181:
                this.loadingImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 182:
                this.SessionStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 183:
                this.SessionPercentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 184:
                // Btn_test_optimize_pro Click runs Btn_test_optimize_pro_Click.
                this.Btn_test_optimize_pro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.Btn_test_optimize_pro).Click += this.Btn_test_optimize_pro_Click;
                break;
            case 185:
                // StatusChipDot is an Ellipse from Microsoft.UI.Xaml.Shapes; StatusChipText
                // follows as a TextBlock.
                this.StatusChipDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                break;
            case 186:
                this.StatusChipText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 187:
                // MAINNAME is only stored.
                this.MAINNAME = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 189:
                // The target is cast to PaywallOptionsPreviewPanel from lanneren.Views.
                this.PaywallOptionsPreview = global::WinRT.CastExtensions.As<lanneren.Views.PaywallOptionsPreviewPanel>(target);
                break;
            case 190:
                // PaywallHeroGrid SizeChanged runs PaywallHero_SizeChanged each time its size
                // changes; PaywallHeroActions (id 191) is only stored.
                this.PaywallHeroGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.PaywallHeroGrid).SizeChanged += this.PaywallHero_SizeChanged;
                break;
            case 191:
                this.PaywallHeroActions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 192:
                // btnBuy Click runs upgradeLicensce_click.
                this.btnBuy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.btnBuy).Click += this.upgradeLicensce_click;
                break;
            case 193:
                // test_pro Click runs test_pro_click.
                this.test_pro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.test_pro).Click += this.test_pro_click;
                break;
            }
            // This runs after every call, whatever the id, including ids that matched no case.
            this._contentLoaded = true;
        }
    }
}

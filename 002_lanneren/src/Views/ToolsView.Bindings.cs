/*
 * Pushes localized strings onto the ToolsView controls. Update_ reads each string it needs from a
 * static property of lanneren.Properties.Langs.lang and passes it, with the current phase, to one
 * method per string. That method writes the string through the shared ToolsView.XamlBindingSetters
 * helpers into one or more stored element fields, as text, tooltip, content or an automation name.
 * Every per-string method writes only when the phase has bit 0 or bit 31 set, so one qualifying
 * call of Update_ refreshes all of these properties together. The nested tracking class holds the
 * bindings object only weakly and hands it back until it has been collected.
 */
namespace lanneren.Views;

partial class ToolsView
{
    private partial class ToolsView_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IToolsView_Bindings
    {
        /// <summary>
        /// Calls the per-string methods in a fixed sequence. Each pair of element field and
        /// property in this set is written by exactly one of them, so reordering the calls does not
        /// change the final state. Every string is read from its lang property at the moment of the
        /// call, so each qualifying call writes whatever those properties return then rather than a
        /// cached value. The phase value is passed through unchanged, and each callee applies the
        /// same test to it.
        /// </summary>
        private void Update_(global::lanneren.Views.ToolsView obj, int phase)
        {
            this.Update_lanneren_Properties_Langs_lang_Addon_ClassicRightClickInWindows11(lanneren.Properties.Langs.lang.Addon_ClassicRightClickInWindows11, phase);
            this.Update_lanneren_Properties_Langs_lang_Addon_ClassicRightClickInWindows11_INFO(lanneren.Properties.Langs.lang.Addon_ClassicRightClickInWindows11_INFO, phase);
            this.Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_BtnConfigure(lanneren.Properties.Langs.lang.CockpitDashboard_TrayShortcuts_BtnConfigure, phase);
            this.Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_BtnCockpitPins(lanneren.Properties.Langs.lang.CockpitDashboard_TrayShortcuts_BtnCockpitPins, phase);
            this.Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_Title(lanneren.Properties.Langs.lang.CockpitDashboard_TrayShortcuts_Title, phase);
            this.Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_Subtitle(lanneren.Properties.Langs.lang.CockpitDashboard_TrayShortcuts_Subtitle, phase);
            this.Update_lanneren_Properties_Langs_lang_DNS_HOME_Search(lanneren.Properties.Langs.lang.DNS_HOME_Search, phase);
            this.Update_lanneren_Properties_Langs_lang_DNS_HOME_Manual(lanneren.Properties.Langs.lang.DNS_HOME_Manual, phase);
            this.Update_lanneren_Properties_Langs_lang_Reset(lanneren.Properties.Langs.lang.Reset, phase);
            this.Update_lanneren_Properties_Langs_lang_DNS_HOME_2(lanneren.Properties.Langs.lang.DNS_HOME_2, phase);
            this.Update_lanneren_Properties_Langs_lang_DNS_HOME_1(lanneren.Properties.Langs.lang.DNS_HOME_1, phase);
            this.Update_lanneren_Properties_Langs_lang_DNS_HOME_Info(lanneren.Properties.Langs.lang.DNS_HOME_Info, phase);
            this.Update_lanneren_Properties_Langs_lang_Open(lanneren.Properties.Langs.lang.Open, phase);
            this.Update_lanneren_Properties_Langs_lang_DashboardTaskMgr1(lanneren.Properties.Langs.lang.DashboardTaskMgr1, phase);
            this.Update_lanneren_Properties_Langs_lang_DashboardTaskMgr2(lanneren.Properties.Langs.lang.DashboardTaskMgr2, phase);
            this.Update_lanneren_Properties_Langs_lang_ProcessKiller_Name(lanneren.Properties.Langs.lang.ProcessKiller_Name, phase);
            this.Update_lanneren_Properties_Langs_lang_ProcessKiller_Abt(lanneren.Properties.Langs.lang.ProcessKiller_Abt, phase);
            this.Update_lanneren_Properties_Langs_lang_ram_clean_skip_edit(lanneren.Properties.Langs.lang.ram_clean_skip_edit, phase);
            this.Update_lanneren_Properties_Langs_lang_ClearRam_Btn(lanneren.Properties.Langs.lang.ClearRam_Btn, phase);
            this.Update_lanneren_Properties_Langs_lang_ClearRam_SubTitle(lanneren.Properties.Langs.lang.ClearRam_SubTitle, phase);
            this.Update_lanneren_Properties_Langs_lang_ClearRam_Title(lanneren.Properties.Langs.lang.ClearRam_Title, phase);
            this.Update_lanneren_Properties_Langs_lang_Restore_point_4(lanneren.Properties.Langs.lang.Restore_point_4, phase);
            this.Update_lanneren_Properties_Langs_lang_Restore_point_3(lanneren.Properties.Langs.lang.Restore_point_3, phase);
            this.Update_lanneren_Properties_Langs_lang_Restore_point_1(lanneren.Properties.Langs.lang.Restore_point_1, phase);
            this.Update_lanneren_Properties_Langs_lang_Restore_point_2(lanneren.Properties.Langs.lang.Restore_point_2, phase);
            this.Update_lanneren_Properties_Langs_lang_Fix_system_2(lanneren.Properties.Langs.lang.Fix_system_2, phase);
            this.Update_lanneren_Properties_Langs_lang_Fix_system_3(lanneren.Properties.Langs.lang.Fix_system_3, phase);
            this.Update_lanneren_Properties_Langs_lang_Fix_system_4(lanneren.Properties.Langs.lang.Fix_system_4, phase);
            this.Update_lanneren_Properties_Langs_lang_Fix_system_1(lanneren.Properties.Langs.lang.Fix_system_1, phase);
            this.Update_lanneren_Properties_Langs_lang_done(lanneren.Properties.Langs.lang.done, phase);
            this.Update_lanneren_Properties_Langs_lang_FixWifilist(lanneren.Properties.Langs.lang.FixWifilist, phase);
            this.Update_lanneren_Properties_Langs_lang_ShaderCache_Title(lanneren.Properties.Langs.lang.ShaderCache_Title, phase);
            this.Update_lanneren_Properties_Langs_lang_ShaderCache_SubTitle(lanneren.Properties.Langs.lang.ShaderCache_SubTitle, phase);
            this.Update_lanneren_Properties_Langs_lang_ShaderCache_Info(lanneren.Properties.Langs.lang.ShaderCache_Info, phase);
            this.Update_lanneren_Properties_Langs_lang_Temp_clean_1(lanneren.Properties.Langs.lang.Temp_clean_1, phase);
            this.Update_lanneren_Properties_Langs_lang_Temp_clean_2(lanneren.Properties.Langs.lang.Temp_clean_2, phase);
            this.Update_lanneren_Properties_Langs_lang_Temp_clean_3(lanneren.Properties.Langs.lang.Temp_clean_3, phase);
            this.Update_lanneren_Properties_Langs_lang_Temp_clean_4(lanneren.Properties.Langs.lang.Temp_clean_4, phase);
            this.Update_lanneren_Properties_Langs_lang_DashboardTemp1(lanneren.Properties.Langs.lang.DashboardTemp1, phase);
            this.Update_lanneren_Properties_Langs_lang_DashboardTemp2(lanneren.Properties.Langs.lang.DashboardTemp2, phase);
        }

        /// <summary>
        /// Sends one string to two different fields: the automation name of obj25 and the text of
        /// obj26. Because both writes take the same value inside one phase check, the accessible
        /// name and that caption always change together.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Addon_ClassicRightClickInWindows11(global::System.String obj, int phase)
        {
            // The mask is 1 | (1 << 31), which is bit 0 plus the sign bit, since 1 << 31 is
            // int.MinValue for a 32-bit int. Worked example: phase 1 gives 1 & mask = 1, so the
            // writes run. Phase 2 gives 0, so they are skipped. Phase int.MinValue also passes.
            // Every per-string method below repeats this exact test, so changing the phases they
            // react to means editing each one.
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj25, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj26, obj, null);
            }
        }

        /// <summary>
        /// Sets both the text and the tooltip of obj27 from one string, so the tooltip always
        /// repeats the caption word for word. Both writes share a single phase check, so they
        /// cannot drift apart.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Addon_ClassicRightClickInWindows11_INFO(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj27, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj27, obj, null);
            }
        }

        /// <summary>
        /// Uses the ContentControl Content setter instead of TextBlock Text for obj28. A plain
        /// string set as content is shown as text by the control's default presenter.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_BtnConfigure(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj28, obj, null);
            }
        }

        /// <summary>
        /// Same content pattern as the configure label, but aimed at obj29. The two buttons read
        /// separate strings, so either can be relabelled without touching the other.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_BtnCockpitPins(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj29, obj, null);
            }
        }

        /// <summary>
        /// The tray-shortcut title reaches only the text of obj30 and gets no tooltip, unlike the
        /// subtitle handled next.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_Title(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj30, obj, null);
            }
        }

        /// <summary>
        /// The subtitle string fills both the text and the tooltip of obj31, so hovering over that
        /// line shows the same wording again.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_CockpitDashboard_TrayShortcuts_Subtitle(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj31, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj31, obj, null);
            }
        }

        /// <summary>
        /// The DNS search label goes into the content of obj33. This is the only field that string
        /// reaches in this class.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DNS_HOME_Search(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj33, obj, null);
            }
        }

        /// <summary>
        /// The manual-entry label goes into the content of obj34, kept apart from the search label
        /// so that each can be worded on its own.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DNS_HOME_Manual(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj34, obj, null);
            }
        }

        /// <summary>
        /// Although the Reset key has a generic name, in this view its string reaches only the
        /// content of obj35.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Reset(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj35, obj, null);
            }
        }

        /// <summary>
        /// DNS_HOME_2 supplies both the text and the tooltip of obj36 in one step.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DNS_HOME_2(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj36, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj36, obj, null);
            }
        }

        /// <summary>
        /// DNS_HOME_1 sets only the text of obj37. The tooltip of that same field comes from
        /// DNS_HOME_Info in the next method, so caption and tooltip can hold different wording.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DNS_HOME_1(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj37, obj, null);
            }
        }

        /// <summary>
        /// Writes the tooltip of the same obj37 whose text the previous method sets. The two
        /// methods are independent, so removing one leaves the other property of obj37 still
        /// updated.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DNS_HOME_Info(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj37, obj, null);
            }
        }

        /// <summary>
        /// One string fills the content of eight separate fields, obj39 through obj137. All eight
        /// labels therefore read the same, and a change to that single resource relabels every one
        /// of them at once.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Open(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj39, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj41, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj50, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj52, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj55, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj74, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj115, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj137, obj, null);
            }
        }

        /// <summary>
        /// DashboardTaskMgr1 becomes the plain text of obj53, with no tooltip.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DashboardTaskMgr1(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj53, obj, null);
            }
        }

        /// <summary>
        /// DashboardTaskMgr2 is written as both the text and the tooltip of obj54. This is the same
        /// text-and-tooltip pairing used for the other description lines in this class.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DashboardTaskMgr2(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj54, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj54, obj, null);
            }
        }

        /// <summary>
        /// The process-killer name goes only into the text of obj56.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ProcessKiller_Name(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj56, obj, null);
            }
        }

        /// <summary>
        /// The process-killer description fills the text of obj57 and repeats it as that field's
        /// tooltip.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ProcessKiller_Abt(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj57, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj57, obj, null);
            }
        }

        /// <summary>
        /// ram_clean_skip_edit sets the content of obj58. The same resource key is also looked up
        /// by name in ram_clean_skip_edit_CLICK, for the header of the card that click opens.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ram_clean_skip_edit(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj58, obj, null);
            }
        }

        /// <summary>
        /// The clear-RAM button label goes into the content of obj59.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ClearRam_Btn(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj59, obj, null);
            }
        }

        /// <summary>
        /// The clear-RAM subtitle fills both the text and the tooltip of obj60.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ClearRam_SubTitle(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj60, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj60, obj, null);
            }
        }

        /// <summary>
        /// The clear-RAM title is plain text on obj61 and has no tooltip.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ClearRam_Title(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj61, obj, null);
            }
        }

        /// <summary>
        /// Restore_point_4 and Restore_point_3 go into the contents of obj77 and obj78. The numbers
        /// in these key names do not follow call order: Update_ handles them as 4, 3, 1, 2.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Restore_point_4(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj77, obj, null);
            }
        }

        private void Update_lanneren_Properties_Langs_lang_Restore_point_3(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj78, obj, null);
            }
        }

        /// <summary>
        /// Restore_point_1 becomes the plain text of obj79.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Restore_point_1(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj79, obj, null);
            }
        }

        /// <summary>
        /// Restore_point_2 is written to both the text and the tooltip of obj80.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Restore_point_2(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj80, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj80, obj, null);
            }
        }

        /// <summary>
        /// Fix_system_2, Fix_system_3 and Fix_system_4 set the contents of obj82, obj83 and obj84.
        /// Fix_system_1 sets obj86 and is called last of the four.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Fix_system_2(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj82, obj, null);
            }
        }

        private void Update_lanneren_Properties_Langs_lang_Fix_system_3(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj83, obj, null);
            }
        }

        private void Update_lanneren_Properties_Langs_lang_Fix_system_4(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj84, obj, null);
            }
        }

        private void Update_lanneren_Properties_Langs_lang_Fix_system_1(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj86, obj, null);
            }
        }

        /// <summary>
        /// The done string becomes the text of three fields, obj87, obj125 and obj134. All three
        /// show identical wording and follow any change to that one resource together.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_done(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj87, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj125, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj134, obj, null);
            }
        }

        /// <summary>
        /// FixWifilist reaches only the text of obj88.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_FixWifilist(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj88, obj, null);
            }
        }

        /// <summary>
        /// The shader-cache title is plain text on obj126.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ShaderCache_Title(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj126, obj, null);
            }
        }

        /// <summary>
        /// The shader-cache subtitle sets only the text of obj127. Its tooltip is supplied
        /// separately by ShaderCache_Info.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ShaderCache_SubTitle(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj127, obj, null);
            }
        }

        /// <summary>
        /// Supplies the tooltip of obj127, the same field whose text comes from
        /// ShaderCache_SubTitle. The caption and its hover text therefore come from two different
        /// strings.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ShaderCache_Info(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj127, obj, null);
            }
        }

        /// <summary>
        /// Temp_clean_1 and Temp_clean_2 become the contents of obj129 and obj130.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Temp_clean_1(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj129, obj, null);
            }
        }

        private void Update_lanneren_Properties_Langs_lang_Temp_clean_2(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj130, obj, null);
            }
        }

        /// <summary>
        /// Temp_clean_3 sets the content of obj131. The tooltip of the same field comes from
        /// Temp_clean_4 in the next method.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Temp_clean_3(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj131, obj, null);
            }
        }

        /// <summary>
        /// Writes the tooltip of obj131 from Temp_clean_4, separate from the Temp_clean_3 content
        /// already placed there.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Temp_clean_4(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj131, obj, null);
            }
        }

        /// <summary>
        /// DashboardTemp1 is the plain text of obj135.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DashboardTemp1(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj135, obj, null);
            }
        }

        /// <summary>
        /// DashboardTemp2 fills both the text and the tooltip of obj136. This is the final call in
        /// Update_.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_DashboardTemp2(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj136, obj, null);
                ToolsView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj136, obj, null);
            }
        }

        /// <summary>
        /// Holds the bindings object only through a WeakReference, so keeping a tracking instance
        /// does not keep that object alive. Once the object has been collected, every later lookup
        /// returns null.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private class ToolsView_obj1_BindingsTracking
        {
            /// <summary>
            /// Set once in the constructor and cleared to null on the first lookup that finds the
            /// target gone. Later lookups test this field and return null straight away.
            /// </summary>
            private global::System.WeakReference<global::lanneren.Views.ToolsView.ToolsView_obj1_Bindings> weakRefToBindingObj;

            public ToolsView_obj1_BindingsTracking(global::lanneren.Views.ToolsView.ToolsView_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<global::lanneren.Views.ToolsView.ToolsView_obj1_Bindings>(obj);
            }

            /// <summary>
            /// Returns the live bindings object, or null. On the first call that finds the target
            /// collected, it drops the weak reference and calls ReleaseAllListeners. Later calls
            /// see the null field and skip that block, so this method triggers ReleaseAllListeners
            /// at most once.
            /// </summary>
            public global::lanneren.Views.ToolsView.ToolsView_obj1_Bindings TryGetBindingObject()
            {
                global::lanneren.Views.ToolsView.ToolsView_obj1_Bindings bindingObject = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObject);
                    if (bindingObject == null)
                    {
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return bindingObject;
            }

            public void ReleaseAllListeners()
            {
            }
        }
    }
}

#pragma warning disable 1591

namespace lanneren.Views
{
    public sealed partial class HomeView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class HomeView_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::lanneren.Views.HomeView.IHomeView_Bindings
        {
            private void Update_(global::lanneren.Views.HomeView obj, int phase)
            {
                this.Update_lanneren_Properties_Langs_lang_Foundonyourcomputer(global::lanneren.Properties.Langs.lang.Foundonyourcomputer, phase);
                this.Update_lanneren_Properties_Langs_lang_done(global::lanneren.Properties.Langs.lang.done, phase);
                this.Update_lanneren_Properties_Langs_lang_ShaderCache_Btn(global::lanneren.Properties.Langs.lang.ShaderCache_Btn, phase);
                this.Update_lanneren_Properties_Langs_lang_ShaderCache_SubTitle(global::lanneren.Properties.Langs.lang.ShaderCache_SubTitle, phase);
                this.Update_lanneren_Properties_Langs_lang_ShaderCache_Title(global::lanneren.Properties.Langs.lang.ShaderCache_Title, phase);
                this.Update_lanneren_Properties_Langs_lang_ShaderCache_Info(global::lanneren.Properties.Langs.lang.ShaderCache_Info, phase);
                this.Update_lanneren_Properties_Langs_lang_DashboardTempBtn(global::lanneren.Properties.Langs.lang.DashboardTempBtn, phase);
                this.Update_lanneren_Properties_Langs_lang_DashboardTemp2(global::lanneren.Properties.Langs.lang.DashboardTemp2, phase);
                this.Update_lanneren_Properties_Langs_lang_Temp_clean_1(global::lanneren.Properties.Langs.lang.Temp_clean_1, phase);
                this.Update_lanneren_Properties_Langs_lang_Temp_clean_2(global::lanneren.Properties.Langs.lang.Temp_clean_2, phase);
                this.Update_lanneren_Properties_Langs_lang_Temp_clean_3(global::lanneren.Properties.Langs.lang.Temp_clean_3, phase);
                this.Update_lanneren_Properties_Langs_lang_Temp_clean_4(global::lanneren.Properties.Langs.lang.Temp_clean_4, phase);
                this.Update_lanneren_Properties_Langs_lang_DashboardTemp1(global::lanneren.Properties.Langs.lang.DashboardTemp1, phase);
                this.Update_lanneren_Properties_Langs_lang_ClearRam_Btn(global::lanneren.Properties.Langs.lang.ClearRam_Btn, phase);
                this.Update_lanneren_Properties_Langs_lang_home_upsell_clear_ram_body(global::lanneren.Properties.Langs.lang.home_upsell_clear_ram_body, phase);
                this.Update_lanneren_Properties_Langs_lang_ClearRam_PRO(global::lanneren.Properties.Langs.lang.ClearRam_PRO, phase);
                this.Update_lanneren_Properties_Langs_lang_ram_clean_skip_edit(global::lanneren.Properties.Langs.lang.ram_clean_skip_edit, phase);
                this.Update_lanneren_Properties_Langs_lang_ram_clean_catalog_link(global::lanneren.Properties.Langs.lang.ram_clean_catalog_link, phase);
                this.Update_lanneren_Properties_Langs_lang_ClearRam_SubTitle(global::lanneren.Properties.Langs.lang.ClearRam_SubTitle, phase);
                this.Update_lanneren_Properties_Langs_lang_ClearRam_Title(global::lanneren.Properties.Langs.lang.ClearRam_Title, phase);
                this.Update_lanneren_Properties_Langs_lang_InstallPowershellError(global::lanneren.Properties.Langs.lang.InstallPowershellError, phase);
                this.Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_lpm(global::lanneren.Properties.Langs.lang.cockpit_bubble_hint_lpm, phase);
                this.Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_ppm(global::lanneren.Properties.Langs.lang.cockpit_bubble_hint_ppm, phase);
                this.Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_app(global::lanneren.Properties.Langs.lang.cockpit_bubble_hint_app, phase);
                this.Update_lanneren_Properties_Langs_lang_cockpit_toggle_menu(global::lanneren.Properties.Langs.lang.cockpit_toggle_menu, phase);
                this.Update_lanneren_Properties_Langs_lang_cockpit_autostart_menu(global::lanneren.Properties.Langs.lang.cockpit_autostart_menu, phase);
                this.Update_lanneren_Properties_Langs_lang_cockpit_autostart_show_more(global::lanneren.Properties.Langs.lang.cockpit_autostart_show_more, phase);
                this.Update_lanneren_Properties_Langs_lang_home_upsell_pro_body(global::lanneren.Properties.Langs.lang.home_upsell_pro_body, phase);
                this.Update_lanneren_Properties_Langs_lang_Uplic(global::lanneren.Properties.Langs.lang.Uplic, phase);
                this.Update_lanneren_Properties_Langs_lang_TrialTestBtn(global::lanneren.Properties.Langs.lang.TrialTestBtn, phase);
            }
            // Update_lanneren_Properties_Langs_lang_Foundonyourcomputer(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_Foundonyourcomputer(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj30, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_done(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_done(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj35, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj48, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ShaderCache_Btn(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ShaderCache_Btn(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj36, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ShaderCache_SubTitle(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ShaderCache_SubTitle(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj37, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ShaderCache_Title(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ShaderCache_Title(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj43, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ShaderCache_Info(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ShaderCache_Info(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj44, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_DashboardTempBtn(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_DashboardTempBtn(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj49, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_DashboardTemp2(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_DashboardTemp2(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj50, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_Temp_clean_1(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_Temp_clean_1(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj51, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_Temp_clean_2(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_Temp_clean_2(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj52, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_Temp_clean_3(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_Temp_clean_3(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj53, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_Temp_clean_4(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_Temp_clean_4(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj54, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_DashboardTemp1(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_DashboardTemp1(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj55, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ClearRam_Btn(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ClearRam_Btn(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj58, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_home_upsell_clear_ram_body(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_home_upsell_clear_ram_body(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj63, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ClearRam_PRO(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ClearRam_PRO(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj64, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ram_clean_skip_edit(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ram_clean_skip_edit(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj65, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ram_clean_catalog_link(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ram_clean_catalog_link(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj66, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ClearRam_SubTitle(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ClearRam_SubTitle(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj67, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_ClearRam_Title(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_ClearRam_Title(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj68, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_InstallPowershellError(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_InstallPowershellError(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj69, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_lpm(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_lpm(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj105, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_ppm(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_ppm(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj106, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_app(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_cockpit_bubble_hint_app(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj107, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_cockpit_toggle_menu(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_cockpit_toggle_menu(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj119, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj135, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj151, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj167, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_cockpit_autostart_menu(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_cockpit_autostart_menu(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj120, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj152, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj168, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_cockpit_autostart_show_more(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_cockpit_autostart_show_more(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj121, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj136, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj153, obj, null);
                }
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(obj169, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_home_upsell_pro_body(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_home_upsell_pro_body(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj147, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_Uplic(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_Uplic(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj148, obj, null);
                }
            }
            // Update_lanneren_Properties_Langs_lang_TrialTestBtn(global::System.String obj, global::System.Int32 phase)
            private void Update_lanneren_Properties_Langs_lang_TrialTestBtn(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    global::lanneren.Views.HomeView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj149, obj, null);
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class HomeView_obj1_BindingsTracking
            {
                private global::System.WeakReference<global::lanneren.Views.HomeView.HomeView_obj1_Bindings> weakRefToBindingObj; 

                public HomeView_obj1_BindingsTracking(global::lanneren.Views.HomeView.HomeView_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::lanneren.Views.HomeView.HomeView_obj1_Bindings>(obj);
                }

                public global::lanneren.Views.HomeView.HomeView_obj1_Bindings TryGetBindingObject()
                {
                    global::lanneren.Views.HomeView.HomeView_obj1_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                }
            }
        }
    }
}

#pragma warning restore 1591

/*
 * Pushes localized strings into the controls of the SettingsV user control. Connect stores each
 * control it is given under its numeric connection id. Update reads every string from the static
 * members of lanneren.Properties.Langs.lang and writes it into the matching TextBlock Text or
 * ContentControl Content; Initialize, Activated and Loading reach Update through a one-time check
 * on the initialized flag, and StopTracking clears that flag again. A nested tracking class holds
 * only a weak reference back to the binding object and provides the listener release that
 * StopTracking and SetDataRoot call first. Connect has to run before an update for a control field
 * to hold anything, because a field that was never connected is passed to its setter as null.
 */
namespace lanneren.Views;
using Microsoft.UI.Xaml.Controls;
using WinRT;
public sealed partial class SettingsV : UserControl
{
#pragma warning disable
    /// <summary>
    /// SettingsV_obj1_Bindings implements the Bindings functionality for SettingsV.xaml.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    private class SettingsV_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsV_Bindings
    {
        /// <summary>
        /// Set only by SetDataRoot, from a non-null object cast to SettingsV. Update hands it to
        /// Update_, but the string values themselves come from static members of
        /// lanneren.Properties.Langs.lang, not from this object.
        /// </summary>
        private SettingsV dataRoot;

        /// <summary>
        /// Created once in the constructor and never replaced; StopTracking and SetDataRoot both
        /// call its ReleaseAllListeners before doing anything else.
        /// </summary>
        private SettingsV_obj1_BindingsTracking bindingsTracking;

        // Fields for each control that has bindings
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj6;
        /// <summary>
        /// Each field stays null until Connect receives the matching connection id, and the number
        /// in a field name is that id: id 18 fills obj18 and id 99 fills obj99.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Button obj18;
        private global::Microsoft.UI.Xaml.Controls.Button obj19;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj20;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj21;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj24;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj29;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj30;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj32;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj33;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj34;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj35;
        private global::Microsoft.UI.Xaml.Controls.Button obj36;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj37;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj38;
        private global::Microsoft.UI.Xaml.Controls.Button obj39;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj40;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj41;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj43;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj44;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj46;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj47;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj66;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj67;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj90;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj91;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj93;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj94;
        /// <summary>
        /// The two ComboBoxItem fields get their string through Content rather than Text, because
        /// ComboBoxItem derives from ContentControl. Buttons obj18, obj19, obj36 and obj39 are set
        /// the same way.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.ComboBoxItem obj96;
        private global::Microsoft.UI.Xaml.Controls.ComboBoxItem obj97;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj98;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj99;

        // Booleans to track if Initialize method has already been called at least once (-> true)
        private bool initialized;
        // Constants for each phase that has at least one binding
        private const int NOT_PHASED = (1 << 31);
        /// <summary>
        /// NOT_PHASED is bit 31, which in an int is int.MinValue (0x80000000), and DATA_CHANGED is
        /// bit 30 (0x40000000). The setter checks below test a phase against NOT_PHASED | (1
        /// &lt;&lt; 0) = 0x80000001. A phase of NOT_PHASED or of 1 passes that test, while
        /// DATA_CHANGED alone gives 0x40000000 &amp; 0x80000001 = 0 and passes none of them.
        /// </summary>
        private const int DATA_CHANGED = (1 << 30);

        /// <summary>
        /// Each binding object gets its own tracking object, which keeps this instance only through
        /// a weak reference, so the tracker never keeps the binding object alive.
        /// </summary>
        public SettingsV_obj1_Bindings()
        {
            bindingsTracking = new SettingsV_obj1_BindingsTracking(this);
        }

        // IComponentConnector

        public void Connect(int connectionId, global::System.Object target)
        {
            // Maps a connection id to the field with the same number and casts the target with the
            // WinRT As helper to that field's control type. Ids not listed here, such as 7 or 22,
            // fall to default and are ignored. Calling again with the same id replaces the stored
            // control.
            switch (connectionId)
            {
            case 6:
                this.obj6 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 18:
                this.obj18 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
            case 19:
                this.obj19 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
            case 20:
                this.obj20 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 21:
                this.obj21 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 24:
                this.obj24 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 29:
                this.obj29 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 30:
                this.obj30 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 32:
                this.obj32 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 33:
                this.obj33 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 34:
                this.obj34 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 35:
                this.obj35 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 36:
                this.obj36 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
            case 37:
                this.obj37 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 38:
                this.obj38 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 39:
                this.obj39 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
            case 40:
                this.obj40 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 41:
                this.obj41 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 43:
                this.obj43 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 44:
                this.obj44 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 46:
                this.obj46 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 47:
                this.obj47 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 66:
                this.obj66 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 67:
                this.obj67 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 90:
                this.obj90 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 91:
                this.obj91 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 93:
                this.obj93 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 94:
                this.obj94 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 96:
                this.obj96 = target.As<global::Microsoft.UI.Xaml.Controls.ComboBoxItem>();
                break;
            case 97:
                this.obj97 = target.As<global::Microsoft.UI.Xaml.Controls.ComboBoxItem>();
                break;
            case 98:
                this.obj98 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 99:
                this.obj99 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            default:
            break;
            }
        }

        /// <summary>
        /// Returns null for every id without looking at the target, so a caller gets no nested
        /// connector from this object.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target)
        {
            return null; // SettingsV_obj1_Bindings doesn't contain any {x:Bind} inside {Binding}
        }

        /// <summary>
        /// Pushes the strings only on the first call after construction or after StopTracking. Once
        /// Update has set initialized, later calls coming from Activated or Loading return without
        /// touching any control.
        /// </summary>
        public void Initialize()
        {
            // The flag is the only guard, so the first caller wins, whether that is Activated,
            // Loading or a direct call.
            if (!this.initialized)
            {
                this.Update();
            }
        }
        
        /// <summary>
        /// Unlike Initialize, this writes every string with no check on the flag. Calling it
        /// directly therefore rewrites all controls with whatever the lang properties return at
        /// that moment, even when the binding object is already initialized.
        /// </summary>
        public void Update()
        {
            // Passing NOT_PHASED makes every per-string phase test pass, so all 31 Update_ calls
            // write their controls, which is 32 controls in total because Language fills two.
            this.Update_(this.dataRoot, NOT_PHASED);
            // Set only after the push has finished. If a setter throws, initialized stays false
            // and the next Initialize tries the full push again.
            this.initialized = true;
        }

        /// <summary>
        /// Releases listeners and then clears initialized, so the next Initialize, Activated or
        /// Loading call pushes every string again.
        /// </summary>
        public void StopTracking()
        {
            this.bindingsTracking.ReleaseAllListeners();
            
            this.initialized = false;
        }
        
        /// <summary>
        /// Throws ArgumentException for every id. The message states that no element here is
        /// registered as unloadable.
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// Listeners are released before the null check, so even a null argument drops them. A null
        /// argument returns false and leaves dataRoot at its previous value.
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            this.bindingsTracking.ReleaseAllListeners();

            if (newDataRoot != null)
            {
                // As performs the WinRT cast to SettingsV. The method reports true but pushes no
                // strings itself; that waits for Initialize or Update.
                this.dataRoot = newDataRoot.As<global::lanneren.Views.SettingsV>();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handler for window activation. The sender and the event arguments are ignored and only
        /// the one-time Initialize runs, so repeated activations do not rewrite the controls.
        /// </summary>
        public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
        {
            this.Initialize();
        }

        /// <summary>
        /// Does the same as Activated for the loading callback: src and data are ignored, and only
        /// the first call pushes the strings.
        /// </summary>
        public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
        {
            this.Initialize();
        }

        // Update methods for each path node used in binding steps.
        private void Update_(global::lanneren.Views.SettingsV obj, int phase)
        {
            // Each call reads one static string at this moment and passes it, with the phase, to
            // its own setter method. No two calls write the same control, so this order only
            // decides which control is filled first.
            this.Update_lanneren_Properties_Langs_lang_Settings(global::lanneren.Properties.Langs.lang.Settings, phase);
            this.Update_lanneren_Properties_Langs_lang_settings_share_export(global::lanneren.Properties.Langs.lang.settings_share_export, phase);
            this.Update_lanneren_Properties_Langs_lang_settings_share_import(global::lanneren.Properties.Langs.lang.settings_share_import, phase);
            this.Update_lanneren_Properties_Langs_lang_settings_share_card_title(global::lanneren.Properties.Langs.lang.settings_share_card_title, phase);
            this.Update_lanneren_Properties_Langs_lang_settings_share_card_desc(global::lanneren.Properties.Langs.lang.settings_share_card_desc, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_title(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_display_title, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_submenu(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_display_submenu, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_submenu_info(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_display_submenu_info, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_list(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_display_list, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_list_info(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_display_list_info, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_1(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_1, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_2(global::lanneren.Properties.Langs.lang.tray_cockpit_pins_2, phase);
            this.Update_lanneren_Properties_Langs_lang_mobile_macros_btn(global::lanneren.Properties.Langs.lang.mobile_macros_btn, phase);
            this.Update_lanneren_Properties_Langs_lang_mobile_macros_1(global::lanneren.Properties.Langs.lang.mobile_macros_1, phase);
            this.Update_lanneren_Properties_Langs_lang_mobile_macros_2(global::lanneren.Properties.Langs.lang.mobile_macros_2, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_setting_btn(global::lanneren.Properties.Langs.lang.tray_setting_btn, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_setting_1(global::lanneren.Properties.Langs.lang.tray_setting_1, phase);
            this.Update_lanneren_Properties_Langs_lang_tray_setting_2(global::lanneren.Properties.Langs.lang.tray_setting_2, phase);
            this.Update_lanneren_Properties_Langs_lang_HardwareMonitorPreloadSetting(global::lanneren.Properties.Langs.lang.HardwareMonitorPreloadSetting, phase);
            this.Update_lanneren_Properties_Langs_lang_HardwareMonitorPreloadSettingInfo(global::lanneren.Properties.Langs.lang.HardwareMonitorPreloadSettingInfo, phase);
            this.Update_lanneren_Properties_Langs_lang_TrayOptimizeProgressSetting(global::lanneren.Properties.Langs.lang.TrayOptimizeProgressSetting, phase);
            this.Update_lanneren_Properties_Langs_lang_TrayOptimizeProgressSettingInfo(global::lanneren.Properties.Langs.lang.TrayOptimizeProgressSettingInfo, phase);
            // Language is the one string that fills two TextBlocks, obj66 and obj98.
            this.Update_lanneren_Properties_Langs_lang_Language(global::lanneren.Properties.Langs.lang.Language, phase);
            this.Update_lanneren_Properties_Langs_lang_settings_section_startup(global::lanneren.Properties.Langs.lang.settings_section_startup, phase);
            this.Update_lanneren_Properties_Langs_lang_RunMinimized(global::lanneren.Properties.Langs.lang.RunMinimized, phase);
            this.Update_lanneren_Properties_Langs_lang_RunMinimizedAbout(global::lanneren.Properties.Langs.lang.RunMinimizedAbout, phase);
            this.Update_lanneren_Properties_Langs_lang_AutostartSetting(global::lanneren.Properties.Langs.lang.AutostartSetting, phase);
            this.Update_lanneren_Properties_Langs_lang_AutostartSettingInfo(global::lanneren.Properties.Langs.lang.AutostartSettingInfo, phase);
            this.Update_lanneren_Properties_Langs_lang_English(global::lanneren.Properties.Langs.lang.English, phase);
            this.Update_lanneren_Properties_Langs_lang_Polish(global::lanneren.Properties.Langs.lang.Polish, phase);
            this.Update_lanneren_Properties_Langs_lang_ChooseLanguage(global::lanneren.Properties.Langs.lang.ChooseLanguage, phase);
        }
        /// <summary>
        /// Every per-string method below has this shape: test the phase against NOT_PHASED or phase
        /// 1, then pass the string, with null as the third argument, to the shared setter for the
        /// control's property. Example: phase NOT_PHASED gives 0x80000000 &amp; 0x80000001 =
        /// 0x80000000, which is non-zero, so obj6.Text is set; phase 2 gives 0 and the write is
        /// skipped.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Settings(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // obj6 is still null here if Connect never received id 6, and the setter is given
                // that null as it stands.
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj6, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_settings_share_export(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // Buttons take the string through ContentControl.Content, the property Button
                // inherits, not through a Text property.
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj18, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_settings_share_import(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj19, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_settings_share_card_title(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj20, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_settings_share_card_desc(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj21, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_title(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj24, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_submenu(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj29, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_submenu_info(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj30, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_list(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj32, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_display_list_info(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj33, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_1(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj34, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_cockpit_pins_2(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj35, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_mobile_macros_btn(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // Follows the same Content path as the other buttons; obj36 is filled by
                // connection id 36.
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj36, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_mobile_macros_1(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj37, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_mobile_macros_2(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj38, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_setting_btn(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // obj39 is the last Button field, and its label comes from tray_setting_btn
                // through Content.
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj39, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_setting_1(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj40, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_tray_setting_2(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj41, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_HardwareMonitorPreloadSetting(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj43, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_HardwareMonitorPreloadSettingInfo(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj44, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_TrayOptimizeProgressSetting(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj46, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_TrayOptimizeProgressSettingInfo(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj47, obj, null);
            }
        }
        /// <summary>
        /// The only per-string method here that writes two controls. Both get the same string under
        /// a single phase test.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_Language(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj66, obj, null);
                
                // obj98 shares the Language string with obj66, so changing the source of one also
                // changes the other.
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj98, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_settings_section_startup(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj67, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_RunMinimized(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj90, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_RunMinimizedAbout(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj91, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_AutostartSetting(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj93, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_AutostartSettingInfo(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj94, obj, null);
            }
        }
        /// <summary>
        /// English and Polish label the two ComboBoxItem entries, obj96 and obj97, through their
        /// Content.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_English(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj96, obj, null);
            }
        }
        private void Update_lanneren_Properties_Langs_lang_Polish(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj97, obj, null);
            }
        }
        /// <summary>
        /// Last of the 31 per-string methods; ChooseLanguage goes into the Text of obj99.
        /// </summary>
        private void Update_lanneren_Properties_Langs_lang_ChooseLanguage(string obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                SettingsV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj99, obj, null);
            }
        }
        /// <summary>
        /// SettingsV_obj1_BindingsTracking stores a weak reference to the Bindings object
        /// and releases any remaining listeners once it has been collected.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private class SettingsV_obj1_BindingsTracking
        {
            /// <summary>
            /// A weak reference, so the tracker never keeps the binding object alive. The field is
            /// set to null once the target is found collected, and it stays null after that.
            /// </summary>
            private global::System.WeakReference<SettingsV_obj1_Bindings> weakRefToBindingObj;

            /// <summary>
            /// In this class it is called only from the binding object's constructor, with that
            /// object.
            /// </summary>
            public SettingsV_obj1_BindingsTracking(SettingsV_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<SettingsV_obj1_Bindings>(obj);
            }

            /// <summary>
            /// Returns the live binding object, or null. After the first call that finds the target
            /// gone, the weak reference is dropped, and every later call returns null at once
            /// without checking again.
            /// </summary>
            public SettingsV_obj1_Bindings TryGetBindingObject()
            {
                SettingsV_obj1_Bindings bindingObject = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObject);
                    // A null target at this point can only mean the binding object was collected,
                    // because the reference itself was non-null.
                    if (bindingObject == null)
                    {
                        // The Bindings object has already been collected.
                        // Let's release the remaining handlers we may still have and null the reference.
                        weakRefToBindingObj = null;
                        this.ReleaseAllListeners();
                    }
                }
                // Holds null both when the reference was cleared earlier and when collection was
                // detected just now.
                return bindingObject;
            }

            /// <summary>
            /// The body is empty because nothing in this class registers a listener, so the calls
            /// from StopTracking, SetDataRoot and TryGetBindingObject change no state.
            /// </summary>
            public void ReleaseAllListeners()
            {
            }
        }
    }
#pragma warning restore
}

/*
 * Holds the text-bearing controls of the OptimizeProV user control as readonly fields and fills
 * them with localized strings in one method. Each field is constructed along with the instance, so
 * ApplyLanguageTexts can write to all of them without null checks. The method copies each string
 * from a lang member into a TextBlock's Text, a Button's or ContentControl's Content, or an
 * accessibility name. These are plain assignments, not bindings, so the controls keep the strings
 * read at the last call until the method runs again.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using System.Net.Http;
using System.Net.NetworkInformation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using H.NotifyIcon;
using Microsoft.Win32;
using Svg;
using Windows.Media.Protection.PlayReady;
using WinRT;
using Microsoft.UI.Input;
using Windows.Graphics;
using lanneren.Properties.Langs;



namespace lanneren.Views
{
  public sealed partial class OptimizeProV : Microsoft.UI.Xaml.Controls.UserControl
  {
        // Process affinity section
        private readonly TextBlock affinityBackgroundText = new TextBlock();
        private readonly TextBlock affinityFrontText = new TextBlock();
        private readonly TextBlock affinityExText = new TextBlock();
        private readonly Button affinityListEditButton = new Button();
        /// <summary>
        /// Its visible Content is not set in ApplyLanguageTexts; the same string becomes its
        /// accessible name through AutomationProperties, and the visible wording goes to
        /// affinityRecommendText.
        /// </summary>
        private readonly Button affinityRecommendButton = new Button();
        private readonly TextBlock affinityNameTooltipText = new TextBlock();
        private readonly TextBlock affinityRecommendText = new TextBlock();
        private readonly TextBlock affinityNameText = new TextBlock();
        private readonly TextBlock affinityTitleText = new TextBlock();

        // Game options
        private readonly TextBlock mmcssGamesText = new TextBlock();
        private readonly TextBlock mmcssGamesAboutText = new TextBlock();
        private readonly TextBlock gamePriorityLevelText = new TextBlock();
        private readonly Button gamePriorityExcludesButton = new Button();
        private readonly TextBlock gamePriorityText = new TextBlock();
        private readonly TextBlock gamePriorityAboutText = new TextBlock();
        private readonly TextBlock focusAssistText = new TextBlock();
        private readonly TextBlock focusAssistAboutText = new TextBlock();

        // Catalog lists
        private readonly Button ramSkipCatalogButton = new Button();
        private readonly TextBlock apiRamSkipText = new TextBlock();
        private readonly TextBlock apiRamSkipAboutText = new TextBlock();
        private readonly Button excludeCatalogButton = new Button();
        private readonly TextBlock apiExcludeText = new TextBlock();
        private readonly TextBlock apiExcludeAboutText = new TextBlock();
        private readonly Button killCatalogButton = new Button();
        private readonly TextBlock apiKillText = new TextBlock();
        private readonly TextBlock apiKillAboutText = new TextBlock();
        private readonly Button suspendCatalogButton = new Button();
        private readonly TextBlock apiSuspendText = new TextBlock();
        private readonly TextBlock apiSuspendAboutText = new TextBlock();

        // User lists
        private readonly Button excludesListEditButton = new Button();
        private readonly TextBlock excludesListText = new TextBlock();
        private readonly TextBlock excludesListInfoText = new TextBlock();
        private readonly Button noFullscreenListEditButton = new Button();
        private readonly TextBlock noFullscreenListText = new TextBlock();
        private readonly TextBlock noFullscreenListInfoText = new TextBlock();
        private readonly Button otherListEditButton = new Button();
        private readonly Button suspendListEditButton = new Button();
        private readonly TextBlock suspendListText = new TextBlock();
        private readonly TextBlock suspendListInfoText = new TextBlock();
        /// <summary>
        /// Unlike the labels, this section heading is a ContentControl, so its string is assigned
        /// to Content and shown through the control's content presenter.
        /// </summary>
        private readonly ContentControl userListsSection = new ContentControl();
        private readonly ContentControl apiListsSection = new ContentControl();

        // Memory cleaning and kernel timer
        private readonly Button ramCleanSkipButton = new Button();
        private readonly HyperlinkButton ramCleanCatalogLink = new HyperlinkButton();
        private readonly TextBlock ramBackgroundText = new TextBlock();
        private readonly TextBlock ramBackgroundAboutText = new TextBlock();
        private readonly Button kernelTimerSkipButton = new Button();
        private readonly TextBlock kernelTimerSkipText = new TextBlock();
        private readonly TextBlock kernelTimerSkipAboutText = new TextBlock();
        private readonly TextBlock kernelTimerHighFreqText = new TextBlock();
        private readonly TextBlock kernelTimerHighFreqAboutText = new TextBlock();
        /// <summary>
        /// A second label and tooltip pair for the affinity name; ApplyLanguageTexts gives them the
        /// same strings as affinityNameText and affinityNameTooltipText, so both places read
        /// identically.
        /// </summary>
        private readonly TextBlock affinityNameText2 = new TextBlock();
        private readonly TextBlock affinityNameTooltipText2 = new TextBlock();
        private readonly TextBlock explorerMaskText = new TextBlock();
        private readonly TextBlock explorerMaskTooltipText = new TextBlock();

        // Add-on options
        private readonly TextBlock turnOffUserInterfaceText = new TextBlock();
        private readonly TextBlock proTooltipText = new TextBlock();
        private readonly TextBlock testOptionText = new TextBlock();
        private readonly TextBlock testOptionTooltipText = new TextBlock();
        private readonly TextBlock criticalButtonAboutText = new TextBlock();
        private readonly TextBlock addonTooltip2Text = new TextBlock();
        private readonly TextBlock delayIdleLabelText = new TextBlock();
        private readonly TextBlock basicOptionText = new TextBlock();
        private readonly TextBlock delay10sText = new TextBlock();
        private readonly TextBlock addonTooltip1Text = new TextBlock();

        // Categories and profiles
        private readonly ContentControl category4Button = new ContentControl();
        private readonly ContentControl category3Button = new ContentControl();
        /// <summary>
        /// Only its accessible name is set here; its items are not touched by ApplyLanguageTexts.
        /// </summary>
        private readonly ComboBox profilesComboBox = new ComboBox();
        private readonly Button manageProfilesButton = new Button();
        private readonly TextBlock profilesHintText = new TextBlock();
        private readonly Button hardwareWizardButton = new Button();

        /// <summary>
        /// Writes every localized string into its control in one pass. The assignments do not
        /// depend on each other, so their order does not matter, and running the method again
        /// overwrites each value with the lang member's current text. A control that is added to
        /// the fields but not assigned here keeps its empty default text.
        /// </summary>
        private void ApplyLanguageTexts()
        {
            affinityBackgroundText.Text = lang.affinity_pro_background;
            affinityFrontText.Text = lang.affinity_pro_front;
            affinityExText.Text = lang.affinity_pro_ex;

            // Five edit buttons share one caption string, so changing EditList relabels all of
            // them at once.
            affinityListEditButton.Content = lang.EditList;
            excludesListEditButton.Content = lang.EditList;
            noFullscreenListEditButton.Content = lang.EditList;
            otherListEditButton.Content = lang.EditList;
            suspendListEditButton.Content = lang.EditList;

            // Sets the name read by screen readers, which matters because this button gets no
            // Content string in this method.
            AutomationProperties.SetName(affinityRecommendButton, lang.affinity_rec);
            affinityRecommendText.Text = lang.affinity_rec;

            affinityNameTooltipText.Text = lang.affinity_pro_name_tooltip;
            // The duplicate tooltip and name controls receive the same two strings as their first
            // copies.
            affinityNameTooltipText2.Text = lang.affinity_pro_name_tooltip;
            affinityNameText.Text = lang.affinity_pro_name;
            affinityNameText2.Text = lang.affinity_pro_name;
            affinityTitleText.Text = lang.affinity_pro_1;

            mmcssGamesText.Text = lang.pro_mmcss_games;
            mmcssGamesAboutText.Text = lang.pro_mmcss_games_about;
            gamePriorityLevelText.Text = lang.pro_game_priority_level;
            // This button has its own caption string rather than the shared EditList or
            // pro_catalog_edit captions.
            gamePriorityExcludesButton.Content = lang.pro_game_priority_excludes_edit;
            gamePriorityText.Text = lang.pro_game_priority;
            gamePriorityAboutText.Text = lang.pro_game_priority_about;
            focusAssistText.Text = lang.pro_focus_assist;
            focusAssistAboutText.Text = lang.pro_focus_assist_about;

            // The four catalog buttons share the pro_catalog_edit caption, separate from the
            // EditList caption of the user-list buttons.
            ramSkipCatalogButton.Content = lang.pro_catalog_edit;
            excludeCatalogButton.Content = lang.pro_catalog_edit;
            killCatalogButton.Content = lang.pro_catalog_edit;
            suspendCatalogButton.Content = lang.pro_catalog_edit;

            apiRamSkipText.Text = lang.pro_api_ram_skip;
            apiRamSkipAboutText.Text = lang.pro_api_ram_skip_about;
            apiExcludeText.Text = lang.pro_api_exclude;
            apiExcludeAboutText.Text = lang.pro_api_exclude_about;
            apiKillText.Text = lang.pro_api_kill;
            apiKillAboutText.Text = lang.pro_api_kill_about;
            apiSuspendText.Text = lang.pro_api_suspend;
            apiSuspendAboutText.Text = lang.pro_api_suspend_about;

            // The user-list toggles take their labels from differently styled keys, such as
            // ExcludesLIST_onoff, while their info lines come from the pro_addon_tooltip keys.
            excludesListText.Text = lang.ExcludesLIST_onoff;
            excludesListInfoText.Text = lang.pro_addon_tooltip_exclude_info;
            noFullscreenListText.Text = lang.CustomPRONofullscreenLIST;
            noFullscreenListInfoText.Text = lang.pro_addon_tooltip_notfullscreen_info;
            suspendListText.Text = lang.SuspendProcessLISTOFFON;
            suspendListInfoText.Text = lang.pro_addon_tooltip_suspend_info;
            // The two section headings are ContentControls, so the strings are assigned to Content
            // rather than to Text.
            userListsSection.Content = lang.pro_user_lists_section;
            apiListsSection.Content = lang.pro_api_lists_section;

            ramCleanSkipButton.Content = lang.ram_clean_skip_edit;
            // A HyperlinkButton takes its caption through Content, like the plain buttons around
            // it.
            ramCleanCatalogLink.Content = lang.ram_clean_catalog_link;
            ramBackgroundText.Text = lang.ram_background_pro;
            ramBackgroundAboutText.Text = lang.ram_background_pro_about;
            kernelTimerSkipButton.Content = lang.pro_kernel_timer_skip_edit;
            kernelTimerSkipText.Text = lang.pro_kernel_timer_skip;
            kernelTimerSkipAboutText.Text = lang.pro_kernel_timer_skip_about;
            kernelTimerHighFreqText.Text = lang.kernel_timer_high_freq;
            kernelTimerHighFreqAboutText.Text = lang.kernel_timer_high_freq_about;
            // The explorer mask label and its tooltip text are filled here with the memory and
            // kernel timer group, not with the other affinity strings.
            explorerMaskText.Text = lang.explorer_exe_mask;
            explorerMaskTooltipText.Text = lang.explorer_exe_mask_tooltip;

            turnOffUserInterfaceText.Text = lang.TurnOfUserInterface;
            proTooltipText.Text = lang.pro_tooltip_1;
            testOptionText.Text = lang.Pro_addon_test_option;
            // The test option's tooltip comes from a key in capitals, PRO_TOOLTIP_ADDON_4, unlike
            // the lowercase addon tooltip keys below.
            testOptionTooltipText.Text = lang.PRO_TOOLTIP_ADDON_4;
            criticalButtonAboutText.Text = lang.CriticalButton_about;
            addonTooltip2Text.Text = lang.pro_addon_tooltip_2;
            delayIdleLabelText.Text = lang.pro_delay_idle_label;
            basicOptionText.Text = lang.pro_basic_1_1;
            delay10sText.Text = lang.Delay10s;
            addonTooltip1Text.Text = lang.pro_addon_tooltip_1;

            // The category controls are ContentControls, so each string is assigned to Content
            // just as with the section headings.
            category4Button.Content = lang.pro_category_4;
            category3Button.Content = lang.pro_category_3;
            // The profiles combo box gets no visible label in this method; this accessible name is
            // the only text it receives here.
            AutomationProperties.SetName(profilesComboBox, lang.pro_profiles_combo_label);
            manageProfilesButton.Content = lang.pro_profiles_manage;
            profilesHintText.Text = lang.pro_profiles_hint;
            // The hardware wizard button is the last control filled; a new localized control needs
            // its own line in this method to receive text.
            hardwareWizardButton.Content = lang.pro_hw_wizard_button;
        }

    }
}

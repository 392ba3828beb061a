namespace lanneren.lanneren_XamlTypeInfo
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Diagnostics;
    using global::System.Reflection;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Media.Media3D;

    /// <summary>
    /// XamlTypeInfoProvider provides metadata for Xaml when the application is running in Xaml framework based runtimes.
    /// Each physical project needs to have one XamlTypeInfoProvider that is in the default namespace of the project. This source
    /// file is generated primarily through inspecting the compiled output of xaml within the project, so that the runtime type metadata 
    /// matches static aspects of the program that are declared in xaml. This file is required for operation of xaml, debug
    /// overlays such as live tree, and other metadata features
    /// </summary>
    partial class XamlTypeInfoProvider
    {
        private System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> otherProviders = new System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider = null;
                    provider = new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(provider);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }

        private Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            Microsoft.UI.Xaml.Markup.IXamlType returnedXamlType = null;
            foreach (Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(typeName);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    returnedXamlType = xamlType;
                }
            }
            return returnedXamlType;
        }
        private Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(System.Type type)
        {
            Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            Microsoft.UI.Xaml.Markup.IXamlType returnedXamlType = null;
            foreach (Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(type);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    returnedXamlType = xamlType;
                }
            }
            return returnedXamlType;
        }
        // Members
        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (global::System.Boolean)Value;
        }
        private object get_1_UiCursor_Kind(object instance)
        {
            return global::lanneren.Core.UiCursor.GetKind((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_1_UiCursor_Kind(object instance, object Value)
        {
            global::lanneren.Core.UiCursor.SetKind((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.String)Value);
        }
        private object get_2_HintToolTip_FastHover(object instance)
        {
            return global::lanneren.Core.HintToolTip.GetFastHover((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_2_HintToolTip_FastHover(object instance, object Value)
        {
            global::lanneren.Core.HintToolTip.SetFastHover((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.Boolean)Value);
        }
        private object get_3_TextBlockAttach_FormattedText(object instance)
        {
            return global::lanneren.Core.TextBlockAttach.GetFormattedText((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_3_TextBlockAttach_FormattedText(object instance, object Value)
        {
            global::lanneren.Core.TextBlockAttach.SetFormattedText((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.String)Value);
        }
        private object get_4_LangExtension_Key(object instance)
        {
            return ((global::lanneren.Core.LangExtension)instance).Key;
        }
        private void set_4_LangExtension_Key(object instance, object Value)
        {
            ((global::lanneren.Core.LangExtension)instance).Key = (global::System.String)Value;
        }
        private object get_5_ImgExtension_Path(object instance)
        {
            return ((global::lanneren.Core.ImgExtension)instance).Path;
        }
        private void set_5_ImgExtension_Path(object instance, object Value)
        {
            ((global::lanneren.Core.ImgExtension)instance).Path = (global::System.String)Value;
        }
        private object get_6_ImgExtension_DecodeWidth(object instance)
        {
            return ((global::lanneren.Core.ImgExtension)instance).DecodeWidth;
        }
        private void set_6_ImgExtension_DecodeWidth(object instance, object Value)
        {
            ((global::lanneren.Core.ImgExtension)instance).DecodeWidth = (global::System.Int32)Value;
        }
        private object get_7_Alerts_Alerty_CurrentList(object instance)
        {
            return ((global::lanneren.Engine.Windows.Alerts)instance).Alerty_CurrentList;
        }
        private object get_8_Alert_ID(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).ID;
        }
        private void set_8_Alert_ID(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).ID = (global::System.String)Value;
        }
        private object get_9_Alert_TitlePl(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).TitlePl;
        }
        private void set_9_Alert_TitlePl(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).TitlePl = (global::System.String)Value;
        }
        private object get_10_Alert_TitleEn(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).TitleEn;
        }
        private void set_10_Alert_TitleEn(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).TitleEn = (global::System.String)Value;
        }
        private object get_11_Alert_AboutPl(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).AboutPl;
        }
        private void set_11_Alert_AboutPl(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).AboutPl = (global::System.String)Value;
        }
        private object get_12_Alert_AboutEn(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).AboutEn;
        }
        private void set_12_Alert_AboutEn(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).AboutEn = (global::System.String)Value;
        }
        private object get_13_Alert_UrlPl(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).UrlPl;
        }
        private void set_13_Alert_UrlPl(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).UrlPl = (global::System.String)Value;
        }
        private object get_14_Alert_UrlEn(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).UrlEn;
        }
        private void set_14_Alert_UrlEn(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).UrlEn = (global::System.String)Value;
        }
        private object get_15_Alert_BackgroundImageUrl(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).BackgroundImageUrl;
        }
        private void set_15_Alert_BackgroundImageUrl(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).BackgroundImageUrl = (global::System.String)Value;
        }
        private object get_16_Alert_FromDate(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).FromDate;
        }
        private void set_16_Alert_FromDate(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).FromDate = (global::System.DateTime)Value;
        }
        private object get_17_Alert_ToDate(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).ToDate;
        }
        private void set_17_Alert_ToDate(object instance, object Value)
        {
            ((global::lanneren.Models.Alert)instance).ToDate = (global::System.DateTime)Value;
        }
        private object get_18_Alert_DisplayTitle(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).DisplayTitle;
        }
        private object get_19_Alert_DisplayAbout(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).DisplayAbout;
        }
        private object get_20_Alert_DisplayUrl(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).DisplayUrl;
        }
        private object get_21_Alert_HasUrl(object instance)
        {
            return ((global::lanneren.Models.Alert)instance).HasUrl;
        }
        private object get_22_Alerts_CurrentAlertDisplay(object instance)
        {
            return ((global::lanneren.Engine.Windows.Alerts)instance).CurrentAlertDisplay;
        }
        private object get_23_EulaChangedWindow_Accepted(object instance)
        {
            return ((global::lanneren.Engine.Windows.EulaChangedWindow)instance).Accepted;
        }
        private object get_24_LicenseAccept_ExitOnDecline(object instance)
        {
            return ((global::lanneren.Engine.Windows.LicenseAccept)instance).ExitOnDecline;
        }
        private void set_24_LicenseAccept_ExitOnDecline(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.LicenseAccept)instance).ExitOnDecline = (global::System.Boolean)Value;
        }
        private object get_25_LoginTrialWarnDialog_Confirmed(object instance)
        {
            return ((global::lanneren.Engine.Windows.LoginTrialWarnDialog)instance).Confirmed;
        }
        private object get_26_ProgressBar_IsIndeterminate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
        }
        private void set_26_ProgressBar_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (global::System.Boolean)Value;
        }
        private object get_27_ProgressBar_ShowError(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
        }
        private void set_27_ProgressBar_ShowError(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (global::System.Boolean)Value;
        }
        private object get_28_ProgressBar_ShowPaused(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
        }
        private void set_28_ProgressBar_ShowPaused(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (global::System.Boolean)Value;
        }
        private object get_29_ProgressBar_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
        }
        private object get_30_ProgressRing_IsActive(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }
        private void set_30_ProgressRing_IsActive(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (global::System.Boolean)Value;
        }
        private object get_31_ProgressRing_IsIndeterminate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }
        private void set_31_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (global::System.Boolean)Value;
        }
        private object get_32_ProgressRing_Maximum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }
        private void set_32_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double)Value;
        }
        private object get_33_ProgressRing_Minimum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }
        private void set_33_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double)Value;
        }
        private object get_34_ProgressRing_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }
        private object get_35_ProgressRing_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }
        private void set_35_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double)Value;
        }
        private object get_36_DockPanel_LastChildFill(object instance)
        {
            return ((global::lanneren.Core.Compat.DockPanel)instance).LastChildFill;
        }
        private void set_36_DockPanel_LastChildFill(object instance, object Value)
        {
            ((global::lanneren.Core.Compat.DockPanel)instance).LastChildFill = (global::System.Boolean)Value;
        }
        private object get_37_DockPanel_Dock(object instance)
        {
            return lanneren.Core.Compat.DockPanel.GetDock((global::Microsoft.UI.Xaml.UIElement)instance);
        }
        private void set_37_DockPanel_Dock(object instance, object Value)
        {
            lanneren.Core.Compat.DockPanel.SetDock((global::Microsoft.UI.Xaml.UIElement)instance, (global::lanneren.Core.Compat.Dock)Value);
        }
        private object get_38_TrialExpiredWindow_ContinueAsFree(object instance)
        {
            return ((global::lanneren.Engine.Windows.TrialExpiredWindow)instance).ContinueAsFree;
        }
        private object get_39_WrapPanel_Orientation(object instance)
        {
            return ((global::lanneren.Core.Compat.WrapPanel)instance).Orientation;
        }
        private void set_39_WrapPanel_Orientation(object instance, object Value)
        {
            ((global::lanneren.Core.Compat.WrapPanel)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
        }
        private object get_40_CrashReportWindow_Sent(object instance)
        {
            return ((global::lanneren.Engine.Windows.CrashReportWindow)instance).Sent;
        }
        private object get_41_GConfigBackupRestoreWindow_Result(object instance)
        {
            return ((global::lanneren.Engine.Windows.GConfigBackupRestoreWindow)instance).Result;
        }
        private object get_42_GConfigRemoveConfirmWindow_Result(object instance)
        {
            return ((global::lanneren.Engine.Windows.GConfigRemoveConfirmWindow)instance).Result;
        }
        private object get_43_OptimizeConfirmWindow_Confirmed(object instance)
        {
            return ((global::lanneren.Engine.Windows.OptimizeConfirmWindow)instance).Confirmed;
        }
        private object get_44_OptimizeConfirmWindow_Choice(object instance)
        {
            return ((global::lanneren.Engine.Windows.OptimizeConfirmWindow)instance).Choice;
        }
        private object get_45_OptimizeFolderPickWindow_Result(object instance)
        {
            return ((global::lanneren.Engine.Windows.OptimizeFolderPickWindow)instance).Result;
        }
        private object get_46_OptimizeWindowProgress_IsCancelRequested(object instance)
        {
            return ((global::lanneren.Engine.Windows.OptimizeWindowProgress)instance).IsCancelRequested;
        }
        private object get_47_RadialGradientBrush_GradientStops(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientStops;
        }
        private object get_48_RadialGradientBrush_Center(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center;
        }
        private void set_48_RadialGradientBrush_Center(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center = (global::Windows.Foundation.Point)Value;
        }
        private object get_49_RadialGradientBrush_GradientOrigin(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin;
        }
        private void set_49_RadialGradientBrush_GradientOrigin(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin = (global::Windows.Foundation.Point)Value;
        }
        private object get_50_RadialGradientBrush_InterpolationSpace(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace;
        }
        private void set_50_RadialGradientBrush_InterpolationSpace(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace = (global::Microsoft.UI.Composition.CompositionColorSpace)Value;
        }
        private object get_51_RadialGradientBrush_MappingMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode;
        }
        private void set_51_RadialGradientBrush_MappingMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode = (global::Microsoft.UI.Xaml.Media.BrushMappingMode)Value;
        }
        private object get_52_RadialGradientBrush_RadiusX(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX;
        }
        private void set_52_RadialGradientBrush_RadiusX(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX = (global::System.Double)Value;
        }
        private object get_53_RadialGradientBrush_RadiusY(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY;
        }
        private void set_53_RadialGradientBrush_RadiusY(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY = (global::System.Double)Value;
        }
        private object get_54_RadialGradientBrush_SpreadMethod(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod;
        }
        private void set_54_RadialGradientBrush_SpreadMethod(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod = (global::Microsoft.UI.Xaml.Media.GradientSpreadMethod)Value;
        }
        private object get_55_TempCleanProgressWindow_IsFinished(object instance)
        {
            return ((global::lanneren.Engine.Windows.TempCleanProgressWindow)instance).IsFinished;
        }
        private object get_56_StartupDebugConfirmWindow_Confirmed(object instance)
        {
            return ((global::lanneren.Engine.Windows.StartupDebugConfirmWindow)instance).Confirmed;
        }
        private object get_57_StartupDebugSendWindow_Choice(object instance)
        {
            return ((global::lanneren.Engine.Windows.StartupDebugSendWindow)instance).Choice;
        }
        private object get_58_StartupDebugSendWindow_UserNotes(object instance)
        {
            return ((global::lanneren.Engine.Windows.StartupDebugSendWindow)instance).UserNotes;
        }
        private object get_59_StartupNetworkBlockedWindow_Choice(object instance)
        {
            return ((global::lanneren.Engine.Windows.StartupNetworkBlockedWindow)instance).Choice;
        }
        private object get_60_FriendDialogWindow_Result(object instance)
        {
            return ((global::lanneren.Engine.Windows.FriendDialogWindow)instance).Result;
        }
        private object get_61_ChooseWindowForGame_SelectedMonitor(object instance)
        {
            return ((global::lanneren.Engine.Windows.ChooseWindowForGame)instance).SelectedMonitor;
        }
        private object get_62_MobileFilesWindow_InboxRows(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFilesWindow)instance).InboxRows;
        }
        private object get_63_MobileFileRow_Id(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).Id;
        }
        private void set_63_MobileFileRow_Id(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).Id = (global::System.String)Value;
        }
        private object get_64_MobileFileRow_Name(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).Name;
        }
        private void set_64_MobileFileRow_Name(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).Name = (global::System.String)Value;
        }
        private object get_65_MobileFileRow_SizeLabel(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).SizeLabel;
        }
        private void set_65_MobileFileRow_SizeLabel(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).SizeLabel = (global::System.String)Value;
        }
        private object get_66_MobileFileRow_Meta(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).Meta;
        }
        private void set_66_MobileFileRow_Meta(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).Meta = (global::System.String)Value;
        }
        private object get_67_MobileFileRow_Thumb(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).Thumb;
        }
        private void set_67_MobileFileRow_Thumb(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).Thumb = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }
        private object get_68_MobileFileRow_Progress(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).Progress;
        }
        private void set_68_MobileFileRow_Progress(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).Progress = (global::System.Double)Value;
        }
        private object get_69_MobileFileRow_ProgressVis(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).ProgressVis;
        }
        private void set_69_MobileFileRow_ProgressVis(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).ProgressVis = (global::Microsoft.UI.Xaml.Visibility)Value;
        }
        private object get_70_MobileFileRow_CanOpen(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).CanOpen;
        }
        private void set_70_MobileFileRow_CanOpen(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileFileRow)instance).CanOpen = (global::System.Boolean)Value;
        }
        private object get_71_MobileFileRow_TipOpen(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).TipOpen;
        }
        private object get_72_MobileFileRow_TipFolder(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).TipFolder;
        }
        private object get_73_MobileFileRow_TipDelete(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFileRow)instance).TipDelete;
        }
        private object get_74_MobileFilesWindow_OutboxRows(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileFilesWindow)instance).OutboxRows;
        }
        private object get_75_MacroFlatRowTemplateSelector_GroupTemplate(object instance)
        {
            return ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).GroupTemplate;
        }
        private void set_75_MacroFlatRowTemplateSelector_GroupTemplate(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).GroupTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_76_MacroFlatRowTemplateSelector_ShortcutTemplate(object instance)
        {
            return ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).ShortcutTemplate;
        }
        private void set_76_MacroFlatRowTemplateSelector_ShortcutTemplate(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).ShortcutTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_77_MacroFlatRowTemplateSelector_EmptyGroupTemplate(object instance)
        {
            return ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).EmptyGroupTemplate;
        }
        private void set_77_MacroFlatRowTemplateSelector_EmptyGroupTemplate(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).EmptyGroupTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_78_MacroFlatRowTemplateSelector_AfterGroupTemplate(object instance)
        {
            return ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).AfterGroupTemplate;
        }
        private void set_78_MacroFlatRowTemplateSelector_AfterGroupTemplate(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MacroFlatRowTemplateSelector)instance).AfterGroupTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_79_MobileMacrosWindow_Rows(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacrosWindow)instance).Rows;
        }
        private object get_80_MobileMacroRow_Id(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Id;
        }
        private void set_80_MobileMacroRow_Id(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Id = (global::System.String)Value;
        }
        private object get_81_MobileMacroRow_Name(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Name;
        }
        private void set_81_MobileMacroRow_Name(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Name = (global::System.String)Value;
        }
        private object get_82_MobileMacroRow_KindLabel(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).KindLabel;
        }
        private void set_82_MobileMacroRow_KindLabel(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).KindLabel = (global::System.String)Value;
        }
        private object get_83_MobileMacroRow_ExtraInfo(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ExtraInfo;
        }
        private void set_83_MobileMacroRow_ExtraInfo(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ExtraInfo = (global::System.String)Value;
        }
        private object get_84_MobileMacroRow_IconPath(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IconPath;
        }
        private void set_84_MobileMacroRow_IconPath(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IconPath = (global::System.String)Value;
        }
        private object get_85_MobileMacroRow_IsGroup(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IsGroup;
        }
        private void set_85_MobileMacroRow_IsGroup(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IsGroup = (global::System.Boolean)Value;
        }
        private object get_86_MobileMacroRow_GroupId(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).GroupId;
        }
        private void set_86_MobileMacroRow_GroupId(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).GroupId = (global::System.String)Value;
        }
        private object get_87_MobileMacroRow_Depth(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Depth;
        }
        private void set_87_MobileMacroRow_Depth(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Depth = (global::System.Int32)Value;
        }
        private object get_88_MobileMacroRow_Slot(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Slot;
        }
        private void set_88_MobileMacroRow_Slot(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).Slot = (global::lanneren.Engine.Windows.MacroFlatSlot)Value;
        }
        private object get_89_MobileMacroRow_PlaceholderLabel(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).PlaceholderLabel;
        }
        private void set_89_MobileMacroRow_PlaceholderLabel(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).PlaceholderLabel = (global::System.String)Value;
        }
        private object get_90_MobileMacroRow_RunAsAdmin(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).RunAsAdmin;
        }
        private void set_90_MobileMacroRow_RunAsAdmin(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).RunAsAdmin = (global::System.Boolean)Value;
        }
        private object get_91_MobileMacroRow_IsPlaceholder(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IsPlaceholder;
        }
        private object get_92_MobileMacroRow_IsAddToGroup(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IsAddToGroup;
        }
        private object get_93_MobileMacroRow_IsAfterGroup(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).IsAfterGroup;
        }
        private object get_94_MobileMacroRow_DepthMargin(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).DepthMargin;
        }
        private object get_95_MobileMacroRow_ChildRailVisibility(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ChildRailVisibility;
        }
        private object get_96_MobileMacroRow_ExtraInfoVisibility(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ExtraInfoVisibility;
        }
        private object get_97_MobileMacroRow_AdminVisibility(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).AdminVisibility;
        }
        private object get_98_MobileMacroRow_DropHint(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).DropHint;
        }
        private void set_98_MobileMacroRow_DropHint(object instance, object Value)
        {
            ((global::lanneren.Engine.Windows.MobileMacroRow)instance).DropHint = (global::lanneren.Models.DropPosition)Value;
        }
        private object get_99_MobileMacroRow_ShowDropAbove(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ShowDropAbove;
        }
        private object get_100_MobileMacroRow_ShowDropBelow(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ShowDropBelow;
        }
        private object get_101_MobileMacroRow_ShowDropIn(object instance)
        {
            return ((global::lanneren.Engine.Windows.MobileMacroRow)instance).ShowDropIn;
        }
        private object get_102_NotifyMiniToast_DipHeight(object instance)
        {
            return ((global::lanneren.Engine.Windows.NotifyMiniToast)instance).DipHeight;
        }
        private object get_103_NumberBox_Minimum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Minimum;
        }
        private void set_103_NumberBox_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Minimum = (global::System.Double)Value;
        }
        private object get_104_NumberBox_Maximum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Maximum;
        }
        private void set_104_NumberBox_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Maximum = (global::System.Double)Value;
        }
        private object get_105_NumberBox_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Value;
        }
        private void set_105_NumberBox_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Value = (global::System.Double)Value;
        }
        private object get_106_NumberBox_SpinButtonPlacementMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SpinButtonPlacementMode;
        }
        private void set_106_NumberBox_SpinButtonPlacementMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SpinButtonPlacementMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode)Value;
        }
        private object get_107_NumberBox_SmallChange(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SmallChange;
        }
        private void set_107_NumberBox_SmallChange(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SmallChange = (global::System.Double)Value;
        }
        private object get_108_NumberBox_LargeChange(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).LargeChange;
        }
        private void set_108_NumberBox_LargeChange(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).LargeChange = (global::System.Double)Value;
        }
        private object get_109_NumberBox_AcceptsExpression(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).AcceptsExpression;
        }
        private void set_109_NumberBox_AcceptsExpression(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).AcceptsExpression = (global::System.Boolean)Value;
        }
        private object get_110_NumberBox_Description(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Description;
        }
        private void set_110_NumberBox_Description(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Description = Value;
        }
        private object get_111_NumberBox_Header(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Header;
        }
        private void set_111_NumberBox_Header(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Header = Value;
        }
        private object get_112_NumberBox_HeaderTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).HeaderTemplate;
        }
    }
}

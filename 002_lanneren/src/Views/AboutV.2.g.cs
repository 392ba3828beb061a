#pragma warning disable 1591
namespace lanneren.Views
{
    
    
    /// <summary>
    /// AboutV
    /// </summary>
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.lannerenVtableClasses.lanneren_Views_AboutVWinRTTypeDetails))]
    public sealed partial class AboutV : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged, lanneren.Core.ITrayRestorable, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
    }
}

namespace lanneren.Views
{
    public sealed partial class AboutV : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged, lanneren.Core.ITrayRestorable, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.lannerenVtableClasses.lanneren_Engine_Windows_FriendCardWindowWinRTTypeDetails))]
        private partial class AboutV_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IAboutV_Bindings
        {
            // DataRoot:AboutV ElementName: Type:System.Double[]
            private void Update_CpuTempHistoryValues(double[] obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_lanneren_Views_Controls_SparklineChartControl_Values(this.obj161, obj, null);
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_lanneren_Views_Controls_SparklineChartControl_Values(this.obj169, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_CpuClock(string obj, int phase)
            {
                if(null != obj) Update_M_ToGhz_2071043894(phase);
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj162, obj, null);
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj165, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_lanneren_Properties_Langs_lang_CpuClockLabel(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj164, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_CpuTemp(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj167, obj, null);
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj182, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_lanneren_Properties_Langs_lang_CpuUsageLabel(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj170, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.Double
            private void Update_CpuLoad(double obj, int phase)
            {
                Update_M_FormatPercent_3924748752(phase);
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(this.obj171, obj);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_lanneren_Properties_Langs_lang_CpuCoresThreadsLabel(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj172, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_CpuCoresThreads(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj173, obj, null);
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj179, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_lanneren_Properties_Langs_lang_SystemUptimeLabel(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj174, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_SystemUptimeText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj175, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_lanneren_Properties_Langs_lang_SystemProcessesLabel(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj176, obj, null);
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_SystemProcessCountText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj177, obj, null);
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj178, obj, null);
                }
            }

            // FunctionThis: ToGhz 
            private void Update_M_ToGhz_2071043894(int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.PendingFunctionBindings["M_ToGhz_2071043894"] = Invoke_M_ToGhz_2071043894;
                    this.PendingFunctionBindings["M_ToGhz_2071043894"] = Invoke_M_ToGhz_2071043894;
                }
            }

            // FunctionThis: FormatPercent 
            private void Update_M_FormatPercent_3924748752(int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.PendingFunctionBindings["M_FormatPercent_3924748752"] = Invoke_M_FormatPercent_3924748752;
                }
            }

            // DataRoot:AboutV ElementName: Type:System.String
            private void Update_lanneren_Properties_Langs_lang_RefreshIntervalLabel(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::lanneren.Views.AboutV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj187, obj, null);
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            private partial class AboutV_obj1_BindingsTracking
            {
                private global::System.WeakReference<AboutV_obj1_Bindings> weakRefToBindingObj; 

                private global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.HardwareMonitorNode> cache_FlatSensorRows = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.HardwareInfoGroup> cache_HardwareInfoGroups = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::lanneren.Views.RamSlotDisplay> cache_RamSlots = null;

                public AboutV_obj1_BindingsTracking(AboutV_obj1_Bindings obj) 
                {
                    this.weakRefToBindingObj = new global::System.WeakReference<AboutV_obj1_Bindings>(obj);
                }

                public AboutV_obj1_Bindings TryGetBindingObject()
                {
                    AboutV_obj1_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            // The BindingTracking object stays alive for tracking purposes for a short while
                            // after the binding object is collected.  If we unsubscribe at that point, we
                            // may not unhook everything, so we need to do it explicitly now.
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }

                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);

                    UpdateChildListeners_FlatSensorRows(null);
                    UpdateChildListeners_HardwareInfoGroups(null);
                    UpdateChildListeners_RamSlots(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    AboutV_obj1_Bindings bindingObject = TryGetBindingObject();
                    if (bindingObject != null) 
                    {
                        string propName = e.PropertyName; 
                        AboutV sourceAsType = sender as AboutV;
                        if (string.IsNullOrEmpty(propName))
                        {
                            /* update all of the bindings */
                            if (sourceAsType != null)
                            {
                                bindingObject.Update_FlatSensorRows(sourceAsType.FlatSensorRows, DATA_CHANGED);
                                bindingObject.Update_CpuTempSourceHint(sourceAsType.CpuTempSourceHint, DATA_CHANGED);
                                bindingObject.Update_HardwareInfoGroups(sourceAsType.HardwareInfoGroups, DATA_CHANGED);
                                bindingObject.Update_RamSubtitle(sourceAsType.RamSubtitle, DATA_CHANGED);
                                bindingObject.Update_RamDieText(sourceAsType.RamDieText, DATA_CHANGED);
                                bindingObject.Update_RamDieVisibility(sourceAsType.RamDieVisibility, DATA_CHANGED);
                                bindingObject.Update_RamUsageHistoryValues(sourceAsType.RamUsageHistoryValues, DATA_CHANGED);
                                bindingObject.Update_SparkSampleSeconds(sourceAsType.SparkSampleSeconds, DATA_CHANGED);
                                bindingObject.Update_RamPrimaryTimings(sourceAsType.RamPrimaryTimings, DATA_CHANGED);
                                bindingObject.Update_RamCurrentMhz(sourceAsType.RamCurrentMhz, DATA_CHANGED);
                                bindingObject.Update_RamUsagePercent(sourceAsType.RamUsagePercent, DATA_CHANGED);
                                bindingObject.Update_RamUsageText(sourceAsType.RamUsageText, DATA_CHANGED);
                                bindingObject.Update_RamSlots(sourceAsType.RamSlots, DATA_CHANGED);
                                bindingObject.Update_DeclaredMemoryText(sourceAsType.DeclaredMemoryText, DATA_CHANGED);
                                bindingObject.Update_RamTotal(sourceAsType.RamTotal, DATA_CHANGED);
                                bindingObject.Update_M_FormatPercent_571050510(DATA_CHANGED);
                                bindingObject.Update_RamUsageUsedText(sourceAsType.RamUsageUsedText, DATA_CHANGED);
                                bindingObject.Update_RamUsageRestText(sourceAsType.RamUsageRestText, DATA_CHANGED);
                                bindingObject.Update_GpuName(sourceAsType.GpuName, DATA_CHANGED);
                                bindingObject.Update_GpuCoreUsageHistoryValues(sourceAsType.GpuCoreUsageHistoryValues, DATA_CHANGED);
                                bindingObject.Update_GpuTempHistoryValues(sourceAsType.GpuTempHistoryValues, DATA_CHANGED);
                                bindingObject.Update_GpuMemoryUsageHistoryValues(sourceAsType.GpuMemoryUsageHistoryValues, DATA_CHANGED);
                                bindingObject.Update_GpuCoreClock(sourceAsType.GpuCoreClock, DATA_CHANGED);
                                bindingObject.Update_GpuTemp(sourceAsType.GpuTemp, DATA_CHANGED);
                                bindingObject.Update_GpuCoreLoad(sourceAsType.GpuCoreLoad, DATA_CHANGED);
                                bindingObject.Update_GpuMemoryLoad(sourceAsType.GpuMemoryLoad, DATA_CHANGED);
                                bindingObject.Update_M_FormatPercent_2123047521(DATA_CHANGED);
                                bindingObject.Update_GpuMemClock(sourceAsType.GpuMemClock, DATA_CHANGED);
                                bindingObject.Update_M_ToGhz_2562191745(DATA_CHANGED);
                                bindingObject.Update_M_FormatPercent_3425085635(DATA_CHANGED);
                                bindingObject.Update_CpuName(sourceAsType.CpuName, DATA_CHANGED);
                                bindingObject.Update_CpuUsageHistoryValues(sourceAsType.CpuUsageHistoryValues, DATA_CHANGED);
                                bindingObject.Update_CpuTempHistoryValues(sourceAsType.CpuTempHistoryValues, DATA_CHANGED);
                                bindingObject.Update_CpuClock(sourceAsType.CpuClock, DATA_CHANGED);
                                bindingObject.Update_CpuTemp(sourceAsType.CpuTemp, DATA_CHANGED);
                                bindingObject.Update_CpuLoad(sourceAsType.CpuLoad, DATA_CHANGED);
                                bindingObject.Update_CpuCoresThreads(sourceAsType.CpuCoresThreads, DATA_CHANGED);
                                bindingObject.Update_SystemUptimeText(sourceAsType.SystemUptimeText, DATA_CHANGED);
                                bindingObject.Update_SystemProcessCountText(sourceAsType.SystemProcessCountText, DATA_CHANGED);
                                bindingObject.Update_M_ToGhz_2071043894(DATA_CHANGED);
                                bindingObject.Update_M_FormatPercent_3924748752(DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "FlatSensorRows":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_FlatSensorRows(sourceAsType.FlatSensorRows, DATA_CHANGED);
                                }
                                break;
                                case "CpuTempSourceHint":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuTempSourceHint(sourceAsType.CpuTempSourceHint, DATA_CHANGED);
                                }
                                break;
                                case "HardwareInfoGroups":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_HardwareInfoGroups(sourceAsType.HardwareInfoGroups, DATA_CHANGED);
                                }
                                break;
                                case "RamSubtitle":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamSubtitle(sourceAsType.RamSubtitle, DATA_CHANGED);
                                }
                                break;
                                case "RamDieText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamDieText(sourceAsType.RamDieText, DATA_CHANGED);
                                }
                                break;
                                case "RamDieVisibility":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamDieVisibility(sourceAsType.RamDieVisibility, DATA_CHANGED);
                                }
                                break;
                                case "RamUsageHistoryValues":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamUsageHistoryValues(sourceAsType.RamUsageHistoryValues, DATA_CHANGED);
                                }
                                break;
                                case "SparkSampleSeconds":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_SparkSampleSeconds(sourceAsType.SparkSampleSeconds, DATA_CHANGED);
                                }
                                break;
                                case "RamPrimaryTimings":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamPrimaryTimings(sourceAsType.RamPrimaryTimings, DATA_CHANGED);
                                }
                                break;
                                case "RamCurrentMhz":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamCurrentMhz(sourceAsType.RamCurrentMhz, DATA_CHANGED);
                                }
                                break;
                                case "RamUsagePercent":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamUsagePercent(sourceAsType.RamUsagePercent, DATA_CHANGED);
                                }
                                break;
                                case "RamUsageText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamUsageText(sourceAsType.RamUsageText, DATA_CHANGED);
                                }
                                break;
                                case "RamSlots":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamSlots(sourceAsType.RamSlots, DATA_CHANGED);
                                }
                                break;
                                case "DeclaredMemoryText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_DeclaredMemoryText(sourceAsType.DeclaredMemoryText, DATA_CHANGED);
                                }
                                break;
                                case "RamTotal":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamTotal(sourceAsType.RamTotal, DATA_CHANGED);
                                }
                                break;
                                case "FormatPercent":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_M_FormatPercent_571050510(DATA_CHANGED);
                                    bindingObject.Update_M_FormatPercent_2123047521(DATA_CHANGED);
                                    bindingObject.Update_M_FormatPercent_3425085635(DATA_CHANGED);
                                    bindingObject.Update_M_FormatPercent_3924748752(DATA_CHANGED);
                                }
                                break;
                                case "RamUsageUsedText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamUsageUsedText(sourceAsType.RamUsageUsedText, DATA_CHANGED);
                                }
                                break;
                                case "RamUsageRestText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_RamUsageRestText(sourceAsType.RamUsageRestText, DATA_CHANGED);
                                }
                                break;
                                case "GpuName":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuName(sourceAsType.GpuName, DATA_CHANGED);
                                }
                                break;
                                case "GpuCoreUsageHistoryValues":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuCoreUsageHistoryValues(sourceAsType.GpuCoreUsageHistoryValues, DATA_CHANGED);
                                }
                                break;
                                case "GpuTempHistoryValues":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuTempHistoryValues(sourceAsType.GpuTempHistoryValues, DATA_CHANGED);
                                }
                                break;
                                case "GpuMemoryUsageHistoryValues":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuMemoryUsageHistoryValues(sourceAsType.GpuMemoryUsageHistoryValues, DATA_CHANGED);
                                }
                                break;
                                case "GpuCoreClock":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuCoreClock(sourceAsType.GpuCoreClock, DATA_CHANGED);
                                }
                                break;
                                case "GpuTemp":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuTemp(sourceAsType.GpuTemp, DATA_CHANGED);
                                }
                                break;
                                case "GpuCoreLoad":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuCoreLoad(sourceAsType.GpuCoreLoad, DATA_CHANGED);
                                }
                                break;
                                case "GpuMemoryLoad":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuMemoryLoad(sourceAsType.GpuMemoryLoad, DATA_CHANGED);
                                }
                                break;
                                case "GpuMemClock":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_GpuMemClock(sourceAsType.GpuMemClock, DATA_CHANGED);
                                }
                                break;
                                case "ToGhz":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_M_ToGhz_2562191745(DATA_CHANGED);
                                    bindingObject.Update_M_ToGhz_2071043894(DATA_CHANGED);
                                }
                                break;
                                case "CpuName":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuName(sourceAsType.CpuName, DATA_CHANGED);
                                }
                                break;
                                case "CpuUsageHistoryValues":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuUsageHistoryValues(sourceAsType.CpuUsageHistoryValues, DATA_CHANGED);
                                }
                                break;
                                case "CpuTempHistoryValues":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuTempHistoryValues(sourceAsType.CpuTempHistoryValues, DATA_CHANGED);
                                }
                                break;
                                case "CpuClock":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuClock(sourceAsType.CpuClock, DATA_CHANGED);
                                }
                                break;
                                case "CpuTemp":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuTemp(sourceAsType.CpuTemp, DATA_CHANGED);
                                }
                                break;
                                case "CpuLoad":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuLoad(sourceAsType.CpuLoad, DATA_CHANGED);
                                }
                                break;
                                case "CpuCoresThreads":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_CpuCoresThreads(sourceAsType.CpuCoresThreads, DATA_CHANGED);
                                }
                                break;
                                case "SystemUptimeText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_SystemUptimeText(sourceAsType.SystemUptimeText, DATA_CHANGED);
                                }
                                break;
                                case "SystemProcessCountText":
                                if(sourceAsType != null)
                                {
                                    bindingObject.Update_SystemProcessCountText(sourceAsType.SystemProcessCountText, DATA_CHANGED);
                                }
                                break;
                            }
                        }
                        bindingObject.CompleteUpdate(DATA_CHANGED);
                    }
                }

                // IDataRoot 
                public void UpdateChildListeners_(global::lanneren.Views.AboutV obj)
                {
                    AboutV_obj1_Bindings bindingObject = TryGetBindingObject();
                    if (bindingObject != null)
                    {
                        if (bindingObject.dataRoot != null)
                        {
                             ((global::System.ComponentModel.INotifyPropertyChanged)bindingObject.dataRoot).PropertyChanged -=  PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindingObject.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged +=  PropertyChanged_;
                        }
                    }
                }
                public void PropertyChanged_FlatSensorRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    AboutV_obj1_Bindings bindingObject = TryGetBindingObject();
                    if (bindingObject != null) 
                    { 
                        bindingObject.CompleteUpdate(DATA_CHANGED);
                    }
                }
                public void CollectionChanged_FlatSensorRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    AboutV_obj1_Bindings bindingObject = TryGetBindingObject();
                    if (bindingObject != null)
                    {
                        bindingObject.CompleteUpdate(DATA_CHANGED);
                    }
                }
            };
        }
    }
}

#pragma warning restore 1591

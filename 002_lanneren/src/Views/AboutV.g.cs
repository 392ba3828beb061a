#pragma warning disable 1591
#pragma warning disable 0169
#pragma warning disable 0414
#pragma warning disable 649
#pragma warning disable 8305

namespace lanneren.Views
{
    /// <summary>
    /// AboutV
    /// </summary>
    public sealed partial class AboutV : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::System.ComponentModel.INotifyPropertyChanged, global::lanneren.Core.ITrayRestorable
    {
        partial class AboutV_obj119_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IAboutV_Bindings
        {
            private void Update_SlotNumberText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.obj121; XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(element, obj, null);
                }
            }
            private void Update_DisplayMhz(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.obj122; XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(element, obj, null);
                }
            }
            private void Update_DisplayGb(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.obj123; XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(element, obj, null);
                }
            }
            private void Update_TemperatureText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.obj124; XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(element, obj, null);
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class AboutV_obj119_BindingsTracking
            {
                System.WeakReference<AboutV_obj119_Bindings> weakRefToBindingObj;

                public AboutV_obj119_BindingsTracking(AboutV_obj119_Bindings obj)
                {
                    weakRefToBindingObj = new System.WeakReference<AboutV_obj119_Bindings>(obj);
                }

                public AboutV_obj119_Bindings TryGetBindingObject()
                {
                    AboutV_obj119_Bindings bindingObj = null;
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
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    var obj = TryGetBindingObject();
                    if (obj == null)
                    {
                        return;
                    }
                    string propName = e.PropertyName;
                    lanneren.Views.Controls.RamSlotDisplay SenderObject = sender as lanneren.Views.Controls.RamSlotDisplay;
                    if (string.IsNullOrEmpty(propName))
                    {
                        if(SenderObject == null)
                        {
                            return;
                        }
                        obj.Update_ChipBackground(SenderObject.ChipBackground, DATA_CHANGED);
                        obj.Update_ChipBorderBrush(SenderObject.ChipBorderBrush, DATA_CHANGED);
                        obj.Update_ChipOpacity(SenderObject.ChipOpacity, DATA_CHANGED);
                        obj.Update_TooltipText(SenderObject.TooltipText, DATA_CHANGED);
                        obj.Update_SlotNumberText(SenderObject.SlotNumberText, DATA_CHANGED);
                        obj.Update_DisplayMhz(SenderObject.DisplayMhz, DATA_CHANGED);
                        obj.Update_DisplayGb(SenderObject.DisplayGb, DATA_CHANGED);
                        obj.Update_TemperatureText(SenderObject.TemperatureText, DATA_CHANGED);
                    }
                    else
                    {
                        switch (propName)
                        {
                        case "ChipBackground":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_ChipBackground(SenderObject.ChipBackground, DATA_CHANGED);
                        }
                        break;
                        case "ChipBorderBrush":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_ChipBorderBrush(SenderObject.ChipBorderBrush, DATA_CHANGED);
                        }
                        break;
                        case "ChipOpacity":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_ChipOpacity(SenderObject.ChipOpacity, DATA_CHANGED);
                        }
                        break;
                        case "TooltipText":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_TooltipText(SenderObject.TooltipText, DATA_CHANGED);
                        }
                        break;
                        case "SlotNumberText":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_SlotNumberText(SenderObject.SlotNumberText, DATA_CHANGED);
                        }
                        break;
                        case "DisplayMhz":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_DisplayMhz(SenderObject.DisplayMhz, DATA_CHANGED);
                        }
                        break;
                        case "DisplayGb":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_DisplayGb(SenderObject.DisplayGb, DATA_CHANGED);
                        }
                        break;
                        case "TemperatureText":
                        {
                            if(SenderObject == null)
                            {
                                return;
                            }
                            obj.Update_TemperatureText(SenderObject.TemperatureText, DATA_CHANGED);
                        }
                        break;
                        default:
                        break;
                        }
                    }
                }

                public void UpdateChildListeners_(lanneren.Views.Controls.RamSlotDisplay obj)
                {
                    AboutV_obj119_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        if (bindingObj.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
        };

        // Generated as a class and not struct so that languages like VB.NET can see them as nullable.
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.lannerenVtableClasses.lanneren_Engine_Windows_FriendCardWindowWinRTTypeDetails))]
        partial class AboutV_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IAboutV_Bindings
        {
            private AboutV dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj16;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj17;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj18;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj20;
            private global::Microsoft.UI.Xaml.Controls.ListView obj23;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj25;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj28;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj30;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj31;
            private global::Microsoft.UI.Xaml.Controls.Button obj32;
            private global::Microsoft.UI.Xaml.Controls.Button obj33;
            private global::Microsoft.UI.Xaml.Controls.ComboBoxItem obj43;
            private global::Microsoft.UI.Xaml.Controls.ComboBoxItem obj44;
            private global::Microsoft.UI.Xaml.Controls.ComboBoxItem obj45;
            private global::Microsoft.UI.Xaml.Controls.ComboBoxItem obj46;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj47;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj48;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj50;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj51;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj61;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj62;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj64;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj65;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj66;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj67;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj102;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj103;
            private lanneren.Views.Controls.SparklineChartControl obj104;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj105;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj106;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj108;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj109;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj110;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj111;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj112;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj113;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj114;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj115;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj117;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj125;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj126;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj127;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj128;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj129;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj130;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj131;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj132;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj133;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj134;
            private lanneren.Views.Controls.SparklineChartControl obj135;
            private lanneren.Views.Controls.SparklineChartControl obj136;
            private lanneren.Views.Controls.SparklineChartControl obj137;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj138;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj139;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj140;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj141;
            private lanneren.Views.Controls.SparklineChartControl obj142;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj143;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj144;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj145;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj146;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj147;
            private lanneren.Views.Controls.SparklineChartControl obj148;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj149;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj150;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj151;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj152;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj153;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj154;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj155;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj156;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj157;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj158;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj159;
            private lanneren.Views.Controls.SparklineChartControl obj160;
            private lanneren.Views.Controls.SparklineChartControl obj161;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj162;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj163;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj164;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj165;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj166;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj167;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj168;
            private lanneren.Views.Controls.SparklineChartControl obj169;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj170;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj171;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj172;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj173;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj174;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj175;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj176;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj177;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj178;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj179;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj180;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj181;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj182;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj183;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj187;

            private AboutV_obj1_BindingsTracking bindingsTracking;

            private System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();

            public AboutV_obj1_Bindings()
            {
                bindingsTracking = new AboutV_obj1_BindingsTracking(this);
            }
        };
    };
}

#pragma warning restore 1591

#pragma warning disable 1591

namespace lanneren.Views
{
    /// <summary>
    /// OverlayView.
    /// </summary>
    public sealed partial class OverlayView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 1:
                    {
                        global::Microsoft.UI.Xaml.Controls.UserControl element1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.UserControl>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)element1).Loaded += this.OverlayView_Loaded;
                    }
                    break;
                case 14:
                    {
                        this.OverlayPaywall = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 15:
                    {
                        this.OverlayTabs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 16:
                    {
                        this.OverlayHero = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 17:
                    {
                        this.OverlayPaneSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 18:
                    {
                        this.OverlayPanePerf = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 19:
                    {
                        this.OverlayPaneXh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 20:
                    {
                        this.OverlayPaneSeek = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 21:
                    {
                        this.OverlayPaneMusic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 22:
                    {
                        this.OverlayPaneInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 23:
                    {
                        this.OverlayPanePad = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 24:
                    {
                        this.OverlayPaneThermal = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 25:
                    {
                        this.OverlayPaneFriends = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 26:
                    {
                        this.OverlayPaneManualPro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 27:
                    {
                        this.OverlayPaneProStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 28:
                    {
                        this.OverlayPanePins = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 29:
                    {
                        this.OverlayPaneSens = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 30:
                    {
                        this.OverlayPaneMixer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 31:
                    {
                        this.OverlayPaneOc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 32:
                    {
                        this.OverlayPaneStream = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    }
                    break;
                case 33:
                    {
                        this.SeekHistList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 34:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element34).Click += this.SeekHistFolder_Click;
                    }
                    break;
                case 35:
                    {
                        this.SeekOpenBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SeekOpenBtn).Click += this.SeekOpen_Click;
                    }
                    break;
                case 36:
                    {
                        this.XhPaneSaved = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 37:
                    {
                        this.XhPaneEdit = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 38:
                    {
                        this.XhPaneCodes = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 39:
                    {
                        this.XhPaneFit = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 40:
                    {
                        this.XhPaneStream = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 41:
                    {
                        this.XhCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 42:
                    {
                        this.XhOptPng = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 43:
                    {
                        this.XhOptPaint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 44:
                    {
                        this.XhOptRound = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 45:
                    {
                        this.XhOptFill = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 46:
                    {
                        this.SizeLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 47:
                    {
                        this.OpacLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 48:
                    {
                        this.OpacSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.OpacSlider).ValueChanged += this.Opac_Changed;
                    }
                    break;
                case 49:
                    {
                        this.XhCodeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                case 50:
                    {
                        this.XhCodeStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 51:
                    {
                        this.XhCodeCopyBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhCodeCopyBtn).Click += this.XhCodeCopy_Click;
                    }
                    break;
                case 52:
                    {
                        this.XhCodeImportBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhCodeImportBtn).Click += this.XhCodeImport_Click;
                    }
                    break;
                case 53:
                    {
                        this.XhOptGap = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 54:
                    {
                        this.XhOptThick = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 55:
                    {
                        this.RotLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 56:
                    {
                        this.RotSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.RotSlider).ValueChanged += this.Rot_Changed;
                    }
                    break;
                case 57:
                    {
                        this.OffXLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 58:
                    {
                        this.OffYLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 59:
                    {
                        this.OffYSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.OffYSlider).ValueChanged += this.OffY_Changed;
                    }
                    break;
                case 60:
                    {
                        this.OffYBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.OffYBox.ValueChanged += this.OffYBox_Changed;
                    }
                    break;
                case 61:
                    {
                        this.OffXSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.OffXSlider).ValueChanged += this.OffX_Changed;
                    }
                    break;
                case 62:
                    {
                        this.OffXBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.OffXBox.ValueChanged += this.OffXBox_Changed;
                    }
                    break;
                case 63:
                    {
                        this.ThickLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 64:
                    {
                        this.ThickSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.ThickSlider).ValueChanged += this.Thick_Changed;
                    }
                    break;
                case 65:
                    {
                        this.GapLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 66:
                    {
                        this.GapSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.GapSlider).ValueChanged += this.Gap_Changed;
                    }
                    break;
                case 67:
                    {
                        this.XhOptDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 68:
                    {
                        this.DotSizeLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 69:
                    {
                        this.DotSizeSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.DotSizeSlider).ValueChanged += this.DotSize_Changed;
                    }
                    break;
                case 70:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element70 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element70).Click += this.Color_Click;
                    }
                    break;
                case 71:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element71).Click += this.Color_Click;
                    }
                    break;
                case 72:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element72).Click += this.Color_Click;
                    }
                    break;
                case 73:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element73).Click += this.Color_Click;
                    }
                    break;
                case 74:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element74).Click += this.Color_Click;
                    }
                    break;
                case 75:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element75).Click += this.Color_Click;
                    }
                    break;
                case 76:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element76).Click += this.CustomColor_Click;
                    }
                    break;
                case 77:
                    {
                        this.DotSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.DotSwitch.Toggled += this.Dot_Toggled;
                    }
                    break;
                case 78:
                    {
                        this.XhOptShadow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 79:
                    {
                        this.ShadowPosBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ShadowPosBox).SelectionChanged += this.ShadowPos_Changed;
                    }
                    break;
                case 80:
                    {
                        this.ShadowDistLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 81:
                    {
                        this.ShadowDistSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.ShadowDistSlider).ValueChanged += this.ShadowDist_Changed;
                    }
                    break;
                case 82:
                    {
                        this.ShadowBlurLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 83:
                    {
                        this.ShadowBlurSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.ShadowBlurSlider).ValueChanged += this.ShadowBlur_Changed;
                    }
                    break;
                case 84:
                    {
                        this.ShadowOpacLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 85:
                    {
                        this.ShadowOpacSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.ShadowOpacSlider).ValueChanged += this.ShadowOpac_Changed;
                    }
                    break;
                case 86:
                    {
                        this.ShadowSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ShadowSwitch.Toggled += this.Shadow_Toggled;
                    }
                    break;
                case 87:
                    {
                        this.XhOptOutline = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 88:
                    {
                        this.OutlineLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 89:
                    {
                        this.OutlineThickLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 90:
                    {
                        this.OutlineThickSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.OutlineThickSlider).ValueChanged += this.OutlineThick_Changed;
                    }
                    break;
                case 91:
                    {
                        this.OutlineOpacLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 92:
                    {
                        this.OutlineOpacSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.OutlineOpacSlider).ValueChanged += this.OutlineOpac_Changed;
                    }
                    break;
                case 93:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element93 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element93).Click += this.Color_Click;
                    }
                    break;
                case 94:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element94 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element94).Click += this.Color_Click;
                    }
                    break;
                case 95:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element95 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element95).Click += this.Color_Click;
                    }
                    break;
                case 96:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element96 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element96).Click += this.Color_Click;
                    }
                    break;
                case 97:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element97 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element97).Click += this.Color_Click;
                    }
                    break;
                case 98:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element98 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element98).Click += this.Color_Click;
                    }
                    break;
                case 99:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element99 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element99).Click += this.CustomColor_Click;
                    }
                    break;
                case 100:
                    {
                        this.OutlineOff = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OutlineOff).Click += this.OutlineMode_Click;
                    }
                    break;
                case 101:
                    {
                        this.OutlineFull = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OutlineFull).Click += this.OutlineMode_Click;
                    }
                    break;
                case 102:
                    {
                        this.OutlineHalf = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OutlineHalf).Click += this.OutlineMode_Click;
                    }
                    break;
                case 103:
                    {
                        this.SizeSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.SizeSlider).ValueChanged += this.Size_Changed;
                    }
                    break;
                case 104:
                    {
                        this.SizeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.SizeBox.ValueChanged += this.SizeBox_Changed;
                    }
                    break;
                case 105:
                    {
                        this.FillLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 106:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element106 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element106).Click += this.Color_Click;
                    }
                    break;
                case 107:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element107 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element107).Click += this.Color_Click;
                    }
                    break;
                case 108:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element108 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element108).Click += this.Color_Click;
                    }
                    break;
                case 109:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element109 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element109).Click += this.Color_Click;
                    }
                    break;
                case 110:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element110 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element110).Click += this.Color_Click;
                    }
                    break;
                case 111:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element111 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element111).Click += this.Color_Click;
                    }
                    break;
                case 112:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element112 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element112).Click += this.CustomColor_Click;
                    }
                    break;
                case 113:
                    {
                        this.RoundPctLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 114:
                    {
                        this.RoundPctSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.RoundPctSlider).ValueChanged += this.RoundPct_Changed;
                    }
                    break;
                case 115:
                    {
                        this.RoundDotSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.RoundDotSwitch.Toggled += this.RoundDot_Toggled;
                    }
                    break;
                case 116:
                    {
                        this.RoundLinesSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.RoundLinesSwitch.Toggled += this.RoundLines_Toggled;
                    }
                    break;
                case 117:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element117).Click += this.PaintEdit_Click;
                    }
                    break;
                case 118:
                    {
                        this.PaintRes32 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PaintRes32).Click += this.PaintRes_Click;
                    }
                    break;
                case 119:
                    {
                        this.PaintRes64 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PaintRes64).Click += this.PaintRes_Click;
                    }
                    break;
                case 120:
                    {
                        this.PngPickBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PngPickBtn).Click += this.Png_Click;
                    }
                    break;
                case 121:
                    {
                        this.PngPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 122:
                    {
                        this.PngScaleLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 123:
                    {
                        this.PngScaleYRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 124:
                    {
                        this.PngScaleYLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 125:
                    {
                        this.PngScaleYSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.PngScaleYSlider).ValueChanged += this.PngScaleY_Changed;
                    }
                    break;
                case 126:
                    {
                        this.PngScaleYBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.PngScaleYBox.ValueChanged += this.PngScaleYBox_Changed;
                    }
                    break;
                case 127:
                    {
                        this.PngScaleSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.PngScaleSlider).ValueChanged += this.PngScale_Changed;
                    }
                    break;
                case 128:
                    {
                        this.PngScaleBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.PngScaleBox.ValueChanged += this.PngScaleBox_Changed;
                    }
                    break;
                case 129:
                    {
                        this.PngKeepSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.PngKeepSwitch.Toggled += this.PngKeep_Toggled;
                    }
                    break;
                case 130:
                    {
                        this.ShapeCross = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeCross).Click += this.Shape_Click;
                    }
                    break;
                case 131:
                    {
                        this.ShapePlus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapePlus).Click += this.Shape_Click;
                    }
                    break;
                case 132:
                    {
                        this.ShapeDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeDot).Click += this.Shape_Click;
                    }
                    break;
                case 133:
                    {
                        this.ShapeCircle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeCircle).Click += this.Shape_Click;
                    }
                    break;
                case 134:
                    {
                        this.ShapeT = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeT).Click += this.Shape_Click;
                    }
                    break;
                case 135:
                    {
                        this.ShapeSquare = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeSquare).Click += this.Shape_Click;
                    }
                    break;
                case 136:
                    {
                        this.ShapeQuad = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeQuad).Click += this.Shape_Click;
                    }
                    break;
                case 137:
                    {
                        this.ShapeCustom = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeCustom).Click += this.Shape_Click;
                    }
                    break;
                case 138:
                    {
                        this.ShapePng = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapePng).Click += this.Shape_Click;
                    }
                    break;
                case 139:
                    {
                        this.ShapeValo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeValo).Click += this.Shape_Click;
                    }
                    break;
                case 140:
                    {
                        this.ShapeRing = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeRing).Click += this.Shape_Click;
                    }
                    break;
                case 141:
                    {
                        this.ShapeScope = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeScope).Click += this.Shape_Click;
                    }
                    break;
                case 142:
                    {
                        this.ShapeBracket = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeBracket).Click += this.Shape_Click;
                    }
                    break;
                case 143:
                    {
                        this.ShapeChevron = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeChevron).Click += this.Shape_Click;
                    }
                    break;
                case 144:
                    {
                        this.ShapeTriangle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShapeTriangle).Click += this.Shape_Click;
                    }
                    break;
                case 145:
                    {
                        this.ShapePngLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 146:
                    {
                        this.ShapeCustomLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 147:
                    {
                        this.ShapeQuadLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 148:
                    {
                        this.ShapeSquareLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 149:
                    {
                        this.ShapeTLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 150:
                    {
                        this.ShapeCircleLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 151:
                    {
                        this.ShapeDotLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 152:
                    {
                        this.ShapePlusLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 153:
                    {
                        this.ShapeCrossLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 154:
                    {
                        this.PreviewCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
                    }
                    break;
                case 155:
                    {
                        this.XhBindBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhBindBtn).Click += this.XhBind_Click;
                        ((global::Microsoft.UI.Xaml.UIElement)this.XhBindBtn).KeyDown += this.XhBind_KeyDown;
                        ((global::Microsoft.UI.Xaml.UIElement)this.XhBindBtn).LostFocus += this.Bind_LostFocus;
                    }
                    break;
                case 156:
                    {
                        this.XhClearBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhClearBtn).Click += this.XhClear_Click;
                    }
                    break;
                case 157:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element157 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element157).Click += this.FaceitToggle_Click;
                    }
                    break;
                case 158:
                    {
                        this.FaceitDetails = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 159:
                    {
                        this.FaceitChevron = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    }
                    break;
                case 160:
                    {
                        this.PresetHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 161:
                    {
                        this.PresetNameBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                case 162:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element162 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element162).Click += this.PresetSave_Click;
                    }
                    break;
                case 163:
                    {
                        this.XhTabSaved = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhTabSaved).Click += this.XhTab_Click;
                    }
                    break;
                case 164:
                    {
                        this.XhTabEdit = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhTabEdit).Click += this.XhTab_Click;
                    }
                    break;
                case 165:
                    {
                        this.XhTabCodes = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhTabCodes).Click += this.XhTab_Click;
                    }
                    break;
                case 166:
                    {
                        this.XhTabFit = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhTabFit).Click += this.XhTab_Click;
                    }
                    break;
                case 167:
                    {
                        this.XhTabStream = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.XhTabStream).Click += this.XhTab_Click;
                    }
                    break;
                case 168:
                    {
                        this.PerfPaneGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 169:
                    {
                        this.PerfPaneLook = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 170:
                    {
                        this.PadLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 171:
                    {
                        this.PadSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.PadSlider).ValueChanged += this.Pad_Changed;
                    }
                    break;
                case 172:
                    {
                        this.HudSizeLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 173:
                    {
                        this.HudSizeSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.HudSizeSlider).ValueChanged += this.HudSize_Changed;
                    }
                    break;
                case 174:
                    {
                        this.HudOpacityLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 175:
                    {
                        this.HudOpacitySlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.HudOpacitySlider).ValueChanged += this.HudOpacity_Changed;
                    }
                    break;
                case 176:
                    {
                        this.HudHoverOpacityLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 177:
                    {
                        this.HudHoverOpacitySlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.HudHoverOpacitySlider).ValueChanged += this.HudHoverOpacity_Changed;
                    }
                    break;
                case 178:
                    {
                        this.HudRadiusLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 179:
                    {
                        this.HudRadiusSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.HudRadiusSlider).ValueChanged += this.HudRadius_Changed;
                    }
                    break;
                case 180:
                    {
                        this.HudGapLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 181:
                    {
                        this.HudGapSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.HudGapSlider).ValueChanged += this.HudGap_Changed;
                    }
                    break;
                case 182:
                    {
                        this.PosTl = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PosTl).Click += this.Pos_Click;
                    }
                    break;
                case 183:
                    {
                        this.PosTc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PosTc).Click += this.Pos_Click;
                    }
                    break;
                case 184:
                    {
                        this.PosTr = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PosTr).Click += this.Pos_Click;
                    }
                    break;
                case 185:
                    {
                        this.PosBl = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PosBl).Click += this.Pos_Click;
                    }
                    break;
                case 186:
                    {
                        this.PosBc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PosBc).Click += this.Pos_Click;
                    }
                    break;
                case 187:
                    {
                        this.PosBr = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PosBr).Click += this.Pos_Click;
                    }
                    break;
                case 188:
                    {
                        this.HudThemeHost = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.WrapPanel>(target);
                    }
                    break;
                case 189:
                    {
                        this.WatchGpuTempSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.WatchGpuTempSwitch.Toggled += this.WatchGpuTemp_Toggled;
                    }
                    break;
                case 190:
                    {
                        this.WatchGpuTempHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 191:
                    {
                        this.WatchVramSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.WatchVramSwitch.Toggled += this.WatchVram_Toggled;
                    }
                    break;
                case 192:
                    {
                        this.WatchClockSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.WatchClockSwitch.Toggled += this.WatchClock_Toggled;
                    }
                    break;
                case 193:
                    {
                        this.WatchCoreSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.WatchCoreSwitch.Toggled += this.WatchCore_Toggled;
                    }
                    break;
                case 194:
                    {
                        this.LimitSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.LimitSwitch.Toggled += this.Limit_Toggled;
                    }
                    break;
                case 195:
                    {
                        this.DiagGroupSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.DiagGroupSwitch.Toggled += this.DiagGroup_Toggled;
                    }
                    break;
                case 196:
                    {
                        this.ChartSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ChartSwitch.Toggled += this.Chart_Toggled;
                    }
                    break;
                case 197:
                    {
                        this.SessionSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.SessionSwitch.Toggled += this.Session_Toggled;
                    }
                    break;
                case 198:
                    {
                        this.OverlayGpuTempSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.OverlayGpuTempSwitch.Toggled += this.OverlayGpuTemp_Toggled;
                    }
                    break;
                case 199:
                    {
                        this.OverlayGpuTempTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 200:
                    {
                        this.OverlayGpuTempHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 201:
                    {
                        this.TempSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.TempSwitch.Toggled += this.Temp_Toggled;
                    }
                    break;
                case 202:
                    {
                        this.TempShowTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 203:
                    {
                        this.TempShowHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 204:
                    {
                        this.FrameGraphSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.FrameGraphSwitch.Toggled += this.FrameGraph_Toggled;
                    }
                    break;
                case 205:
                    {
                        this.HzSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.HzSwitch.Toggled += this.Hz_Toggled;
                    }
                    break;
                case 206:
                    {
                        this.ClocksSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ClocksSwitch.Toggled += this.Clocks_Toggled;
                    }
                    break;
                case 207:
                    {
                        this.GpuSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.GpuSwitch.Toggled += this.Gpu_Toggled;
                    }
                    break;
                case 208:
                    {
                        this.RamSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.RamSwitch.Toggled += this.Ram_Toggled;
                    }
                    break;
                case 209:
                    {
                        this.CpuSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.CpuSwitch.Toggled += this.Cpu_Toggled;
                    }
                    break;
                case 210:
                    {
                        this.LowSecRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 211:
                    {
                        this.AvgSecRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 212:
                    {
                        this.MsShowRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                case 213:
                    {
                        this.MsSecRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 214:
                    {
                        this.AvgSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.AvgSwitch.Toggled += this.Avg_Toggled;
                    }
                    break;
                case 215:
                    {
                        this.MsSecLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 216:
                    {
                        this.MsSecSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.MsSecSlider).ValueChanged += this.MsSec_Changed;
                    }
                    break;
                case 217:
                    {
                        this.MsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.MsSwitch.Toggled += this.Ms_Toggled;
                    }
                    break;
                case 218:
                    {
                        this.AvgSecLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 219:
                    {
                        this.AvgSecSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.AvgSecSlider).ValueChanged += this.AvgSec_Changed;
                    }
                    break;
                case 220:
                    {
                        this.LowSecLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 221:
                    {
                        this.LowSecSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.LowSecSlider).ValueChanged += this.LowSec_Changed;
                    }
                    break;
                case 222:
                    {
                        this.ShowLow01Switch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ShowLow01Switch.Toggled += this.Low_Toggled;
                    }
                    break;
                case 223:
                    {
                        this.ShowLowSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ShowLowSwitch.Toggled += this.Low_Toggled;
                    }
                    break;
                case 224:
                    {
                        this.FpsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.FpsSwitch.Toggled += this.Fps_Toggled;
                    }
                    break;
                case 225:
                    {
                        this.AppPerfGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppPerfGeneral).Click += this.AppPerfTab_Click;
                    }
                    break;
                case 226:
                    {
                        this.AppPerfLook = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppPerfLook).Click += this.AppPerfTab_Click;
                    }
                    break;
                case 227:
                    {
                        this.SetPaneGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 228:
                    {
                        this.SetPaneDetect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 229:
                    {
                        this.SetPaneExclude = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 230:
                    {
                        this.SetPaneModules = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 231:
                    {
                        this.ModBrowserSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModBrowserSwitch.Toggled += this.ModBrowser_Toggled;
                    }
                    break;
                case 232:
                    {
                        this.ModProStatusSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModProStatusSwitch.Toggled += this.ModProStatus_Toggled;
                    }
                    break;
                case 233:
                    {
                        this.ModManualProSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModManualProSwitch.Toggled += this.ModManualPro_Toggled;
                    }
                    break;
                case 234:
                    {
                        this.ModSensSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModSensSwitch.Toggled += this.ModSens_Toggled;
                    }
                    break;
                case 235:
                    {
                        this.ModPinsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModPinsSwitch.Toggled += this.ModPins_Toggled;
                    }
                    break;
                case 236:
                    {
                        this.ModFriendsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModFriendsSwitch.Toggled += this.ModFriends_Toggled;
                    }
                    break;
                case 237:
                    {
                        this.ModThermalSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModThermalSwitch.Toggled += this.ModThermal_Toggled;
                    }
                    break;
                case 238:
                    {
                        this.ModPadSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModPadSwitch.Toggled += this.ModPad_Toggled;
                    }
                    break;
                case 239:
                    {
                        this.ModInputSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModInputSwitch.Toggled += this.ModInput_Toggled;
                    }
                    break;
                case 240:
                    {
                        this.ModMusicSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModMusicSwitch.Toggled += this.ModMusic_Toggled;
                    }
                    break;
                case 241:
                    {
                        this.ModWebSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModWebSwitch.Toggled += this.ModWeb_Toggled;
                    }
                    break;
                case 242:
                    {
                        this.ModMixerSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModMixerSwitch.Toggled += this.ModMixer_Toggled;
                    }
                    break;
                case 243:
                    {
                        this.ModSeekSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModSeekSwitch.Toggled += this.ModSeek_Toggled;
                    }
                    break;
                case 244:
                    {
                        this.CrosshairSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.CrosshairSwitch.Toggled += this.Crosshair_Toggled;
                    }
                    break;
                case 245:
                    {
                        this.ModOcSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.ModOcSwitch.Toggled += this.ModOc_Toggled;
                    }
                    break;
                case 246:
                    {
                        this.ModOcLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 247:
                    {
                        this.ProfileList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ProfileList).SelectionChanged += this.ProfileList_Changed;
                        this.ProfileList.DropDownOpened += this.ProfileList_Opened;
                    }
                    break;
                case 248:
                    {
                        this.ProfileNameBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                case 249:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element249 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element249).Click += this.ProfileAdd_Click;
                    }
                    break;
                case 250:
                    {
                        this.ProfileClearBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProfileClearBtn).Click += this.ProfileClear_Click;
                    }
                    break;
                case 251:
                    {
                        this.ModSectionTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 252:
                    {
                        this.ModSectionHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 253:
                    {
                        this.OverlayAdvToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.OverlayAdvToggle).Loaded += this.OverlayAdvToggle_Loaded;
                    }
                    break;
                case 254:
                    {
                        this.OverlayAdvBody = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 255:
                    {
                        this.ShowNowBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowNowBtn).Click += this.ShowNow_Click;
                    }
                    break;
                case 256:
                    {
                        this.EverywhereExtra = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 257:
                    {
                        this.EverywhereMonTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 258:
                    {
                        this.EverywhereMonHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 259:
                    {
                        this.EverywhereMonList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.EverywhereMonList).SelectionChanged += this.EverywhereMonList_Changed;
                    }
                    break;
                case 260:
                    {
                        this.EverywhereMonAuto = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EverywhereMonAuto).Click += this.EverywhereMon_Click;
                    }
                    break;
                case 261:
                    {
                        this.EverywhereMonMain = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EverywhereMonMain).Click += this.EverywhereMon_Click;
                    }
                    break;
                case 262:
                    {
                        this.EverywhereMonPick = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EverywhereMonPick).Click += this.EverywhereMon_Click;
                    }
                    break;
                case 263:
                    {
                        this.EverywhereMonAll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EverywhereMonAll).Click += this.EverywhereMon_Click;
                    }
                    break;
                case 264:
                    {
                        this.EverywhereFollowSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.EverywhereFollowSwitch.Toggled += this.EverywhereFollow_Toggled;
                    }
                    break;
                case 265:
                    {
                        this.EverywhereFollowTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 266:
                    {
                        this.EverywhereFollowHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 267:
                    {
                        this.AlwaysSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.AlwaysSwitch.Toggled += this.Always_Toggled;
                    }
                    break;
                case 268:
                    {
                        this.EverywhereTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 269:
                    {
                        this.EverywhereHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 270:
                    {
                        this.BaseHintsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.BaseHintsSwitch.Toggled += this.BaseHints_Toggled;
                    }
                    break;
                case 271:
                    {
                        this.KeyHintsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.KeyHintsSwitch.Toggled += this.KeyHints_Toggled;
                    }
                    break;
                case 272:
                    {
                        this.DockCenterSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.DockCenterSwitch.Toggled += this.DockCenter_Toggled;
                    }
                    break;
                case 273:
                    {
                        this.WindowBlurSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.WindowBlurSwitch.Toggled += this.WindowBlur_Toggled;
                    }
                    break;
                case 274:
                    {
                        this.OverlayAdvChevron = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    }
                    break;
                case 275:
                    {
                        this.OverlayAdvTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 276:
                    {
                        this.OverlayNotifyMode = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.OverlayNotifyMode).Loaded += this.OverlayNotifyMode_Loaded;
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.OverlayNotifyMode).SelectionChanged += this.OverlayNotifyMode_Changed;
                    }
                    break;
                case 277:
                    {
                        global::Microsoft.UI.Xaml.Controls.HyperlinkButton element277 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element277).Click += this.OverlayNotifySettings_Click;
                    }
                    break;
                case 278:
                    {
                        this.MenuFocusSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.MenuFocusSwitch.Toggled += this.MenuFocus_Toggled;
                    }
                    break;
                case 279:
                    {
                        this.HudBindBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HudBindBtn).Click += this.HudBind_Click;
                        ((global::Microsoft.UI.Xaml.UIElement)this.HudBindBtn).KeyDown += this.HudBind_KeyDown;
                        ((global::Microsoft.UI.Xaml.UIElement)this.HudBindBtn).LostFocus += this.Bind_LostFocus;
                    }
                    break;
                case 280:
                    {
                        this.HudClearBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HudClearBtn).Click += this.HudClear_Click;
                    }
                    break;
                case 281:
                    {
                        this.AutoFpsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.AutoFpsSwitch.Toggled += this.AutoFps_Toggled;
                    }
                    break;
                case 282:
                    {
                        this.AppSetGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppSetGeneral).Click += this.AppSetTab_Click;
                    }
                    break;
                case 283:
                    {
                        this.AppSetModules = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppSetModules).Click += this.AppSetTab_Click;
                    }
                    break;
                case 284:
                    {
                        this.AppSetDetect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppSetDetect).Click += this.AppSetTab_Click;
                    }
                    break;
                case 285:
                    {
                        this.AppSetExclude = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppSetExclude).Click += this.AppSetTab_Click;
                    }
                    break;
                case 286:
                    {
                        this.OverlayTabSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabSet).Click += this.OverlayTab_Click;
                    }
                    break;
                case 287:
                    {
                        this.OverlayTabPerf = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabPerf).Click += this.OverlayTab_Click;
                    }
                    break;
                case 288:
                    {
                        this.OverlayTabOc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabOc).Click += this.OverlayTab_Click;
                    }
                    break;
                case 289:
                    {
                        this.OverlayTabXh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabXh).Click += this.OverlayTab_Click;
                    }
                    break;
                case 290:
                    {
                        this.OverlayTabLook = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabLook).Click += this.OverlayTab_Click;
                    }
                    break;
                case 291:
                    {
                        this.OverlayTabSeek = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabSeek).Click += this.OverlayTab_Click;
                    }
                    break;
                case 292:
                    {
                        this.OverlayTabMusic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabMusic).Click += this.OverlayTab_Click;
                    }
                    break;
                case 293:
                    {
                        this.OverlayTabInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabInput).Click += this.OverlayTab_Click;
                    }
                    break;
                case 294:
                    {
                        this.OverlayTabPad = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabPad).Click += this.OverlayTab_Click;
                    }
                    break;
                case 295:
                    {
                        this.OverlayTabThermal = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabThermal).Click += this.OverlayTab_Click;
                    }
                    break;
                case 296:
                    {
                        this.OverlayTabFriends = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabFriends).Click += this.OverlayTab_Click;
                    }
                    break;
                case 297:
                    {
                        this.OverlayTabManualPro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabManualPro).Click += this.OverlayTab_Click;
                    }
                    break;
                case 298:
                    {
                        this.OverlayTabProStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabProStatus).Click += this.OverlayTab_Click;
                    }
                    break;
                case 299:
                    {
                        this.OverlayTabPins = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabPins).Click += this.OverlayTab_Click;
                    }
                    break;
                case 300:
                    {
                        this.OverlayTabMixer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabMixer).Click += this.OverlayTab_Click;
                    }
                    break;
                case 301:
                    {
                        this.OverlayTabSens = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabSens).Click += this.OverlayTab_Click;
                    }
                    break;
                case 302:
                    {
                        this.OverlayTabStream = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayTabStream).Click += this.OverlayTab_Click;
                    }
                    break;
                case 303:
                    {
                        this.OverlayTabSetLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 304:
                    {
                        this.EnableStatusChip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                case 305:
                    {
                        this.EnableSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.EnableSwitch.Toggled += this.Enable_Toggled;
                    }
                    break;
                case 306:
                    {
                        this.EnableStatusDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                    }
                    break;
                case 307:
                    {
                        this.EnableStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 309:
                    {
                        global::Microsoft.UI.Xaml.Controls.Border element309 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        ((global::Microsoft.UI.Xaml.UIElement)element309).Tapped += this.PaywallSurface_Tapped;
                    }
                    break;
                case 310:
                    {
                        this.PaywallPreviewLead = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 311:
                    {
                        this.PayPreviewSetPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 312:
                    {
                        this.PayPreviewPerfPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 313:
                    {
                        this.PayPreviewXhPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 314:
                    {
                        this.PayPreviewLookPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 315:
                    {
                        this.PayPreviewMusicPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 316:
                    {
                        this.PayPreviewInputPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 317:
                    {
                        this.PayPreviewSeekPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 318:
                    {
                        this.PayPreviewWebPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 319:
                    {
                        this.PayInputHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 320:
                    {
                        this.PayMusicHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 321:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element321 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element321).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 322:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element322 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element322).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 323:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element323 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element323).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 324:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element324 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element324).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 325:
                    {
                        this.PaySkinOnyx = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PaySkinOnyx).Click += this.PayPreviewSkin_Click;
                    }
                    break;
                case 326:
                    {
                        this.PaySkinLime = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PaySkinLime).Click += this.PayPreviewSkin_Click;
                    }
                    break;
                case 327:
                    {
                        this.PaySkinIce = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PaySkinIce).Click += this.PayPreviewSkin_Click;
                    }
                    break;
                case 328:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element328 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element328).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 329:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element329 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element329).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 330:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element330 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element330).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 331:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element331 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element331).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 332:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element332 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element332).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 333:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element333 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element333).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 334:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element334 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element334).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 335:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element335 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element335).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 336:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element336 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element336).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 337:
                    {
                        this.PayShapeCross = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayShapeCross).Click += this.PayPreviewShape_Click;
                    }
                    break;
                case 338:
                    {
                        this.PayShapePlus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayShapePlus).Click += this.PayPreviewShape_Click;
                    }
                    break;
                case 339:
                    {
                        this.PayShapeDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayShapeDot).Click += this.PayPreviewShape_Click;
                    }
                    break;
                case 340:
                    {
                        this.PayShapeCircle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayShapeCircle).Click += this.PayPreviewShape_Click;
                    }
                    break;
                case 341:
                    {
                        this.PayShapeCustom = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayShapeCustom).Click += this.PayPreviewShape_Click;
                    }
                    break;
                case 342:
                    {
                        this.PayShapePng = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayShapePng).Click += this.PayPreviewShape_Click;
                    }
                    break;
                case 343:
                    {
                        this.PayModTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 344:
                    {
                        this.PayModList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 345:
                    {
                        this.PayMonTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 346:
                    {
                        this.PayMonMain = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                case 347:
                    {
                        this.PayMonPick = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                case 348:
                    {
                        this.PayMonAll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                case 349:
                    {
                        this.PayFollowTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 350:
                    {
                        this.PayFollowHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 351:
                    {
                        this.PayEverywhereTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 352:
                    {
                        this.PayEverywhereHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                case 353:
                    {
                        this.PayPreviewSet = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewSet).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 354:
                    {
                        this.PayPreviewPerf = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewPerf).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 355:
                    {
                        this.PayPreviewXh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewXh).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 356:
                    {
                        this.PayPreviewLook = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewLook).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 357:
                    {
                        this.PayPreviewMusic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewMusic).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 358:
                    {
                        this.PayPreviewInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewInput).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 359:
                    {
                        this.PayPreviewSeek = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewSeek).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 360:
                    {
                        this.PayPreviewWeb = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PayPreviewWeb).Click += this.PayPreviewTab_Click;
                    }
                    break;
                case 361:
                    {
                        this.PaywallHeroGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        ((global::Microsoft.UI.Xaml.FrameworkElement)this.PaywallHeroGrid).SizeChanged += this.PaywallHero_SizeChanged;
                    }
                    break;
                case 362:
                    {
                        this.PaywallHeroActions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                case 363:
                    {
                        global::Microsoft.UI.Xaml.Controls.Button element363 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element363).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 364:
                    {
                        this.OverlayPaywallTrial = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OverlayPaywallTrial).Click += this.PaywallBuy_Click;
                    }
                    break;
                case 365:
                    {
                        this.PaywallAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591

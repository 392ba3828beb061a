#pragma warning disable 1591

namespace lanneren.Views
{
    public sealed partial class SettingsV : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 4:
                {
                    this.settings_content_root = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.settings_content_root).Loaded += this.SettingLoad;
                }
                break;
            case 5:
                {
                    this.ContentShift = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
                }
                break;
            case 6:
                {
                    this.MAINNAME = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 7:
                {
                    this.SetCat_General = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 8:
                {
                    this.SetCat_Look = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 9:
                {
                    this.SetCat_Tray = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 10:
                {
                    this.SetCat_Notify = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.SetCat_Notify).Loaded += this.SetCatNotify_Loaded;
                }
                break;
            case 11:
                {
                    this.SetCat_Profiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.SetCat_Profiles).Loaded += this.SetCatProfiles_Loaded;
                }
                break;
            case 12:
                {
                    this.SetCat_Backup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 13:
                {
                    this.BtnAutoBackupRestore = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnAutoBackupRestore).Click += this.BtnAutoBackupRestore_Click;
                }
                break;
            case 14:
                {
                    this.BtnResetSettings = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnResetSettings).Click += this.BtnResetSettings_Click;
                }
                break;
            case 15:
                {
                    this.AutoBackupTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 16:
                {
                    this.AutoBackupHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 17:
                {
                    this.AutoBackupCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                }
                break;
            case 18:
                {
                    this.BtnExportSettings = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnExportSettings).Click += this.BtnExportSettings_Click;
                }
                break;
            case 19:
                {
                    this.BtnImportSettings = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnImportSettings).Click += this.BtnImportSettings_Click;
                }
                break;
            case 22:
                {
                    this.MobileMacrosCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 23:
                {
                    this.CockpitTrayPinsSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 25:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element25).Tapped += this.CockpitTrayDisplayListRow_Tapped;
                }
                break;
            case 26:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element26 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element26).Tapped += this.CockpitTrayDisplaySubmenuRow_Tapped;
                }
                break;
            case 27:
                {
                    this.CockpitTrayPinsPanel = global::WinRT.CastExtensions.As<global::lanneren.Core.Compat.UniformGrid>(target);
                }
                break;
            case 28:
                {
                    this.RbCockpitDisplaySubmenu = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.RbCockpitDisplaySubmenu).Checked += this.CockpitTrayDisplaySubmenu_Checked;
                }
                break;
            case 31:
                {
                    this.RbCockpitDisplayList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.RbCockpitDisplayList).Checked += this.CockpitTrayDisplayList_Checked;
                }
                break;
            case 36:
                {
                    this.MobileMacrosConfigurator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MobileMacrosConfigurator).Click += this.OpenMobileMacros_click;
                }
                break;
            case 39:
                {
                    this.TrayConfigurator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TrayConfigurator).Click += this.OpenTrayConfig_click;
                }
                break;
            case 42:
                {
                    this.HardwareMonitorPreload = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.HardwareMonitorPreload.Toggled += this.BtnHardwareMonitorPreload_btn;
                }
                break;
            case 45:
                {
                    this.TrayOptimizeProgressPopup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.TrayOptimizeProgressPopup.Toggled += this.BtnTrayOptimizeProgressPopup_btn;
                }
                break;
            case 48:
                {
                    this.ThemeCustomHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 49:
                {
                    this.AppBgRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.AppBgRow).PointerEntered += this.AppBgRow_PointerEntered;
                }
                break;
            case 50:
                {
                    this.ShortcutIconTilesGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.ShortcutIconTilesGrid).SizeChanged += this.ShortcutIconTilesGrid_SizeChanged;
                }
                break;
            case 51:
                {
                    this.ShortcutIconsStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 52:
                {
                    this.NavCollapsedSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.NavCollapsedSwitch.Toggled += this.NavCollapsed_Toggled;
                }
                break;
            case 53:
                {
                    this.WindowGlassSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.WindowGlassSwitch.Toggled += this.WindowGlass_Toggled;
                }
                break;
            case 54:
                {
                    this.AppBgStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 55:
                {
                    this.AppBgOptions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 56:
                {
                    this.AppBgBlurSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.AppBgBlurSlider).ValueChanged += this.AppBgBlur_Changed;
                }
                break;
            case 57:
                {
                    this.AppBgOpacitySlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.AppBgOpacitySlider).ValueChanged += this.AppBgOpacity_Changed;
                }
                break;
            case 58:
                {
                    this.AppBgOpacityValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 59:
                {
                    this.AppBgBlurValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 60:
                {
                    this.AppBgThumb = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                }
                break;
            case 61:
                {
                    this.AppBgRemoveBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppBgRemoveBtn).Click += this.AppBgRemove_Click;
                }
                break;
            case 62:
                {
                    this.AppBgPickBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AppBgPickBtn).Click += this.AppBgPick_Click;
                }
                break;
            case 63:
                {
                    this.AppBgNewBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 64:
                {
                    this.ThemeCustom = global::WinRT.CastExtensions.As<global::lanneren.Services.ThemeCustomPalette>(target);
                }
                break;
            case 65:
                {
                    this.ThemeTilesGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.ThemeTilesGrid).SizeChanged += this.ThemeTilesGrid_SizeChanged;
                }
                break;
            case 68:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element68).PointerEntered += this.GuardianRow_PointerEntered;
                }
                break;
            case 69:
                {
                    this.SettingsBetaToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.SettingsBetaToggle).Loaded += this.SettingsBetaToggle_Loaded;
                }
                break;
            case 70:
                {
                    this.SettingsBetaBody = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 71:
                {
                    this.McpInfoCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 72:
                {
                    this.McpStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 73:
                {
                    this.McpUrlText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 74:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element74).Click += this.McpCopyConfig_Click;
                }
                break;
            case 75:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element75).Click += this.McpNewToken_Click;
                }
                break;
            case 76:
                {
                    this.McpShowSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.McpShowSwitch.Toggled += this.McpShowSwitch_Toggled;
                }
                break;
            case 77:
                {
                    this.McpModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.McpModeCombo).SelectionChanged += this.McpModeCombo_SelectionChanged;
                }
                break;
            case 78:
                {
                    this.McpModeHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 79:
                {
                    this.McpServerSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.McpServerSwitch.Toggled += this.McpServer_Toggled;
                }
                break;
            case 80:
                {
                    this.SettingsBetaChevron = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 81:
                {
                    this.SettingsBetaTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 82:
                {
                    this.HideHwNoticesSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.HideHwNoticesSwitch.Toggled += this.HideHwNotices_Toggled;
                }
                break;
            case 83:
                {
                    this.SystemTray = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.SystemTray.Toggled += this.BtnSystemTray_btn;
                }
                break;
            case 84:
                {
                    this.SystemGuardianSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.SystemGuardianSwitch.Toggled += this.SystemGuardian_btn;
                }
                break;
            case 85:
                {
                    this.GuardianQuarantinePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 86:
                {
                    this.GuardianQuarantineText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 87:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element87 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element87).Click += this.GuardianReset_Click;
                }
                break;
            case 88:
                {
                    this.GuardianNewBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 89:
                {
                    this.StartMinimized = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.StartMinimized.Toggled += this.StartMinimized_btn;
                }
                break;
            case 92:
                {
                    this.Autostart = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    this.Autostart.Toggled += this.BtnAutostart_btn;
                }
                break;
            case 95:
                {
                    this.ChooseLanguage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ChooseLanguage).SelectionChanged += this.ChooseLanguage_SelectionChanged;
                }
                break;
            case 96:
                {
                    this.ChooseLanguage_en = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBoxItem>(target);
                }
                break;
            case 97:
                {
                    this.ChooseLanguage_pl = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBoxItem>(target);
                }
                break;
            case 100:
                {
                    this.SetCatNav_General = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SetCatNav_General).Checked += this.SettingsTab_Checked;
                }
                break;
            case 101:
                {
                    this.SetCatNav_Look = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SetCatNav_Look).Checked += this.SettingsTab_Checked;
                }
                break;
            case 102:
                {
                    this.SetCatNav_Tray = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SetCatNav_Tray).Checked += this.SettingsTab_Checked;
                }
                break;
            case 103:
                {
                    this.SetCatNav_Notify = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SetCatNav_Notify).Checked += this.SettingsTab_Checked;
                }
                break;
            case 104:
                {
                    this.SetCatNav_Profiles = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SetCatNav_Profiles).Checked += this.SettingsTab_Checked;
                }
                break;
            case 105:
                {
                    this.SetCatNav_Backup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SetCatNav_Backup).Checked += this.SettingsTab_Checked;
                }
                break;
            case 106:
                {
                    this.ProfilesNewBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.ProfilesNewBadge).Loaded += this.ProfilesNewBadge_Loaded;
                }
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            if(connectionId == 1)
            {
                global::Microsoft.UI.Xaml.Controls.UserControl element1 = (global::Microsoft.UI.Xaml.Controls.UserControl)target;
                SettingsV_obj1_Bindings bindings = new SettingsV_obj1_Bindings();
                returnValue = bindings;
                bindings.SetDataRoot(this);
                this.Bindings = bindings;
                ((global::Microsoft.UI.Xaml.FrameworkElement)element1).Loading += bindings.Loading;
            }
            return returnValue;
        }

        static SettingsV()
        {
            unchecked
            {
                AppBgNewId = new string(new char[]
                {
                    (char)(164521452u ^ 164521375u),
                    (char)(244411017u ^ 244411116u),
                    (char)(1383254135u ^ 1383254019u),
                    (char)(1898970632u ^ 1898970748u),
                    (char)(534793425u ^ 534793400u),
                    (char)(478222293u ^ 478222267u),
                    (char)(214840331u ^ 214840428u),
                    (char)(1512706983u ^ 1512707028u),
                    (char)(874338515u ^ 874338558u),
                    (char)(1840970987u ^ 1840970890u),
                    (char)(1341670467u ^ 1341670451u),
                    (char)(411189761u ^ 411189873u),
                    (char)(1044269816u ^ 1044269781u),
                    (char)(1090286276u ^ 1090286246u),
                    (char)(1554542273u ^ 1554542246u),
                });
                ProfilesNewId = new string(new char[]
                {
                    (char)(932635634u ^ 932635521u),
                    (char)(1441467605u ^ 1441467568u),
                    (char)(548067258u ^ 548067278u),
                    (char)(496456917u ^ 496456865u),
                    (char)(1690957262u ^ 1690957223u),
                    (char)(1139567100u ^ 1139566994u),
                    (char)(544880846u ^ 544880809u),
                    (char)(1779211684u ^ 1779211735u),
                    (char)(551273773u ^ 551273728u),
                    (char)(96522367u ^ 96522255u),
                    (char)(1807116477u ^ 1807116495u),
                    (char)(1754441490u ^ 1754441597u),
                    (char)(890831629u ^ 890831723u),
                    (char)(732184365u ^ 732184388u),
                    (char)(1900825485u ^ 1900825569u),
                    (char)(940442808u ^ 940442845u),
                    (char)(1842573712u ^ 1842573795u),
                });
                GuardianNewId = new string(new char[]
                {
                    (char)(1200275952u ^ 1200275843u),
                    (char)(1263533321u ^ 1263533420u),
                    (char)(589465517u ^ 589465561u),
                    (char)(1827447828u ^ 1827447904u),
                    (char)(1429211206u ^ 1429211183u),
                    (char)(341977121u ^ 341977167u),
                    (char)(524996992u ^ 524997095u),
                    (char)(1279537339u ^ 1279537352u),
                    (char)(2067782029u ^ 2067782048u),
                    (char)(671570954u ^ 671571053u),
                    (char)(2101914074u ^ 2101914031u),
                    (char)(1466980408u ^ 1466980441u),
                    (char)(145818387u ^ 145818465u),
                    (char)(1820625290u ^ 1820625390u),
                    (char)(1145485647u ^ 1145485606u),
                    (char)(675412327u ^ 675412230u),
                    (char)(535599459u ^ 535599373u),
                });
            }
            ShortcutPreviewIds = new string[] { "browser", "uninstaller", "disk-analyzer", "ram-cleaner" };
        }

        internal static global::Microsoft.UI.Xaml.Controls.Border MakeConceptPill(global::Microsoft.UI.Xaml.Media.Brush fill)
        {
            return new global::Microsoft.UI.Xaml.Controls.Border
            {
                Background = fill,
                Width = 8,
                Height = 4,
                CornerRadius = new global::Microsoft.UI.Xaml.CornerRadius(2),
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center
            };
        }

        internal static global::Microsoft.UI.Xaml.Shapes.Rectangle MakeStructurePill(
            global::Microsoft.UI.Xaml.Media.Brush fill, double height, double share)
        {
            return new global::Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Fill = fill,
                Height = height,
                RadiusX = height / 2.0,
                RadiusY = height / 2.0,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Left,
                Width = 64 * share
            };
        }

        private void OnLicenseStateChanged(object sender, global::System.EventArgs e)
        {
            base.DispatcherQueue.TryEnqueue(() =>
            {
                if (_licenseStamp.Changed(AppCurrent, ""))
                    SettingLoad(this, new global::Microsoft.UI.Xaml.RoutedEventArgs());
            });
        }

        private void OnSettingsChanged(object sender, global::System.EventArgs e)
        {
            base.DispatcherQueue.TryEnqueue(ReloadSettings);
        }

        private void ReloadSettings()
        {
            SettingLoad(this, new global::Microsoft.UI.Xaml.RoutedEventArgs());
        }

        private void EndCockpitPinsUpdate()
        {
            _updatingCockpitPins = false;
        }

        private sealed class ThemeTile
        {
            public required string Id;
            public required global::Microsoft.UI.Xaml.Controls.Button Button;
            public required global::Microsoft.UI.Xaml.Controls.Border Frame;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Bg;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Panel;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Card;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Acc;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Fg;
            public required global::Microsoft.UI.Xaml.Media.SolidColorBrush Muted;
            public required global::Microsoft.UI.Xaml.Controls.FontIcon Mark;
            public bool Hover;
        }

        /// <summary>
        /// XamlBindingSetters provides static methods that set DependencyProperties on a target object.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static class XamlBindingSetters
        {
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    // Use the string representation of 'targetNullValue'.
                    value = targetNullValue;
                }
                obj.Text = value ?? global::System.String.Empty;
            }

            public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, global::System.Object value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                obj.Content = (global::System.Object)value;
            }
        }

    }
}

#pragma warning restore 1591

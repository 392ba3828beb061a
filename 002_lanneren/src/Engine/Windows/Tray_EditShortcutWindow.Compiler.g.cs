// WinUI XAML compiler output of the first commit (x:Name fields of Tray_EditShortcutWindow.xaml, _contentLoaded,
// InitializeComponent, Connect, GetBindingConnector), moved here from Tray_EditShortcutWindow.g.i.cs. It stays out
// of the build: the XAML compiler (off Windows stubs/XamlCompiler) declares these members itself from
// Tray_EditShortcutWindow.xaml.
namespace lanneren.Engine.Windows
{
    public sealed partial class Tray_EditShortcutWindow
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border RootBorder;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border TitleBar;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border MainView;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer EditShortcutScroll;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel EditShortcutScrollContent;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBox ShortcutNameTextBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ComboBox CommandTypeCombo;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock CommandValueLabel;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border UrlBrowserOptionsPanel;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBox IconPathTextBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Button FetchIconButton;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.CheckBox CbWindowPlacement;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.CheckBox CbRunAsAdmin;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ComboBox UrlBrowserModeCombo;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ComboBox UrlBrowserCombo;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock CommandValueHint;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBox CommandPathTextBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Button SelectPathButton;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock AppName_TopBar;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Button btnTopMinimize;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Button btnTopExit;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            #line default
            var _____uri = new global::System.Uri("ms-appx:///Dialogs/Tray/Tray_EditShortcutWindow.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, _____uri);
            #line hidden
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 2:
                    this.RootBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 3:
                    this.TitleBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 4:
                    this.MainView = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 5:
                    this.EditShortcutScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    break;
                case 6:
                    #line 691 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)target).Click += this.Cancel_Click;

                    #line default
                    break;
                case 7:
                    #line 694 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)target).Click += this.Save_Click;

                    #line default
                    break;
                case 8:
                    this.EditShortcutScrollContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 9:
                    this.ShortcutNameTextBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    break;
                case 10:
                    this.CommandTypeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    #line 178 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CommandTypeCombo).SelectionChanged += this.CommandTypeCombo_SelectionChanged;

                    #line default
                    break;
                case 11:
                    this.CommandValueLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 12:
                    this.UrlBrowserOptionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 13:
                    this.IconPathTextBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    break;
                case 14:
                    this.FetchIconButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    #line 164 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)this.FetchIconButton).Click += this.FetchIconFromCommand_Click;

                    #line default
                    break;
                case 15:
                    #line 157 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)target).Click += this.SelectIcon_Click;

                    #line default
                    break;
                case 16:
                    #line 160 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)target).Click += this.RemoveIcon_Click;

                    #line default
                    break;
                case 17:
                    #line 191 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)target).Click += this.EditZonePlacement_Click;

                    #line default
                    break;
                case 18:
                    this.CbWindowPlacement = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    break;
                case 19:
                    this.CbRunAsAdmin = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    break;
                case 20:
                    this.UrlBrowserModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    #line 280 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.UrlBrowserModeCombo).SelectionChanged += this.UrlBrowserModeCombo_SelectionChanged;

                    #line default
                    break;
                case 21:
                    this.UrlBrowserCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    #line 286 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.UrlBrowserCombo).SelectionChanged += this.UrlBrowserCombo_SelectionChanged;

                    #line default
                    break;
                case 22:
                    this.CommandValueHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 23:
                    this.CommandPathTextBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    #line 213 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.TextBox)this.CommandPathTextBox).TextChanged += this.CommandPathTextBox_TextChanged;

                    #line default
                    break;
                case 24:
                    this.SelectPathButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    #line 230 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SelectPathButton).Click += this.SelectPath_Click;

                    #line default
                    break;
                case 25:
                    #line 233 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Button)target).Click += this.SelectInstalled_Click;

                    #line default
                    break;
                case 26:
                    this.AppName_TopBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 27:
                    this.btnTopMinimize = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    #line 636 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.btnTopMinimize).Click += this.Minimize_func;

                    #line default
                    break;
                case 28:
                    this.btnTopExit = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    #line 640 "Dialogs\Tray\Tray_EditShortcutWindow.xaml"
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.btnTopExit).Click += this.Exit_func;

                    #line default
                    break;
                default:
                    break;
            }
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector connector = null;
            return connector;
        }
    }
}

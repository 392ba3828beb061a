// WinUI XAML compiler output of the first commit (x:Name fields of OverlayPinsCard.xaml, _contentLoaded,
// InitializeComponent, Connect, GetBindingConnector), moved here from OverlayPinsCard.cs. It stays out of the build:
// the XAML compiler (off Windows stubs/XamlCompiler) declares these members itself from OverlayPinsCard.xaml.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using lanneren.Core.Compat;
using WinRT;

namespace lanneren.Views;

public sealed partial class OverlayPinsCard
{
	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private StackPanel OptionsHost;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Button PresetBindBtn;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Button PresetClearBtn;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Button ToggleBindBtn;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Button ToggleClearBtn;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private WrapPanel PresetChips;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private TextBlock PresetLive;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private TextBox PresetName;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private TextBlock StatusText;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private StackPanel PinRows;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Border EmptyBox;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Button AddBtn;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private Button PasteBtn;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private TextBlock CountText;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private ToggleSwitch PinsSwitch;

	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	private bool _contentLoaded;


	[DebuggerNonUserCode]
	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("ms-appx:///Views/Overlay/OverlayPinsCard.xaml");
			Application.LoadComponent(this, resourceLocator, ComponentResourceLocation.Application);
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	public void Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 2:
			OptionsHost = target.As<StackPanel>();
			break;
		case 3:
			PresetBindBtn = target.As<Button>();
			PresetBindBtn.Click += Bind_Click;
			PresetBindBtn.KeyDown += Bind_KeyDown;
			PresetBindBtn.LostFocus += Bind_LostFocus;
			break;
		case 4:
			PresetClearBtn = target.As<Button>();
			PresetClearBtn.Click += Clear_Click;
			break;
		case 5:
			ToggleBindBtn = target.As<Button>();
			ToggleBindBtn.Click += Bind_Click;
			ToggleBindBtn.KeyDown += Bind_KeyDown;
			ToggleBindBtn.LostFocus += Bind_LostFocus;
			break;
		case 6:
			ToggleClearBtn = target.As<Button>();
			ToggleClearBtn.Click += Clear_Click;
			break;
		case 7:
			PresetChips = target.As<WrapPanel>();
			break;
		case 8:
			PresetLive = target.As<TextBlock>();
			break;
		case 9:
			PresetName = target.As<TextBox>();
			PresetName.KeyDown += PresetName_KeyDown;
			break;
		case 10:
			target.As<Button>().Click += SavePreset_Click;
			break;
		case 11:
			StatusText = target.As<TextBlock>();
			break;
		case 12:
			PinRows = target.As<StackPanel>();
			break;
		case 13:
			EmptyBox = target.As<Border>();
			break;
		case 14:
			AddBtn = target.As<Button>();
			AddBtn.Click += Add_Click;
			break;
		case 15:
			PasteBtn = target.As<Button>();
			PasteBtn.Click += Paste_Click;
			break;
		case 16:
			CountText = target.As<TextBlock>();
			break;
		case 17:
			PinsSwitch = target.As<ToggleSwitch>();
			PinsSwitch.Toggled += Pins_Toggled;
			break;
		}
		_contentLoaded = true;
	}

	[DebuggerNonUserCode]
	[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
	public IComponentConnector GetBindingConnector(int connectionId, object target)
	{
		return null;
	}
}

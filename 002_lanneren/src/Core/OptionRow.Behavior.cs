using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace lanneren.Core;

/// <summary>
/// The behaviour half of OptionRow.Toggle: a panel marked with it toggles its own ToggleSwitch or
/// CheckBox (a direct child, or a child of a direct child panel) when the row is clicked anywhere
/// but on another control, and shows the box's pointer-over look while the pointer is on the row.
/// </summary>
public static partial class OptionRow
{
	static OptionRow()
	{
		RunInitTreeWalk();
		RunInitNestedChild();
		RunInitChildEnumeration();
		RunInitMisc();
		RunInitHoverExit();
		RunInitHoverEnter();
		RunInitClick();
		RunInitPointerHandlers();
		RunInitToggleSetter();
		RunInitToggleValue();
		InitInitializerAccessors();
		CachedHandlers.ReleasedHandler = OnReleased;
		CachedHandlers.EnteredHandler = (s, _) => { if (s is Panel p) ApplyRowHover(p, true); };
		CachedHandlers.ExitedHandler = (s, _) => { if (s is Panel p) ApplyRowHover(p, false); };
		ToggleProperty = RegisterAttached("Toggle", typeof(bool), typeof(OptionRow), CreateMetadata(false, OnToggleChanged));
	}

	public static bool GetToggle(DependencyObject o) => GetPropertyValue(o, ToggleProperty) is true;

	public static void SetToggle(DependencyObject o, bool value) => SetPropertyValue(o, ToggleProperty, value);

	private static void OnToggleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Panel panel) return;
		RemovePointerReleased(panel, CachedHandlers.ReleasedHandler);
		RemovePointerEntered(panel, CachedHandlers.EnteredHandler);
		RemovePointerExited(panel, CachedHandlers.ExitedHandler);
		if (GetNewValue(e) is not true) return;
		AddPointerReleased(panel, CachedHandlers.ReleasedHandler);
		AddPointerEntered(panel, CachedHandlers.EnteredHandler);
		AddPointerExited(panel, CachedHandlers.ExitedHandler);
		SetHandCursor(panel);
	}

	private static void OnReleased(object sender, PointerRoutedEventArgs e)
	{
		if (sender is not Panel panel || IsHandled(e)) return;
		if (GetUpdateKind(GetPointProperties(GetCurrentPoint(e, panel))) != PointerUpdateKind.LeftButtonReleased) return;
		if (ShouldIgnore(GetOriginalSource(e) as DependencyObject, panel)) return;
		var ts = FindDirectToggleSwitch(panel);
		if (ts != null)
		{
			if (IsSwitchEnabled(ts)) { ToggleSwitchPeer(CreateToggleSwitchPeer(ts)); SetHandled(e, true); }
			return;
		}
		var check = FindDirectCheckBox(panel);
		if (check == null || !IsCheckBoxEnabled(check)) return;
		ToggleButtonPeer(CreateCheckBoxPeer(check));
		SetHandled(e, true);
		ApplyRowHover(panel, true);
	}

	/// <summary>A click on another control in the row (a button, box, list, slider, a tip icon) is that control's, not the row's.</summary>
	private static bool ShouldIgnore(DependencyObject source, DependencyObject row)
	{
		for (var cur = source; cur != null && IsNotOriginal(cur, row); cur = GetVisualParent(cur))
		{
			if (cur is ButtonBase or ToggleSwitch or TextBox or Selector or RangeBase or PasswordBox) return true;
			if (cur is not Panel && GetToolTip(cur) != null) return true;
		}
		return false;
	}

	private static CheckBox FindDirectCheckBox(Panel panel) => FindDirect<CheckBox>(panel);

	private static ToggleSwitch FindDirectToggleSwitch(Panel panel) => FindDirect<ToggleSwitch>(panel);

	private static T FindDirect<T>(Panel panel) where T : class
	{
		foreach (var child in GetChildren(panel))
			if (child is T hit) return hit;
		foreach (var child in GetChildren(panel))
			if (child is Panel inner)
				foreach (var nested in GetNestedChildren(inner))
					if (nested is T hit) return hit;
		return null;
	}

	/// <summary>The row's box shows its pointer-over state while the pointer is on the row.</summary>
	private static void ApplyRowHover(Panel panel, bool on)
	{
		var check = FindCheckBoxInPanel(panel);
		if (check == null || !IsControlEnabled(check)) return;
		bool? state = GetIsChecked(check);
		string prefix = GetValueOrFalse(ref state) ? "Checked" : "Unchecked";
		GoToVisualState(check, prefix + (on ? "PointerOver" : "Normal"), true);
	}

	private static unsafe void IDictionaryEnumeratorNotImpersonated()
	{
		MiscAccessors = new nint[]
		{
			(nint)(delegate*<Panel, CheckBox>)(&FindCheckBoxInPanel),
			(nint)(delegate*<CheckBox, CheckBox, bool>)(&IsSameCheckBox),
			(nint)(delegate*<Control, bool>)(&IsControlEnabled),
			(nint)(delegate*<ToggleButton, bool?>)(&GetIsChecked),
			(nint)(delegate*<ref bool?, bool>)(&GetValueOrFalse),
			(nint)(delegate*<Control, string, bool, bool>)(&GoToVisualState),
		};
	}
}

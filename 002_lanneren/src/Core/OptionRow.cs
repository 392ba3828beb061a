/*
 * Keeps tables of raw function pointers, stored as nint, to one-line static wrappers around WinUI
 * calls used by an option-row toggle: reading and writing an attached property, attaching and
 * detaching pointer handlers, turning a row click into a toggle through automation peers, row
 * hover, walking panel children and the visual tree, and registering the attached property. Each
 * table stays null until its Init method fills it. The first ten entries of InitializerAccessors
 * are parameterless calls, nine of which run the other Init methods here. A caller must cast each
 * entry back to the exact delegate* signature it was taken from, so slot order within each array
 * is part of its contract.
 */
using System.Collections;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Core;

public static partial class OptionRow
{
	/// <summary>
	/// Readonly with no initializer here, so it is null unless a static constructor assigns it;
	/// both the getter and setter tables hand out this one instance.
	/// </summary>
	public static readonly DependencyProperty ToggleProperty;
	private static nint[] ToggleValueAccessors;
	private static nint[] ToggleSetterAccessors;
	private static nint[] PointerHandlerAccessors;
	private static nint[] ClickAccessors;
	private static nint[] HoverEnterAccessors;
	private static nint[] HoverExitAccessors;
	private static bool? LastToggleState;
	private static nint[] MiscAccessors;
	private static nint[] ChildEnumerationAccessors;
	private static nint[] NestedChildAccessors;
	private static nint[] TreeWalkAccessors;
	private static nint[] InitializerAccessors;

	private static bool IsDifferentObject(DependencyObject a, DependencyObject b) => a != b;

	private static DependencyProperty GetToggleProperty() => ToggleProperty;

	private static object GetPropertyValue(DependencyObject o, DependencyProperty p) => o.GetValue(p);

	static unsafe void InitToggleValueAccessors()
	{
		// Slot 0 compares two objects by inequality, slot 1 supplies ToggleProperty and slot 2
		// reads it, so a value read is slot2(target, slot1()).
		ToggleValueAccessors = new nint[3]
		{
			(nint)(delegate*<DependencyObject, DependencyObject, bool>)(&IsDifferentObject),
			(nint)(delegate*<DependencyProperty>)(&GetToggleProperty),
			(nint)(delegate*<DependencyObject, DependencyProperty, object>)(&GetPropertyValue)
		};
	}

	private static DependencyProperty GetTogglePropertyForSet() => ToggleProperty;

	private static void SetPropertyValue(DependencyObject o, DependencyProperty p, object v) => o.SetValue(p, v);

	static unsafe void InitToggleSetterAccessors()
	{
		// Slot 0 supplies the property and slot 1 writes it, so a write is slot1(target, slot0(),
		// value).
		ToggleSetterAccessors = new nint[2]
		{
			(nint)(delegate*<DependencyProperty>)(&GetTogglePropertyForSet),
			(nint)(delegate*<DependencyObject, DependencyProperty, object, void>)(&SetPropertyValue)
		};
	}

	/// <summary>
	/// Handlers come from CachedHandlers rather than being created per call, so the same instance
	/// is passed to both += and -= and a removal matches what was added.
	/// </summary>
	private static PointerEventHandler GetReleasedHandler() => CachedHandlers.ReleasedHandler;

	private static void RemovePointerReleased(UIElement element, PointerEventHandler handler) => element.PointerReleased -= handler;

	private static PointerEventHandler GetEnteredHandler() => CachedHandlers.EnteredHandler;

	private static void RemovePointerEntered(UIElement element, PointerEventHandler handler) => element.PointerEntered -= handler;

	private static PointerEventHandler GetExitedHandler() => CachedHandlers.ExitedHandler;

	private static void RemovePointerExited(UIElement element, PointerEventHandler handler) => element.PointerExited -= handler;

	/// <summary>
	/// Reads the new value from the change arguments that a PropertyChangedCallback receives, the
	/// same callback type CreateMetadata attaches to the property.
	/// </summary>
	private static object GetNewValue(DependencyPropertyChangedEventArgs args) => args.NewValue;

	private static void AddPointerReleased(UIElement element, PointerEventHandler handler) => element.PointerReleased += handler;

	private static void AddPointerEntered(UIElement element, PointerEventHandler handler) => element.PointerEntered += handler;

	private static void AddPointerExited(UIElement element, PointerEventHandler handler) => element.PointerExited += handler;

	private static void SetHandCursor(UIElement element) => UiCursor.Hand(element);

	static unsafe void InitPointerHandlerAccessors()
	{
		// Slot layout: getter/remove pairs for released (0, 1), entered (2, 3) and exited (4, 5),
		// the NewValue reader (6), the three adders in the same event order (7 to 9), and the hand
		// cursor (10).
		PointerHandlerAccessors = new nint[11]
		{
			(nint)(delegate*<PointerEventHandler>)(&GetReleasedHandler),
			(nint)(delegate*<UIElement, PointerEventHandler, void>)(&RemovePointerReleased),
			(nint)(delegate*<PointerEventHandler>)(&GetEnteredHandler),
			(nint)(delegate*<UIElement, PointerEventHandler, void>)(&RemovePointerEntered),
			(nint)(delegate*<PointerEventHandler>)(&GetExitedHandler),
			(nint)(delegate*<UIElement, PointerEventHandler, void>)(&RemovePointerExited),
			(nint)(delegate*<DependencyPropertyChangedEventArgs, object>)(&GetNewValue),
			(nint)(delegate*<UIElement, PointerEventHandler, void>)(&AddPointerReleased),
			(nint)(delegate*<UIElement, PointerEventHandler, void>)(&AddPointerEntered),
			(nint)(delegate*<UIElement, PointerEventHandler, void>)(&AddPointerExited),
			(nint)(delegate*<UIElement, void>)(&SetHandCursor)
		};
	}

	private static bool IsHandled(PointerRoutedEventArgs e) => e.Handled;

	private static PointerPoint GetCurrentPoint(PointerRoutedEventArgs e, UIElement c) => e.GetCurrentPoint(c);

	private static PointerPointProperties GetPointProperties(PointerPoint pt) => pt.Properties;

	/// <summary>
	/// PointerUpdateKind reports which button changed in this event, for example
	/// LeftButtonReleased, which lets a caller tell a primary-button release from other releases.
	/// </summary>
	private static PointerUpdateKind GetUpdateKind(PointerPointProperties p) => p.PointerUpdateKind;

	private static object GetOriginalSource(RoutedEventArgs args) => args.OriginalSource;

	private static bool CallShouldIgnore(DependencyObject a, DependencyObject b) => ShouldIgnore(a, b);

	private static ToggleSwitch CallFindDirectToggleSwitch(Panel panel) => FindDirectToggleSwitch(panel);

	/// <summary>
	/// Returns true when the switches differ, the opposite sense of AreSameCheckBox, so the
	/// ToggleSwitch and CheckBox comparison slots must not be treated alike.
	/// </summary>
	private static bool AreDifferentSwitches(ToggleSwitch currentDirectSwitch, ToggleSwitch ts) => currentDirectSwitch != ts;

	private static bool IsSwitchEnabled(Control c) => c.IsEnabled;

	private static ToggleSwitchAutomationPeer CreateToggleSwitchPeer(ToggleSwitch ts) => new ToggleSwitchAutomationPeer(ts);

	/// <summary>
	/// The null-conditional call makes a null peer a no-op, whereas ToggleButtonPeer dereferences
	/// its argument.
	/// </summary>
	private static void ToggleSwitchPeer(ToggleSwitchAutomationPeer? peer) => peer?.Toggle();

	private static void SetHandled(PointerRoutedEventArgs e, bool handled) => e.Handled = handled;

	private static CheckBox CallFindDirectCheckBox(Panel panel) => FindDirectCheckBox(panel);

	private static bool AreSameCheckBox(CheckBox cb, CheckBox check) => cb == check;

	private static bool IsCheckBoxEnabled(Control c) => c.IsEnabled;

	private static CheckBoxAutomationPeer CreateCheckBoxPeer(CheckBox check) => new CheckBoxAutomationPeer(check);

	/// <summary>
	/// Typed on the ToggleButtonAutomationPeer base so the CheckBoxAutomationPeer from
	/// CreateCheckBoxPeer can be passed; toggling through the peer changes the control's state as a
	/// user interaction would.
	/// </summary>
	private static void ToggleButtonPeer(ToggleButtonAutomationPeer peer) => peer.Toggle();

	private static void CallApplyRowHover(Panel panel, bool on) => ApplyRowHover(panel, on);

	static unsafe void InitClickAccessors()
	{
		// Eighteen slots grouped as: pointer checks (0 to 3: Handled, point relative to an
		// element, its properties, update kind), original source and the ignore check (4, 5), a
		// ToggleSwitch branch (6 to 10: find, compare, enabled, peer, toggle), SetHandled (11), a
		// CheckBox branch (12 to 16: find, compare, enabled, peer, toggle) and hover (17).
		ClickAccessors = new nint[18]
		{
			(nint)(delegate*<PointerRoutedEventArgs, bool>)(&IsHandled),
			(nint)(delegate*<PointerRoutedEventArgs, UIElement, PointerPoint>)(&GetCurrentPoint),
			(nint)(delegate*<PointerPoint, PointerPointProperties>)(&GetPointProperties),
			(nint)(delegate*<PointerPointProperties, PointerUpdateKind>)(&GetUpdateKind),
			(nint)(delegate*<RoutedEventArgs, object>)(&GetOriginalSource),
			(nint)(delegate*<DependencyObject, DependencyObject, bool>)(&CallShouldIgnore),
			(nint)(delegate*<Panel, ToggleSwitch>)(&CallFindDirectToggleSwitch),
			(nint)(delegate*<ToggleSwitch, ToggleSwitch, bool>)(&AreDifferentSwitches),
			(nint)(delegate*<Control, bool>)(&IsSwitchEnabled),
			(nint)(delegate*<ToggleSwitch, ToggleSwitchAutomationPeer>)(&CreateToggleSwitchPeer),
			(nint)(delegate*<ToggleSwitchAutomationPeer, void>)(&ToggleSwitchPeer),
			(nint)(delegate*<PointerRoutedEventArgs, bool, void>)(&SetHandled),
			(nint)(delegate*<Panel, CheckBox>)(&CallFindDirectCheckBox),
			(nint)(delegate*<CheckBox, CheckBox, bool>)(&AreSameCheckBox),
			(nint)(delegate*<Control, bool>)(&IsCheckBoxEnabled),
			(nint)(delegate*<CheckBox, CheckBoxAutomationPeer>)(&CreateCheckBoxPeer),
			(nint)(delegate*<ToggleButtonAutomationPeer, void>)(&ToggleButtonPeer),
			(nint)(delegate*<Panel, bool, void>)(&CallApplyRowHover)
		};
	}

	/// <summary>
	/// Enter and exit use separate one-slot tables that both forward to ApplyRowHover; the bool
	/// argument, not the table, decides whether hover is turned on or off.
	/// </summary>
	private static void ApplyHoverOnEnter(Panel panel, bool on) => ApplyRowHover(panel, on);

	static unsafe void InitHoverEnterAccessors()
	{
		HoverEnterAccessors = new nint[1]
		{
			(nint)(delegate*<Panel, bool, void>)(&ApplyHoverOnEnter)
		};
	}

	private static void ApplyHoverOnExit(Panel panel, bool on) => ApplyRowHover(panel, on);

	static unsafe void InitHoverExitAccessors()
	{
		HoverExitAccessors = new nint[1]
		{
			(nint)(delegate*<Panel, bool, void>)(&ApplyHoverOnExit)
		};
	}

	private static CheckBox FindCheckBoxInPanel(Panel panel) => FindDirectCheckBox(panel);

	private static bool IsSameCheckBox(CheckBox cb, CheckBox check) => cb == check;

	private static bool IsControlEnabled(Control c) => c.IsEnabled;

	private static bool? GetIsChecked(ToggleButton toggle) => toggle.IsChecked;

	/// <summary>
	/// A null IsChecked, the indeterminate state, reads as false.
	/// </summary>
	private static bool GetValueOrFalse(ref bool? isVisible) => isVisible.GetValueOrDefault();

	/// <summary>
	/// Returns false when the control defines no visual state with that name.
	/// </summary>
	private static bool GoToVisualState(Control fv, string name, bool useTransitions) => VisualStateManager.GoToState(fv, name, useTransitions);

	private static UIElementCollection GetChildren(Panel panel) => panel.Children;

	private static IEnumerator<UIElement> GetChildEnumerator(UIElementCollection items) => items.GetEnumerator();

	private static UIElement GetCurrentChild(IEnumerator<UIElement> enumerator) => enumerator.Current;

	private static bool MoveNextChild(IEnumerator enumerator) => enumerator.MoveNext();

	private static void DisposeEnumerator(IDisposable disposable) => disposable.Dispose();

	static unsafe void InitChildEnumerationAccessors()
	{
		// A hand-written foreach over Children: get the collection, get its enumerator, then
		// MoveNext before each Current and Dispose when done; the one IEnumerator<UIElement>
		// satisfies slots 2 to 4, since it is also an IEnumerator and an IDisposable.
		ChildEnumerationAccessors = new nint[5]
		{
			(nint)(delegate*<Panel, UIElementCollection>)(&GetChildren),
			(nint)(delegate*<UIElementCollection, IEnumerator<UIElement>>)(&GetChildEnumerator),
			(nint)(delegate*<IEnumerator<UIElement>, UIElement>)(&GetCurrentChild),
			(nint)(delegate*<IEnumerator, bool>)(&MoveNextChild),
			(nint)(delegate*<IDisposable, void>)(&DisposeEnumerator)
		};
	}

	private static UIElementCollection GetNestedChildren(Panel panel) => panel.Children;

	private static IEnumerator<UIElement> GetNestedChildEnumerator(UIElementCollection items) => items.GetEnumerator();

	private static UIElement GetCurrentNestedChild(IEnumerator<UIElement> enumerator) => enumerator.Current;

	private static bool MoveNextNestedChild(IEnumerator enumerator) => enumerator.MoveNext();

	private static void DisposeNestedEnumerator(IDisposable disposable) => disposable.Dispose();

	static unsafe void InitNestedChildAccessors()
	{
		// Same five-slot layout as ChildEnumerationAccessors, in a separate array with identical
		// order.
		NestedChildAccessors = new nint[5]
		{
			(nint)(delegate*<Panel, UIElementCollection>)(&GetNestedChildren),
			(nint)(delegate*<UIElementCollection, IEnumerator<UIElement>>)(&GetNestedChildEnumerator),
			(nint)(delegate*<IEnumerator<UIElement>, UIElement>)(&GetCurrentNestedChild),
			(nint)(delegate*<IEnumerator, bool>)(&MoveNextNestedChild),
			(nint)(delegate*<IDisposable, void>)(&DisposeNestedEnumerator)
		};
	}

	/// <summary>
	/// ToolTipService.GetToolTip returns null when no tooltip is set on the element.
	/// </summary>
	private static object GetToolTip(DependencyObject d) => ToolTipService.GetToolTip(d);

	/// <summary>
	/// Returns null at the root of the visual tree, so an upward walk through this slot ends on
	/// null.
	/// </summary>
	private static DependencyObject GetVisualParent(DependencyObject d) => VisualTreeHelper.GetParent(d);

	private static bool IsNotOriginal(DependencyObject cur, DependencyObject original) => cur != original;

	static unsafe void InitTreeWalkAccessors()
	{
		// Tooltip read (0), one parent step (1) and an inequality check against the starting
		// element (2).
		TreeWalkAccessors = new nint[3]
		{
			(nint)(delegate*<DependencyObject, object>)(&GetToolTip),
			(nint)(delegate*<DependencyObject, DependencyObject>)(&GetVisualParent),
			(nint)(delegate*<DependencyObject, DependencyObject, bool>)(&IsNotOriginal)
		};
	}

	/// <summary>
	/// These wrappers give each setup call a delegate*&lt;void&gt; address for
	/// InitializerAccessors; RunInitMisc forwards to IDictionaryEnumeratorNotImpersonated rather
	/// than to one of the Init methods here.
	/// </summary>
	private static void RunInitTreeWalk() => InitTreeWalkAccessors();

	private static void RunInitNestedChild() => InitNestedChildAccessors();

	private static void RunInitChildEnumeration() => InitChildEnumerationAccessors();

	private static void RunInitMisc() => IDictionaryEnumeratorNotImpersonated();

	private static void RunInitHoverExit() => InitHoverExitAccessors();

	private static void RunInitHoverEnter() => InitHoverEnterAccessors();

	private static void RunInitClick() => InitClickAccessors();

	private static void RunInitPointerHandlers() => InitPointerHandlerAccessors();

	private static void RunInitToggleSetter() => InitToggleSetterAccessors();

	private static void RunInitToggleValue() => InitToggleValueAccessors();

	/// <summary>
	/// Slots 10 to 13 of InitializerAccessors supply what DependencyProperty.RegisterAttached
	/// takes: the property type and owner type from handles, metadata built from a default value
	/// and change callback, then the registration itself.
	/// </summary>
	private static Type GetPropertyTypeFromHandle(RuntimeTypeHandle handle) => Type.GetTypeFromHandle(handle);

	private static Type GetOwnerTypeFromHandle(RuntimeTypeHandle handle) => Type.GetTypeFromHandle(handle);

	private static PropertyMetadata CreateMetadata(object o, PropertyChangedCallback cb) => new PropertyMetadata(o, cb);

	private static DependencyProperty RegisterAttached(string name, Type propType, Type ownerType, PropertyMetadata metadata) => DependencyProperty.RegisterAttached(name, propType, ownerType, metadata);

	static unsafe void InitInitializerAccessors()
	{
		// Slots 0 to 9 are setup calls and slots 10 to 13 are registration helpers; this method
		// must run before any slot is read, or the array is still null.
		InitializerAccessors = new nint[14]
		{
			(nint)(delegate*<void>)(&RunInitTreeWalk),
			(nint)(delegate*<void>)(&RunInitNestedChild),
			(nint)(delegate*<void>)(&RunInitChildEnumeration),
			(nint)(delegate*<void>)(&RunInitMisc),
			(nint)(delegate*<void>)(&RunInitHoverExit),
			(nint)(delegate*<void>)(&RunInitHoverEnter),
			(nint)(delegate*<void>)(&RunInitClick),
			(nint)(delegate*<void>)(&RunInitPointerHandlers),
			(nint)(delegate*<void>)(&RunInitToggleSetter),
			(nint)(delegate*<void>)(&RunInitToggleValue),
			(nint)(delegate*<RuntimeTypeHandle, Type>)(&GetPropertyTypeFromHandle),
			(nint)(delegate*<RuntimeTypeHandle, Type>)(&GetOwnerTypeFromHandle),
			(nint)(delegate*<object, PropertyChangedCallback, PropertyMetadata>)(&CreateMetadata),
			(nint)(delegate*<string, Type, Type, PropertyMetadata, DependencyProperty>)(&RegisterAttached)
		};
	}

	/// <summary>
	/// Holds the three pointer handler delegates returned by the Get*Handler wrappers; nothing here
	/// assigns them, so they are null until set.
	/// </summary>
	private static class CachedHandlers
	{
		public static PointerEventHandler ReleasedHandler;
		public static PointerEventHandler EnteredHandler;
		public static PointerEventHandler ExitedHandler;
	}
}

using System;
using System.Reflection;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Core
{
    /// <summary>
    /// Mouse cursor of an element. WinUI keeps UIElement.ProtectedCursor protected, so it is set
    /// through reflection; the attached Kind ("Hand", "Help", "SizeAll", "SizeNS", "SizeWE",
    /// "SizeNWSE", "SizeNESW", "IBeam", "Arrow") can also be set from XAML.
    /// </summary>
    public static class UiCursor
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.RegisterAttached("Kind", typeof(string), typeof(UiCursor),
                new PropertyMetadata(null, OnKindChanged));

        private static readonly PropertyInfo ProtectedCursor =
            typeof(UIElement).GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        public static string GetKind(DependencyObject element) => (string)element.GetValue(KindProperty);

        public static void SetKind(DependencyObject element, string value) => element.SetValue(KindProperty, value);

        public static void Hand(UIElement element) => SetKind(element, "Hand");
        public static void SizeAll(UIElement element) => SetKind(element, "SizeAll");
        public static void SizeNS(UIElement element) => SetKind(element, "SizeNS");
        public static void SizeWE(UIElement element) => SetKind(element, "SizeWE");
        public static void SizeNWSE(UIElement element) => SetKind(element, "SizeNWSE");
        public static void SizeNESW(UIElement element) => SetKind(element, "SizeNESW");

        /// <summary>Back to the default arrow.</summary>
        public static void Clear(UIElement element) => element?.ClearValue(KindProperty);

        private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element || ProtectedCursor is null) return;
            try
            {
                var shape = Shape(e.NewValue as string);
                ProtectedCursor.SetValue(element, shape is { } s ? InputSystemCursor.Create(s) : null);
            }
            catch
            {
                // An element that is not live yet, or a cursor the system refuses, keeps its cursor.
            }
        }

        private static InputSystemCursorShape? Shape(string kind) => kind switch
        {
            "Hand" => InputSystemCursorShape.Hand,
            "Help" => InputSystemCursorShape.Help,
            "SizeAll" => InputSystemCursorShape.SizeAll,
            "SizeNS" => InputSystemCursorShape.SizeNorthSouth,
            "SizeWE" => InputSystemCursorShape.SizeWestEast,
            "SizeNWSE" => InputSystemCursorShape.SizeNorthwestSoutheast,
            "SizeNESW" => InputSystemCursorShape.SizeNortheastSouthwest,
            "IBeam" => InputSystemCursorShape.IBeam,
            "Arrow" => InputSystemCursorShape.Arrow,
            _ => null,
        };

        /// <summary>
        /// Gives every clickable control under root (buttons, toggles, check and radio boxes, combo
        /// boxes, sliders, links) the hand cursor, except where a Kind is already set.
        /// </summary>
        public static void ApplyClickableDefaults(UIElement root)
        {
            if (root is null) return;
            Walk(root);
        }

        private static void Walk(DependencyObject node)
        {
            if (node is UIElement element && IsClickable(element) && string.IsNullOrEmpty(GetKind(element)))
                Hand(element);

            int count;
            try { count = VisualTreeHelper.GetChildrenCount(node); }
            catch { return; }
            for (int i = 0; i < count; i++)
                Walk(VisualTreeHelper.GetChild(node, i));
        }

        private static bool IsClickable(UIElement element) =>
            element is ButtonBase or ToggleSwitch or ComboBox or Slider or HyperlinkButton or ListViewItem or GridViewItem;
    }
}

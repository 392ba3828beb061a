using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Core;

/// <summary>
/// A "show more / show less" section: the toggle button opens and closes the body, the title reads
/// the expand or collapse text and the chevron points down or up. The body's visibility at Attach
/// is the starting state.
/// </summary>
public static class CollapsibleSection
{
    private sealed class Section
    {
        public UIElement Body;
        public TextBlock Title;
        public FontIcon Chevron;
        public string ExpandKey, CollapseKey;
    }

    // One section per toggle: Loaded fires again when a cached page comes back, and must not add a
    // second click handler.
    private static readonly ConditionalWeakTable<ButtonBase, Section> Toggles = new();
    private static readonly ConditionalWeakTable<UIElement, Section> Bodies = new();

    public static void Attach(ButtonBase toggle, UIElement body, TextBlock title, FontIcon chevron,
                              string expandKey, string collapseKey)
    {
        if (toggle == null || body == null) return;
        if (Toggles.TryGetValue(toggle, out var known)) { Paint(known); return; }
        var s = new Section { Body = body, Title = title, Chevron = chevron, ExpandKey = expandKey, CollapseKey = collapseKey };
        Toggles.Add(toggle, s);
        Bodies.AddOrUpdate(body, s);
        toggle.Click += (_, _) => Set(s, body.Visibility != Visibility.Visible);
        Paint(s);
    }

    /// <summary>Opens every attached section that holds <paramref name="target"/>, so a search hit inside one is visible.</summary>
    public static void RevealAncestors(DependencyObject target)
    {
        for (var p = target; p != null; p = VisualTreeHelper.GetParent(p))
            if (p is UIElement e && Bodies.TryGetValue(e, out var s) && e.Visibility != Visibility.Visible)
                Set(s, true);
    }

    private static void Set(Section s, bool open)
    {
        s.Body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        Paint(s);
    }

    private static void Paint(Section s)
    {
        bool open = s.Body.Visibility == Visibility.Visible;
        if (s.Title != null) s.Title.Text = LangExtension.Get(open ? s.CollapseKey : s.ExpandKey);
        if (s.Chevron != null) s.Chevron.Glyph = open ? "\uE70E" : "\uE70D";
    }
}

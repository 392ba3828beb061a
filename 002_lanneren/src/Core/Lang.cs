using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace lanneren.Core;

/// <summary>
/// Language strings in XAML and code, all read through <see cref="LangExtension.Get"/>:
/// <c>{core:Lang Key=…}</c> gives the string, the attached <c>Lang.Key</c> / <c>Lang.Desc</c> put it
/// into the element's text (TextBlock.Text, ToggleSwitch.Header, ContentControl.Content).
/// </summary>
public sealed class Lang : MarkupExtension
{
    public string Key { get; set; } = "";

    protected override object ProvideValue() => LangExtension.Get(Key);

    public static string Get(string key, string? fallback = null) => LangExtension.Get(key, fallback);

    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(Lang),
        new PropertyMetadata(null, OnTextKeyChanged));

    public static readonly DependencyProperty DescProperty = DependencyProperty.RegisterAttached(
        "Desc", typeof(string), typeof(Lang),
        new PropertyMetadata(null, OnTextKeyChanged));

    public static string? GetKey(DependencyObject obj) => obj?.GetValue(KeyProperty) as string;

    public static void SetKey(DependencyObject obj, string? value) => obj?.SetValue(KeyProperty, value);

    public static string? GetDesc(DependencyObject obj) => obj?.GetValue(DescProperty) as string;

    public static void SetDesc(DependencyObject obj, string? value) => obj?.SetValue(DescProperty, value);

    private static void OnTextKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        var text = LangExtension.Get(key);
        switch (d)
        {
            case TextBlock tb: tb.Text = text; break;
            case ToggleSwitch ts: ts.Header = text; break;
            case ContentControl cc: cc.Content = text; break;
        }
    }
}

/// <summary><c>"key".Get()</c> / <c>"key".Get(fallback)</c>: the same lookup as <see cref="LangExtension.Get"/>.</summary>
public static class LangStringExtensions
{
    public static string Get(this string key, string? fallback = null) => LangExtension.Get(key, fallback);
}

using Microsoft.UI.Xaml.Markup;
using lanneren.Core;

namespace lanneren;

/// <summary>
/// <c>{c:Loc key}</c> in XAML (xmlns:c="using:lanneren"): the language string of the key, read through
/// <see cref="LangExtension.Get"/> as <see cref="Lang"/> does.
/// </summary>
public sealed class Loc : MarkupExtension
{
    public Loc() { }

    public Loc(string key) { Key = key; }

    public string Key { get; set; } = "";

    protected override object ProvideValue() => LangExtension.Get(Key);
}

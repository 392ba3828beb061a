using Microsoft.UI.Xaml.Markup;

namespace lanneren.Helpers;

/// <summary>
/// <c>{helpers:Loc key}</c>: the language string for <see cref="Key"/>, read through
/// <see cref="lanneren.Core.LangExtension.Get"/> as <c>{core:Lang Key=…}</c> does.
/// </summary>
public sealed class Loc : MarkupExtension
{
    public string Key { get; set; } = "";

    public Loc() { }

    public Loc(string key) => Key = key;

    protected override object ProvideValue() => lanneren.Core.LangExtension.Get(Key);
}

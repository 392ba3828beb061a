using lanneren.Core;
using lanneren.Properties.Langs;
using Xunit;

namespace Lanneren.Tests.Strings;

// Off Windows Application.Current cannot be reached, so LangExtension.Get ends in its fallback branch here.
[Collection("lang culture")]
public class LangExtensionTests
{
    [Fact]
    public void Missing_key_without_fallback_shows_the_key()
        => Assert.Equal("no_such_key_in_lang", LangExtension.Get("no_such_key_in_lang"));

    [Fact]
    public void Missing_key_with_fallback_gives_the_fallback()
        => Assert.Equal("Fallback text", LangExtension.Get("no_such_key_in_lang", "Fallback text"));

    [Fact]
    public void Resources_culture_switches_to_polish_and_back()
    {
        try
        {
            lang.Culture = AppLanguage.ResourcesCulture("pl-PL");
            Assert.Equal("Polski", lang.Polish);
            lang.Culture = AppLanguage.ResourcesCulture("en-GB");
            Assert.Equal("Polish", lang.Polish);
        }
        finally { lang.Culture = null; }
    }
}

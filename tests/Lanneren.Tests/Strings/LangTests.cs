using System.Globalization;
using lanneren.Properties.Langs;
using Xunit;

namespace Lanneren.Tests.Strings;

[Collection("lang culture")]
public class LangTests
{
    [Fact]
    public void Designer_property_reads_the_neutral_english_text()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Assert.Equal("Polish", lang.Polish);
    }

    [Fact]
    public void Polish_satellite_gives_polish_text_and_english_where_it_has_none()
    {
        var pl = CultureInfo.GetCultureInfo("pl");
        Assert.Equal("Polski", lang.ResourceManager.GetString("Polish", pl));
        Assert.Equal("PC could use a refresh", lang.ResourceManager.GetString("cockpit_health_25", pl));
    }
}

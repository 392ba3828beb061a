using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

public class ThemeHexTests
{
    [Fact]
    public void A_picked_colour_is_stored_as_upper_case_hash_hex()
    {
        Assert.Equal("#57C93A", RedesignThemeService.NormalizeHex("  57c93a ", "#101214"));
    }

    [Fact]
    public void A_colour_with_alpha_is_refused_and_the_fallback_kept()
    {
        Assert.Equal("#1B1D21", RedesignThemeService.NormalizeHex("#8057C93A", "#1b1d21"));
    }

    [Fact]
    public void Non_hex_digits_are_refused_and_the_fallback_kept()
    {
        Assert.Equal("#1B1D21", RedesignThemeService.NormalizeHex("#GG0000", "#1B1D21"));
    }

    [Fact]
    public void An_unusable_fallback_gives_the_built_in_background()
    {
        Assert.Equal("#101214", RedesignThemeService.NormalizeHex("", "not a colour"));
    }

    [Fact]
    public void Theme_names_resolve_case_blind_and_unknown_ones_to_onyx()
    {
        Assert.Equal(RedesignThemeService.Aurora, RedesignThemeService.Normalize("AURORA"));
        Assert.Equal(RedesignThemeService.Onyx, RedesignThemeService.Normalize("neon"));
    }

    [Fact]
    public void A_stored_custom_theme_stays_custom()
    {
        Assert.Equal(RedesignThemeService.Custom, RedesignThemeService.Normalize("Custom"));
    }
}

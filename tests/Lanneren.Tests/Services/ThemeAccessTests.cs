using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

public class ThemeAccessTests
{
    // The WinUI Application cannot be constructed off Windows; the gate only reads licence state.
    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    [Fact]
    public void Without_a_licence_a_premium_theme_is_refused()
    {
        Assert.True(AppearanceAccess.IsPremiumTheme("aurora"));
        Assert.True(AppearanceAccess.IsPremiumTheme("custom"));
        Assert.False(AppearanceAccess.CanCustomize(NewApp()));
    }

    [Fact]
    public void Onyx_and_unknown_themes_are_free()
    {
        Assert.False(AppearanceAccess.IsPremiumTheme("ONYX"));
        Assert.False(AppearanceAccess.IsPremiumTheme(null));
    }

    [Fact]
    public void A_pro_type_without_login_does_not_open_customisation()
    {
        var app = NewApp();
        app.license_type = "pro";

        Assert.False(AppearanceAccess.CanCustomize(app));
        Assert.False(AppearanceAccess.CanCustomize(null));
    }
}

using System.Runtime.CompilerServices;
using lanneren;
using Xunit;

namespace Lanneren.Tests.Start;

public class LicenceRuleTests
{
    // The WinUI Application cannot be constructed off Windows; the licence members only read the
    // state the login code sets, so an App without its constructor is enough.
    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    [Fact]
    public void Only_the_paid_pro_type_is_pro()
    {
        Assert.True(App.IsProLicenseType(" PRO "));
        Assert.False(App.IsProLicenseType("basic"));
        Assert.False(App.IsProLicenseType("Trial"));
        Assert.False(App.IsProLicenseType(null));
    }

    [Fact]
    public void Licence_types_normalize_to_trimmed_lower_case()
    {
        Assert.Equal("pro", App.NormalizeLicenseType("  Pro\t"));
        Assert.Equal("", App.NormalizeLicenseType(null));
    }

    [Fact]
    public void An_unpaid_app_has_no_pro_catalog_access()
    {
        Assert.False(NewApp().HasProCatalogAccess());
    }

    [Fact]
    public void A_running_trial_opens_the_pro_catalog()
    {
        var app = NewApp();
        app.trialbool = true;

        Assert.True(app.HasProCatalogAccess());
        Assert.False(app.HasProLicense());
    }

    [Fact]
    public void A_logged_in_basic_account_has_no_pro_catalog_access()
    {
        var app = NewApp();
        app.IsLoggedIn = true;
        app.license_type = "basic";

        Assert.False(app.HasProCatalogAccess());
    }

    [Fact]
    public void A_pro_type_without_login_grants_nothing()
    {
        var app = NewApp();
        app.license_type = "pro";

        Assert.False(app.HasProCatalogAccess());
    }

    [Fact]
    public void Changing_the_licence_state_raises_LicenseUiChanged()
    {
        var app = NewApp();
        int raised = 0;
        app.LicenseUiChanged += (_, _) => raised++;

        app.license_type = "pro";
        app.license_type = "pro";

        Assert.Equal(1, raised);
    }
}

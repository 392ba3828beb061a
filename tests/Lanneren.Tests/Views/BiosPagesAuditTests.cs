using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Views;

public class BiosPagesAuditTests
{
    [Fact]
    public void The_configurator_resume_toast_link_opens_the_BIOS_page()
    {
        // BiosTuneResume's toast launches "lanneren://bios" ("click to see it in the guide").
        string route = DeepLink.Parse("lanneren://bios");

        Assert.True(DeepLink.Pages.TryGetValue(DeepLink.PageOf(route), out var nav));
        Assert.Equal("Menu_OptimizeBios", nav);
    }
}

using System.Reflection;
using lanneren.Core;
using lanneren.Views;
using Microsoft.UI.Xaml;
using Xunit;

namespace Lanneren.Tests.Views;

// The About PC page's tab dots: a tab's NEW dot shows until that tab has been opened (marked seen).
public class AboutPcTabTests
{
    [Fact]
    public void A_tab_new_dot_shows_until_the_tab_is_marked_seen()
    {
        var dot = typeof(AboutV).GetMethod("NewDotVisibility", BindingFlags.NonPublic | BindingFlags.Static)!;
        var id = "pc-test-" + Guid.NewGuid().ToString("N");

        Assert.Equal(Visibility.Visible, dot.Invoke(null, [id]));
        SeenNew.Mark(id);
        Assert.Equal(Visibility.Collapsed, dot.Invoke(null, [id]));
    }
}

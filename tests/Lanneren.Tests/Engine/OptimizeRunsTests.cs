using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Engine;

// Issue 17: the Basic and PRO runs.
public class OptimizeRunsTests
{
    // The WinUI Application cannot be constructed off Windows; these rules only read and write its state.
    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    [Fact]
    public void Basic_switched_on_by_the_runner_is_what_the_Configurator_rollback_captures()
    {
        var app = NewApp();

        app.SetBasicSessionOn(true);
        Assert.True(ProSeekRunner.CaptureOrigin(app).Item2);

        app.BasicSessionOn = false;
        Assert.False(ProSeekRunner.CaptureOrigin(app).Item2);
    }
}

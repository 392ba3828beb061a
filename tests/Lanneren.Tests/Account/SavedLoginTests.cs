using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Account;

public class SavedLoginTests
{
    // With no saved account the start still decides on the sign-in window (shown when automatic
    // sign-in is on), as LoginWindow and the session restore read the saved login by index.
    [Fact]
    public void Without_a_saved_login_the_start_offers_sign_in_when_autologin_is_on()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-login-").FullName);
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        app.autologinbool = true;
        var decide = typeof(StartupPipeline).GetMethod("ShouldShowLoginOnStartup", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.True((bool)decide.Invoke(null, new object[] { app, new SwApiClient() })!);
    }
}

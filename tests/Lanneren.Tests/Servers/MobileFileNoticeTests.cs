using System.Reflection;
using lanneren.Core;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Servers;

public class MobileFileNoticeTests
{
    private static Delegate[] InboxHandlers() =>
        (typeof(MobileFileApi).GetField("InboxReady", BindingFlags.NonPublic | BindingFlags.Static)!
            .GetValue(null) as Delegate)?.GetInvocationList() ?? Array.Empty<Delegate>();

    // A file the phone finished sending goes to the near-tray notice while the server runs.
    [Fact]
    public async Task A_running_phone_server_hands_a_received_file_to_the_tray_notice()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-inbox-").FullName);
        var server = new Mobile_server();
        await server.StartServerAsync();
        try
        {
            Assert.Contains(InboxHandlers(), d => d.Method.Name == nameof(MobileFileNotice.ShowInbox));
        }
        finally { server.StopServer(); }
        Assert.DoesNotContain(InboxHandlers(), d => d.Method.Name == nameof(MobileFileNotice.ShowInbox));
    }
}

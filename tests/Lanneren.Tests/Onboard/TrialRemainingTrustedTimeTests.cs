using System.Globalization;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Onboard;

// The trial time the banner, the footer, the account card and the start's trial check read
// (Functions.TryGetTrialRemaining) runs on the trusted time of LicenseOfflineGuard, not the PC clock.
public class TrialRemainingTrustedTimeTests
{
    [Fact]
    public void A_clock_set_back_after_the_server_sync_gives_no_trial_time()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-onboard-").FullName);
        string Iso(double days) => DateTime.UtcNow.AddDays(days).ToString("O", CultureInfo.InvariantCulture);
        // Synced with the server 10 days "later" than this PC's clock now reads; the trial ended 8 days before that sync.
        UserDataVault.SaveLicenseSnapshot(new UserDataVault.LicenseTimeSnapshot
        {
            IsTrial = true, LicenseType = "pro", TrialEndUtc = Iso(2), LastServerUtc = Iso(10), SyncedAtLocalUtc = Iso(10),
        });
        Assert.False(new Functions().TryGetTrialRemaining(out _));
    }
}

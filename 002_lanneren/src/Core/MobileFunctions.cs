using System.Diagnostics;
using System.Threading.Tasks;
using lanneren.Engine.Windows;

namespace lanneren.Core;

/// <summary>
/// The Mobile page's system side: the Windows firewall state the phone needs (firewall on, the
/// network's profile, the app's inbound rule for the phone server's port), repairing that rule,
/// and the phone's optimisation switch (commands 7 on / 8 off).
/// </summary>
internal sealed class MobileFunctions
{
    private const string RuleName = "LanneRen Mobile";
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    private static (bool FirewallOn, string Network, bool RuleOk)? _status;
    private static DateTime _statusAt;

    public static void InvalidateStatusCache() => _status = null;

    /// <summary>(firewall on for the current profile, "Private"/"Public"/"DomainAuthenticated" or "?", the inbound rule exists).</summary>
    public static async Task<(bool, string, bool)> GetStatusSnapshotAsync(bool forceRefresh)
    {
        if (!forceRefresh && _status is { } cached && DateTime.UtcNow - _statusAt < CacheFor) return cached;
        var snap = await Task.Run(() =>
        {
            string state = Run("netsh", "advfirewall show currentprofile state");
            bool on = state.Contains("ON", StringComparison.OrdinalIgnoreCase);
            string net = Run("powershell", "-NoProfile -NonInteractive -Command \"(Get-NetConnectionProfile | Select-Object -First 1).NetworkCategory\"").Trim();
            string rule = Run("netsh", $"advfirewall firewall show rule name=\"{RuleName}\"");
            bool ruleOk = rule.Contains(RuleName, StringComparison.OrdinalIgnoreCase);
            return (on, net.Length == 0 ? "?" : net, ruleOk);
        }).ConfigureAwait(false);
        _status = snap;
        _statusAt = DateTime.UtcNow;
        return snap;
    }

    /// <summary>With repairFirewall the app's inbound rule for the phone server (TCP and UDP, its port) is made again.</summary>
    public async Task CheckFirewallRule(bool repairFirewall)
    {
        if (!repairFirewall) return;
        int port = (Microsoft.UI.Xaml.Application.Current as App)?._mobileServer?.TCP_PORT ?? 55691;
        await Task.Run(() =>
        {
            Run("netsh", $"advfirewall firewall delete rule name=\"{RuleName}\"");
            Run("netsh", $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={port}");
            Run("netsh", $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=UDP localport={port}");
        }).ConfigureAwait(false);
    }

    /// <summary>7 lets the phone run optimisations, 8 stops it; true when the switch was set.</summary>
    public static Task<bool> ExecuteCommandAsync(int command)
    {
        if (command is not (7 or 8)) return Task.FromResult(false);
        MobileFeatSettings.Set("opt", command == 7);
        return Task.FromResult(MobileFeatSettings.Raw("opt") == (command == 7));
    }

    /// <summary>Before the phone may optimise: Yes goes on, Back keeps the switch as it was, Cancel reloads it.</summary>
    public static async Task<OptimizePromptChoice> EnsureTermsPromptAsync()
    {
        var choice = await OptimizeConfirmWindow.ShowThreeAsync(
            LangExtension.Get("mobile_opt_terms_title", "Optymalizacja z telefonu"),
            LangExtension.Get("mobile_opt_terms_body", "Telefon będzie mógł włączać i wyłączać optymalizacje na tym komputerze. Kontynuować?"),
            LangExtension.Get("mobile_hub_back", "Wstecz"),
            null,
            LangExtension.Get("mobile_opt_terms_yes", "Włącz")).ConfigureAwait(true);
        return choice == OptimizePromptChoice.No ? OptimizePromptChoice.Back : choice;
    }

    private static string Run(string file, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (p == null) return "";
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            return output;
        }
        catch (Exception) { return ""; }
    }
}

using System.ServiceProcess;
using lanneren.Scripts.Basic;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Stops and starts Windows services for ServiceTweaks and XboxServiceTweaks: each stop goes
/// through ServiceControlSafe's guard and the SCM queue, and the names it stopped are kept so a
/// later start can put exactly those back.
/// </summary>
internal static class ServiceSwitch
{
    /// <summary>
    /// Which names a start call touches: the given ones (only those this class stopped when
    /// onlyStopped), or every stopped one when no name is given.
    /// </summary>
    internal static List<string> StartTargets(IEnumerable<string> names, ISet<string> stopped, bool onlyStopped)
    {
        var given = (names ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        if (given.Count == 0) return stopped.ToList();
        return onlyStopped ? given.Where(stopped.Contains).ToList() : given;
    }

    internal static async Task StopAsync(string tag, IEnumerable<string> names, HashSet<string> stopped)
    {
        foreach (var name in (names ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var sc = new ServiceController(name);
                if (sc.Status != ServiceControllerStatus.Running) continue;
                if (ServiceControlSafe.ShouldSkipStop(sc, name, out _)) continue;
                bool ok = await ScmQueue.RunQueuedAsync(tag + ".stop", () =>
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                }).ConfigureAwait(false);
                if (!ok) continue;
                lock (stopped) stopped.Add(name);
                TweakSnapshot.Record(tag, name + "=running", name + "=stopped");
            }
            catch (Exception)
            {
                // not installed, access denied, or not Windows: left as it is
            }
        }
    }

    internal static async Task StartAsync(string tag, IEnumerable<string> names, HashSet<string> stopped, bool onlyStopped)
    {
        List<string> targets;
        lock (stopped) targets = StartTargets(names, stopped, onlyStopped);
        foreach (var name in targets)
        {
            try
            {
                using var sc = new ServiceController(name);
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    await ScmQueue.RunQueuedAsync(tag + ".start", () =>
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    }).ConfigureAwait(false);
                    TweakSnapshot.Record(tag + ".restore", name + "=stopped", name + "=running");
                }
            }
            catch (Exception)
            {
            }
            lock (stopped) stopped.Remove(name);
        }
    }
}

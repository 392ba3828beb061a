namespace lanneren.Services;

/// <summary>The Basic page's service groups: stops the selected services and starts them again.</summary>
public static class ServiceTweaks
{
    private static readonly HashSet<string> Stopped = new(StringComparer.OrdinalIgnoreCase);

    public static Task StopSelectedAsync(IEnumerable<string> names) => ServiceSwitch.StopAsync("ServiceTweaks", names, Stopped);

    /// <summary>Starts those of the names that an earlier stop here stopped.</summary>
    public static Task StartStoppedAsync(IEnumerable<string> names) => ServiceSwitch.StartAsync("ServiceTweaks", names, Stopped, onlyStopped: true);

    /// <summary>Starts the names; with none, every service an earlier stop here stopped.</summary>
    public static Task StartSelectedAsync(IEnumerable<string> names) => ServiceSwitch.StartAsync("ServiceTweaks", names, Stopped, onlyStopped: false);
}

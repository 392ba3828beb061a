namespace lanneren.Services;

/// <summary>The Xbox services (sign-in, game saves, accessories, networking): stopped and started
/// like ServiceTweaks, but only names from this list are touched.</summary>
public static class XboxServiceTweaks
{
    private static readonly HashSet<string> Xbox = new(StringComparer.OrdinalIgnoreCase)
    {
        "XblAuthManager", "XblGameSave", "XboxGipSvc", "XboxNetApiSvc",
    };

    private static readonly HashSet<string> Stopped = new(StringComparer.OrdinalIgnoreCase);

    public static Task StopSelectedAsync(IEnumerable<string> names) =>
        ServiceSwitch.StopAsync("XboxServiceTweaks", (names ?? Array.Empty<string>()).Where(Xbox.Contains), Stopped);

    /// <summary>Starts the named Xbox services; with none, every one an earlier stop here stopped.</summary>
    public static Task StartSelectedAsync(IEnumerable<string> names) =>
        ServiceSwitch.StartAsync("XboxServiceTweaks", (names ?? Array.Empty<string>()).Where(Xbox.Contains), Stopped, onlyStopped: false);
}

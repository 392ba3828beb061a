namespace lanneren.Services;

/// <summary>Feature-use notes. Nothing is sent anywhere: a use is written to the trace log only.</summary>
public static class MetricCollectorService
{
    public static Task TrackFeature(string feature)
    {
        System.Diagnostics.Trace.WriteLine("[feature] " + (feature ?? ""));
        return Task.CompletedTask;
    }
}

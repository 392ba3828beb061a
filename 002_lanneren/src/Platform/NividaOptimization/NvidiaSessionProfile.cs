using lanneren.Core;

namespace lanneren.Platform.NividaOptimization;

/// <summary>
/// The NVIDIA part of a session: whether the session's NVIDIA options (the FPS floor and Vsync
/// off the Basic page saves) are to be in force. Apply works the wanted state out of the app's
/// settings and session state and remembers it; Reapply runs the last Apply again (after Basic
/// has changed services and power, which can reset the driver's state). The driver-side work
/// itself is done by FpsGainFloor, which the runner calls in the same pass.
/// </summary>
internal static class NvidiaSessionProfile
{
    private static readonly object Gate = new();
    private static SessionKind? _lastKind;
    private static bool _lastForce;

    /// <summary>The wanted state of the last Apply (true = the session's NVIDIA options are in force).</summary>
    internal static bool Active { get; private set; }

    public static void Apply(SessionKind kind, bool force)
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        bool want = app != null && kind switch
        {
            SessionKind.Basic => app.BasicSessionOn && (app.BasicNvidiaFloor || app.BasicNvidiaVsyncOff),
            SessionKind.Pro => app.optimizePro,
            _ => false,
        };
        lock (Gate)
        {
            bool changed = want != Active || _lastKind != kind;
            _lastKind = kind;
            _lastForce = force;
            Active = want;
            if (changed || force)
                LiveTraceLog.Log("nvidia", $"session profile | {kind} | on={want}");
        }
    }

    public static void Reapply()
    {
        SessionKind? kind;
        bool force;
        lock (Gate) { kind = _lastKind; force = _lastForce; }
        Apply(kind ?? SessionKind.Basic, force);
    }
}

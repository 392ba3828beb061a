namespace lanneren.Core;

/// <summary>
/// Desktop view for the phone (feat "view"): the H.264 stream the media gate sends on /view.
/// Holds the stream state the gate reads: live flag, viewer count, keyframe request, the last SPS
/// and the queue of access units. Nothing in the tree encodes the desktop, so it is never live
/// here and /view answers not_live.
/// </summary>
internal static class MobileDeskView
{
    private static readonly object Sync = new();
    private static readonly Queue<byte[]> Units = new();
    private static byte[]? _sps;
    private static bool _live;
    private static bool _idr;
    private static int _feeds;

    public static bool IsLive { get { lock (Sync) return _live; } }

    /// <summary>A viewer joined (true) or left (false).</summary>
    public static void NoteFeed(bool on)
    {
        lock (Sync) _feeds = Math.Max(0, _feeds + (on ? 1 : -1));
    }

    /// <summary>Asks for a keyframe so a new viewer can start decoding.</summary>
    public static void RequestIdr()
    {
        lock (Sync) _idr = true;
    }

    public static byte[]? TrySps()
    {
        lock (Sync) return _sps;
    }

    /// <summary>Next access unit; null when the stream ended or none came within the timeout.</summary>
    public static byte[]? WaitAu(int timeoutMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (Sync)
        {
            while (_live && Units.Count == 0)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(Sync, left)) return null;
            }
            return Units.Count > 0 ? Units.Dequeue() : null;
        }
    }

    public static void Stop()
    {
        lock (Sync)
        {
            _live = false;
            _idr = false;
            _sps = null;
            Units.Clear();
            Monitor.PulseAll(Sync);
        }
    }
}

/*
 * Turns present timestamps into frame durations and keeps them in parallel lists with a Stopwatch
 * tick for each frame. Trailing windows are located by binary search on those ticks to give
 * average FPS and low-percentile FPS. TryAddPresent prefers the gap between event timestamps and
 * falls back to the wall-clock gap between calls. AddLocked rejects durations outside 0.4–500 ms
 * and closes a bucket once at least a second has passed, appending its mean FPS and 1% low to the
 * history. Every public member takes one lock, so adds from the ETW thread and reads from other
 * threads can interleave. TryBuild summarises the whole run once 120 frames exist, and Reset
 * clears everything.
 */
using System.Diagnostics;

namespace lanneren.Services;

/// <summary>Collects frame times from presents; computes avg FPS, 1%/0.1% lows, p95 frame time and a 1 Hz history.</summary>
internal sealed class FpsFrameAggregator
{
    private const double MinFrameMs = 0.4;  // ~2500 FPS hard cap.
    private const double MaxFrameMs = 500;  // ~2 FPS floor — a longer present gap is a pause, not a frame.
    private const double HitchMs = 80;  // 12.5 FPS — frames above this count as hitches when trimming.
    // Default windows: 30s for live avg, 60s for 1% low.
    private const double LiveAvgSec = 30, LiveLowSec = 60;

    private readonly object _sync = new();
    /// <summary>
    /// Parallel with _frameTick: each index is one frame. Ticks are appended in non-decreasing
    /// order, which IndexFrom relies on, and both lists grow until Reset.
    /// </summary>
    private readonly List<double> _frameMs = new(65536);
    private readonly List<long> _frameTick = new(65536);
    /// <summary>
    /// One entry per closed bucket; both history lists are appended together, so their counts
    /// match.
    /// </summary>
    private readonly List<float> _samples1Hz = new(4096);
    private readonly List<float> _samplesLow1Hz = new(4096);
    /// <summary>
    /// Zero means no present has been seen yet, so the next TryAddPresent only primes state.
    /// </summary>
    private long _lastAddTick;
    private double _lastTsMs = double.NaN;
    /// <summary>
    /// Milliseconds since _startedUtc at which the open bucket began; _bucketFrames counts its
    /// frames and _bucketFrom is the index of its first frame.
    /// </summary>
    private double _bucketStartMs;
    private int _bucketFrames, _bucketFrom;
    private DateTime _startedUtc;

    public void Reset()
    {
        lock (_sync)
        {
            _frameMs.Clear(); _frameTick.Clear(); _samples1Hz.Clear(); _samplesLow1Hz.Clear();
            _lastTsMs = double.NaN; _lastAddTick = 0;
            _bucketStartMs = 0; _bucketFrames = 0; _bucketFrom = 0; _startedUtc = DateTime.UtcNow;
        }
    }

    public int FrameCount { get { lock (_sync) return _frameMs.Count; } }

    /// <summary>Cheap ~30s avg + 60s 1% low for periodic updates.</summary>
    public bool TryGetLive(out double avgFps, out double onePercentLow, out int frames)
        => TryGetLive(LiveLowSec, LiveAvgSec, out avgFps, out onePercentLow, out frames);

    public bool TryGetLive(double lowWindowSec, double avgWindowSec, out double avgFps, out double onePercentLow, out int frames)
        => TryGetLive(lowWindowSec, avgWindowSec, out avgFps, out onePercentLow, out _, out frames);

    /// <summary>Also returns 0.1% low (worst 0.1% of frames) for dashboard FPS pill.</summary>
    public bool TryGetLive(double lowWindowSec, double avgWindowSec, out double avgFps, out double onePercentLow, out double pointOneLow, out int frames)
    {
        lock (_sync)
        {
            frames = _frameMs.Count;
            avgFps = 0; onePercentLow = 0; pointOneLow = 0;
            // With fewer than 2 frames it returns false and every output stays 0.
            if (frames < 2) return false;
            long now = Stopwatch.GetTimestamp();
            long freq = Stopwatch.Frequency;
            // The average window is clamped: 0 becomes 30 s, 0.1 becomes 0.5 s and 3600 becomes
            // 1800 s. The low window is not clamped, and a value of 0 or below means the whole
            // run.
            double aw = avgWindowSec <= 0 ? LiveAvgSec : Math.Clamp(avgWindowSec, 0.5, 1800);
            int avgFrom = IndexFrom(now, aw, freq);
            int n = frames - avgFrom;
            // Fresh window sparse: fall back full-run so post-restart immediately shows recent avg.
            avgFps = n >= 5 ? MeanFps(avgFrom, frames, false) : MeanFps(0, frames, false);
            int lowFrom = lowWindowSec <= 0 ? 0 : IndexFrom(now, lowWindowSec, freq);
            onePercentLow = OnePercentLow(lowFrom, frames);
            // Example: if too few frames leave the low at 0, the 1% low takes the average and the
            // 0.1% low then takes the 1% low.
            if (onePercentLow < 1) onePercentLow = avgFps;
            pointOneLow = LowAt(lowFrom, frames, 0.001);
            if (pointOneLow < 1) pointOneLow = onePercentLow;
            return true;
        }
    }

    /// <summary>Short trailing Present window — used by HUD so spin-up / shader stalls don't skew FPS.</summary>
    public bool TryGetAvg(double sec, out double avgFps)
    {
        lock (_sync)
        {
            avgFps = 0;
            int n = _frameMs.Count;
            if (n < 2) return false;
            long now = Stopwatch.GetTimestamp();
            long freq = Stopwatch.Frequency;
            // Returns false when the result is 0.5 FPS or less, which includes the 0 from MeanFps
            // for fewer than 2 frames.
            double w = Math.Clamp(sec, 0.5, 120);
            int from = IndexFrom(now, w, freq);
            int count = n - from;
            avgFps = count >= 5 ? MeanFps(from, n, false) : MeanFps(0, n, false);
            return avgFps > 0.5;
        }
    }

    public float[] CopyRecentMs(int max)
    {
        lock (_sync)
        {
            // A negative max gives an empty array, and a max above the count gives every frame,
            // oldest first.
            int n = Math.Min(Math.Max(0, max), _frameMs.Count);
            var output = new float[n];
            int start = _frameMs.Count - n;
            for (int i = 0; i < n; i++) output[i] = (float)_frameMs[start + i];
            return output;
        }
    }

    /// <summary>Arithmetic mean frame time (ms) over the trailing window; <paramref name="sec"/> &lt;= 0 means 10 s.</summary>
    public bool TryGetMeanMs(double sec, out double ms)
    {
        lock (_sync)
        {
            ms = 0;
            int n = _frameMs.Count;
            if (n < 2) return false;
            long now = Stopwatch.GetTimestamp();
            long freq = Stopwatch.Frequency;
            double w = sec <= 0 ? 10 : Math.Clamp(sec, 0.5, 1800);
            int from = IndexFrom(now, w, freq);
            double sum = 0; int cnt = 0;
            for (int i = from; i < n; i++) { sum += _frameMs[i]; cnt++; }
            if (cnt < 2 || sum <= 0) return false;
            ms = sum / cnt;
            return true;
        }
    }

    public bool TryAddPresent(double timestampMs)
    {
        lock (_sync)
        {
            long now = Stopwatch.GetTimestamp();
            // The first present only primes the tick and timestamp, so N presents give at most N-1
            // frames.
            if (_lastAddTick == 0)
            {
                _lastAddTick = now;
                if (timestampMs > 0) _lastTsMs = timestampMs;
                _startedUtc = DateTime.UtcNow;
                return false;
            }
            // Example: a wall gap of 3 ms but timestamps 1000.0 → 1016.7 gives 16.7 ms. Timestamps
            // that do not increase, or gaps outside 0.4–500 ms, leave the wall-clock gap, which
            // AddLocked range-checks again.
            double dt = (now - _lastAddTick) * 1000.0 / Stopwatch.Frequency;
            if (timestampMs > 0 && !double.IsNaN(_lastTsMs) && timestampMs > _lastTsMs)
            {
                double dPtr = timestampMs - _lastTsMs;
                if (dPtr >= MinFrameMs && dPtr <= MaxFrameMs) dt = dPtr;
            }
            _lastAddTick = now;
            if (timestampMs > 0) _lastTsMs = timestampMs;
            return AddLocked(dt);
        }
    }

    /// <summary>
    /// Takes a ready-made duration and skips timestamp pairing, but is subject to the same range
    /// check.
    /// </summary>
    public bool TryAddFrameMs(double dt)
    {
        lock (_sync)
        {
            return AddLocked(dt);
        }
    }

    public FpsSessionStats? TryBuild(string processName, int pid)
    {
        lock (_sync)
        {
            if (_frameMs.Count < 120) return null;
            int n = _frameMs.Count;
            double durMs = 0;
            // Duration is the sum of frame times rather than wall time, so pauses rejected by
            // AddLocked are not counted.
            for (int i = 0; i < n; i++) durMs += _frameMs[i];
            double avg = durMs / n;
            double fps = avg > 0 ? 1000.0 / avg : 0;
            double low = OnePercentLow(0, n);
            if (low < 1) low = fps;
            double pointOne = LowAt(0, n, 0.001);
            if (pointOne < 1) pointOne = low;

            var sorted = new double[n];
            for (int i = 0; i < n; i++) sorted[i] = _frameMs[i];
            Array.Sort(sorted);
            // Nearest-rank 95th percentile: n=130 gives ceil(123.5)-1 = 123, the 124th smallest
            // frame time.
            int rank = (int)Math.Ceiling(n * 0.95) - 1;
            if (rank < 0) rank = 0; if (rank >= n) rank = n - 1;
            double p95 = sorted[rank];

            // Closes the partial final second so the history includes it; this also opens a fresh
            // bucket at the current frame count.
            FlushBucketLocked();
            return new FpsSessionStats
            {
                ProcessName = processName, Pid = pid,
                StartedUtc = _startedUtc, EndedUtc = DateTime.UtcNow,
                FrameCount = n, DurationSec = durMs / 1000.0,
                AvgFps = fps, OnePercentLowFps = low, PointOneLowFps = pointOne, P95FrameMs = p95,
                SamplesFps1Hz = _samples1Hz.ToArray(), SamplesLow1Hz = _samplesLow1Hz.ToArray(),
            };
        }
    }

    /// <summary>Copies the 1 Hz FPS and 1% low history, plus the bucket still being filled.</summary>
    public bool TryCopySpark(out float[] samples, out float[] lows, out DateTime startedUtc)
    {
        lock (_sync)
        {
            startedUtc = _startedUtc;
            lows = Array.Empty<float>();
            int appendCount = _samples1Hz.Count;
            // The open bucket is computed on the fly without being committed, so a later commit
            // still covers its frames.
            bool inflight = _bucketFrames > 0;
            if (appendCount == 0 && !inflight) { samples = Array.Empty<float>(); return false; }
            int extra = inflight ? 1 : 0;
            samples = new float[appendCount + extra];
            lows = new float[appendCount + extra];
            if (appendCount > 0)
            {
                _samples1Hz.CopyTo(samples, 0);
                int lc = Math.Min(appendCount, _samplesLow1Hz.Count);
                for (int i = 0; i < lc; i++) lows[i] = _samplesLow1Hz[i];
            }
            if (inflight)
            {
                float mean = (float)MeanFps(_bucketFrom, _frameMs.Count, false);
                samples[appendCount] = mean;
                float inflightLow = SampleLow(_bucketFrom, _frameMs.Count);
                lows[appendCount] = inflightLow > 0.5f ? inflightLow : mean;
            }
            return samples.Length > 0;
        }
    }

    private void FlushBucketLocked() => CommitBucketLocked();

    private void CommitBucketLocked()
    {
        // Does nothing for an empty bucket; otherwise it records the bucket's mean FPS and its
        // low, using the mean when the low is 0.5 or less.
        if (_bucketFrames <= 0) return;
        int count = _frameMs.Count;
        double now = (DateTime.UtcNow - _startedUtc).TotalMilliseconds;
        float mean = (float)MeanFps(_bucketFrom, count, false);
        float low = SampleLow(_bucketFrom, count);
        _samples1Hz.Add(mean);
        _samplesLow1Hz.Add(low > 0.5f ? low : mean);
        _bucketStartMs = now; _bucketFrames = 0; _bucketFrom = count;
    }

    private float SampleLow(int from, int to)
    {
        // Returns 0 for fewer than 2 frames or a low of 0.5 or less; callers substitute the mean.
        if (to - from < 2) return 0;
        double value = OnePercentLow(from, to);
        return value > 0.5 ? (float)value : 0f;
    }

    private bool AddLocked(double dt)
    {
        // Example: 0.3 ms or 600 ms is rejected and returns false without touching any state.
        if (dt < MinFrameMs || dt > MaxFrameMs) return false;
        if (_frameMs.Count == 0)
        {
            // The first stored frame restarts the run clock and the bucket, so time spent priming
            // is not counted.
            _startedUtc = DateTime.UtcNow;
            _bucketStartMs = 0;
        }
        _frameMs.Add(dt);
        _frameTick.Add(Stopwatch.GetTimestamp());
        _bucketFrames++;
        // Buckets close only when a frame arrives, so a stall stretches the open bucket until the
        // next frame.
        if ((DateTime.UtcNow - _startedUtc).TotalMilliseconds - _bucketStartMs >= 1000d) CommitBucketLocked();
        return true;
    }

    // Binary search over the frame timestamps, which are appended in increasing order.
    private int IndexFrom(long now, double sec, long freq)
    {
        // Returns the first index whose tick is at or after now minus sec; it returns Count when
        // every frame is older, which gives an empty window.
        long cutoff = now - (long)(sec * freq);
        int lo = 0, hi = _frameTick.Count;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (_frameTick[mid] < cutoff) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>
    /// Frames divided by total time: 10, 20 and 30 ms give 3000/60 = 50 FPS. Fewer than 2 frames,
    /// or a zero sum, give 0.
    /// </summary>
    private double MeanFps(int from, int to, bool hitchTrim)
    {
        double sum = 0; int n = 0;
        for (int i = from; i < to; i++)
        {
            double ms = _frameMs[i];
            if (hitchTrim && ms > HitchMs) continue;
            sum += ms; n++;
        }
        if (n < 2 || sum <= 0) return 0;
        return 1000.0 * n / sum;
    }

    private double OnePercentLow(int from, int to) => LowAt(from, to, 0.01);

    // FrameView/PresentMon-style low %: worst bottom window of total frame time (not index-only worst 1%).
    private double LowAt(int from, int to, double fraction)
    {
        int n = to - from;
        if (n < 2) return MeanFps(from, to, false);
        var window = new double[n];
        double total = 0;
        for (int i = 0; i < n; i++) { double ms = _frameMs[from + i]; window[i] = ms; total += ms; }
        if (total <= 0) return 0;
        Array.Sort(window);
        double target = total * fraction;
        double cumulative = 0;
        double limitingMs = window[n - 1];
        for (int i = n - 1; i >= 0; i--)
        {
            limitingMs = window[i];
            if (cumulative + limitingMs > target) break;
            cumulative += limitingMs;
        }
        return limitingMs <= 0 ? 0 : 1000.0 / limitingMs;
    }
}

using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;

namespace lanneren.Core
{
    /// <summary>Reads the AMD SMU/PBO upper power limits for the power-limit page.</summary>
    internal static class AmdSmuPowerReader
    {
        /// <summary>
        /// A null cache always forces a read, so Invalidate only needs to clear this to trigger an
        /// immediate refresh.
        /// </summary>
        private static AmdPboSnapshot? _cached;
        private static long _cachedAt;
        /// <summary>
        /// Lifetime chosen per snapshot by CacheFor, 1500 ms after a transient issue and 20000 ms
        /// otherwise; zero makes any cached value count as expired.
        /// </summary>
        private static long _cachedForMs;
        private static readonly object Gate = new();

        /// <summary>Drops the cached snapshot and its timestamp so the next Snapshot call re-reads
        /// the SMU immediately.</summary>
        internal static void Invalidate()
        {
            lock (Gate)
            {
                _cached = null;
                _cachedAt = 0;
                _cachedForMs = 0;
            }
        }

        /// <summary>The current PBO snapshot, cached: while reads are succeeding this is good for
        /// ~20s, but after a transient failure the next refresh re-tries within a couple of seconds
        /// instead of leaving the page stuck on a stale or empty value for the full cache window.
        /// Reads are serialized through a single lock.</summary>
        internal static AmdPboSnapshot Snapshot
        {
            get
            {
                lock (Gate)
                {
                    // TickCount64 is monotonic and does not wrap in practice, so the subtraction
                    // stays valid across clock changes.
                    if (_cached != null && Environment.TickCount64 - _cachedAt < _cachedForMs)
                        return _cached;
                    // A throwing read is cached as an empty snapshot rather than propagated, so
                    // callers always get a non-null value.
                    try { _cached = HardwareDataCollector.Instance.ReadAmdPbo(); }
                    catch (Exception) { _cached = new AmdPboSnapshot(); }
                    // The timestamp is taken after the read, so a slow read does not eat into its
                    // own cache window.
                    _cachedAt = Environment.TickCount64;
                    // For example, a snapshot whose CurveIssue is CurveTimedOut is re-read after
                    // 1.5 s instead of 20 s.
                    _cachedForMs = CacheFor(_cached);
                    return _cached;
                }
            }
        }

        /// <summary>Short cache while either read hit a transient issue, longer cache otherwise -
        /// this is what turns a transient failure into a fast retry instead of a sticky blank
        /// field.</summary>
        private static long CacheFor(AmdPboSnapshot snap)
            => (IsTransient(snap.LimitsIssue)
                || IsTransient(snap.CurveIssue)) ? 1500 : 20000;

        /// <summary>True for issues that mean "the SMU/driver wasn't cooperating", not "this value
        /// doesn't exist on this hardware". This is the difference between a field that blanks
        /// out for good and one that is only missing for a moment.</summary>
        internal static bool IsTransient(AmdPboReadIssue issue)
            => issue == AmdPboReadIssue.DeviceUnavailable
               || issue == AmdPboReadIssue.CurveTimedOut
               || issue == AmdPboReadIssue.CurveReadFaulted;

        /// <summary>Label/value string pairs for display.</summary>
        internal readonly struct Sample { public string Label { get; init; } public string Text { get; init; } }

        /// <summary>PBO limit readings as label/value strings, or empty if unreadable.</summary>
        public static IReadOnlyList<Sample> Limits => Snapshot.Limits;

        /// <summary>PBO rail readings as label/value strings.</summary>
        public static IReadOnlyList<Sample> Rails => Snapshot.Rails;
    }
}

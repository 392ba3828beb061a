/*
 * Downloads one URL to a file. A probe request learns the size and whether byte ranges work, then
 * a short timed sample picks how many streams to use, and large ranged files are pulled as
 * separate part files that are joined in order. The HttpClient serves only the probe and the
 * sample; the part transfers and the single-stream path use blocking HttpWebRequest calls run on
 * the thread pool. A watchdog reads the parts' shared byte counter and cancels the whole group on
 * stalls, which the caller treats as a retryable failure rather than a user cancel. If the
 * parallel rounds fail, part files are removed and up to three single-stream attempts follow.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Updater_LanneRen
{
    /// <summary>
    /// Downloads a file over several concurrent byte-range requests when the server supports ranges,
    /// choosing the number of streams from a short speed sample, and falls back to a single resumable stream.
    /// </summary>
    internal static class ParallelHttpDownload
    {
        /// <summary>
        /// Bounds the wait for response headers in the probe, the speed sample and every
        /// HttpWebRequest (its Timeout property).
        /// </summary>
        public static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// How long the speed sample may read before its token cancels the read loop.
        /// </summary>
        static readonly TimeSpan SampleWindow = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Caps the stream count and also sizes the HttpClient connection limit (4 + 2 = 6).
        /// </summary>
        public const int MaxStreamCount = 4;
        /// <summary>
        /// Used when the sample gives no rate (-1) or the measured rate is under 80 KiB/s.
        /// </summary>
        public const int DefaultStreamCount = 2;

        /// <summary>
        /// Per-read timeout for the single-stream path; a read that waits this long surfaces as a
        /// TimeoutException.
        /// </summary>
        public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Per-read timeout for each parallel part, shorter so a stuck part fails fast and its
        /// round can retry.
        /// </summary>
        public static readonly TimeSpan ParallelPartStall = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Shared attempt count for parallel rounds, single-stream rounds and per-part attempts
        /// inside one round.
        /// </summary>
        const int PartRetries = 3;
        /// <summary>
        /// Watchdog limit in quiet one-second ticks once some bytes have been seen.
        /// </summary>
        const int QuietAbortSeconds = 8;
        /// <summary>
        /// Watchdog limit in quiet ticks while nothing has been seen yet.
        /// </summary>
        const int ZeroAbortSeconds = 5;
        /// <summary>
        /// Files smaller than 4 MiB skip the sample and parallel path and go straight to the
        /// single-stream loop.
        /// </summary>
        const long MinParallelBytes = 4L * 1024 * 1024;
        /// <summary>
        /// The sample requests at most the first 1.5 MiB and stops reading once that many bytes
        /// arrive.
        /// </summary>
        const long SampleCapBytes = 1536L * 1024;
        const int BufferSize = 81920;

        /// <summary>
        /// Result of ProbeAsync; the defaults set there mean unknown size and no range support.
        /// </summary>
        struct ProbeResult
        {
            /// <summary>
            /// Full file length in bytes, or -1 when neither Content-Range nor Content-Length gave
            /// one.
            /// </summary>
            public long Total;
            /// <summary>
            /// True only when the probe got 206 Partial Content with a Content-Range that carries a
            /// total length.
            /// </summary>
            public bool Ranged;
        }

        // A "read" must move a real chunk before the stall counter resets.
        const int MinReadToResetStall = 2048;

        /// <summary>
        /// Convenience overload with no user agent, no status callback and no cancellation.
        /// </summary>
        public static Task DownloadAsync(string url, string destPath, Action<long, long, double, int> onProgress)
        {
            return DownloadAsync(url, destPath, null, onProgress, null, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Convenience overload adding only the status callback, which receives the codes "retry"
        /// and "retry-single".
        /// </summary>
        public static Task DownloadAsync(string url, string destPath, Action<long, long, double, int> onProgress,
            Action<string> onStatus)
        {
            return DownloadAsync(url, destPath, null, onProgress, onStatus, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Runs the whole flow. Parallel rounds are tried only for ranged files of at least 4 MiB
        /// when the sample picks more than one stream; otherwise, or after they fail, the
        /// single-stream loop runs. Progress arguments are bytes done, total, MiB/s and stream
        /// count. A user cancel is rethrown at once; any other failure is retried and the last
        /// error is thrown when attempts run out.
        /// </summary>
        public static async Task DownloadAsync(string url, string destPath, string userAgent,
            Action<long, long, double, int> onProgress, Action<string> onStatus, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(url)) throw new ArgumentException("url");
            if (string.IsNullOrWhiteSpace(destPath)) throw new ArgumentException("destPath");

            try
            {
                // These ServicePointManager settings are process-wide and affect the
                // HttpWebRequest calls used below; any failure to set them is ignored.
                System.Net.ServicePointManager.Expect100Continue = false;
                // Raises the default per-host connection limit to at least 6 so four part requests
                // plus probes can be open together; a higher existing limit is kept.
                System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(System.Net.ServicePointManager.DefaultConnectionLimit, 6);
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            Exception lastError = null;
            long knownTotal = -1;
            // Computed once, so every parallel round uses the same ranges and part file names,
            // letting a later round resume parts from an earlier one.
            int streams = DefaultStreamCount;
            bool triedParallel = false;

            // The client is disposed before the single-stream fallback, which does not use it.
            using (var client = CreateClient(userAgent))
            {
                ProbeResult probe = await ProbeAsync(client, url, cancellationToken).ConfigureAwait(false);
                knownTotal = probe.Total;

                if (probe.Ranged && probe.Total >= MinParallelBytes)
                {
                    // Reports zero of the known total so the caller sees the size before the
                    // sample finishes.
                    SafeReport(onProgress, 0, probe.Total, 0, 0);

                    double sampleBps = await SampleBytesPerSecondAsync(client, url, probe.Total, cancellationToken).ConfigureAwait(false);
                    // For example, a sample of 600 KiB/s gives 2 streams, 100 KiB/s gives 4, and
                    // 3000 KiB/s gives 1, which skips the parallel rounds entirely.
                    streams = ChooseStreamCount(sampleBps, probe.Total);

                    if (streams > 1)
                    {
                        triedParallel = true;
                        // A round is repeated only when it throws; a round that returns with an
                        // incomplete file falls through to the break below.
                        for (int round = 0; round < PartRetries; round++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            try
                            {
                                if (round > 0) { Notify(onStatus, "retry"); }
                                await DownloadParallelAsync(url, destPath, userAgent, probe.Total, streams, onProgress, cancellationToken).ConfigureAwait(false);
                                // DownloadParallelAsync already throws on a size mismatch, so a
                                // normal return plus this check ends the whole download.
                                if (FileLooksComplete(destPath, probe.Total)) { return; }
                            }
                            catch (Exception ex)
                            {
                                Exception plain = Unwrap(ex);
                                // Only cancellation of the caller's token stops here; a watchdog
                                // cancel of the part group leaves this token untouched and counts
                                // as an ordinary failure to retry.
                                if (IsUserCancel(plain, cancellationToken)) { throw plain; }
                                lastError = plain;
                                if (round < PartRetries - 1)
                                {
                                    Notify(onStatus, "retry");
                                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                                    continue;
                                }
                            }
                            // Reached after the last failed round or a round that returned without
                            // a complete file, handing over to the single-stream loop.
                            break;
                        }
                    }
                }
            }

            // Runs whenever the parallel path did not return, including when it was never
            // attempted.
            if (triedParallel) { Notify(onStatus, "retry-single"); }
            // Removes every part file for this destination, so the single stream never reuses
            // bytes from the parallel layout and always starts its first attempt from an empty
            // file.
            DeleteSiblingParts(destPath);
            TryDelete(destPath);

            // Later attempts can resume from the bytes an earlier attempt left in destPath, as
            // long as knownTotal is positive.
            for (int round = 0; round < PartRetries; round++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await DownloadWebRequestAsync(url, destPath, userAgent, knownTotal, onProgress, cancellationToken).ConfigureAwait(false);
                    // With an unknown total (-1), any non-empty file counts as complete.
                    if (FileLooksComplete(destPath, knownTotal)) { return; }
                    lastError = new IOException("Download incomplete.");
                }
                catch (Exception ex)
                {
                    Exception plain = Unwrap(ex);
                    if (IsUserCancel(plain, cancellationToken)) { throw plain; }
                    lastError = plain;
                    if (round < PartRetries - 1)
                    {
                        Notify(onStatus, "retry");
                        // Back-off grows per attempt: 400 ms after the first failure, 800 ms after
                        // the second.
                        await Task.Delay(400 * (round + 1), cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            if (lastError is TimeoutException) { throw lastError; }
            if (lastError != null) { throw lastError; }
            throw new IOException("Download failed.");
        }

        public static Task DownloadAsync(string url, string destPath, string userAgent,
            Action<long, long, double, int> onProgress, CancellationToken cancellationToken)
        {
            return DownloadAsync(url, destPath, userAgent, onProgress, null, cancellationToken);
        }

        /// <summary>
        /// Timeout is infinite because the probe and the sample each bound their own waits with a
        /// linked token and CancelAfter.
        /// </summary>
        static HttpClient CreateClient(string userAgent)
        {
            var handler = new HttpClientHandler
            {
                MaxConnectionsPerServer = MaxStreamCount + 2,
                AllowAutoRedirect = true
            };

            var http = new HttpClient(handler);
            http.Timeout = Timeout.InfiniteTimeSpan;
            if (!string.IsNullOrEmpty(userAgent))
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            }
            return http;
        }

        /// <summary>
        /// Maps a sampled rate in bytes per second to 1, 2 or 4 streams; -1 means the sample
        /// failed. A detected mobile-broadband link under 400 KiB/s is raised to 4 streams, then
        /// files under 8 MiB are held to 2. Example: 100 KiB/s on a 6 MiB file picks 4, then the
        /// size rule lowers it to 2.
        /// </summary>
        static int ChooseStreamCount(double bytesPerSecond, long totalBytes)
        {
            int streams;
            if (bytesPerSecond < 0)
            {
                streams = DefaultStreamCount;
            }
            else
            {
                double kbps = bytesPerSecond / 1024.0;
                if (kbps >= 2048) { streams = 1; }
                else if (kbps >= 400) { streams = 2; }
                else if (kbps >= 80) { streams = 4; }
                else { streams = DefaultStreamCount; }
            }

            // 409600 bytes/s is 400 KiB/s; the rate must be known (not -1) for this rule to apply,
            // and the Min/Max pair always yields MaxStreamCount here.
            if (LooksLikeMobileBroadband() && streams < 4 && bytesPerSecond >= 0 && bytesPerSecond < 409600)
            {
                streams = Math.Min(MaxStreamCount, Math.Max(streams, 4));
            }

            // Files under 8 MiB get at most 2 streams, so each part stays at least about 2 MiB
            // given the 4 MiB entry threshold.
            if (totalBytes < 8L * 1024 * 1024 && streams > 2) { streams = 2; }
            if (streams < 1) { streams = 1; }
            if (streams > MaxStreamCount) { streams = MaxStreamCount; }
            return streams;
        }

        /// <summary>
        /// Returns true if any interface that is up is a PPP or WWAN type, or mentions wwan, mobile
        /// broadband or cellular in its name or description. Enumeration errors give false.
        /// </summary>
        static bool LooksLikeMobileBroadband()
        {
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) { continue; }
                    var type = nic.NetworkInterfaceType;
                    if (type == System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp
                        || type == System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp2
                        || type == System.Net.NetworkInformation.NetworkInterfaceType.Ppp)
                    {
                        return true;
                    }
                    var label = (nic.Name + " " + nic.Description).ToLowerInvariant();
                    if (label.IndexOf("wwan", StringComparison.Ordinal) >= 0
                        || label.IndexOf("mobile broadband", StringComparison.Ordinal) >= 0
                        || label.IndexOf("cellular", StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads the start of the file for up to 1.5 s and returns bytes per second, or -1 when no
        /// usable measurement exists. Bytes arriving after the first 300 ms are timed on a separate
        /// clock, so connection setup and slow start do not drag the rate down. Example: 600 KiB
        /// arriving over 1.2 s after that mark gives 614400 / 1.2 = 512000 B/s, which is 500 KiB/s.
        /// </summary>
        static async Task<double> SampleBytesPerSecondAsync(HttpClient client, string url, long total, CancellationToken cancellationToken)
        {
            try
            {
                // The range end is inclusive, so for a large file this requests bytes 0 to
                // 1572863.
                long end = Math.Min(SampleCapBytes, total) - 1;
                // Ranges under 64 KiB are too short to time, so the sample reports no rate.
                if (end < 64L * 1024) { return -1; }

                using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // This token bounds only the wait for headers; the body read uses the separate
                    // sample window below.
                    probeCts.CancelAfter(HeaderTimeout);
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.Range = new RangeHeaderValue(0, end);
                        HttpResponseMessage resp = null;
                        try
                        {
                            resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, probeCts.Token).ConfigureAwait(false);
                        }
                        catch
                        {
                            TryDispose(resp);
                            return -1;
                        }

                        using (resp)
                        {
                            // A server that answers with anything other than 206 gives no sample
                            // rather than streaming the whole file.
                            if (resp.StatusCode != HttpStatusCode.PartialContent) { return -1; }
                            using (var sampleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                            {
                                sampleCts.CancelAfter(SampleWindow);
                                var clock = Stopwatch.StartNew();
                                long bytes = 0;
                                long ratedBytes = 0;
                                Stopwatch rateClock = null;
                                try
                                {
                                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    using (sampleCts.Token.Register(() => TryDispose(src)))
                                    {
                                        var buffer = new byte[BufferSize];
                                        int read;
                                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length, sampleCts.Token).ConfigureAwait(false)) > 0)
                                        {
                                            bytes += read;
                                            // Reads before the 300 ms mark still count toward the
                                            // total used by the fallback rate below.
                                            if (clock.ElapsedMilliseconds >= 300)
                                            {
                                                if (rateClock == null) { rateClock = Stopwatch.StartNew(); }
                                                ratedBytes += read;
                                            }
                                            if (bytes >= SampleCapBytes) { break; }
                                        }
                                    }
                                }
                                catch { }

                                // Uses the post-warm-up rate only if it covers more than 0.2 s and
                                // more than 32 KiB.
                                if (rateClock != null && rateClock.Elapsed.TotalSeconds > 0.2 && ratedBytes > 32 * 1024)
                                {
                                    return ratedBytes / rateClock.Elapsed.TotalSeconds;
                                }
                                // Otherwise falls back to the rate over the whole window, if at
                                // least 256 KiB arrived.
                                if (bytes >= 256 * 1024 && clock.Elapsed.TotalSeconds > 0.15)
                                {
                                    return bytes / clock.Elapsed.TotalSeconds;
                                }
                                return -1;
                            }
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Sends a GET for byte 0 only and reads headers without the body. A 206 with a
        /// Content-Range length means ranges work; a plain success with Content-Length gives only
        /// the size. Timeouts, errors and other statuses leave Total at -1 and Ranged false.
        /// </summary>
        static async Task<ProbeResult> ProbeAsync(HttpClient client, string url, CancellationToken cancellationToken)
        {
            var result = new ProbeResult { Total = -1, Ranged = false };
            try
            {
                using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    probeCts.CancelAfter(HeaderTimeout);
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.Range = new RangeHeaderValue(0, 0);
                        using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, probeCts.Token).ConfigureAwait(false))
                        {
                            if (resp.StatusCode == HttpStatusCode.PartialContent && resp.Content.Headers.ContentRange != null
                                && resp.Content.Headers.ContentRange.Length.HasValue)
                            {
                                result.Total = resp.Content.Headers.ContentRange.Length.Value;
                                result.Ranged = true;
                            }
                            else if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength.HasValue)
                            {
                                result.Total = resp.Content.Headers.ContentLength.Value;
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Splits the file into equal ranges, downloads each into its own part file at the same
        /// time, then joins them into destPath. Example: 10485760 bytes over 4 streams gives chunk
        /// 2621440 and ranges 0-2621439, 2621440-5242879, 5242880-7864319 and 7864320-10485759; any
        /// remainder from the division goes to the last part. Part files survive a failed round, so
        /// the next round with the same ranges resumes them.
        /// </summary>
        static async Task DownloadParallelAsync(string url, string destPath, string userAgent, long total, int streamCount,
            Action<long, long, double, int> onProgress, CancellationToken cancellationToken)
        {
            int streams = Math.Max(1, streamCount);

            long[] from = new long[streams];
            long[] to = new long[streams];
            long chunk = total / streams;
            for (int i = 0; i < streams; i++)
            {
                from[i] = i * chunk;
                to[i] = (i == streams - 1) ? total - 1 : (i + 1) * chunk - 1;
            }

            var parts = new string[streams];
            // Each part name carries its byte range, so a leftover part from another layout is never resumed.
            for (int i = 0; i < streams; i++) { parts[i] = destPath + ".part" + i + "-" + from[i] + "-" + to[i]; }

            var clock = Stopwatch.StartNew();
            // Total bytes across all parts, written by every part thread through Interlocked and
            // read by the watchdog.
            long shared = 0;
            for (int i = 0; i < streams; i++)
            {
                long expected = to[i] - from[i] + 1;
                long existing = 0;
                try
                {
                    if (File.Exists(parts[i]))
                    {
                        // Bytes already on disk from an earlier round are counted so progress
                        // starts where that round stopped; the count is capped at the part's size.
                        existing = Math.Min(new FileInfo(parts[i]).Length, expected);
                    }
                }
                catch { existing = 0; }
                if (existing > 0) { Interlocked.Add(ref shared, existing); }
            }

            // Serializes ReportThrottled calls from the part threads because it reads and rewrites
            // the shared stamp array.
            object reportGate = new object();
            long[] stamp = new long[2]; // [lastElapsedMs, lastBytes]
            SafeReport(onProgress, Interlocked.Read(ref shared), total, 0, streams);

            using (var groupCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The watchdog runs beside the parts and cancels groupCts on a stall, which makes
                // every part fail with a cancellation.
                var watch = WatchParallelProgressAsync(groupCts, () => Interlocked.Read(ref shared), clock, streams);
                try
                {
                    try
                    {
                        var tasks = new Task[streams];
                        for (int i = 0; i < streams; i++)
                        {
                            int index = i;
                            tasks[index] = StartPartAsync(url, userAgent, parts[index], from[index], to[index], index, read =>
                            {
                                // Called on a part's worker thread after each buffer is written to
                                // its file.
                                long now = Interlocked.Add(ref shared, read);
                                lock (reportGate)
                                {
                                    ReportThrottled(onProgress, now, total, clock, streams, stamp);
                                }
                            }, groupCts.Token);
                        }
                        // On failure, awaiting WhenAll rethrows one part's exception while the
                        // others may still be running, hence the group cancel below.
                        await Task.WhenAll(tasks).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Stops the sibling parts once one has failed, so the round ends promptly
                        // instead of waiting on them.
                        try { groupCts.Cancel(); } catch { }
                        throw Unwrap(ex);
                    }
                }
                finally
                {
                    // Cancelling here also ends the watchdog after success, and awaiting it keeps
                    // it from outliving the linked token source being disposed.
                    try { groupCts.Cancel(); } catch { }
                    try { await watch.ConfigureAwait(false); } catch { }
                }
            }

            // Joins parts in index order, which matches the order of their byte ranges; a missing
            // part makes this throw and the round fails.
            ConcatParts(parts, destPath);
            DeleteParts(parts);
            // Also removes part files left from other stream layouts, since their names differ
            // from the current ones.
            DeleteSiblingParts(destPath);
            if (!FileLooksComplete(destPath, total))
            {
                throw new IOException("Parallel download size mismatch.");
            }
            // The final rate is the average MiB/s over the whole round.
            SafeReport(onProgress, total, total,
                clock.Elapsed.TotalSeconds > 0 ? (total / (1024d * 1024d)) / clock.Elapsed.TotalSeconds : 0, streams);
        }

        // Cancels the whole group when no real progress arrives for a while, or when a many-stream pull stays very slow.
        static async Task WatchParallelProgressAsync(CancellationTokenSource groupCts, Func<long> getBytes, Stopwatch clock, int streamCount)
        {
            long lastSeen = 0;
            int quietSec = 0;
            try
            {
                while (!groupCts.IsCancellationRequested)
                {
                    await Task.Delay(1000, groupCts.Token).ConfigureAwait(false);
                    long seen = getBytes();
                    if (seen - lastSeen < MinReadToResetStall)
                    {
                        quietSec++;
                        // lastSeen changes only on a reset, so this stays at the shorter limit
                        // until a tick shows at least 2048 new bytes.
                        int limit = lastSeen <= 0 ? ZeroAbortSeconds : QuietAbortSeconds;
                        if (clock.Elapsed.TotalSeconds >= 4 && quietSec >= limit)
                        {
                            try { groupCts.Cancel(); } catch { }
                            return;
                        }
                    }
                    else
                    {
                        quietSec = 0;
                        lastSeen = seen;
                    }

                    if (streamCount >= 3 && clock.Elapsed.TotalSeconds >= 10 && seen > 0)
                    {
                        // seen includes bytes resumed from earlier rounds, so this average counts
                        // them too.
                        if (seen / clock.Elapsed.TotalSeconds < 40d * 1024)
                        {
                            try { groupCts.Cancel(); } catch { }
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Delays the start of part i by 80 ms times i, so part 3 starts after 240 ms, then
        /// downloads its range.
        /// </summary>
        static async Task StartPartAsync(string url, string userAgent, string partPath, long from, long to, int index,
            Action<int> onChunk, CancellationToken cancellationToken)
        {
            if (index > 0)
            {
                // Stagger the part starts slightly.
                await Task.Delay(80 * index, cancellationToken).ConfigureAwait(false);
            }
            await DownloadRangeToFileAsync(url, userAgent, partPath, from, to, onChunk, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads one part with up to three attempts. Each attempt measures the part file first
        /// and requests only the bytes still missing, appending to what is there. A file longer
        /// than the range is deleted and restarted, and a full-length file returns without a
        /// request. The token here is the group token, so a group cancel from the watchdog or a
        /// failed sibling is rethrown at once without part retries.
        /// </summary>
        static async Task DownloadRangeToFileAsync(string url, string userAgent, string partPath, long from, long to,
            Action<int> onChunk, CancellationToken cancellationToken)
        {
            long want = to - from + 1;
            Exception last = null;
            for (int attempt = 0; attempt < PartRetries; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                long have = 0;
                try
                {
                    if (File.Exists(partPath)) { have = new FileInfo(partPath).Length; }
                }
                catch { have = 0; }

                if (have > want) { TryDelete(partPath); have = 0; }
                if (have >= want) { return; }

                try
                {
                    // The blocking HttpWebRequest work runs on the thread pool so the parts can
                    // overlap.
                    await Task.Run(() => DownloadWebRangeBlocking(url, partPath, from + have, to, userAgent,
                        onChunk, ParallelPartStall, have > 0, cancellationToken), cancellationToken).ConfigureAwait(false);
                    // Success is judged from the file length on disk, not from the request ending
                    // without error.
                    if ((File.Exists(partPath) ? new FileInfo(partPath).Length : 0L) >= want) { return; }
                    last = new IOException("Part incomplete.");
                }
                catch (Exception ex)
                {
                    last = Unwrap(ex);
                    if (IsUserCancel(last, cancellationToken)) { throw last; }
                    if (attempt < PartRetries - 1)
                    {
                        // Waits 300 ms after the first failure and 600 ms after the second.
                        await Task.Delay(300 * (attempt + 1), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            if (last != null) { throw last; }
            throw new IOException("Part download failed.");
        }

        /// <summary>
        /// Performs one blocking range GET and writes the body to path, reporting each buffer
        /// through onChunk. Timeout bounds the wait for the response and ReadWriteTimeout bounds
        /// each read. Only 206 is accepted, so a server that returns the whole body never writes it
        /// into a part file. Cancellation aborts the request, which breaks a blocked GetResponse or
        /// Read.
        /// </summary>
        static void DownloadWebRangeBlocking(string url, string path, long from, long to, string userAgent,
            Action<int> onChunk, TimeSpan rwTimeout, bool append, CancellationToken cancellationToken)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = (int)HeaderTimeout.TotalMilliseconds;
            // This is the per-read limit, not a limit on the whole part.
            req.ReadWriteTimeout = (int)rwTimeout.TotalMilliseconds;
            req.AllowAutoRedirect = true;
            req.KeepAlive = true;
            // Decompression is off so the bytes written match the byte offsets being requested.
            req.AutomaticDecompression = DecompressionMethods.None;
            // Both ends are inclusive, matching the ranges built in DownloadParallelAsync.
            req.AddRange(from, to);
            if (!string.IsNullOrEmpty(userAgent)) { req.UserAgent = userAgent; }

            try { req.ServicePoint.Expect100Continue = false; } catch { }

            using (cancellationToken.Register(() => { try { req.Abort(); } catch { } }))
            {
                HttpWebResponse resp = null;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                    {
                        throw new InvalidOperationException("Range GET returned " + (int)resp.StatusCode);
                    }

                    var mode = append ? FileMode.Append : FileMode.Create;

                    using (var src = resp.GetResponseStream())
                    using (var dst = new FileStream(path, mode, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                    {
                        if (src == null) { throw new IOException("Empty response stream."); }
                        var buffer = new byte[BufferSize];
                        int read;
                        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked after each read as well, since an abort may land between
                            // reads without raising.
                            cancellationToken.ThrowIfCancellationRequested();
                            dst.Write(buffer, 0, read);
                            if (onChunk != null) { onChunk(read); }
                        }
                    }
                }
                catch (WebException wex)
                {
                    // An abort from the token shows up as a WebException, so this check reports it
                    // as a cancel and not as a stall.
                    if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(); }
                    // Both statuses mean no data within the limits when the token is not
                    // cancelled; callers match on TimeoutException.
                    if (wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.RequestCanceled)
                    {
                        throw new TimeoutException("Download stalled - no data received for over a minute.");
                    }
                    throw;
                }
                finally
                {
                    TryDispose(resp);
                }
            }
        }

        /// <summary>
        /// Single-stream download on a pool thread. When destPath already holds some bytes and the
        /// total is known, it asks only for the rest and appends; if the server answers 200 instead
        /// of 206, the file is deleted and rewritten from the start. Example: 3145728 bytes on disk
        /// with a total of 10485760 requests bytes 3145728-10485759, and a 206 with Content-Length
        /// 7340032 gives a total of 10485760.
        /// </summary>
        static Task DownloadWebRequestAsync(string url, string destPath, string userAgent, long knownTotal,
            Action<long, long, double, int> onProgress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                long existing = 0;
                try
                {
                    if (File.Exists(destPath)) { existing = new FileInfo(destPath).Length; }
                }
                catch { existing = 0; }
                // Returns without a request when the file already reaches the known total; the
                // caller judges completeness.
                if (knownTotal > 0 && existing >= knownTotal) { return; }

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = (int)HeaderTimeout.TotalMilliseconds;
                req.ReadWriteTimeout = (int)StallTimeout.TotalMilliseconds;
                req.AllowAutoRedirect = true;
                req.KeepAlive = true;
                req.AutomaticDecompression = DecompressionMethods.None;
                // A range is only requested when the total is known and larger than what exists;
                // otherwise the full body is fetched.
                if (existing > 0 && knownTotal > existing) { req.AddRange(existing, knownTotal - 1); }
                if (!string.IsNullOrEmpty(userAgent)) { req.UserAgent = userAgent; }

                try { req.ServicePoint.Expect100Continue = false; } catch { }

                using (cancellationToken.Register(() => { try { req.Abort(); } catch { } }))
                {
                    HttpWebResponse resp = null;
                    try
                    {
                        resp = (HttpWebResponse)req.GetResponse();
                        if ((int)resp.StatusCode < 200 || (int)resp.StatusCode >= 300)
                        {
                            throw new IOException("HTTP " + (int)resp.StatusCode);
                        }

                        // Append only when a resume was requested and the server honoured it with
                        // 206.
                        bool ranged = existing > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (existing > 0 && resp.StatusCode == HttpStatusCode.OK)
                        {
                            // Server ignored the Range header: start over from scratch.
                            TryDelete(destPath);
                            existing = 0;
                        }

                        long fullTotal = knownTotal;
                        // The response length replaces the probed total when it is present, and
                        // for a resume it is added to the bytes already on disk.
                        if (resp.ContentLength > 0 && !ranged) { fullTotal = resp.ContentLength; }
                        else if (ranged && resp.ContentLength > 0) { fullTotal = existing + resp.ContentLength; }

                        var clock = Stopwatch.StartNew();
                        // Starting the stamp at existing keeps resumed bytes out of the first rate
                        // sample.
                        var reportStamp = new long[] { 0, existing };
                        // Create truncates any leftover bytes when the transfer is not a resume.
                        var fileMode = ranged ? FileMode.Append : FileMode.Create;
                        using (var src = resp.GetResponseStream())
                        using (var dst = new FileStream(destPath, fileMode, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                        {
                            if (src == null) { throw new IOException("Empty response stream."); }
                            var buffer = new byte[BufferSize];
                            long done = existing;
                            int read;
                            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                dst.Write(buffer, 0, read);
                                done += read;
                                ReportThrottled(onProgress, done, fullTotal, clock, 1, reportStamp);
                            }
                            // Always reports at the end, even if the throttle skipped the last
                            // chunk.
                            SafeReport(onProgress, done, fullTotal,
                                clock.Elapsed.TotalSeconds > 0 ? (done / (1024d * 1024d)) / Math.Max(clock.Elapsed.TotalSeconds, 0.01) : 0,
                                1);
                        }
                    }
                    catch (WebException wex)
                    {
                        if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(); }
                        if (wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.RequestCanceled)
                        {
                            throw new TimeoutException("Download stalled - no data received for over a minute.");
                        }
                        throw;
                    }
                    finally
                    {
                        TryDispose(resp);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Writes the parts one after another into a truncated destPath; any open or copy error
        /// propagates to the caller.
        /// </summary>
        static void ConcatParts(string[] parts, string destPath)
        {
            using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    using (var src = new FileStream(parts[i], FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
                    {
                        src.CopyTo(dst);
                    }
                }
            }
        }

        /// <summary>
        /// False when the path is missing, the file is empty or cannot be read. With a positive
        /// total the length must match exactly, so 10485759 bytes of a 10485760-byte file fails.
        /// With a total of 0 or less any non-empty file passes.
        /// </summary>
        static bool FileLooksComplete(string path, long total)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return false; }
                long len = new FileInfo(path).Length;
                if (len <= 0) { return false; }
                if (total > 0) { return len == total; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes every file named destPath + ".part*" in the same directory, whatever range
        /// layout produced it. Returns without deleting when destPath has no directory component.
        /// </summary>
        static void DeleteSiblingParts(string destPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(destPath);
                string name = Path.GetFileName(destPath);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) { return; }
                // The pattern matches part files from any stream count or total.
                foreach (string part in Directory.GetFiles(dir, name + ".part*"))
                {
                    TryDelete(part);
                }
            }
            catch { }
        }

        static void DeleteParts(string[] parts)
        {
            if (parts == null) { return; }
            for (int i = 0; i < parts.Length; i++) { TryDelete(parts[i]); }
        }

        static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) { File.Delete(path); }
            }
            catch { }
        }

        static void TryDispose(IDisposable obj)
        {
            if (obj == null) { return; }
            try { obj.Dispose(); } catch { }
        }

        /// <summary>
        /// Counts as a user cancel only when the given token is cancelled and the exception is a
        /// cancellation. Callers pass different tokens: the caller's own at the top level and the
        /// group token inside a part.
        /// </summary>
        static bool IsUserCancel(Exception ex, CancellationToken cancellationToken)
        {
            return cancellationToken.IsCancellationRequested && (ex is OperationCanceledException || ex is TaskCanceledException);
        }

        /// <summary>
        /// Reports at most once per 250 ms, except that reaching the total always reports. The rate
        /// is MiB per second since the last report, computed only when more than 0.05 s have
        /// passed: 1 MiB more after 250 ms gives 4 MiB/s. It rewrites the stamp, so concurrent
        /// callers must serialize access to the same stamp.
        /// </summary>
        static void ReportThrottled(Action<long, long, double, int> onProgress, long bytes, long total, Stopwatch clock, int streams, long[] stamp)
        {
            long elapsedMs = clock.ElapsedMilliseconds;
            // The bytes < total condition lets the final chunk through the throttle.
            if (elapsedMs - stamp[0] < 250L && bytes < total) { return; }
            double deltaSec = (elapsedMs - stamp[0]) / 1000d;
            double mbps = 0;
            if (deltaSec > 0.05)
            {
                mbps = ((bytes - stamp[1]) / (1024d * 1024d)) / deltaSec;
            }
            stamp[0] = elapsedMs;
            stamp[1] = bytes;
            SafeReport(onProgress, bytes, total, mbps, streams);
        }

        static void Notify(Action<string> onStatus, string code)
        {
            if (onStatus == null) { return; }
            // Exceptions from the callback are swallowed so a failing listener cannot abort the
            // download.
            try { onStatus(code); } catch { }
        }

        static void SafeReport(Action<long, long, double, int> onProgress, long bytes, long total, double mbps, int streams)
        {
            if (onProgress == null) { return; }
            // Exceptions from the callback are swallowed so a failing listener cannot abort the
            // download.
            try { onProgress(bytes, total, mbps, streams); } catch { }
        }

        /// <summary>
        /// Flattens an AggregateException and prefers a TimeoutException or cancellation inside it,
        /// so callers can still recognise a stall or a user cancel. Otherwise it returns the first
        /// inner exception; non-aggregate exceptions pass through unchanged.
        /// </summary>
        static Exception Unwrap(Exception ex)
        {
            AggregateException aggregate = ex as AggregateException;
            if (aggregate == null) { return ex; }
            aggregate = aggregate.Flatten();
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                if (inner is TimeoutException || inner is OperationCanceledException) { return inner; }
            }
            return aggregate.InnerException ?? aggregate;
        }
    }
}

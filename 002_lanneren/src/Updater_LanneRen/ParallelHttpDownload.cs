/*
 * Downloads a URL to a local file, splitting it into parallel byte ranges when the server supports
 * that and the link speed warrants it. A one-byte range GET learns the size and range support; for
 * files of at least 4 MiB, a short ranged read measures speed to pick a part count. Parts go to
 * side files named by their byte range, are fetched with blocking HttpWebRequest calls on pool
 * threads, resume from their current length and are watched by a once-a-second watchdog. The parts
 * are then joined and checked against the probed size. If the parallel run fails, ends incomplete
 * or is not tried, leftovers are deleted and a single-stream download runs up to three times,
 * resuming with a Range header from whatever an earlier attempt wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Updater_LanneRen
{
    /// <summary>
    /// Downloads a file, in parallel range parts when the server allows it, with a single-stream fallback.
    /// </summary>
    internal static class ParallelHttpDownload
    {
        /// <summary>
        /// Upper bound on parts. ChooseStreamCount clamps to it, and slow mobile links are raised
        /// to it.
        /// </summary>
        public const int MaxStreamCount = 4;
        /// <summary>
        /// Used when no speed sample exists, and also the cap for files under 8 MiB.
        /// </summary>
        public const int DefaultStreamCount = 2;

        /// <summary>Read/write timeout of the single-stream download; every completed read restarts it.</summary>
        public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Read/write timeout for each range part's HttpWebRequest. It is shorter than StallTimeout
        /// so a hung part fails and is retried sooner.
        /// </summary>
        public static readonly TimeSpan ParallelPartStall = TimeSpan.FromSeconds(15);

        /// <summary>Read limit on response start only. Kept short so handshake hangs cannot stall a whole attempt.</summary>
        public static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// How long the speed sample may read. When it elapses, the sample token is cancelled and
        /// the stream disposed.
        /// </summary>
        private static readonly TimeSpan SampleWindow = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Consecutive quiet watchdog ticks that cancel the group once some progress has been seen.
        /// </summary>
        private const int QuietAbortSeconds = 8;
        /// <summary>
        /// Consecutive quiet ticks that cancel the group while no tick has yet recorded progress.
        /// </summary>
        private const int ZeroAbortSeconds = 5;
        /// <summary>
        /// Attempt count shared by the parallel loop, the single-stream loop and each part's own
        /// retry loop.
        /// </summary>
        private const int PartRetries = 3;
        /// <summary>
        /// A watchdog tick that adds fewer bytes than this counts as quiet.
        /// </summary>
        private const int MinReadToResetStall = 2048;
        /// <summary>
        /// 4 MiB, which is 4,194,304 bytes. Smaller or unranged files skip the parallel path.
        /// </summary>
        private const long MinParallelBytes = 4 * 1024 * 1024;
        // Probe + speed sample only.
        private const long SampleCapBytes = 1536 * 1024;
        /// <summary>
        /// Buffer size for network reads and for every FileStream opened here.
        /// </summary>
        private const int BufferSize = 81920;

        /// <summary>
        /// Hands-off download: tries parallel range parts first when the server supports them; on failure or stall it falls back to a single HttpWebRequest stream with retries.
        /// </summary>
        public static Task DownloadAsync(string url, string destPath, Action<long, long, double, int> onProgress)
        {
            // Convenience overload with no user agent, no status callback and no cancellation.
            return DownloadAsync(url, destPath, null, onProgress, null, CancellationToken.None);
        }

        public static Task DownloadAsync(string url, string destPath, Action<long, long, double, int> onProgress, Action<string> onStatus)
        {
            return DownloadAsync(url, destPath, null, onProgress, onStatus, CancellationToken.None);
        }

        /// <summary>
        /// Validates the arguments, sets process-wide ServicePointManager options, probes the URL
        /// and may run the parallel phase. It then falls back to single-stream retries and throws
        /// the last recorded error if none of them yields a complete file.
        /// </summary>
        public static async Task DownloadAsync(string url, string destPath, string userAgent, Action<long, long, double, int> onProgress, Action<string> onStatus, CancellationToken cancellationToken)
        {
            // The exception message is just the parameter name.
            if (string.IsNullOrWhiteSpace(url)) { throw new ArgumentException("url"); }
            if (string.IsNullOrWhiteSpace(destPath)) { throw new ArgumentException("destPath"); }

            try
            {
                // These ServicePointManager settings are process-wide and govern the
                // HttpWebRequest calls. The connection limit is raised to at least 6 so four range
                // parts to one host can run at once. Tls12 is OR-ed in, keeping protocols that are
                // already enabled. Any failure is ignored.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 6);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            // Holds the latest failure from either phase. It is thrown at the end when no attempt
            // succeeded.
            Exception lastError = null;
            // -1 means unknown. The probe may replace it, and it is later passed to the
            // single-stream path for resuming and for the completeness check.
            long knownTotal = -1;
            int streamCount = DefaultStreamCount;
            bool parallelAttempted = false;

            // The HttpClient is used only for the probe and the speed sample. It is disposed
            // before the fallback runs, and the parts use their own HttpWebRequest objects.
            using (HttpClient client = CreateClient(userAgent))
            {
                // ProbeAsync catches everything, so a failed probe simply leaves Total at -1 and
                // Ranged false.
                ProbeResult probe = await ProbeAsync(client, url, cancellationToken).ConfigureAwait(false);
                knownTotal = probe.Total;

                // Example: a ranged 50,000,000-byte file enters here, while a 3,000,000-byte or
                // unranged file goes straight to the single-stream loop.
                if (probe.Ranged && probe.Total >= MinParallelBytes)
                {
                    // Report zero up-front while we sample.
                    SafeReport(onProgress, 0, probe.Total, 0, 0);

                    // Returns -1 when no usable sample was taken, which ChooseStreamCount maps to
                    // the default of 2.
                    double bytesPerSecond = await SampleBytesPerSecondAsync(client, url, probe.Total, cancellationToken).ConfigureAwait(false);
                    // Example: 1 MiB/s is 1024 KiB/s, which gives 2 streams. 3 MiB/s gives 1,
                    // skipping the parallel path with parallelAttempted left false.
                    streamCount = ChooseStreamCount(bytesPerSecond, probe.Total);

                    if (streamCount > 1)
                    {
                        parallelAttempted = true;
                        // Each attempt rebuilds the same range layout, so part files whose names
                        // match are resumed rather than refetched.
                        for (int attempt = 0; attempt < PartRetries; attempt++)
                        {
                            // A user cancel must stop us dead, it is not a download error to retry.
                            cancellationToken.ThrowIfCancellationRequested();

                            Exception parallelError;
                            try
                            {
                                if (attempt > 0)
                                {
                                    Notify(onStatus, "retry");
                                }

                                await DownloadParallelAsync(url, destPath, userAgent, probe.Total, streamCount, onProgress, cancellationToken).ConfigureAwait(false);
                                if (FileLooksComplete(destPath, probe.Total))
                                {
                                    return;
                                }

                                // Reached only when the parallel run returned without throwing but
                                // the destination failed the size check.
                                parallelError = null;
                            }
                            catch (Exception ex)
                            {
                                // Unwrap prefers a timeout or cancellation exception inside an
                                // AggregateException.
                                parallelError = Unwrap(ex);
                            }

                            // A finished but incomplete parallel run goes straight to single-stream.
                            if (parallelError == null) { break; }

                            // Throw on any cancel (pre-flight or stall-detection) so a user cancel can
                            // never fall through to the HttpWebRequest fallback, which kept downloading.
                            if (IsUserCancel(parallelError, cancellationToken)) { throw parallelError; }

                            // A stall or watchdog cancel while the caller's token is still live
                            // lands here and is retried.
                            lastError = parallelError;

                            // The 500 ms pause happens only between attempts, not after the last
                            // one.
                            if (attempt < PartRetries - 1)
                            {
                                Notify(onStatus, "retry");
                                // Token-aware so an early backoff cancel is immediate.
                                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }

            // The "retry-single" status is sent only when a parallel run was actually started.
            if (parallelAttempted)
            {
                Notify(onStatus, "retry-single");
            }

            // Removes every part file for this destination, including ones from other layouts, and
            // the destination itself, so the fallback starts from zero bytes.
            DeleteSiblingParts(destPath);
            TryDelete(destPath);

            // A stalled move / bad mirror must not end the update: single-stream again with retries.
            for (int attempt = 0; attempt < PartRetries; attempt++)
            {
                // Never retry past a user cancel; just abort (see parallel loop above).
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // knownTotal may still be -1 here. In that case the single-stream path neither
                    // resumes nor checks an exact size.
                    await DownloadWebRequestAsync(url, destPath, userAgent, knownTotal, onProgress, cancellationToken).ConfigureAwait(false);
                    if (FileLooksComplete(destPath, knownTotal))
                    {
                        return;
                    }

                    // An incomplete result moves on to the next attempt without a pause, and that
                    // attempt resumes from the file's current length.
                    lastError = new IOException("Download incomplete.");
                }
                catch (Exception ex)
                {
                    // Same unwrapping as in the parallel loop, so a timeout or cancel inside an
                    // aggregate is what gets judged and recorded.
                    Exception attemptError = Unwrap(ex);

                    // Same rule: never retry once the user has asked to cancel.
                    if (IsUserCancel(attemptError, cancellationToken)) { throw attemptError; }

                    lastError = attemptError;

                    if (attempt < PartRetries - 1)
                    {
                        Notify(onStatus, "retry");
                        // The backoff is 400 ms after the first failure and 800 ms after the
                        // second, with none after the third.
                        await Task.Delay(400 * (attempt + 1), cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            if (lastError is TimeoutException) { throw lastError; }
            if (lastError != null) { throw lastError; }
            throw new IOException("Download failed.");
        }

        /// <summary>
        /// Overload without a status callback. It forwards with null for onStatus.
        /// </summary>
        public static async Task DownloadAsync(string url, string destPath, string userAgent, Action<long, long, double, int> onProgress, CancellationToken cancellationToken)
        {
            await DownloadAsync(url, destPath, userAgent, onProgress, null, cancellationToken).ConfigureAwait(false);
        }

        private static HttpClient CreateClient(string userAgent)
        {
            // Timeout is infinite because each request uses its own linked token with CancelAfter.
            // Six connections per server matches the ServicePointManager limit set earlier.
            HttpClient client = new HttpClient(new HttpClientHandler { MaxConnectionsPerServer = 6, AllowAutoRedirect = true });
            client.Timeout = Timeout.InfiniteTimeSpan;
            if (!string.IsNullOrEmpty(userAgent))
            {
                // TryAddWithoutValidation accepts user-agent strings that the typed header parser
                // would reject.
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            }

            return client;
        }

        /// <summary>
        /// Runs a blocking HttpWebRequest download on a pool thread. When the total is known and a
        /// partial file exists, it resumes by appending from the file's current length.
        /// </summary>
        private static async Task DownloadWebRequestAsync(string url, string destPath, string userAgent, long knownTotal, Action<long, long, double, int> onProgress, CancellationToken cancellationToken)
        {
            await Task.Run(delegate
            {
                long existing = 0;
                try
                {
                    // A missing or unreadable file counts as zero existing bytes.
                    if (File.Exists(destPath))
                    {
                        existing = new FileInfo(destPath).Length;
                    }
                }
                catch
                {
                    existing = 0;
                }

                // Example: existing 10,000,000 with knownTotal 10,000,000 returns at once without
                // sending a request.
                if (knownTotal > 0 && existing >= knownTotal) { return; }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // Short limit for the headers; body reads fail after StallTimeout without data.
                req.Timeout = (int)HeaderTimeout.TotalMilliseconds;
                req.ReadWriteTimeout = (int)StallTimeout.TotalMilliseconds;
                req.AllowAutoRedirect = true;
                req.KeepAlive = true;
                // Decompression stays off so byte counts match Content-Length and range offsets.
                req.AutomaticDecompression = DecompressionMethods.None;

                // Example: existing 3,000,000 of 10,000,000 sends Range bytes=3000000-9999999.
                // With an unknown total no Range is sent, and a 200 reply below restarts the file.
                if (existing > 0 && knownTotal > existing)
                {
                    req.AddRange(existing, knownTotal - 1);
                }

                if (!string.IsNullOrEmpty(userAgent))
                {
                    req.UserAgent = userAgent;
                }

                try { req.ServicePoint.Expect100Continue = false; } catch { }

                // Cancelling aborts the request, which unblocks GetResponse or Read with a
                // WebException that the catch below turns into OperationCanceledException.
                using (cancellationToken.Register(delegate { try { req.Abort(); } catch { } }))
                {
                    HttpWebResponse resp = null;
                    try
                    {
                        resp = (HttpWebResponse)req.GetResponse();
                        // Any status outside 200–299 becomes an IOException.
                        if ((int)resp.StatusCode < 200 || (int)resp.StatusCode >= 300)
                        {
                            throw new IOException("HTTP " + (int)resp.StatusCode);
                        }
                        // The download counts as resumed only when the server answers a range
                        // request with 206.
                        bool resumed = existing > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (existing > 0 && resp.StatusCode == HttpStatusCode.OK)
                        {
                            // Server ignored Range - start clean instead of appending a whole file.
                            TryDelete(destPath);
                            existing = 0;
                        }

                        // A fresh download takes its total from Content-Length. A resumed one adds
                        // the remaining length, e.g. 3,000,000 plus 7,000,000 gives 10,000,000.
                        // Otherwise the probed value stays.
                        long total = knownTotal;
                        if (resp.ContentLength > 0 && !resumed)
                        {
                            total = resp.ContentLength;
                        }
                        else if (resumed && resp.ContentLength > 0)
                        {
                            total = existing + resp.ContentLength;
                        }

                        Stopwatch clock = Stopwatch.StartNew();
                        // Holds the time of the last report in ms and the byte count at that
                        // report. It is seeded with existing so the first speed reflects only
                        // newly received bytes.
                        long[] throttleGate = new long[] { 0L, existing };
                        // Append keeps the resumed prefix, while Create truncates any earlier
                        // content.
                        FileMode fileMode = resumed ? FileMode.Append : FileMode.Create;
                        using (Stream src = resp.GetResponseStream())
                        using (FileStream dst = new FileStream(destPath, fileMode, FileAccess.Write, FileShare.None, BufferSize, true))
                        {
                            if (src == null) { throw new IOException("Empty response stream."); }

                            byte[] buffer = new byte[BufferSize];
                            long written = existing;
                            int read;
                            // Reads are synchronous, and each one is bounded by ReadWriteTimeout.
                            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // The token is checked after each read and before the chunk is
                                // written.
                                cancellationToken.ThrowIfCancellationRequested();
                                dst.Write(buffer, 0, read);
                                written += read;
                                ReportThrottled(onProgress, written, total, clock, 1, throttleGate);
                            }
                            // One final report is always made, with average MB/s over the whole
                            // run including resumed bytes. Example: 10,485,760 bytes in 5 s gives
                            // 2.0.
                            SafeReport(onProgress, written, total, clock.Elapsed.TotalSeconds > 0 ? (written / 1048576.0) / Math.Max(clock.Elapsed.TotalSeconds, 0.01) : 0, 1);
                        }
                    }
                    catch (WebException webEx)
                    {
                        // An abort caused by cancellation also surfaces as a WebException, so the
                        // token is checked first to report a stop rather than a timeout.
                        if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(); }
                        // A header timeout, a read timeout or an abort not caused by the caller
                        // becomes a TimeoutException.
                        if (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.RequestCanceled)
                        {
                            throw new TimeoutException("Download stalled - no data received for over a minute.");
                        }

                        throw;
                    }
                    finally
                    {
                        // The response is disposed whether the download succeeded or failed.
                        TryDispose(resp);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Measures download speed in bytes per second from one ranged read, returning -1 when no
        /// usable sample exists. Example: for any total of at least 1,572,864 bytes, it requests
        /// bytes 0–1,572,863, because the end of the range is inclusive.
        /// </summary>
        private static async Task<double> SampleBytesPerSecondAsync(HttpClient client, string url, long total, CancellationToken cancellationToken)
        {
            long sampleLength = Math.Min(SampleCapBytes, total) - 1;
            // A sample range under 64 KiB is too short to give a meaningful rate.
            if (sampleLength < 64 * 1024) { return -1; }

            try
            {
                using (CancellationTokenSource headerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The header phase gets 20 seconds, and the caller's token can still end it
                    // sooner.
                    headerCts.CancelAfter(HeaderTimeout);

                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Range = new RangeHeaderValue(0, sampleLength);

                        HttpResponseMessage response = null;
                        try
                        {
                            // ResponseHeadersRead returns once headers arrive, so the body is read
                            // by hand within the sample window.
                            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false);
                        }
                        catch
                        {
                            // Any send failure, including the header timeout, means no sample.
                            TryDispose(response);
                            return -1;
                        }

                        using (response)
                        {
                            // A server that ignores the range and answers 200 gives no sample.
                            if (response.StatusCode != HttpStatusCode.PartialContent) { return -1; }

                            using (CancellationTokenSource sampleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                            {
                                // A separate linked source gives the body its own 1.5-second
                                // limit, independent of the 20-second header timer.
                                sampleCts.CancelAfter(SampleWindow);

                                Stopwatch clock = Stopwatch.StartNew();
                                long read = 0;
                                long sustainedRead = 0;
                                Stopwatch sustainedClock = null;

                                try
                                {
                                    using (Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    using (CancellationTokenRegistration abort = sampleCts.Token.Register(delegate { TryDispose(src); }))
                                    {
                                        byte[] buffer = new byte[BufferSize];
                                        // Stops at the 1,572,864-byte cap.
                                        while (read < SampleCapBytes)
                                        {
                                            int n = await src.ReadAsync(buffer, 0, buffer.Length, sampleCts.Token).ConfigureAwait(false);
                                            if (n <= 0) { break; }
                                            read += n;

                                            // After the first ~300ms, keep a separate steady-state speed
                                            // so startup jitter does not lock us into one stream.
                                            if (clock.ElapsedMilliseconds >= 300)
                                            {
                                                // The sustained clock starts at the first read
                                                // finishing after 300 ms, and that read's bytes are
                                                // already counted against it.
                                                if (sustainedClock == null) { sustainedClock = Stopwatch.StartNew(); }
                                                sustainedRead += n;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // The end of the sample window aborts the read; the bytes so far still count.
                                }

                                // The steady-state rate is preferred. Example: 614,400 bytes over
                                // 1.2 s gives 512,000 bytes/s.
                                if (sustainedClock != null && sustainedClock.Elapsed.TotalSeconds > 0.2 && sustainedRead > 32 * 1024)
                                {
                                    return sustainedRead / sustainedClock.Elapsed.TotalSeconds;
                                }

                                // Otherwise the whole-window rate is used, which covers fast links
                                // that finish before 300 ms. Example: 1,572,864 bytes in 0.5 s
                                // gives about 3 MiB/s.
                                if (read >= 256 * 1024 && clock.Elapsed.TotalSeconds > 0.15)
                                {
                                    return read / clock.Elapsed.TotalSeconds;
                                }

                                return -1;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Cancellation also ends up here as -1, and the caller's retry loop then checks
                // the token itself.
                return -1;
            }
        }

        /// <summary>
        /// Pick how many parts to split a download into, based on the measured link speed.
        /// </summary>
        private static int ChooseStreamCount(double bytesPerSecond, long totalBytes)
        {
            int count;
            if (bytesPerSecond < 0)
            {
                // No sample (probe failed or file too small) - use the moderate default.
                count = DefaultStreamCount;
            }
            else
            {
                // kbps is KiB per second. Examples: 3072 gives 1 stream, 500 gives 2, 100 gives 4
                // and 50 gives 2.
                double kbps = bytesPerSecond / 1024.0;

                if (kbps >= 2048) { count = 1; }      // Already saturating; one stream is enough.
                else if (kbps >= 400) { count = 2; }
                else if (kbps >= 80) { count = 4; }
                else { count = 2; }                   // Genuinely slow link: calm, few parts.
            }

            // Cellular links (tethering, hotspots, dongles) often start fast and then slow down,
            // so below the threshold they always get the full number of parallel streams.
            if (LooksLikeMobileBroadband() && count < MaxStreamCount
                && bytesPerSecond >= 0 && bytesPerSecond < 400 * 1024)
            {
                // This evaluates to MaxStreamCount. Example: a mobile link measured at 50 KiB/s
                // goes from 2 to 4.
                count = Math.Min(MaxStreamCount, Math.Max(count, MaxStreamCount));
            }

            // Tiny file: extra streams add overhead with no benefit.
            if (totalBytes < 8L * 1024 * 1024 && count > DefaultStreamCount) { count = DefaultStreamCount; }

            // Clamps the result to the range 1 to 4.
            if (count < 1) { count = 1; }
            if (count > MaxStreamCount) { count = MaxStreamCount; }
            return count;
        }

        /// <summary>
        /// Returns true when any interface that is up has a WWAN or PPP type, or has "wwan",
        /// "mobile broadband" or "cellular" in its lowercased name or description. Enumeration
        /// errors give false.
        /// </summary>
        private static bool LooksLikeMobileBroadband()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) { continue; }

                    NetworkInterfaceType type = ni.NetworkInterfaceType;
                    if (type == NetworkInterfaceType.Wwanpp
                        || type == NetworkInterfaceType.Wwanpp2
                        || type == NetworkInterfaceType.Ppp)
                    {
                        return true;
                    }

                    string text = (ni.Name + " " + ni.Description).ToLowerInvariant();
                    if (text.IndexOf("wwan", StringComparison.Ordinal) >= 0
                        || text.IndexOf("mobile broadband", StringComparison.Ordinal) >= 0
                        || text.IndexOf("cellular", StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Total is -1 when unknown. Ranged is set only for a 206 reply that carries a complete
        /// length.
        /// </summary>
        private struct ProbeResult
        {
            public long Total;
            public bool Ranged;
        }

        /// <summary>
        /// Sends a bytes=0-0 request. Example: a 206 with Content-Range bytes 0-0/52428800 gives
        /// Total 52,428,800 and Ranged true. A 200 gives Content-Length with Ranged false, and
        /// other statuses or exceptions leave -1 and false.
        /// </summary>
        private static async Task<ProbeResult> ProbeAsync(HttpClient client, string url, CancellationToken cancellationToken)
        {
            ProbeResult result = new ProbeResult { Total = -1, Ranged = false };

            try
            {
                // Header-only probe is still hard-capped so a stuck HTTPS handshake cannot hang the download.
                using (CancellationTokenSource headerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    headerCts.CancelAfter(HeaderTimeout);

                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Range = new RangeHeaderValue(0, 0);

                        // Only headers are awaited, so a server that ignores the range and streams
                        // the whole body has that body dropped when the response is disposed.
                        using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false))
                        {
                            if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange != null
                                && response.Content.Headers.ContentRange.Length.HasValue)
                            {
                                result.Total = response.Content.Headers.ContentRange.Length.Value;
                                result.Ranged = true;
                            }
                            else if (response.IsSuccessStatusCode)
                            {
                                // No usable range answer - single stream.
                                if (response.Content.Headers.ContentLength.HasValue)
                                {
                                    result.Total = response.Content.Headers.ContentLength.Value;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Probe failure falls back to single-stream download.
            }

            return result;
        }

        /// <summary>
        /// Splits the file into n slices, with the last slice taking the remainder. Example: total
        /// 10,000,003 with n 4 gives slices of 2,500,000, and the last range runs
        /// 7,500,000–10,000,002.
        /// </summary>
        private static async Task DownloadParallelAsync(string url, string destPath, string userAgent, long total, int streamCount, Action<long, long, double, int> onProgress, CancellationToken cancellationToken)
        {
            AggregateProgress aggregate = new AggregateProgress();
            aggregate.onProgress = onProgress;
            aggregate.total = total;
            aggregate.n = streamCount < 1 ? 1 : streamCount;

            long[] rangeStart = new long[aggregate.n];
            long[] rangeEnd = new long[aggregate.n];

            long sliceSize = total / aggregate.n;
            for (int i = 0; i < aggregate.n; i++)
            {
                rangeStart[i] = i * sliceSize;
                rangeEnd[i] = (i == aggregate.n - 1) ? total - 1 : ((i + 1) * sliceSize) - 1;
            }

            string[] partPaths = new string[aggregate.n];
            // Each part name carries its byte range, so a leftover part from another layout is never resumed.
            for (int i = 0; i < aggregate.n; i++)
            {
                // Example: "app.zip.part1-2500000-4999999".
                partPaths[i] = destPath + ".part" + i.ToString() + "-" + rangeStart[i] + "-" + rangeEnd[i];
            }

            aggregate.clock = Stopwatch.StartNew();
            aggregate.shared = 0;
            // Sums existing part lengths, each clipped to its slice size, so progress starts at
            // the resumed byte count.
            for (int i = 0; i < aggregate.n; i++)
            {
                long part = rangeEnd[i] - rangeStart[i] + 1;
                long existing = 0;
                try
                {
                    if (File.Exists(partPaths[i]))
                    {
                        existing = Math.Min(new FileInfo(partPaths[i]).Length, part);
                    }
                }
                catch
                {
                    existing = 0;
                }

                if (existing > 0) { Interlocked.Add(ref aggregate.shared, existing); }
            }

            aggregate.reportGate = new object();
            // Holds the last report time and byte count for ReportThrottled.
            aggregate.stamp = new long[] { 0, 0 };

            SafeReport(onProgress, Interlocked.Read(ref aggregate.shared), aggregate.total, 0, aggregate.n);

            // Detect genuinely stalled parts (data stopped arriving) and flag
            // the whole group so we can resync. Without this, one hung part
            // blocks the final join forever.
            using (CancellationTokenSource groupCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The watchdog polls the shared counter and cancels groupCts, not the caller's
                // token, when it detects a stall or a trickle.
                Task watchdog = WatchParallelProgressAsync(
                    groupCts,
                    delegate { return Interlocked.Read(ref aggregate.shared); },
                    aggregate.clock,
                    aggregate.n);

                try
                {
                    if (aggregate.onChunk == null)
                    {
                        // Binds the chunk callback to this aggregate's counter and report gate.
                        aggregate.onChunk = aggregate.OnChunk;
                    }

                    Task[] tasks = new Task[aggregate.n];
                    for (int i = 0; i < aggregate.n; i++)
                    {
                        // A per-iteration copy so each part uses its own index.
                        int part = i;
                        tasks[part] = StartPartAsync(url, userAgent, partPaths[part], rangeStart[part], rangeEnd[part], part, aggregate.onChunk, groupCts.Token);
                    }

                    // Task.WhenAll completes only after every part has finished, and faults if any
                    // of them failed.
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try { groupCts.Cancel(); } catch { }
                    throw Unwrap(ex);
                }
                finally
                {
                    // Cancelling the group also ends the watchdog loop. Awaiting the watchdog here
                    // keeps it from outliving this call.
                    try { groupCts.Cancel(); } catch { }

                    try { await watchdog.ConfigureAwait(false); }
                    catch { }
                }
            }

            // The join runs only after every part succeeded, and it appends the parts in index
            // order. Part sizes are not checked here; the size check below catches a mismatch.
            ConcatParts(partPaths, destPath);
            DeleteParts(partPaths);
            // Also removes part files for this destination left over from other layouts.
            DeleteSiblingParts(destPath);

            if (!FileLooksComplete(destPath, aggregate.total))
            {
                throw new IOException("Parallel download size mismatch.");
            }

            // The final speed divides the full total by elapsed time, so resumed bytes count
            // toward it.
            SafeReport(
                onProgress,
                aggregate.total,
                aggregate.total,
                aggregate.clock.Elapsed.TotalSeconds > 0 ? (aggregate.total / 1048576.0) / aggregate.clock.Elapsed.TotalSeconds : 0,
                aggregate.n);
        }

        /// <summary>
        /// Progress state shared by all part tasks. The byte counter is updated with Interlocked,
        /// and reports run under reportGate because ReportThrottled mutates the stamp array.
        /// </summary>
        private sealed class AggregateProgress
        {
            /// <summary>
            /// Total bytes on disk across all parts, including resumed bytes. The watchdog reads it
            /// too.
            /// </summary>
            public long shared;
            public object reportGate;
            public Action<long, long, double, int> onProgress;
            public long total;
            public Stopwatch clock;
            public int n;
            public long[] stamp;
            public Action<int> onChunk;

            /// <summary>
            /// Called from each part's worker thread after every write.
            /// </summary>
            public void OnChunk(int read)
            {
                long bytes = Interlocked.Add(ref shared, read);
                lock (reportGate)
                {
                    ReportThrottled(onProgress, bytes, total, clock, n, stamp);
                }
            }
        }

        private static async Task StartPartAsync(string url, string userAgent, string partPath, long from, long to, int index, Action<int> onChunk, CancellationToken cancellationToken)
        {
            // Stagger part starts so we don't create a small connection spike.
            // Use a cancellable delay so a stop inside the stagger window is immediate.
            if (index > 0)
            {
                // Part i starts 80·i ms late, so four parts begin at 0, 80, 160 and 240 ms.
                await Task.Delay(80 * index, cancellationToken).ConfigureAwait(false);
            }

            await DownloadRangeToFileAsync(url, userAgent, partPath, from, to, onChunk, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Once per second, compares the shared byte count with its last value and cancels the
        /// group on a stall or a trickle. Cancellation of the group token ends the loop through the
        /// catch.
        /// </summary>
        private static async Task WatchParallelProgressAsync(
            CancellationTokenSource groupCts,
            Func<long> getBytes,
            Stopwatch clock,
            int streamCount)
        {
            long lastBytes = 0;
            int quietTicks = 0;

            try
            {
                while (!groupCts.IsCancellationRequested)
                {
                    // Cancellation makes this delay throw, which exits through the catch below.
                    await Task.Delay(1000, groupCts.Token).ConfigureAwait(false);

                    long current = getBytes();
                    long delta = current - lastBytes;

                    // Zero progress is what a genuinely stalled HTTP read looks like. Give a couple of
                    // seconds of grace before flagging the group as stalled.
                    if (delta < MinReadToResetStall)
                    {
                        quietTicks++;
                        // While no tick has seen progress, 5 quiet ticks trigger a cancel, and
                        // afterwards 8. The first delta is measured from zero, so resumed bytes
                        // count as progress.
                        int need = lastBytes <= 0 ? ZeroAbortSeconds : QuietAbortSeconds;
                        // Nothing is cancelled during the first 4 seconds, whatever the tick
                        // count.
                        if (clock.Elapsed.TotalSeconds >= 4 && quietTicks >= need)
                        {
                            try { groupCts.Cancel(); } catch { }
                            break;
                        }
                    }
                    else
                    {
                        quietTicks = 0;
                        lastBytes = current;
                    }

                    // Even some progress can be a doomed, tiny-bytes-per-second
                    // trickle that would take hours. Bail early on the badly slow case.
                    if (streamCount >= 3 &&
                        clock.Elapsed.TotalSeconds >= 10 &&
                        current > 0 &&
                        (current / clock.Elapsed.TotalSeconds) < (40 * 1024))
                    {
                        try { groupCts.Cancel(); } catch { }
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Downloads one byte range into its part file, making up to three attempts. Each attempt
        /// measures the file and resumes from its length.
        /// </summary>
        private static async Task DownloadRangeToFileAsync(string url, string userAgent, string partPath, long from, long to, Action<int> onChunk, CancellationToken cancellationToken)
        {
            DownloadRangeArgs args = new DownloadRangeArgs();
            args.url = url;
            args.partPath = partPath;
            args.from = from;
            args.to = to;
            args.userAgent = userAgent;
            args.onChunk = onChunk;
            args.cancellationToken = cancellationToken;

            // Example: from 2,500,000 to 4,999,999 gives a wanted length of 2,500,000.
            long wantedLength = args.to - args.from + 1;
            Exception lastError = null;

            for (int attempt = 0; attempt < PartRetries; attempt++)
            {
                ResumeState resume = new ResumeState();
                resume.args = args;
                resume.args.cancellationToken.ThrowIfCancellationRequested();

                resume.have = 0;
                try
                {
                    if (File.Exists(resume.args.partPath))
                    {
                        resume.have = new FileInfo(resume.args.partPath).Length;
                    }
                }
                catch
                {
                    resume.have = 0;
                }

                // A part longer than its range cannot be resumed, so it is deleted and refetched.
                if (resume.have > wantedLength)
                {
                    TryDelete(resume.args.partPath);
                    resume.have = 0;
                }

                // A part already complete, for example from an earlier parallel attempt, returns
                // without a request.
                if (resume.have >= wantedLength) { return; }

                try
                {
                    // Runs the blocking request on a pool thread, asking for bytes from from+have
                    // onward.
                    await Task.Run(resume.ResumeBlocking, resume.args.cancellationToken).ConfigureAwait(false);

                    long finalSize = File.Exists(resume.args.partPath) ? new FileInfo(resume.args.partPath).Length : 0;
                    if (finalSize >= wantedLength) { return; }

                    // An incomplete part retries without a pause.
                    lastError = new IOException("Part incomplete.");
                }
                catch (Exception ex)
                {
                    Exception e = Unwrap(ex);
                    lastError = e;
                    // The token here is the group token, so a watchdog cancel also stops the part
                    // without a retry. The outer loop treats that as an ordinary failure unless
                    // the caller's own token was cancelled.
                    if (IsUserCancel(e, resume.args.cancellationToken)) { throw e; }

                    if (attempt < PartRetries - 1)
                    {
                        // Cancellable backoff: a stop during a pause exits immediately.
                        await Task.Delay(300 * (attempt + 1), resume.args.cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            if (lastError != null) { throw lastError; }
            throw new IOException("Part download failed.");
        }

        private static void ConcatParts(string[] parts, string destPath)
        {
            // Create truncates any existing destination before the parts are appended.
            using (FileStream output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    using (FileStream input = new FileStream(parts[i], FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Requires an exact size match when the total is known. An unknown total accepts any
        /// non-empty file, and errors count as incomplete.
        /// </summary>
        private static bool FileLooksComplete(string path, long total)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return false; }

                long actual = new FileInfo(path).Length;
                if (actual <= 0) { return false; }
                if (total > 0) { return actual == total; }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void DeleteSiblingParts(string destPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(destPath);
                string name = Path.GetFileName(destPath);
                // A bare file name with no directory returns without deleting anything.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) { return; }

                // The pattern matches every "name.part" file in the directory, whatever its range
                // suffix.
                string[] leftovers = Directory.GetFiles(dir, name + ".part*");
                for (int i = 0; i < leftovers.Length; i++) { TryDelete(leftovers[i]); }
            }
            catch
            {
            }
        }

        private static void DeleteParts(string[] parts)
        {
            if (parts == null) { return; }
            for (int i = 0; i < parts.Length; i++) { TryDelete(parts[i]); }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Delete failures are ignored, so a locked file simply stays.
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) { File.Delete(path); }
            }
            catch
            {
            }
        }

        private static void TryDispose(IDisposable obj)
        {
            if (obj == null) { return; }
            // Dispose failures are ignored.
            try { obj.Dispose(); }
            catch { }
        }

        /// <summary>True when this exception is really the user hitting Stop, not a download failure.</summary>
        private static bool IsUserCancel(Exception ex, CancellationToken cancellationToken)
        {
            // Requires the given token to be cancelled. A cancellation exception from some other
            // source, such as a request's timeout token, counts as a failure.
            return cancellationToken.IsCancellationRequested
                && (ex is OperationCanceledException || ex is TaskCanceledException);
        }

        /// <summary>
        /// Reports at most once per 250 ms unless bytes has reached total. Speed is MB/s since the
        /// previous report; for example, 524,288 bytes over 500 ms gives 1.0. Intervals of 50 ms or
        /// less report 0.
        /// </summary>
        private static void ReportThrottled(Action<long, long, double, int> onProgress, long bytes, long total, Stopwatch clock, int streams, long[] stamp)
        {
            long ms = clock.ElapsedMilliseconds;
            if (ms - stamp[0] < 250 && bytes < total) { return; }

            double seconds = (ms - stamp[0]) / 1000.0;
            double speed = 0;
            if (seconds > 0.05) { speed = ((bytes - stamp[1]) / 1048576.0) / seconds; }

            stamp[0] = ms;
            stamp[1] = bytes;

            SafeReport(onProgress, bytes, total, speed, streams);
        }

        private static void Notify(Action<string> onStatus, string code)
        {
            if (onStatus == null) { return; }
            // Callback exceptions are swallowed so a UI error cannot abort the download.
            try { onStatus(code); }
            catch { }
        }

        private static void SafeReport(Action<long, long, double, int> onProgress, long bytes, long total, double mbps, int streams)
        {
            if (onProgress == null) { return; }
            try { onProgress(bytes, total, mbps, streams); }
            catch { }
        }

        /// <summary>
        /// Flattens nested aggregates and returns the first timeout or cancellation inside,
        /// otherwise the first inner exception. Example: an aggregate of an IOException and a
        /// TimeoutException yields the TimeoutException.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            AggregateException agg = ex as AggregateException;
            if (agg == null) { return ex; }

            agg = agg.Flatten();
            foreach (Exception inner in agg.InnerExceptions)
            {
                if (inner is TimeoutException || inner is OperationCanceledException) { return inner; }
            }

            return agg.InnerException ?? agg;
        }

        /// <summary>
        /// Carries one part's request parameters into ResumeState, so the blocking call can run as
        /// a parameterless method through Task.Run.
        /// </summary>
        private sealed class DownloadRangeArgs
        {
            public string url;

            public string partPath;

            public long from;

            public long to;

            public string userAgent;

            public Action<int> onChunk;

            public CancellationToken cancellationToken;
        }

        private sealed class ResumeState
        {
            public DownloadRangeArgs args;
            /// <summary>
            /// Bytes already in the part file when this attempt began.
            /// </summary>
            public long have;

            public void ResumeBlocking()
            {
                // Example: with have 1,000,000 and from 2,500,000, it requests 3,500,000 to the
                // end of the range and appends.
                DownloadWebRangeBlocking(args.url, args.partPath, args.from + have, args.to, args.userAgent, args.onChunk, ParallelPartStall, have > 0, args.cancellationToken);
            }
        }

        /// <summary>
        /// Fetches one byte range into a file with a blocking request. It accepts only 206 Partial
        /// Content, so a server that ignores the range never writes a whole file into a part.
        /// </summary>
        private static void DownloadWebRangeBlocking(string url, string path, long from, long to, string userAgent, Action<int> onChunk, TimeSpan rwTimeout, bool append, CancellationToken cancellationToken)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // Short limit for the headers; body reads fail after rwTimeout without data.
            req.Timeout = (int)HeaderTimeout.TotalMilliseconds;
            req.ReadWriteTimeout = (int)rwTimeout.TotalMilliseconds;
            req.AllowAutoRedirect = true;
            req.KeepAlive = true;
            req.AutomaticDecompression = DecompressionMethods.None;
            req.AddRange(from, to);

            if (!string.IsNullOrEmpty(userAgent))
            {
                req.UserAgent = userAgent;
            }

            try { req.ServicePoint.Expect100Continue = false; } catch { }

            // Cancelling aborts the request to unblock a pending GetResponse or Read.
            using (cancellationToken.Register(delegate { try { req.Abort(); } catch { } }))
            {
                HttpWebResponse resp = null;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                    {
                        throw new InvalidOperationException("Range GET returned " + (int)resp.StatusCode);
                    }

                    FileMode fileMode = append ? FileMode.Append : FileMode.Create;
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream dst = new FileStream(path, fileMode, FileAccess.Write, FileShare.None, BufferSize, true))
                    {
                        if (src == null) { throw new IOException("Empty response stream."); }

                        byte[] buffer = new byte[BufferSize];
                        int read;
                        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            dst.Write(buffer, 0, read);
                            // The counter is advanced after each write, so progress tracks bytes
                            // handed to the file.
                            if (onChunk != null) { onChunk(read); }
                        }
                    }
                }
                catch (WebException webEx)
                {
                    // Checked first so a group or caller cancel becomes
                    // OperationCanceledException, which the part loop does not retry.
                    if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(); }
                    // A header timeout or a read stall longer than rwTimeout becomes a
                    // TimeoutException, which the part loop retries.
                    if (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.RequestCanceled)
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
    }
}

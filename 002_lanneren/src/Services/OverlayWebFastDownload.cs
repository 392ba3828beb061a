/*
 * Downloads a file over HTTP by splitting its byte range into Streams slices fetched concurrently
 * into one temporary file, then renaming that file to a free name beside the target path.
 * DownloadAsync needs the full length up front, such as ProbeAsync reads from the Content-Range of
 * a one-byte ranged request. Each PartAsync call sends its own ranged request through the shared
 * client, writes at absolute offsets and reports the bytes it reads through progress. Any failure
 * deletes the temporary file and rethrows.
 */
using System.Net;
using System.Net.Http.Headers;

namespace lanneren.Services
{
    //overlay media download: ranged parallel transfer. Files get an empty part-file placeholder up
    //front, each worker owns a slice and writes through its own stream at its offset. Nothing is
    //buffered in RAM and only one part file exists, no part files plus a merge pass. Server must
    //allow ranges and report a length.
    internal static class OverlayWebFastDownload
    {
        public const int Streams = 4;
        public const long MinBytes = 8L * 1024 * 1024;
        /// <summary>
        /// a read that yields nothing for this long aborts its slice
        /// </summary>
        private static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);
        /// <summary>
        /// decompression off so body bytes match the ranges requested; cookies off since the cookie
        /// travels in Request; no overall timeout, the per-read stall check bounds each slice
        /// instead
        /// </summary>
        private static readonly HttpClient Http = new(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 8,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        internal sealed record Request(string Url, string Cookie, string UserAgent, string Referer);

        /// <summary>
        /// both range ends are inclusive, so Get(r, 0, 0) asks for exactly one byte
        /// </summary>
        private static HttpRequestMessage Get(Request r, long from, long to)
        {
            var q = new HttpRequestMessage(HttpMethod.Get, r.Url);
            q.Headers.Range = new RangeHeaderValue(from, to);
            if (!string.IsNullOrEmpty(r.Cookie)) q.Headers.TryAddWithoutValidation("Cookie", r.Cookie);
            if (!string.IsNullOrEmpty(r.UserAgent)) q.Headers.TryAddWithoutValidation("User-Agent", r.UserAgent);
            if (!string.IsNullOrEmpty(r.Referer)) q.Headers.TryAddWithoutValidation("Referer", r.Referer);
            return q;
        }

        //total size the server reports, or -1
        public static async Task<long> ProbeAsync(Request r, CancellationToken token)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                using var res = await Http.SendAsync(Get(r, 0, 0), HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // a 200 here means the server ignored the range, so no usable length
                if (res.StatusCode != HttpStatusCode.PartialContent) return -1;
                return res.Content.Headers.ContentRange?.Length is long l ? l : -1;
            }
            catch { return -1; }
        }

        //returns the final path
        public static async Task<string> DownloadAsync(Request r, string path, long total, Action<long> progress, CancellationToken token)
        {
            var tmp = path + ".swpart";
            try
            {
                await using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    try { f.SetLength(total); } catch { } //reserve contiguous space up front
                }

                // example total 10: part 2, slices 0-1, 2-3, 4-5 and 6-9, the last slice takes the
                // remainder
                long part = total / Streams;
                var tasks = new Task[Streams];
                for (int i = 0; i < Streams; i++)
                {
                    long from = i * part;
                    long to = i == Streams - 1 ? total - 1 : (i + 1) * part - 1;
                    tasks[i] = PartAsync(r, tmp, from, to, progress, token);
                }
                await Task.WhenAll(tasks);

                // the name is chosen only after every slice finished, so an existing file is not
                // overwritten
                string done = Unique(path);
                File.Move(tmp, done);
                return done;
            }
            catch
            {
                // a failed delete is swallowed so the original exception surfaces
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }

        private static async Task PartAsync(Request r, string part, long from, long to, Action<long> progress, CancellationToken token)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            using var res = await Http.SendAsync(Get(r, from, to), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // error statuses throw here; a 200 passes but is rejected next, since a full body
            // written at this slice's offset would land in the wrong place
            res.EnsureSuccessStatusCode();
            if (res.StatusCode != HttpStatusCode.PartialContent)
                throw new IOException("server ignored range request");

            // write into the shared file at the slice's offset, RandomAccess so the four writers
            // never seek a shared position
            var h = File.OpenHandle(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite,
                                    FileOptions.SequentialScan | FileOptions.Asynchronous);
            // absolute position in the shared file, advanced by each chunk written
            long off = from;
            await using var http = await res.Content.ReadAsStreamAsync(cts.Token);
            byte[] buf = new byte[1024 * 1024];
            try
            {
                while (true)
                {
                    var read = http.ReadAsync(buf, cts.Token).AsTask();
                    // races the read against the stall delay; losing means no bytes arrived in
                    // time
                    if (await Task.WhenAny(read, Task.Delay(Stall, cts.Token)) != read)
                        throw new IOException("download stalled");
                    // safe to read Result, the task already finished
                    int n = read.Result;
                    // end of this response body ends the slice
                    if (n <= 0) break;
                    await RandomAccess.WriteAsync(h, buf.AsMemory(0, n), off);
                    off += n;
                    // progress gets the chunk size, not a running total, and is called from every
                    // slice task
                    progress(n);
                }
            }
            finally { h.Dispose(); }
        }

        private static string Unique(string path)
        {
            // example: if clip.mp4 exists try clip (1).mp4, then clip (2).mp4, until a free name
            // turns up
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string cand = Path.Combine(dir, $"{name} ({i}){ext}");
                if (!File.Exists(cand)) return cand;
            }
        }
    }
}

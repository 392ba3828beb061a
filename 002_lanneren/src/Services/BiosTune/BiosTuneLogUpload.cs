using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using lanneren.Services.BiosTune.HwDump;

namespace lanneren.Services.BiosTune
{
    // Opt-in upload of a benchmark session log via the friends API (biostune_log_put).
    // A per-session hash skips re-uploading an unchanged log. A session whose JSON holds
    // identifier keys is never sent. Deletion of one session or of all rows goes through
    // biostune_log_delete. A demo session is never sent.
    internal static class BiosTuneLogUpload
    {
        // Versioned consent sent with every upload.
        public static string ConsentVer = string.Concat("2",
            '0','2','6','-','1','1','-','1','5');

        // Serializing JsonNode/JsonObject requires a TypeInfoResolver to be set.
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            WriteIndented = false
        };

        // session id(lower) -> last uploaded sha256.
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, string> LastHash = new Dictionary<string, string>();

        public static async Task<BiosTuneLogUploadResult> UploadAsync(BiosTuneSessionData session, bool consented)
        {
            if (!consented || session == null || session.Demo || string.IsNullOrWhiteSpace(session.Id))
                return BiosTuneLogUploadResult.NotSent;
            try
            {
                JsonNode node = JsonSerializer.SerializeToNode(session, Json);
                if (node == null) return BiosTuneLogUploadResult.Failed;
                // Checked on the serialized tree, so any key the serializer emits is inspected,
                // including nested ones.
                if (HwDumpFormat.HasIdentifierKeys(node)) return BiosTuneLogUploadResult.Failed; // identifier keys present: never sent

                // The hash covers the uncompressed UTF-8 JSON, so gzip output differences never
                // affect the skip check.
                byte[] raw = Encoding.UTF8.GetBytes(node.ToJsonString(Json));
                string hash = Convert.ToHexString(SHA256.HashData(raw));
                // Keys are lowercased so the cache, the upload and the delete paths all address
                // the same session regardless of id casing.
                string sid = session.Id.ToLowerInvariant();
                lock (Gate)
                {
                    string prev;
                    // Equal hash means this exact body was already stored; Ok is returned with no
                    // network call. The lock is released before the awaits, so two concurrent
                    // calls for the same session can both upload.
                    if (LastHash.TryGetValue(sid, out prev) && prev == hash)
                        return BiosTuneLogUploadResult.Ok; // unchanged: nothing new to store
                }

                string platform = await PlatformAsync().ConfigureAwait(false);
                var p = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "session", sid },
                    { "log", Gzip(raw) },
                    { "status", session.Status ?? "active" },
                    { "platform", platform },
                    { "consent_ver", ConsentVer }
                };
                FriendsResult r = await FriendsApi.CallAsync("biostune_log_put", p).ConfigureAwait(false);
                if (!r.Ok)
                {
                    // "consent" is the only error mapped to ConsentOutdated; every other failure,
                    // including exceptions, collapses to Failed.
                    if (r.Error == "consent") return BiosTuneLogUploadResult.ConsentOutdated;
                    return BiosTuneLogUploadResult.Failed; // maintenance/network: try again later
                }
                System.Text.Json.JsonElement skipped;
                // A reply with a "skipped" property leaves LastHash unchanged, so the next call
                // with the same body is sent again instead of being answered Ok locally.
                if (!r.Root.TryGetProperty("skipped", out skipped))
                {
                    // Only stored bodies get remembered; a server "skipped" reply must not mark
                    // the hash uploaded, so an extended session can still be re-uploaded.
                    lock (Gate) { LastHash[sid] = hash; }
                }
                return BiosTuneLogUploadResult.Ok;
            }
            catch (Exception) { return BiosTuneLogUploadResult.Failed; }
        }

        // Fire-and-forget convenience for the monitor (off the UI thread).
        public static void Queue(BiosTuneSessionData session, bool consented, Action onConsentOutdated = null)
        {
            // Repeats UploadAsync's early exits so no task is started for a call that would return
            // NotSent.
            if (!consented || session == null || session.Demo) return;
            Task.Run(async () =>
            {
                var result = await UploadAsync(session, consented).ConfigureAwait(false);
                // Runs on a thread-pool thread; a callback that touches UI must marshal back
                // itself.
                if (result == BiosTuneLogUploadResult.ConsentOutdated) onConsentOutdated?.Invoke();
            });
        }

        // Deletes the server row of one session.
        public static async Task<bool> DeleteSessionAsync(string sessionId)
        {
            try
            {
                FriendsResult r = await FriendsApi.CallAsync("biostune_log_delete",
                    new System.Collections.Generic.Dictionary<string, string>
                    { { "session", (sessionId ?? "").ToLowerInvariant() } }).ConfigureAwait(false);
                if (r.Ok)
                {
                    // The cache entry is dropped only after the server confirms, so a later upload
                    // of the same body is sent again rather than skipped.
                    lock (Gate) { LastHash.Remove((sessionId ?? "").ToLowerInvariant()); }
                }
                return r.Ok;
            }
            catch (Exception) { return false; }
        }

        // Withdraw: deletes every log row of this client on the server.
        public static async Task<bool> WithdrawAsync()
        {
            try
            {
                FriendsResult r = await FriendsApi.CallAsync("biostune_log_delete",
                    new System.Collections.Generic.Dictionary<string, string>
                    { { "all", "1" }, { "withdraw", "1" } }).ConfigureAwait(false);
                if (r.Ok)
                {
                    // Clearing every hash means any session uploaded after a withdraw is re-sent
                    // in full.
                    lock (Gate) { LastHash.Clear(); }
                }
                return r.Ok;
            }
            catch (Exception) { return false; }
        }

        // Hardware description, fetched once on a background thread via HwDumpCollector.QuickPlatform.
        private static string _platform;
        private static async Task<string> PlatformAsync()
        {
            // A blank string counts as fetched, so a failed lookup is never retried for the life
            // of the process.
            if (_platform != null) return _platform;
            try
            {
                var q = await Task.Run(() => HwDumpCollector.QuickPlatform()).ConfigureAwait(false);
                // Only the first element of the returned tuple is sent.
                _platform = q.Item1;
            }
            catch { _platform = ""; } // best-effort; a blank value never blocks the upload
            return _platform;
        }

        private static string Gzip(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray so the trailer is flushed;
                // leaveOpen keeps ms readable afterwards.
                using (var gz = new GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
                    gz.Write(raw, 0, raw.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}

/*
 * Applies a staged set of update files over an install folder as a journaled transaction that can
 * be rolled back. Apply first checks the plan, the stage and the removal list, then runs Recover
 * to undo any earlier committed transaction. RunTransaction copies the staged files into the
 * transaction folder's new/ and writes plan.txt and a durable commit.flag; it then moves each
 * existing install file into old/ before moving the new one in. Rollback replays plan.txt in
 * reverse, and Recover uses the commit and done flags to choose between discarding and rolling
 * back. The retry helpers wait on locked files, and the static test hooks are shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Updater_LanneRen
{
    /// <summary>
    /// One planned file: a relative path and its expected SHA-256 as hex text. Mismatched compares
    /// the hash after trimming and ignoring case; Apply trims it and lowercases it before
    /// comparing.
    /// </summary>
    public sealed class PlannedFile
    {
        public string Path;
        public string Sha256;
    }

    public static class UpdateApply
    {
        /// <summary>
        /// Transaction folder created directly under the install dir. IsTxnPath keeps planned and
        /// removed paths out of it, and Recover looks for it on each start.
        /// </summary>
        public const string TxnDirName = "_swupdate_txn";
        /// <summary>
        /// plan.txt holds one tab-separated line per step. commit.flag marks that every new file is
        /// staged and verified, so recovery must roll back. done.flag marks that every swap
        /// finished, so recovery only discards.
        /// </summary>
        private const string PlanFileName = "plan.txt";
        private const string CommitFlagName = "commit.flag";
        private const string DoneFlagName = "done.flag";

        // Free-space margin on top of what the update actually writes.
        private const long SpaceMarginBytes = 32L * 1024 * 1024;

        /// <summary>
        /// Retry count for locked moves and deletes. With the 250 ms wait in WaitOrFree, this is 80
        /// × 250 ms, about 20 s per file, before LockedError is thrown.
        /// </summary>
        private const int LockAttempts = 80;

        /// <summary>
        /// Test hook: return "simulated crash" after this many file swaps, leaving
        /// the transaction pending. -1 disables.
        /// </summary>
        public static int SimulateCrashAfterSwaps = -1;

        /// <summary>
        /// Test hook: report this free-byte count instead of querying the drive;
        /// -1 disables.
        /// </summary>
        public static long FreeSpaceOverride = -1;

        /// <summary>
        /// Suffix of stale backup files that ScrubBackups deletes anywhere under the install.
        /// </summary>
        public const string BackupSuffix = ".swold";
        /// <summary>
        /// MoveFileEx flag that, with a null target, asks Windows to delete the file at the next
        /// restart; TryDelete uses it as a last resort.
        /// </summary>
        private const int MoveFileDelayUntilReboot = 0x00000004;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string replacement, int flags);

        /// <summary>
        /// Turns a manifest or stage path into the slash-separated relative key used everywhere, or
        /// returns null when the path is unusable. Example: " \bin\app.dll " becomes "bin/app.dll",
        /// while "/" (empty after stripping), "a/../b" and "C:/x" all give null.
        /// </summary>
        public static string NormalizeRelative(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            string normalized = raw.Trim().Replace('\\', '/');
            // Leading slashes are stripped because Path.Combine would otherwise let a rooted
            // second part replace the root it is joined to.
            while (normalized.StartsWith("/", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(1);
            }
            // Any ".." substring is refused, which also drops file names such as "a..b.txt".
            if (normalized.Length == 0 || normalized.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return null;
            }
            // A colon could carry a drive letter or an NTFS stream name, so it is refused.
            if (normalized.IndexOf(':') >= 0)
            {
                return null;
            }
            return normalized;
        }

        /// <summary>
        /// The updater's own files are never swapped by the apply step — the
        /// running binary cannot overwrite itself.
        /// </summary>
        public static bool IsUpdaterSelf(string relative)
        {
            // Only the last segment is compared, so the updater's exe, config and pdb match in any
            // subfolder too. A trailing slash leaves the whole string to be compared.
            string name = relative;
            int slash = relative.LastIndexOf('/');
            if (slash >= 0 && slash + 1 < relative.Length)
            {
                name = relative.Substring(slash + 1);
            }
            return name.Equals("Updater_LanneRen.exe", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Updater_LanneRen.exe.config", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Updater_LanneRen.pdb", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for the transaction folder itself or anything under it, compared without case, so a
        /// plan can neither write into the journal nor remove it.
        /// </summary>
        private static bool IsTxnPath(string relative)
        {
            return relative.Equals(TxnDirName, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(TxnDirName + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters, the form
        /// every planned hash is compared against.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Transactionally apply staged files over installDir; the stage must
        /// match the plan exactly. The updater's own files are skipped. A pending
        /// transaction is recovered first; each planned file is hash-checked in
        /// the stage. Returns "" on success, else the failure.
        /// </summary>
        public static string Apply(string installDir, string stagedDir, PlannedFile[] files, string[] removed)
        {
            // Uses exactStage true, so any staged file that is not in the plan fails the call.
            return Apply(installDir, stagedDir, files, removed, true);
        }

        /// <summary>
        /// Planned files (updater self excluded) that are missing from installDir
        /// or differ from their planned hashes.
        /// </summary>
        public static PlannedFile[] Mismatched(string installDir, PlannedFile[] expected)
        {
            // Collects bad entries in input order. Each reported entry carries the normalized path
            // and the hash exactly as given. Paths that fail to normalize and the updater's own
            // files are skipped rather than reported.
            List<PlannedFile> bad = new List<PlannedFile>();
            if (expected == null)
            {
                return bad.ToArray();
            }
            for (int i = 0; i < expected.Length; i++)
            {
                PlannedFile pf = expected[i];
                if (pf == null)
                {
                    continue;
                }
                string rel = NormalizeRelative(pf.Path);
                if (rel == null || IsUpdaterSelf(rel))
                {
                    continue;
                }
                string full;
                // ToFull throws when a path resolves outside installDir, and such an entry counts
                // as mismatched.
                try
                {
                    full = ToFull(installDir, rel);
                }
                catch
                {
                    bad.Add(new PlannedFile { Path = rel, Sha256 = pf.Sha256 });
                    continue;
                }
                if (!File.Exists(full))
                {
                    bad.Add(new PlannedFile { Path = rel, Sha256 = pf.Sha256 });
                    continue;
                }
                // A missing hash compares as the empty string, so it never matches a real digest.
                if (!Sha256File(full).Equals((pf.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    bad.Add(new PlannedFile { Path = rel, Sha256 = pf.Sha256 });
                }
            }
            return bad.ToArray();
        }

        /// <summary>
        /// Apply with an explicit stage-contract flag. exactStage=false ignores
        /// staged files that are not in the plan.
        /// </summary>
        public static string Apply(string installDir, string stagedDir, PlannedFile[] files, string[] removed,
            bool exactStage)
        {
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            {
                return "install dir missing";
            }
            if (string.IsNullOrWhiteSpace(stagedDir) || !Directory.Exists(stagedDir))
            {
                return "stage dir missing";
            }

            // Validate every planned entry before anything is written.
            List<string> order = new List<string>();
            // planned maps each path, compared without case, to its trimmed lowercase hash; order
            // keeps first-seen order for the journal and the swaps. A duplicate path keeps its
            // first position, but the last hash wins.
            Dictionary<string, string> planned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    PlannedFile pf = files[i];
                    if (pf == null)
                    {
                        return "null file";
                    }
                    string rel = NormalizeRelative(pf.Path);
                    if (rel == null)
                    {
                        return "bad path";
                    }
                    // Updater files in the plan are dropped silently, so this step never replaces
                    // the running updater.
                    if (IsUpdaterSelf(rel))
                    {
                        continue;
                    }
                    // A planned path into the transaction folder fails the whole call rather than
                    // being skipped.
                    if (IsTxnPath(rel))
                    {
                        return "bad path";
                    }
                    if (string.IsNullOrWhiteSpace(pf.Sha256))
                    {
                        return "missing hash";
                    }
                    if (!planned.ContainsKey(rel))
                    {
                        order.Add(rel);
                    }
                    planned[rel] = pf.Sha256.Trim().ToLowerInvariant();
                }
            }

            Dictionary<string, string> staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] stageFiles = Directory.GetFiles(stagedDir, "*", SearchOption.AllDirectories);
            for (int i = 0; i < stageFiles.Length; i++)
            {
                // The part after stagedDir, with leading separators stripped, becomes the key.
                // Example: stage "C:\s" and file "C:\s\bin\a.dll" give "bin/a.dll".
                string rel = NormalizeRelative(stageFiles[i].Substring(stagedDir.Length)
                    .TrimStart('\\', '/').Replace('\\', '/'));
                if (rel == null)
                {
                    return "bad staged path";
                }
                if (IsUpdaterSelf(rel))
                {
                    continue;
                }
                staged[rel] = stageFiles[i];
            }
            // Counts are compared after updater files are dropped on both sides. With exactStage,
            // equal counts plus the presence check below make the staged key set equal the planned
            // one.
            if (exactStage && staged.Count != planned.Count)
            {
                return "stage does not match plan";
            }
            // Every planned file is hashed in the stage before anything in the install changes.
            foreach (string rel in order)
            {
                if (!staged.ContainsKey(rel))
                {
                    return "missing staged file";
                }
                if (!Sha256File(staged[rel]).Equals(planned[rel], StringComparison.OrdinalIgnoreCase))
                {
                    return "staged hash mismatch";
                }
            }

            List<string> remove = new List<string>();
            if (removed != null)
            {
                for (int i = 0; i < removed.Length; i++)
                {
                    string rel = NormalizeRelative(removed[i]);
                    if (rel == null)
                    {
                        return "bad remove path";
                    }
                    if (IsUpdaterSelf(rel))
                    {
                        continue;
                    }
                    // A path that is also planned is skipped, because the new file replaces it
                    // anyway.
                    if (planned.ContainsKey(rel))
                    {
                        continue;
                    }
                    if (IsTxnPath(rel))
                    {
                        return "bad remove path";
                    }
                    remove.Add(rel);
                }
            }

            // A committed but unfinished earlier transaction is rolled back first. If that fails,
            // the new update is refused and the pending journal stays for the next try.
            string recovered = Recover(installDir);
            if (recovered.Length > 0)
            {
                return "earlier update not undone: " + recovered;
            }
            // Stale backups from an interrupted cleanup must not count as space needed.
            ScrubBackups(installDir);
            string result;
            // Exceptions from the transaction become the returned message, so Apply reports
            // failures as text. The scrub below runs whatever the result.
            try
            {
                result = RunTransaction(installDir, order, planned, staged, remove);
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            ScrubBackups(installDir);
            return result;
        }

        /// <summary>
        /// Stages, journals, commits and swaps; returns "" on success or a message. Steps before
        /// commit.flag only touch the transaction folder, so a failure there just deletes it. After
        /// the commit, failures roll back from old/.
        /// </summary>
        private static string RunTransaction(string installDir, List<string> order, Dictionary<string, string> planned,
            Dictionary<string, string> staged, List<string> remove)
        {
            // new/ holds verified copies to move in, and old/ receives the files they replace,
            // both in the same relative layout as the install.
            string txn = Path.Combine(installDir, TxnDirName);
            string newDir = Path.Combine(txn, "new");
            string oldDir = Path.Combine(txn, "old");

            // Require the staged size plus a margin in free space before touching the install.
            long need = SpaceMarginBytes;
            // Example: staged files of 10 MB and 5 MB need 15 MB plus the 32 MB margin, 47 MB in
            // total.
            foreach (string rel in order)
            {
                need += new FileInfo(staged[rel]).Length;
            }
            long free = FreeBytes(installDir);
            // A free count of -1 means unknown, for example on a UNC path, and skips the check.
            if (free >= 0 && free < need)
            {
                // Sizes are shown in whole megabytes, rounded down by integer division.
                return "not enough disk space: need " + (need / 1048576) + " MB, free " + (free / 1048576) + " MB";
            }

            try
            {
                // Recover has already handled any pending work, so a folder still present here is
                // cleared before starting fresh.
                if (Directory.Exists(txn))
                {
                    Directory.Delete(txn, true);
                }
                Directory.CreateDirectory(newDir);
                Directory.CreateDirectory(oldDir);

                // Each line is kind, tab, whether the target existed before (1 or 0), tab, path.
                // "F\t0\tbin/new.dll" marks a file this update adds, which Rollback deletes when
                // no backup exists. Removal lines always carry 1.
                List<string> lines = new List<string>();
                foreach (string rel in order)
                {
                    string path = ToFull(installDir, rel);
                    lines.Add("F\t" + (File.Exists(path) ? "1" : "0") + "\t" + rel);
                }
                foreach (string rel in remove)
                {
                    lines.Add("R\t1\t" + rel);
                }
                // The journal is written through to disk before any install file moves, so
                // recovery can rely on it.
                WriteDurable(Path.Combine(txn, PlanFileName), string.Join("\n", lines.ToArray()));

                // Each copy is rehashed after writing, so a bad copy aborts while the install is
                // still untouched.
                foreach (string rel in order)
                {
                    string dst = ToFull(newDir, rel);
                    EnsureParent(dst);
                    File.Copy(staged[rel], dst, true);
                    if (!Sha256File(dst).Equals(planned[rel], StringComparison.OrdinalIgnoreCase))
                    {
                        DeleteTxnDir(txn);
                        return "written hash mismatch";
                    }
                }
            }
            catch (Exception ex)
            {
                DeleteTxnDir(txn);
                return ex.Message;
            }

            // Once this is durably on disk, an interrupted swap is rolled back by
            // recovery on the next start.
            WriteDurable(Path.Combine(txn, CommitFlagName), "commit");

            // swaps counts completed steps for the crash hook. Example: SimulateCrashAfterSwaps =
            // 1 swaps one file, then returns with commit.flag still present, so the next Recover
            // rolls that file back.
            int swaps = 0;
            string error = null;
            try
            {
                foreach (string rel in order)
                {
                    if (SimulateCrashAfterSwaps >= 0 && swaps >= SimulateCrashAfterSwaps)
                    {
                        return "simulated crash";
                    }
                    string cur = ToFull(installDir, rel);
                    // An existing file goes to old/ first, which gives Rollback something to
                    // restore.
                    if (File.Exists(cur))
                    {
                        MoveWithRetry(cur, ToFull(oldDir, rel), rel, installDir);
                    }
                    MoveWithRetry(ToFull(newDir, rel), cur, rel, installDir);
                    swaps++;
                }
                // A removal only moves the file into old/, so a rollback can put it back; nothing
                // in the install is deleted outright here.
                foreach (string rel in remove)
                {
                    if (SimulateCrashAfterSwaps >= 0 && swaps >= SimulateCrashAfterSwaps)
                    {
                        return "simulated crash";
                    }
                    string cur = ToFull(installDir, rel);
                    if (File.Exists(cur))
                    {
                        MoveWithRetry(cur, ToFull(oldDir, rel), rel, installDir);
                    }
                    swaps++;
                }
            }
            catch (Exception ex)
            {
                // The first failure stops the swaps, and Rollback then restores every backup that
                // reached old/.
                error = ex.Message;
            }

            if (error != null)
            {
                // When the rollback fully succeeds, the transaction folder is dropped and the
                // install is back to its earlier files.
                string rollbackErr = Rollback(installDir, txn);
                if (rollbackErr.Length == 0)
                {
                    DeleteTxnDir(txn);
                    return error;
                }
                // Keep commit.flag and plan.txt: the next start finishes the rollback.
                return error + " (rollback incomplete, retried on next start: " + rollbackErr + ")";
            }

            // done.flag is written before cleanup, so a crash during DeleteTxnDir makes Recover
            // discard the folder rather than roll back.
            WriteDurable(Path.Combine(txn, DoneFlagName), "done");
            DeleteTxnDir(txn);
            return "";
        }

        /// <summary>
        /// Startup recovery. A transaction that never committed, or that finished,
        /// is discarded; a committed but unfinished one is rolled back (swapped
        /// files restored, brand-new files removed). Returns "" once no
        /// transaction remains, else the failure. Also run before every apply.
        /// </summary>
        public static string Recover(string installDir)
        {
            try
            {
                // An empty install dir means nothing to recover, which counts as success.
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    return "";
                }
                string txn = Path.Combine(installDir, TxnDirName);
                if (!Directory.Exists(txn))
                {
                    return "";
                }
                bool committed = File.Exists(Path.Combine(txn, CommitFlagName));
                bool done = File.Exists(Path.Combine(txn, DoneFlagName));
                // Uncommitted means the install was never touched, and done means every swap
                // landed; in both cases only the folder is removed.
                if (done || !committed)
                {
                    DeleteTxnDir(txn);
                    return "";
                }
                // A committed transaction without its journal cannot be rolled back, so the
                // failure is reported and the folder is kept.
                if (!File.Exists(Path.Combine(txn, PlanFileName)))
                {
                    return "update journal missing";
                }
                string err = Rollback(installDir, txn);
                if (err.Length == 0)
                {
                    DeleteTxnDir(txn);
                }
                return err;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Walks plan.txt from the last line to the first, restoring each backup from old/ or
        /// deleting a file the journal marked as new. Errors are collected per line and joined with
        /// "; ", so one locked file does not stop the others; "" means every line was handled. A
        /// repeat run skips lines already restored, because their backups are gone.
        /// </summary>
        private static string Rollback(string installDir, string txn)
        {
            string oldDir = Path.Combine(txn, "old");
            string[] lines = File.ReadAllLines(Path.Combine(txn, PlanFileName));
            List<string> errors = new List<string>();
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string[] parts = lines[i].Split('\t');
                // Short or blank lines, such as a trailing empty one, are skipped.
                if (parts.Length < 3)
                {
                    continue;
                }
                string rel = NormalizeRelative(parts[2]);
                // Journal paths are normalized again and transaction paths are skipped, so a
                // journal line is never acted on inside the transaction folder.
                if (rel == null || IsTxnPath(rel))
                {
                    continue;
                }
                try
                {
                    string cur = ToFull(installDir, rel);
                    string old = ToFull(oldDir, rel);
                    // A backup wins: the current file, whether new or partly swapped, is deleted
                    // and the backup is moved back.
                    if (File.Exists(old))
                    {
                        if (File.Exists(cur))
                        {
                            DeleteWithRetry(cur, rel, installDir);
                        }
                        MoveWithRetry(old, cur, rel, installDir);
                    }
                    else if (parts[0] == "F" && parts[1] == "0" && File.Exists(cur))
                    {
                        // No backup and no earlier file: the current file is new from this update.
                        DeleteWithRetry(cur, rel, installDir);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }
            return string.Join("; ", errors.ToArray());
        }

        /// <summary>
        /// Moves a file after clearing read-only and deleting any file already at the target,
        /// because File.Move will not overwrite. IO and access errors are retried up to
        /// LockAttempts times, and other exceptions propagate at once. The final throw names the
        /// relative path.
        /// </summary>
        private static void MoveWithRetry(string from, string to, string rel, string installDir)
        {
            EnsureParent(to);
            Exception last = null;
            for (int i = 0; i < LockAttempts; i++)
            {
                try
                {
                    if (File.Exists(to))
                    {
                        File.SetAttributes(to, FileAttributes.Normal);
                        File.Delete(to);
                    }
                    File.Move(from, to);
                    return;
                }
                catch (IOException ex)
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }
                WaitOrFree(i, new[] { from, to }, installDir);
            }
            throw LockedError(rel, new[] { from, to }, last);
        }

        /// <summary>
        /// Uses the same retry pattern for deletes; a file that is already gone counts as success.
        /// </summary>
        private static void DeleteWithRetry(string path, string rel, string installDir)
        {
            Exception last = null;
            for (int i = 0; i < LockAttempts; i++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return;
                    }
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return;
                }
                catch (IOException ex)
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }
                WaitOrFree(i, new[] { path }, installDir);
            }
            throw LockedError(rel, new[] { path }, last);
        }

        /// <summary>
        /// Waits between retries; at a few points of the retry loop asks
        /// LockBreaker to free locks held by our own processes.
        /// </summary>
        private static void WaitOrFree(int attempt, string[] paths, string installDir)
        {
            // LockBreaker is asked on attempts 0, 8 and 40, that is right away, after about 2 s
            // and after about 10 s. Its failures are ignored.
            if (attempt == 0 || attempt == 8 || attempt == 40)
            {
                try { LockBreaker.FreeOurs(paths, installDir); } catch { }
            }
            Thread.Sleep(250);
        }

        /// <summary>
        /// Builds the final IOException, naming the lock holders when LockBreaker can describe them
        /// and otherwise the last error's message. The last error is kept as the inner exception.
        /// </summary>
        private static IOException LockedError(string rel, string[] paths, Exception last)
        {
            string who = "";
            try { who = LockBreaker.Describe(paths); } catch { }
            if (who.Length > 0)
            {
                return new IOException(rel + " locked by " + who, last);
            }
            return new IOException(rel + " locked: " + (last == null ? "" : last.Message), last);
        }

        private static void EnsureParent(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Uses write-through plus Flush(true) so the journal and flags reach the disk before the
        /// next step; recovery decisions depend on which of these files exist.
        /// </summary>
        private static void WriteDurable(string path, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Removes the transaction folder without ever throwing. Every failure is swallowed and
        /// left for the next start.
        /// </summary>
        private static void DeleteTxnDir(string txn)
        {
            try
            {
                if (!Directory.Exists(txn))
                {
                    return;
                }
                // Flags first, so a crash mid-delete cannot leave a committed
                // transaction that recovery then rolls back from half-gone backups.
                TryDelete(Path.Combine(txn, CommitFlagName));
                TryDelete(Path.Combine(txn, DoneFlagName));
                TryDelete(Path.Combine(txn, PlanFileName));
                try
                {
                    Directory.Delete(txn, true);
                    return;
                }
                catch
                {
                    // Locked leftovers: clear file by file, then retry the folder.
                }
                foreach (string f in Directory.GetFiles(txn, "*", SearchOption.AllDirectories))
                {
                    TryDelete(f);
                }
                try
                {
                    Directory.Delete(txn, true);
                }
                catch
                {
                    // Next startup recovery sees no flags and completes the delete.
                }
            }
            catch
            {
                // A leftover txn dir is discarded (not rolled back) on the next start.
            }
        }

        /// <summary>
        /// Returns free bytes on the install drive, or -1 when unknown: no root, a path starting
        /// with two backslashes, or any error. The test override takes precedence.
        /// </summary>
        private static long FreeBytes(string installDir)
        {
            if (FreeSpaceOverride >= 0)
            {
                return FreeSpaceOverride;
            }
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(installDir));
                if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    return -1;
                }
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Remove stale *.swold backups anywhere under the install and loose *.bak
        /// files at its top level. A file still locked is scheduled for deletion
        /// on reboot.
        /// </summary>
        public static void ScrubBackups(string installDir)
        {
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            {
                return;
            }
            try
            {
                // Each pass has its own try, so a failing backup listing still lets the .bak pass
                // run.
                string[] olds = Directory.GetFiles(installDir, "*" + BackupSuffix, SearchOption.AllDirectories);
                for (int i = 0; i < olds.Length; i++)
                {
                    TryDelete(olds[i]);
                }
            }
            catch
            {
                // Best-effort hygiene.
            }
            try
            {
                string[] bak = Directory.GetFiles(installDir, "*.bak", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < bak.Length; i++)
                {
                    TryDelete(bak[i]);
                }
            }
            catch
            {
                // Best-effort hygiene.
            }
        }

        /// <summary>
        /// Tries ten times, 150 ms apart (about 1.5 s), then asks for deletion at reboot. Returns
        /// whether the file is gone now, so a file only scheduled for reboot still yields false.
        /// </summary>
        public static bool TryDelete(string path)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return true;
                    }
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    if (!File.Exists(path))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Still locked (an open exe image); retry briefly.
                }
                Thread.Sleep(150);
            }
            try
            {
                // The MoveFileEx result is not checked; the final File.Exists call decides the
                // return value.
                MoveFileEx(path, null, MoveFileDelayUntilReboot);
            }
            catch
            {
                // Retryable hygiene only: never fails the caller.
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// Installs a whole folder. Every file under sourceDir becomes a planned file hashed from
        /// the source itself, with no removals, and the set is applied with exactStage false. The
        /// updater's own files are skipped.
        /// </summary>
        public static string CopyPackage(string sourceDir, string destDir)
        {
            if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
            {
                return "missing package";
            }
            if (string.IsNullOrWhiteSpace(destDir))
            {
                return "missing install";
            }

            string src = Path.GetFullPath(sourceDir);
            // The trailing separator makes the prefix test and the Substring below cut exactly at
            // the folder boundary. Without it, "C:\pkg" would also match "C:\pkg2\a".
            if (!src.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                src += Path.DirectorySeparatorChar;
            }

            List<PlannedFile> files = new List<PlannedFile>();
            try
            {
                string[] all = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
                for (int i = 0; i < all.Length; i++)
                {
                    string full = all[i];
                    if (!full.StartsWith(src, StringComparison.OrdinalIgnoreCase))
                    {
                        return "bad path";
                    }
                    string rel = NormalizeRelative(full.Substring(src.Length));
                    if (rel == null)
                    {
                        return "bad path";
                    }
                    if (IsUpdaterSelf(rel))
                    {
                        continue;
                    }
                    files.Add(new PlannedFile { Path = rel, Sha256 = Sha256File(full) });
                }
                // The destination is created so that Apply's existence check passes for a fresh
                // install.
                Directory.CreateDirectory(destDir);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            // The stage is the source folder itself, and Apply rehashes every file before
            // swapping.
            return Apply(destDir, src, files.ToArray(), new string[0], false);
        }

        /// <summary>
        /// Maps a relative slash path under root to a full path and throws
        /// InvalidOperationException if it resolves outside root. The appended separator stops
        /// "C:\app" from accepting "C:\app2\x".
        /// </summary>
        private static string ToFull(string root, string relative)
        {
            string local = relative.Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, local));
            string normalizedRoot = Path.GetFullPath(root);
            if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalizedRoot += Path.DirectorySeparatorChar;
            }
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("path escaped install dir");
            }
            return full;
        }
    }
}

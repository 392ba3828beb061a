/*
 * Backs up and restores settings by running an external helper. Backup makes one run and reports
 * its success. Restore reads the saved JSON file and replays each argument set built from its
 * root, one after another.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace lanneren.Engine
{
    public static partial class AmdSoftwarePanel
    {
        public sealed class Option
        {
            public string Key { get; init; } = "";
            public string Value { get; init; } = "";
            public bool Enabled { get; set; }
        }

        public sealed class RunResult
        {
            public bool Ok { get; init; }
            public string Error { get; init; } = "";
            public JsonDocument? Json { get; init; }
        }

        public static string FunctionToken = "amdcp";
        public static string HelperName = "SwAmdTune.exe";

        public static async Task<bool> BackupAsync()
        {
            var args = BuildBackupArgs();
            var r = await RunAsync(args).ConfigureAwait(false);
            return r.Ok;
        }

        public static bool HasBackup() => File.Exists(BackupPath);

        public static async Task<bool> RestoreAsync()
        {
            // With no backup file, restore returns false and runs nothing.
            if (!HasBackup()) return false;
            var text = File.ReadAllText(BackupPath);
            using var doc = JsonDocument.Parse(text);
            var args = BuildRestoreArgs(doc.RootElement);
            bool anyOk = true;
            foreach (var a in args)
            {
                var r = await RunAsync(a).ConfigureAwait(false);
                // A failed run does not stop later runs. The result is true only if every run
                // reports Ok, and true when no argument sets are built.
                anyOk &= r.Ok;
                // Each run's JSON is disposed here because restore never reads it.
                r.Json?.Dispose();
            }
            return anyOk;
        }
    }
}

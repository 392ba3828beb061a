using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Engine
{
    /// <summary>
    /// The helper half: SwAmdTune.exe (beside the app) reads and sets AMD Software's graphics options
    /// and answers with one JSON document on stdout. Backup writes the current settings to
    /// <see cref="BackupPath"/>; restore sets each saved option back ("set &lt;key&gt; &lt;value&gt;").
    /// </summary>
    public static partial class AmdSoftwarePanel
    {
        public static string BackupPath => Path.Combine(AppPaths.Data, "amd_software_backup.json");

        private static string HelperPath => Path.Combine(AppContext.BaseDirectory, HelperName);

        private static string BuildBackupArgs() => $"backup --out \"{BackupPath}\"";

        /// <summary>One "set" run per saved option of the backup's "settings" object.</summary>
        private static List<string> BuildRestoreArgs(JsonElement root)
        {
            var args = new List<string>();
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("settings", out var settings)
                || settings.ValueKind != JsonValueKind.Object)
                return args;
            foreach (var p in settings.EnumerateObject())
            {
                string value = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
                if (p.Name.IndexOfAny(new[] { ' ', '"' }) >= 0 || value.IndexOf('"') >= 0) continue;
                args.Add($"set {p.Name} \"{value}\"");
            }
            return args;
        }

        /// <summary>
        /// Runs the helper with <paramref name="args"/>; Ok when it exits 0. Json holds its stdout when
        /// that parses. Off Windows, or without the helper, it fails with an error text.
        /// </summary>
        public static async Task<RunResult> RunAsync(string args)
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(HelperPath))
                return new RunResult { Ok = false, Error = HelperName + " not found" };
            try
            {
                using var p = Process.Start(new ProcessStartInfo(HelperPath, args ?? "")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                if (p == null) return new RunResult { Ok = false, Error = "not started" };
                string output = await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                string error = await p.StandardError.ReadToEndAsync().ConfigureAwait(false);
                await p.WaitForExitAsync().ConfigureAwait(false);
                JsonDocument? json = null;
                try { if (!string.IsNullOrWhiteSpace(output)) json = JsonDocument.Parse(output); }
                catch (JsonException) { }
                return new RunResult { Ok = p.ExitCode == 0, Error = error.Trim(), Json = json };
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                return new RunResult { Ok = false, Error = ex.Message };
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Engine.Management;

public sealed partial class ProSettingsSnapshot
{
    /// <summary>The app's current Pro settings; defaults when there is no app.</summary>
    public static ProSettingsSnapshot CaptureFromApp(App app) => app == null ? new ProSettingsSnapshot() : FromApp4(app);

    private static List<string> CloneNames(List<string> names) => names == null ? new List<string>() : new List<string>(names);

    /// <summary>A Pro vault list: names separated by ';' or line breaks, trimmed, blanks dropped.</summary>
    private static List<string> ReadVaultList(string key)
        => (ProDataVault.GetList(key) ?? string.Empty)
            .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    private static void WriteVaultList(string key, List<string> names)
        => ProDataVault.SetList(key, string.Join(";", (names ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())));
}

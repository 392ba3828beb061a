/*
 * Sets or clears three Windows AI policy values under the machine and current-user policy keys,
 * but only when the feature is detected on the system. Detection runs once per process and the
 * result is cached. Apply and RestoreWindows both check it first, then pass a text snapshot of the
 * values taken before and after the change to TweakSnapshot.Record. Apply writes DWORDs to both
 * hives, and RestoreWindows deletes them.
 */
using System;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

public static class RecallSnapshotsOptimization
{
    private static readonly string PolicyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI";
    private static readonly string DisableAi = "DisableAIDataAnalysis";
    private static readonly string AllowRecall = "AllowRecallEnablement";
    private static readonly string DisableClickToDo = "DisableClickToDo";

    /// <summary>
    /// Stays null until the first IsPresent call, then keeps the detection result for the life of
    /// the process, so later changes to the system are not seen.
    /// </summary>
    private static bool? _present;

    public static bool IsPresent()
    {
        if (_present.HasValue) return _present.Value;
        _present = DetectPresent();
        return _present.Value;
    }

    public static string Check()
    {
        // Reports "enabled" only when the feature is detected and either hive has
        // DisableAIDataAnalysis set to 1. An undetected feature reads as "disabled" even if values
        // exist.
        if (!IsPresent() || !IsApplied()) return "disabled";
        return "enabled";
    }

    public static bool IsApplied()
    {
        // Either hive being 1 counts. A missing or unparsable value reads as -1, so it never
        // matches.
        if (ReadDword(Registry.LocalMachine, DisableAi) == 1) return true;
        if (ReadDword(Registry.CurrentUser, DisableAi) == 1) return true;
        return false;
    }

    public static void Apply()
    {
        if (!IsPresent()) return;
        string before = Snapshot();
        // WriteDword swallows every error, so a failed write leaves no trace except in the
        // after-snapshot.
        WriteDword(Registry.LocalMachine, DisableAi, 1);
        WriteDword(Registry.LocalMachine, AllowRecall, 0);
        WriteDword(Registry.LocalMachine, DisableClickToDo, 1);
        WriteDword(Registry.CurrentUser, DisableAi, 1);
        WriteDword(Registry.CurrentUser, AllowRecall, 0);
        WriteDword(Registry.CurrentUser, DisableClickToDo, 1);
        TweakSnapshot.Record("RecallSnapshots", before, Snapshot());
    }

    public static void RestoreWindows()
    {
        if (!IsPresent()) return;
        string before = Snapshot();
        // DeleteValue passes false for throwOnMissing, so removing values that were never written
        // does nothing rather than fail.
        DeleteValue(Registry.LocalMachine, DisableAi);
        DeleteValue(Registry.LocalMachine, AllowRecall);
        DeleteValue(Registry.LocalMachine, DisableClickToDo);
        DeleteValue(Registry.CurrentUser, DisableAi);
        DeleteValue(Registry.CurrentUser, AllowRecall);
        DeleteValue(Registry.CurrentUser, DisableClickToDo);
        TweakSnapshot.Record("RecallSnapshots.restore", before, Snapshot());
    }

    /// <summary>
    /// Captures only three of the six values, with -1 for missing, e.g.
    /// "hkcu.ai=-1;hklm.ai=1;hklm.allow=0" when only the machine hive holds a value.
    /// </summary>
    private static string Snapshot() =>
        "hkcu.ai=" + ReadDword(Registry.CurrentUser, DisableAi) +
        ";hklm.ai=" + ReadDword(Registry.LocalMachine, DisableAi) +
        ";hklm.allow=" + ReadDword(Registry.LocalMachine, AllowRecall);

    // Detection. Gate on build first (builds before 26100 never have the feature),
    // then confirm the component is actually present (CBS package / SystemApps
    // package / on-disk module / app data / registered app).
    private static bool DetectPresent()
    {
        int build = SysOptReg.NtBuild();
        // A build number of zero or below skips this gate and falls through to the probes.
        if (build > 0 && build < 26100) return false;
        if (CbsPackageInstalled("Recall")) return true;
        try
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (System.IO.File.Exists(System.IO.Path.Combine(win, "System32", "Windows.System.Recall.dll"))) return true;
            string systemApps = System.IO.Path.Combine(win, "SystemApps");
            if (System.IO.Directory.Exists(systemApps))
            {
                foreach (string d in System.IO.Directory.EnumerateDirectories(systemApps))
                {
                    string name = System.IO.Path.GetFileName(d);
                    // Any SystemApps folder whose name contains "Recall", in any case, counts as
                    // present.
                    if (!string.IsNullOrEmpty(name) && name.IndexOf("Recall", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
        }
        catch { }
        // Each probe has its own try block, so an access error in one still lets the later probes
        // run.
        try
        {
            if (System.IO.Directory.Exists(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CoreAIPlatform.00")))
                return true;
        }
        catch { }
        return AppxNameContains("Recall");
    }

    // Confirms a servicing package whose CurrentState is 112, 80 or 7.
    private static bool CbsPackageInstalled(string token)
    {
        try
        {
            using RegistryKey? pkgs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages", false);
            if (pkgs is null) return false;
            foreach (string sub in pkgs.GetSubKeyNames())
            {
                // Matching is a case-insensitive substring test on the package key name.
                if (sub.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0) continue;
                using RegistryKey? k = pkgs.OpenSubKey(sub, false);
                // A missing or non-integer CurrentState becomes 0, which fails the state test.
                int state = k?.GetValue("CurrentState") is int s ? s : 0;
                if (state == 112 || state == 80 || state == 7) return true;
            }
        }
        catch { }
        return false;
    }

    private static bool AppxNameContains(string token)
    {
        try
        {
            using RegistryKey? apps = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications", false);
            if (apps is null) return false;
            foreach (string sub in apps.GetSubKeyNames())
                if (sub.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        catch { }
        return false;
    }

    private static int ReadDword(RegistryKey hive, string name)
    {
        try
        {
            using RegistryKey? k = hive.OpenSubKey(PolicyPath, false);
            object? v = k?.GetValue(name);
            // -1 stands for missing, unreadable or non-numeric values. Callers compare against 1,
            // so -1 never counts as set.
            if (v is null) return -1;
            if (v is int i) return i;
            // String values such as "1" are parsed with the invariant culture, so they still read
            // as numbers.
            if (int.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), out int p)) return p;
        }
        catch { }
        return -1;
    }

    private static void WriteDword(RegistryKey hive, string name, int value)
    {
        try
        {
            using RegistryKey? k = hive.CreateSubKey(PolicyPath, true);
            k?.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static void DeleteValue(RegistryKey hive, string name)
    {
        try
        {
            using RegistryKey? k = hive.OpenSubKey(PolicyPath, true);
            k?.DeleteValue(name, false);
        }
        catch { }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace lanneren.Domain.Tools;

/// <summary>
/// The installed programs as Windows lists them (the Uninstall keys of the machine, both views, and
/// of the user; Store packages of the user), running an entry's uninstaller and removing a Store package.
/// </summary>
internal static class AppUninstallCatalog
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public static List<UninstallTarget> Load(Action<string, string, double> pulse)
    {
        var list = new List<UninstallTarget>();
        if (!OperatingSystem.IsWindows()) return list;
        var sources = new (RegistryHive Hive, RegistryView View, string Name)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM"),
            (RegistryHive.CurrentUser, RegistryView.Default, "HKCU"),
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int s = 0; s < sources.Length; s++)
        {
            var (hive, view, name) = sources[s];
            pulse("registry", name, 0.1 + 0.5 * s / sources.Length);
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(UninstallKey);
                if (root == null) continue;
                var viewPath = view == RegistryView.Registry32 && Environment.Is64BitOperatingSystem
                    ? @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" : UninstallKey;
                foreach (var sub in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(sub);
                    var target = key == null ? null : FromKey(key, name, viewPath + "\\" + sub);
                    if (target != null && seen.Add(target.DisplayName + "|" + target.Version)) list.Add(target);
                }
            }
            catch { }
        }
        pulse("store", "", 0.7);
        try { list.AddRange(StorePackages()); } catch { }
        return list.OrderBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static UninstallTarget? FromKey(RegistryKey key, string hive, string subKey)
    {
        var name = (key.GetValue("DisplayName") as string)?.Trim();
        // Components, updates and entries without a name are not programs a user removes.
        if (string.IsNullOrEmpty(name) || key.GetValue("SystemComponent") is int and 1 || key.GetValue("ParentKeyName") != null) return null;
        var uninstall = (key.GetValue("UninstallString") as string ?? "").Trim();
        DateTime? installed = DateTime.TryParseExact(key.GetValue("InstallDate") as string ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        return new UninstallTarget
        {
            DisplayName = name,
            Publisher = (key.GetValue("Publisher") as string ?? "").Trim(),
            Version = (key.GetValue("DisplayVersion") as string ?? "").Trim(),
            Source = "Registry",
            SizeKb = key.GetValue("EstimatedSize") is int kb ? kb : 0,
            InstallDate = installed,
            InstallFolder = (key.GetValue("InstallLocation") as string ?? "").Trim().Trim('"'),
            UninstallCommand = uninstall,
            RegistryHive = hive,
            RegistrySubKey = subKey,
            IconSource = (key.GetValue("DisplayIcon") as string ?? "").Trim(),
        };
    }

    private static IEnumerable<UninstallTarget> StorePackages()
    {
        var manager = new global::Windows.Management.Deployment.PackageManager();
        foreach (var p in manager.FindPackagesForUser(string.Empty))
        {
            if (p.IsFramework || p.IsResourcePackage || p.SignatureKind == global::Windows.ApplicationModel.PackageSignatureKind.System) continue;
            string folder = "";
            try { folder = p.InstalledLocation?.Path ?? ""; } catch { }
            yield return new UninstallTarget
            {
                DisplayName = string.IsNullOrWhiteSpace(p.DisplayName) ? p.Id.Name : p.DisplayName,
                Publisher = p.PublisherDisplayName ?? "",
                Version = $"{p.Id.Version.Major}.{p.Id.Version.Minor}.{p.Id.Version.Build}.{p.Id.Version.Revision}",
                Source = "Store",
                InstallDate = p.InstalledDate.DateTime,
                InstallFolder = folder,
                PackageFullName = p.Id.FullName,
            };
        }
    }

    /// <summary>Removes a Store package for the user; the error text when Windows refuses.</summary>
    public static async Task<(bool Success, string Error)> RemoveStoreAsync(string packageFullName)
    {
        try
        {
            var result = await new global::Windows.Management.Deployment.PackageManager().RemovePackageAsync(packageFullName);
            return result.ExtendedErrorCode == null ? (true, "") : (false, result.ErrorText ?? result.ExtendedErrorCode.Message);
        }
        catch (Exception e) { return (false, e.Message); }
    }

    /// <summary>
    /// Runs the entry's uninstaller (an MSI entry removes with /X) and waits for it. Finished is true
    /// when the program is gone from the list afterwards; a launcher that hands over to another
    /// process and exits leaves it false.
    /// </summary>
    public static async Task<(bool Started, bool Finished, string Error)> RunUninstallerAsync(UninstallTarget target, CancellationToken token)
    {
        var (exe, args) = SplitCommand(target.UninstallCommand);
        if (exe.Length == 0) return (false, false, "no uninstall command");
        if (exe.EndsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase) || exe.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            args = args.Replace("/I{", "/X{", StringComparison.OrdinalIgnoreCase);
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            if (p == null) return (false, false, "not started");
            await p.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (Exception e) { return (false, false, e.Message); }
        return (true, !LeftoverScanner.KeyExists(target.RegistryHive, target.RegistrySubKey), "");
    }

    /// <summary>Splits an uninstall command into program and arguments ("\"C:\a b\u.exe\" /S" or "C:\x\u.exe /S").</summary>
    internal static (string Exe, string Args) SplitCommand(string command)
    {
        var c = (command ?? "").Trim();
        if (c.Length == 0) return ("", "");
        if (c[0] == '"')
        {
            int end = c.IndexOf('"', 1);
            return end < 0 ? (c.Trim('"'), "") : (c[1..end], c[(end + 1)..].Trim());
        }
        int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe >= 0) return (c[..(exe + 4)], c[(exe + 4)..].Trim());
        int space = c.IndexOf(' ');
        return space < 0 ? (c, "") : (c[..space], c[(space + 1)..].Trim());
    }
}

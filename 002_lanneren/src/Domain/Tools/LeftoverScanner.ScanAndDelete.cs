using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace lanneren.Domain.Tools;

/// <summary>
/// What an app leaves behind after its uninstaller: its install folder, folders named after it
/// (or its publisher and it) under Program Files, ProgramData and AppData, its Start Menu folder and
/// its registry keys. Delete removes only the hits it is given, and only below those folders.
/// </summary>
public static partial class LeftoverScanner
{
	/// <summary>The folders programs keep their files in (Program Files, ProgramData, AppData).</summary>
	internal static IReadOnlyCollection<string> DataRoots()
	{
		var set = new RootSet { roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ref set);
		return set.roots;
	}

	/// <summary>The Start Menu program folders and desktops, where shortcuts live.</summary>
	internal static IReadOnlyCollection<string> ShortcutRoots()
	{
		var set = new RootSet { roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ref set);
		AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ref set);
		return set.roots;
	}

	public static List<LeftoverHit> Scan(UninstallTarget app, Action<string, string, double> pulse)
	{
		var hits = new List<LeftoverHit>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		string name = AppUninstallNames.Clean(app.DisplayName);
		if (name.Length == 0) return hits;

		void AddFolder(string path, bool trusted, string note)
		{
			if (!TryFull(path, out var full) || !Directory.Exists(full) || !seen.Add(full)) return;
			if (AppUninstallNames.IsProtectedName(Path.GetFileName(full))) return;
			DateTime? modified = null;
			try { modified = Directory.GetLastWriteTime(full); } catch { }
			hits.Add(new LeftoverHit { Kind = LeftoverKind.Folder, Path = full, Title = Path.GetFileName(full), Note = note, TrustedInstall = trusted, Modified = modified, DefaultSelected = trusted });
		}

		pulse("install", app.InstallFolder, 0.1);
		if (!string.IsNullOrWhiteSpace(app.InstallFolder)) AddFolder(app.InstallFolder, true, "install");

		var roots = DataRoots().Concat(ShortcutRoots().Where(r => !r.Contains("Desktop", StringComparison.OrdinalIgnoreCase))).ToList();
		bool publisherUsable = !AppUninstallNames.IsGenericPublisher(app.Publisher);
		for (int i = 0; i < roots.Count; i++)
		{
			pulse("folder", roots[i], 0.15 + 0.55 * i / roots.Count);
			foreach (var dir in SafeDirs(roots[i]))
			{
				var folder = Path.GetFileName(dir);
				if (AppUninstallNames.Clean(folder) == name) AddFolder(dir, false, roots[i]);
				else if (publisherUsable && AppUninstallNames.Clean(folder) == AppUninstallNames.Clean(app.Publisher))
					foreach (var sub in SafeDirs(dir))
						if (AppUninstallNames.Clean(Path.GetFileName(sub)) == name) AddFolder(sub, false, dir);
			}
		}

		pulse("regleft", app.DisplayName, 0.75);
		AddKey(hits, app.RegistryHive, app.RegistrySubKey, app.DisplayName, true);
		foreach (var hive in new[] { "HKCU", "HKLM" })
		{
			AddKey(hits, hive, @"Software\" + app.DisplayName, app.DisplayName, false);
			if (publisherUsable) AddKey(hits, hive, @"Software\" + app.Publisher + @"\" + app.DisplayName, app.DisplayName, false);
		}
		return hits;
	}

	private static void AddKey(List<LeftoverHit> hits, string hive, string subKey, string title, bool trusted)
	{
		if (string.IsNullOrWhiteSpace(subKey) || !KeyExists(hive, subKey)) return;
		if (hits.Any(h => h.Kind == LeftoverKind.Registry && h.RegistryHive == hive && string.Equals(h.RegistrySubKey, subKey, StringComparison.OrdinalIgnoreCase))) return;
		hits.Add(new LeftoverHit { Kind = LeftoverKind.Registry, RegistryHive = hive, RegistrySubKey = subKey, Title = title, Note = "registry", TrustedInstall = trusted, DefaultSelected = trusted });
	}

	/// <summary>
	/// Deletes the given hits: files and folders only strictly below the program, data and Start Menu
	/// folders (never those folders themselves or a protected name) or in a trusted install folder the
	/// scan found, registry keys only two levels or more below the hive. Each refusal or error is a
	/// failure with its reason.
	/// </summary>
	public static LeftoverDeleteResult Delete(IReadOnlyList<LeftoverHit> hits)
	{
		var state = new DeleteState { folders = new List<string>(), failures = new List<LeftoverDeleteFailure>() };
		var roots = new FullRootSet { roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
		foreach (var r in DataRoots().Concat(ShortcutRoots())) AddFullRoot(r, ref roots);
		state.folders.AddRange(roots.roots);
		foreach (var hit in hits)
			if (hit.Kind == LeftoverKind.Folder && hit.TrustedInstall && TryFull(hit.Path, out var install)) state.folders.Add(install);
		int deleted = 0;
		foreach (var hit in hits)
		{
			try
			{
				if (hit.Kind == LeftoverKind.Registry)
				{
					if (hit.RegistrySubKey.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length < 2 || HiveOf(hit.RegistryHive) is not { } hive)
					{
						AddFailure(hit, "protected", false, ref state);
						continue;
					}
					hive.DeleteSubKeyTree(hit.RegistrySubKey, false);
					deleted++;
					continue;
				}
				if (!TryFull(hit.Path, out var full) || roots.roots.Contains(full)
					|| !IsUnderAllowedOrInstall(full, ref state) || AppUninstallNames.IsProtectedName(Path.GetFileName(full)))
				{
					AddFailure(hit, "protected", false, ref state);
					continue;
				}
				if (hit.Kind == LeftoverKind.Folder) Directory.Delete(full, true);
				else File.Delete(full);
				deleted++;
			}
			catch (UnauthorizedAccessException) { AddFailure(hit, "access", true, ref state); }
			catch (System.Security.SecurityException) { AddFailure(hit, "access", true, ref state); }
			catch (IOException e) when (e.HResult == unchecked((int)0x80070020)) { AddFailure(hit, "busy", false, ref state); }
			catch (Exception) { AddFailure(hit, "io", false, ref state); }
		}
		return new LeftoverDeleteResult(deleted, state.failed, state.needsAdmin, state.failures);
	}

	public static bool StillExists(LeftoverHit hit) => hit.Kind switch
	{
		LeftoverKind.Registry => KeyExists(hit.RegistryHive, hit.RegistrySubKey),
		LeftoverKind.Folder => Directory.Exists(hit.Path),
		_ => File.Exists(hit.Path),
	};

	internal static RegistryKey? HiveOf(string hive)
	{
		if (!OperatingSystem.IsWindows()) return null;
		return hive switch
		{
			"HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
			"HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
			_ => null,
		};
	}

	internal static bool KeyExists(string hive, string subKey)
	{
		try
		{
			using var key = HiveOf(hive)?.OpenSubKey(subKey);
			return key != null;
		}
		catch { return false; }
	}

	internal static IEnumerable<string> SafeDirs(string root)
	{
		try { return Directory.Exists(root) ? Directory.GetDirectories(root) : Array.Empty<string>(); }
		catch { return Array.Empty<string>(); }
	}
}

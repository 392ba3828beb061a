using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lanneren.Domain.Tools;

public static partial class LeftoverScanner
{
	/// <summary>
	/// Resolves path to an absolute form without trailing backslashes, rejecting blank input,
	/// resolution errors or a bare drive root; "C:\" becomes "C:", which equals its trimmed root,
	/// so false.
	/// </summary>
	private static bool TryFull(string path, out string full)
	{
		full = new string(Array.Empty<char>());
		if (string.IsNullOrWhiteSpace(path))
		{
			return false;
		}
		try
		{
			// Trimming makes "D:\Temp\" and "D:\Temp" identical for later prefix checks.
			full = Path.GetFullPath(path).TrimEnd('\\');
			string? pathRoot = Path.GetPathRoot(full);
			string? root;
			if (pathRoot == null)
			{
				root = new string(Array.Empty<char>());
			}
			else
			{
				root = pathRoot;
			}
			if (root.Length == 0 || full.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	private static bool IsUnderAllowedOrInstall(string path, ref DeleteState state)
	{
		string full = path.TrimEnd('\\');
		// The appended backslash stops "C:\App" matching "C:\Apps", while the folder itself and
		// its descendants still match.
		return state.folders.Any((string f) => full.Equals(f, StringComparison.OrdinalIgnoreCase) || full.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase));
	}

	private static void AddFailure(LeftoverHit hit, string code, bool admin, ref DeleteState state)
	{
		state.failed++;
		if (admin)
		{
			// needsAdmin only ever turns on, so one admin failure marks the whole run.
			state.needsAdmin = true;
		}
		state.failures.Add(new LeftoverDeleteFailure(hit, code));
	}

	private static void AddRoot(string path, ref RootSet state)
	{
		if (!string.IsNullOrWhiteSpace(path))
		{
			// Kept as given, unlike AddFullRoot, which resolves to an absolute path first.
			state.roots.Add(path.TrimEnd('\\'));
		}
	}

	private static void AddFullRoot(string path, ref FullRootSet state)
	{
		if (!string.IsNullOrWhiteSpace(path))
		{
			state.roots.Add(Path.GetFullPath(path).TrimEnd('\\'));
		}
	}

	private struct FullRootSet
	{
		public HashSet<string> roots;
	}

	private struct DeleteState
	{
		public List<string> folders;

		public int failed;

		public bool needsAdmin;

		public List<LeftoverDeleteFailure> failures;
	}

	private struct RootSet
	{
		public HashSet<string> roots;
	}
}

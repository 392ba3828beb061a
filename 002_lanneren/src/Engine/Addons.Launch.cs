using System.Diagnostics;
using System.IO;

namespace lanneren.Engine;

// The launch helpers StartApp and its runners call: splitting a "path arguments" command, joining
// the two parts, telling a protocol/URL from a path, and starting the result through the shell.
public partial class Addons
{
    // How long a group's placement context stays live after the launch (new windows in that span are placed).
    private const int securePlacementTimeoutMs = 15000;

    /// <summary>True for "scheme:..." targets (steam://, riotclient://, https:, shell:); a drive letter is a path.</summary>
    internal static bool IsProtocolOrUrlLaunch(string? target)
    {
        var t = target?.Trim().Trim('"') ?? string.Empty;
        int colon = t.IndexOf(':');
        if (colon < 2 || !char.IsLetter(t[0])) return false;
        for (int i = 1; i < colon; i++)
            if (!char.IsLetterOrDigit(t[i]) && t[i] != '+' && t[i] != '-' && t[i] != '.') return false;
        return true;
    }

    /// <summary>Joins a path and its arguments, quoting a path with spaces.</summary>
    internal static string CombineCommandParts(string path, string? arguments)
    {
        if (string.IsNullOrEmpty(arguments)) return path;
        var quoted = path.Contains(' ') && !path.StartsWith('"') && !IsProtocolOrUrlLaunch(path) ? "\"" + path + "\"" : path;
        return quoted + " " + arguments;
    }

    /// <summary>
    /// Splits a command into file and arguments: a quoted file, a protocol/URL or an existing path
    /// as a whole, else the text up to ".exe", else up to the first space.
    /// </summary>
    internal static void SplitLaunchCommand(string? command, out string fileName, out string? arguments)
    {
        var c = command?.Trim() ?? string.Empty;
        arguments = null;
        if (c.StartsWith('"'))
        {
            int end = c.IndexOf('"', 1);
            if (end > 0)
            {
                fileName = c.Substring(1, end - 1);
                var rest = c[(end + 1)..].Trim();
                arguments = rest.Length > 0 ? rest : null;
                return;
            }
            c = c.Trim('"');
        }
        if (IsProtocolOrUrlLaunch(c) || File.Exists(c) || Directory.Exists(c))
        {
            fileName = c;
            return;
        }
        int exe = c.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
        int space = exe >= 0 ? exe + 4 : c.IndexOf(' ');
        if (space < 0)
        {
            fileName = c;
            return;
        }
        fileName = c[..space];
        var args = c[(space + 1)..].Trim();
        arguments = args.Length > 0 ? args : null;
    }

    /// <summary>
    /// Starts a command through the shell: the raw command as it stands when it is a protocol or an
    /// existing path, else the split command (a quoted file keeps its quotes, so it splits at the
    /// closing one), else the fallback (an exe name) with the arguments.
    /// </summary>
    internal static void LaunchExecutable(string? commandOrPath, string? arguments, bool runAsAdmin, string? resolvedFileName, string? combinedFallback)
    {
        var raw = commandOrPath?.Trim().Trim('"') ?? string.Empty;
        string file;
        string? args = string.IsNullOrWhiteSpace(arguments) ? null : arguments.Trim();
        if (raw.Length > 0 && (IsProtocolOrUrlLaunch(raw) || File.Exists(raw) || Directory.Exists(raw)))
            file = raw;
        else if (raw.Length > 0)
            SplitLaunchCommand(CombineCommandParts(commandOrPath!.Trim(), args), out file, out args);
        else if (!string.IsNullOrWhiteSpace(resolvedFileName))
            file = resolvedFileName.Trim().Trim('"');
        else
            file = combinedFallback?.Trim().Trim('"') ?? string.Empty;
        if (file.Length == 0) throw new ArgumentException("Nothing to launch.", nameof(commandOrPath));

        var psi = new ProcessStartInfo { FileName = file, Arguments = args ?? string.Empty, UseShellExecute = true };
        if (Path.IsPathRooted(file) && File.Exists(file)) psi.WorkingDirectory = Path.GetDirectoryName(file);
        if (runAsAdmin && !IsProtocolOrUrlLaunch(file)) psi.Verb = "runas";
        Process.Start(psi);
    }

    /// <summary>Starts a packaged app by its AppUserModelID (or a full shell:appsFolder path).</summary>
    internal static void LaunchShellApp(string appUserModelName, bool runAsAdmin)
    {
        var target = appUserModelName.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) ? appUserModelName : "shell:appsFolder\\" + appUserModelName;
        LaunchExecutable(target, string.Empty, runAsAdmin, target, null);
    }
}

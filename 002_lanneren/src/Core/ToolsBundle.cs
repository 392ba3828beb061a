using System.IO;

namespace lanneren.Core;

/// <summary>The Tools page's admin scripts (hibernation, reserved storage, FTH, the "Clean Windows" actions), kept in
/// %LOCALAPPDATA%\LanneRen\tools. The page's switches do nothing until every script is there.</summary>
internal static class ToolsBundle
{
    public const string HibernateScript = "hibernate.ps1";
    public const string NoReservedScript = "noreserved.ps1";
    public const string FthFixScript = "fthfix.ps1";
    public const string ToolsScript = "tools.ps1";

    public static string Folder => System.IO.Path.Combine(AppPaths.Root, "tools");

    /// <summary>Full path of a script of the bundle.</summary>
    public static string Path(string script) => System.IO.Path.Combine(Folder, script);

    /// <summary>True when every script of the bundle is in its folder.</summary>
    public static bool IsPrepared =>
        File.Exists(Path(HibernateScript)) && File.Exists(Path(NoReservedScript))
        && File.Exists(Path(FthFixScript)) && File.Exists(Path(ToolsScript));
}

namespace lanneren.Core;

/// <summary>Config paths with folder tokens (%AppData%, %LocalAppData%, %Documents%, %UserProfile%, ...) made real for this user.</summary>
public static class KnownFolderPaths
{
    private static readonly (string Token, Environment.SpecialFolder Folder)[] Tokens =
    {
        ("%AppData%", Environment.SpecialFolder.ApplicationData),
        ("%LocalAppData%", Environment.SpecialFolder.LocalApplicationData),
        ("%Documents%", Environment.SpecialFolder.MyDocuments),
        ("%MyDocuments%", Environment.SpecialFolder.MyDocuments),
        ("%UserProfile%", Environment.SpecialFolder.UserProfile),
        ("%Desktop%", Environment.SpecialFolder.DesktopDirectory),
        ("%ProgramData%", Environment.SpecialFolder.CommonApplicationData),
    };

    public static string Expand(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var result = path.Trim();
        foreach (var (token, folder) in Tokens)
            result = result.Replace(token, Environment.GetFolderPath(folder), StringComparison.OrdinalIgnoreCase);
        return Environment.ExpandEnvironmentVariables(result);
    }
}

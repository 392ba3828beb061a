namespace lanneren;

/// <summary>
/// UI texts the code reads as Strings.X (one partial file per part of the app). These texts are
/// not in Localization/lang.resx, so each gives its English text.
/// </summary>
public static partial class Strings
{
    public static string Text_GameFolderIs => "Game folder is";
    public static string Text_AppFolderFound => "App folder found";
    public static string Text_BackupDoesNotContain => "Backup does not contain";
    public static string Text_Restoring => "Restoring";
    public static string Text_InstallPathNotExistAt => "Install path does not exist at";
    public static string Text_IsCompleted => "is completed";
    public static string Text_Scanning => "Scanning...";
    public static string Text_InstalledGameNotFound => "No installed game found.";
    public static string Text_Finished => "Finished.";
    public static string Text_ErrorOccurred => "An error occurred.";
}

using lanneren.Core;

namespace lanneren;

internal static partial class Strings
{
    // Game config run (optimizeGames.GConfigAsync / GetAllInstalledKeys): progress log and status texts.
    public static string Text_GameFolderIs => LangExtension.Get("Text_GameFolderIs", "Game folder is");
    public static string Text_AppFolderFound => LangExtension.Get("Text_AppFolderFound", "App folder found");
    public static string Text_BackupDoesNotContain => LangExtension.Get("Text_BackupDoesNotContain", "Backup does not contain");
    public static string Text_Restoring => LangExtension.Get("Text_Restoring", "Restoring");
    public static string Text_InstallPathNotExistAt => LangExtension.Get("Text_InstallPathNotExistAt", "Install path does not exist at");
    public static string Text_IsCompleted => LangExtension.Get("Text_IsCompleted", "is completed");
    public static string Text_Scanning => LangExtension.Get("Text_Scanning", "Scanning...");
    public static string Text_InstalledGameNotFound => LangExtension.Get("Text_InstalledGameNotFound", "No installed game found.");
    public static string Text_Finished => LangExtension.Get("Text_Finished", "Finished.");
    public static string Text_ErrorOccurred => LangExtension.Get("Text_ErrorOccurred", "An error occurred.");
}

namespace lanneren.Engine;

/// <summary>
/// An "install in progress" marker file in an install folder. A fresh marker means another install
/// of that folder is running (do not continue); a marker older than StaleAfter is an interrupted
/// install: its partial files are removed and the install may start again.
/// </summary>
internal static class InstallStateMarker
{
    private const string FileName = "install.inprogress";
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    private static string PathIn(string dir) => Path.Combine(dir, FileName);

    public static bool CanContinue(string dir)
    {
        string marker = PathIn(dir);
        if (!File.Exists(marker)) return true;
        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < StaleAfter) return false;
        try { Directory.Delete(dir, recursive: true); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        return true;
    }

    public static void MarkInProgress(string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(PathIn(dir), DateTime.UtcNow.ToString("o"));
    }

    public static void ClearInProgress(string dir)
    {
        try { File.Delete(PathIn(dir)); } catch (IOException) { }
    }
}

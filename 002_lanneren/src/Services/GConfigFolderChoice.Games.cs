namespace lanneren.Services;

/// <summary>The folder/summary form of a choice the game config run builds (folder offers).</summary>
public sealed partial class GConfigFolderChoice
{
    public GConfigFolderChoice() { }

    public GConfigFolderChoice(string path, string summary)
    {
        FolderPath = path;
        Summary = summary;
    }

    /// <summary>The target folder (the same as <see cref="FolderPath"/>).</summary>
    public string Path { get => FolderPath; set => FolderPath = value; }

    /// <summary>What the offer holds, shown beside the folder.</summary>
    public string Summary { get => StatusText; set => StatusText = value; }
}

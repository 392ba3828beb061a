using lanneren.Engine.Windows;

namespace lanneren.Engine;

/// <summary>
/// The prompts the game config steps show (see <see cref="OptimizeMessageGconfigUi"/>).
/// </summary>
public partial interface IGconfigUi
{
    void Alert(string pl, string en, object? owner = null);

    Task<Services.GConfigFolderPickResult> PickFoldersAsync(
        string title,
        string hint,
        IList<Services.GConfigFolderChoice> folders,
        object? owner = null);
}

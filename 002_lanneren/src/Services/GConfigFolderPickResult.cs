using System.Collections.Generic;
using System.ComponentModel;

namespace lanneren.Services;

/// <summary>
/// Selectable game folder row for the g_config picker (Steam and Non-Steam).
/// </summary>
public sealed partial class GConfigFolderChoice : INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>
    /// Only IsSelected raises PropertyChanged, so later changes to these properties do not reach
    /// bindings.
    /// </summary>
    public string IdLabel { get; set; }
    public string FolderPath { get; set; }
    public string FilePath { get; set; }
    public bool FileExists { get; set; }
    public string StatusText { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skips the event when the value is unchanged, so bound views see only real toggles.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Result of the g_config folder list + Save flow.</summary>
public sealed class GConfigFolderPickResult
{
    public List<string> SelectedFilePaths { get; set; } = new();
    public bool Cancelled { get; set; }
}

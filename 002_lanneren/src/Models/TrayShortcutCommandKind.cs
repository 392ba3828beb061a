namespace lanneren.Models;

/// <summary>
/// What a stored shortcut command starts; TrayShortcutCommandHelper reads it from the command's prefix.
/// </summary>
public enum TrayShortcutCommandKind
{
    Executable,
    Folder,
    Url,
    Shell,
    Steam,
    Epic
}
